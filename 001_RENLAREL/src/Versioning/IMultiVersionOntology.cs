using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.Versioning;

/// <summary>
/// Just like <see cref="IMultiVersionConcept"/> is a concept holding links to other version of the same concept, 
/// an ImultiVersionOntology is an ontology holding references all versions of ICD in its versions. Hence its the root of the versioning history.
/// Particularly, in ICD-11, its the root of the "Diseases, Disorders, Injuries or Other Conditions (DDIC)" chapter. The chapter root to allow to teace all disease concepts in the ICD=11
/// Beta Draft to the ICD-10 concepts that they are related to. The Beta Draft is considered in its entirety to be the "IMultiVersionOntology" here, and the ICD-10 versions in the versioning tool would be
/// the values of <see cref="IMultiVersionOntology.Versions"/>
/// </summary>
public interface IMultiVersionOntology : IResource
{
    /// <summary>
    /// Adds an ontology to this multiversion ontology
    /// </summary>
    /// <param name="version">The version of the given ontology</param>
    /// <param name="ont">The actual ontology object</param>
    void AddOntology(string version, IOntology ont);

    /// <summary>
    /// Sets the latest version of ICD. Later, in the ICD-11, this might be something as complicated as the data from multiple files
    ///  coming from different places (e.g. the DDIC Beta Draft, but also the IHC Beta Draft, the QI Beta Draft etc) 
    /// </summary>
    /// <param name="latest"></param>
    void SetLatestVersion(string latest);

    /// <summary>
    /// Returns the latest version of the ontology with the specified version number.
    /// </summary>
    /// <param name="version">The version number, like ICD10-2000</param>
    /// <returns>The latest version of the ontology, or null if there is no ontology by that name</returns>
    IOntology GetVersion(string version);

    /// <summary>
    /// Returns one sample concept for each version of the  ontology.
    /// </summary>
    IEnumerable<IOntology> Versions { get; }

    /// <summary>
    /// Looks up the cross-version record for a concept ID.
    /// </summary>
    IMultiVersionConcept GetMultiVersionConcept(string conceptId);

    /// <summary>
    /// Returns the last version added here
    /// </summary>
    IOntology LatestOntology { get; }

    /// <summary>
    /// The major version of this history.
    /// </summary>
    string MajorVersion { get; }

    string GetLocalizedTitle(Language lang);
    void SetLocalizedTitle(Language lang, string title);

    /// <summary>
    /// Languages that have titles through SetLocalizedTitle.
    /// </summary>
    IEnumerable<Language> Languages { get; }
}
