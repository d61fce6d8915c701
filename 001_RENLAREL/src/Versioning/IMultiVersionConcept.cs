using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.Versioning;

/// <summary>
/// A concept that may exist in multiple versions of ICD. This is used to look into the evolution of concepts over time to discover trends in ICD changes, as well as to check for consistency among versions.
/// For instance, in the ICD-11 Mental and Behavioral Disorders chapter, the concept 6C40 Schizophrenia can be traced back to the concept 11II.0 "Dementia in Schizophrenia" in the 1994 version of ICD-10 and 
/// the meaning of 6C40 can be determined in every version of ICD-10 (1994, 1993,1992, 1997, 1998, 2000, 2001, 2003, 2004, 2005, 2006, 2007, 2008, 2009, 2010 as of this writing)
/// </summary>
public interface IMultiVersionConcept : IResource
{
    /// <summary>
    /// The multi-version ontology that this concept belongs to
    /// </summary>
    IMultiVersionOntology MultiVersionOntology { get; }

    /// <summary>
    ///  Returns the ICD concept in the given version of ICD that this concept corresponds to. 
    /// </summary>
    /// <param name="version"> The ICD version. The syntax is the same as that for the <see cref="IOntology.MajorVersion"/></param>
    /// <returns>Returns null if this ICD version did not include the concept</returns>
    IConcept GetVersion(string version);

    /// <summary>
    /// Returns all the versions of ICD including this concept
    /// </summary>
    IEnumerable<IConcept> Versions { get; }

    /// <summary>
    /// The latest concept of this MultiVersionConcept, meaning IsLatest is true
    /// </summary>
    IConcept LatestConcept { get; }

    /// <summary>
    /// The ICD version that the ConceptID is introduced in
    /// </summary>
    string MajorVersion { get; }

    /// <summary>
    /// The globally unique ID of thes concept.
    /// </summary>
    string ConceptID { get; }
}
