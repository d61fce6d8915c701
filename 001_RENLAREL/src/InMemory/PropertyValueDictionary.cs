/*
 * Keeps one entry's property values in memory and turns them into delimited text lines and back
 * around protobuf serialization. Before writing, OnSerializing filters the values by the
 * ontology's serializer settings, writes each one with SerializeToText and applies id
 * replacements. Only those lines are stored as member 1. After reading, each line is parsed back:
 * ComputeIdAndStringToCompute derives an id or a lookup key, and GetFromIdOrDict looks for an
 * instance the ontology already knows. InitializeWhenNotAlreadyExists creates and registers a new
 * one only when none is found, so equal values are shared between dictionaries.
 */
using System.Text;
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.LinearizationsNS;
using ProtoBuf;

namespace RENLAREL.InMemory;

[Serializable]
[ProtoContract]
public class PropertyValueDictionary
{
    [NonSerialized] static readonly char delim1 = '♚';
    [NonSerialized] static readonly char delim2 = '♛';

    /// <summary>
    /// Holds text lines only during a write or a load; the live list below is the real content, and
    /// this field is null after a load.
    /// </summary>
    [NonSerialized] [ProtoMember(1)] private List<string> _propertyDump = new List<string>();
    [NonSerialized] private readonly List<IPropertyValue> _propertyValues = new List<IPropertyValue>();
    /// <summary>
    /// Shared by reference with the owning ontology, whose serializer settings, id mode and load
    /// cache drive both directions of the conversion.
    /// </summary>
    [ProtoMember(2, AsReference = true)] private readonly InMemoryOntology _theOntology;

    #region public members

    public PropertyValueDictionary(InMemoryOntology ont)
    {
        _theOntology = ont;
    }

    public PropertyValueDictionary()
    {
    }

    [ProtoBeforeSerialization]
    public void OnSerializing()
    {
        _propertyDump = new List<string>();
        foreach (var pv in _propertyValues)
        {
            // With no serializer settings every value is written. Otherwise a value is skipped
            // when it has no property, when its property id is listed as ignored, or when draft
            // values are ignored and it is in the to-be-ignored set.
            if (_theOntology.SerializerConf == null ||
                (pv.TheProperty != null && (!_theOntology.SerializerConf.IgnoredProperties.Contains(pv.TheProperty.PropertyID)) &&
                 (!_theOntology.SerializerConf.IgnoreDraftValues || (!_theOntology.SerializerConf.ToBeIgnored.Contains(pv)))))
            {
                // In id mode the line gets a fifth field holding the contribution id, which the
                // reader then uses instead of deriving one.
                var str = SerializeToText(pv.TheProperty!.PropertyID, pv, _theOntology.UsesId2PropertyValueDict);

                if (_theOntology.SerializerConf != null && _theOntology.SerializerConf.IdReplaceDict.Keys.Any())
                {
                    var replace = str.ToString();
                    // Replacements run over the whole line one key at a time, so a later key also
                    // matches text produced by an earlier replacement.
                    foreach (var key in _theOntology.SerializerConf.IdReplaceDict.Keys)
                    {
                        replace = replace.Replace(key, _theOntology.SerializerConf.IdReplaceDict[key]);
                    }

                    _propertyDump.Add(replace);
                }
                else
                {
                    _propertyDump.Add(str.ToString());
                }
            }
        }
    }

    [ProtoAfterDeserialization]
    public void OnDeSerialized()
    {
        foreach (var property in _propertyDump)
        {
            DeserializeFromString(property);
        }

        // Dropping the lines after rebuilding frees them; OnSerializing creates a fresh list
        // before the next write.
        _propertyDump = null!;
    }


    /// <summary>
    /// Deferred query over the live list: it runs only when enumerated, so changing the list during
    /// that enumeration throws.
    /// </summary>
    public IEnumerable<IPropertyValue> GetPropertyValueList(string propertyId)
    {
        return _propertyValues.Where(p => p.TheProperty!.PropertyID == propertyId);
    }


    public void AddPropertyValue(IPropertyValue pv)
    {
        _propertyValues.Add(pv);
    }

    public void RemoveAllPropertiesOf(string propertyId)
    {
        // ToList copies the matches first, so the list is not modified while it is being
        // enumerated.
        foreach (var pv in _propertyValues.Where(p => p.TheProperty!.PropertyID == propertyId).ToList()) _propertyValues.Remove(pv);
    }

    public IEnumerable<IPropertyValue> GetAllPropertyValues()
    {
        // Returns the list itself, so callers see later additions and removals.
        return _propertyValues;
    }

    public bool HasProperty(string propertyId)
    {
        return _propertyValues.Where(p => p.TheProperty!.PropertyID == propertyId).Any();
    }

    #endregion

    #region private members

    /// <summary>
    /// Lines have the form property♚concept♚type♚value with an optional fifth id field; for a term,
    /// the value holds further fields separated by ♛.
    /// </summary>
    private void DeserializeFromString(string pvStr)
    {
        var strings = pvStr.Split(delim1);
        var propertyId = strings[0];
        var conceptID = strings[1];
        var valueType = strings[2];
        var value = strings[3];
        string? id;
        string? stringToCompute = null;

        string[]? stringArray = null;
        if (valueType == "T")
        {
            stringArray = value.Split(delim2);
        }

        var usesId2PropertyValueDict = _theOntology.UsesId2PropertyValueDict;

        // Yields the id used in id mode and the key used for the load cache; either may stay null.
        id = ComputeIdAndStringToCompute(strings, valueType, value, ref stringToCompute, usesId2PropertyValueDict, conceptID, propertyId, stringArray);

        var pv = GetFromIdOrDict(usesId2PropertyValueDict, id, stringToCompute, _theOntology);

        // Creates a value only if the lookup found none; an existing instance is reused unchanged,
        // even if this line carries different data.
        InitializeWhenNotAlreadyExists(ref pv, propertyId, usesId2PropertyValueDict, id, ref stringToCompute, _theOntology, conceptID, valueType, value, stringArray);

        _propertyValues.Add(pv);
    }

    private void InitializeWhenNotAlreadyExists(ref InMemoryPropertyValue? pv, string propertyId, bool usesId2PropertyValueDict, string? id, ref string? stringToCompute, InMemoryOntology theOntology, string conceptID, string valueType, string? value, string[]? stringArray)
    {
        if (pv == null)
        {
            // Registering under the id or the cache key lets later lines with the same id or key
            // reuse this instance. With neither, for example a term line outside id mode, it is
            // not shared.
            pv = new InMemoryPropertyValue(propertyId, theOntology);
            if (usesId2PropertyValueDict)
                theOntology.AddToIdToContributable(id!, pv); // id cannot be null, because it is only null, when usesId2Dict is false
            else if (stringToCompute != null)
                theOntology.PropertyValueCacheDuringLoad.Add(stringToCompute, pv);
            pv.TheConceptId = conceptID;
            if (valueType == "S")
            {
                InMemorySimpleString s = new InMemorySimpleString(value!);
                pv.StringValue = s;
            }
            else if (valueType == "C")
            {
                pv.ConceptValueId = value!;
            }
            else if (valueType == "T")
            {
                var id2 = stringArray![0];
                var label = stringArray[1];
                var lang = stringArray[2];
                var h = stringArray[3];
                var alt = "";
                var deprecated = false;
                // Lines with only four term fields leave the alternative label empty and the
                // deprecated flag false.
                if (stringArray.Count() >= 5)
                {
                    alt = stringArray[4];
                }

                if (stringArray.Count() >= 6)
                {
                    // Only the text "1" marks the term deprecated.
                    deprecated = stringArray[5] == "1";
                }

                InMemoryTerm term = new InMemoryTerm(Language.GetLanguage(lang), label, id2, theOntology.StringHolder, h, alt, simplify: true);
                term.Deprecated = deprecated;
                pv.TermValue = term;
            }
            else
            {
                // Reached for an unknown type letter on lines that carry an explicit id, since the
                // id computation checks the type only when it derives the id.
                throw new RENLARELException("Serialization error!");
            }
        }
    }

    private static InMemoryPropertyValue? GetFromIdOrDict(bool usesId2PropertyValueDict, string? id, string? stringToCompute, InMemoryOntology theOntology)
    {
        InMemoryPropertyValue? pv;
        if (usesId2PropertyValueDict)
        {
            pv = (InMemoryPropertyValue?)theOntology.GetPropertyValueFromId(id!); // id cannot be null, because it is only null, when usesId2Dict is false
        }
        else
        {
            if (stringToCompute != null)
                theOntology.PropertyValueCacheDuringLoad.TryGetValue(stringToCompute!, out pv);
            else
                pv = null;
        }
        return pv;
    }

    /// <summary>
    /// Example for four fields with type S, property p and value abc: the key is "p:abc", and in id
    /// mode the id is its MD5 hash. Type C builds concept@value@property instead. A term gets a key
    /// only in id mode, where key and id are both termId/property. With five fields the explicit id
    /// is used and no key is built; any other field count throws.
    /// </summary>
    private static string? ComputeIdAndStringToCompute(string[] strings, string valueType, string? value, ref string? stringToCompute, bool usesId2PropertyValueDict, string conceptID, string propertyId, string[]? stringArray)
    {
        string? id = null;

        if (strings.Length == 4) //id is not explicit
        {
            if (valueType == "S")
            {
                stringToCompute = propertyId + ":" + value;
                if (usesId2PropertyValueDict)
                    id = Helper.GetMd5Hash(stringToCompute);
            }
            else if (valueType == "C")
            {
                stringToCompute = conceptID + "@" + value + "@" + propertyId;
                if (usesId2PropertyValueDict)
                    id = Helper.GetMd5Hash(stringToCompute);
            }
            else if (valueType == "T")
            {
                if (usesId2PropertyValueDict)
                {
                    stringToCompute = stringArray![0] + "/" + propertyId;
                    id = stringToCompute;
                }
            }
            else
            {
                throw new RENLARELException("Serialization error!");
            }
        }
        else if (strings.Length == 5)
        {
            id = strings[4];
        }
        else
        {
            throw new RENLARELException("Serialization error!");
        }

        return id;
    }

    /// <summary>
    /// Type precedence: a term value wins over a string value, and anything else is written as a
    /// concept value. Example: property p, concept c1 and string x give p♚c1♚S♚x, followed by ♚ and
    /// the contribution id when requested. A term always gets six ♛-separated fields, the last
    /// being 1 or 0.
    /// </summary>
    public static StringBuilder SerializeToText(string p, IPropertyValue pv, bool serializeContributionId)
    {
        StringBuilder str;
        str = new StringBuilder(p + delim1);
        str.Append(pv.TheConceptId + delim1);
        if (pv.TermValue != null)
        {
            str.Append("T" + delim1);
            str.Append(pv.TermValue.Id + delim2);
            str.Append(pv.TermValue.PureLabel + delim2);
            str.Append(pv.TermValue.TheLanguage.LanguageCode + delim2);
            str.Append(pv.TermValue.AlternativeLabel + delim2);
            str.Append(pv.TermValue.ReferencedEntityId + delim2);
            str.Append(pv.TermValue.Deprecated ? "1" : "0");
        }
        else if (pv.StringValue != null)
        {
            str.Append("S" + delim1);
            str.Append(pv.StringValue.TheString);
        }
        else
        {
            str.Append("C" + delim1);
            str.Append(pv.ConceptValueId);
        }

        if (serializeContributionId)
            str.Append(delim1 + pv.ContributableId);

        return str;
    }

    #endregion
}
