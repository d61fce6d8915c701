using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using DiffMatchPatch;
using RENLAREL.ICD11;
using Serilog;

namespace RENLAREL.History
{


    public class SimplifiedConcept
    {
        /// <summary>
        /// Value taken from the JSON "Id" key in Init.
        /// </summary>
        private string _id;
        /// <summary>
        /// Folder path string; history lookups are extension methods called on it, and GetString
        /// uses it for titles when the ontology cannot resolve a URI.
        /// </summary>
        private string _historyFolder;
        /// <summary>
        /// Version name passed to GetTitleFor when resolving references; stays null for the public
        /// constructors that do not set it.
        /// </summary>
        private string _version;
        /// <summary>
        /// Top-level JSON keys mapped to Newtonsoft values: primitives, JObject for objects and
        /// JArray for arrays.
        /// </summary>
        private Dictionary<string, dynamic> _propertyValues;
        private DateTime _date;
        /// <summary>
        /// Stays null unless a factory or the setter assigns it; the two-argument public
        /// GetPropertyValue dereferences it without a check.
        /// </summary>
        private IOntology _theOntology = null;

        public Dictionary<string, dynamic> PropertyValues { get => _propertyValues; }
        public string Id { get => _id; }
        public DateTime Date { get => _date; }
        public IOntology TheOntology { get => _theOntology; set => _theOntology = value; }

        /// <summary>
        /// Parses one snapshot only; ontology and history folder stay null, so GetString leaves URI
        /// references as they are.
        /// </summary>
        public SimplifiedConcept(string jsonTextForConcept)
        {
            Init(jsonTextForConcept, null);
        }

        /// <summary>
        /// Used by the factories, which set fields through an object initializer before calling
        /// Init.
        /// </summary>
        private SimplifiedConcept()
        {

        }

        /// <summary>
        /// Serializes the concept in the given language and parses the result; the concept's
        /// ontology is not kept.
        /// </summary>
        public SimplifiedConcept(IConcept con, Language lang)
        {
            var jc = con.JsonSerialize(lang);
            Init(jc.TheJson, null);
        }

        public SimplifiedConcept(string historyfolder, string foundationUri, string linearizationUri, string version)
        {
            _historyFolder = historyfolder;
            _version = version;

            var vname = _historyFolder.GetVersionNameAtOrBefore(linearizationUri, version);
            var newly = _historyFolder.GetJsonFor(linearizationUri, vname);

            // Foundation URIs ending in "other" or "unspecified" are not looked up, and the
            // linearization JSON alone is loaded.
            if (!foundationUri.EndsWith("other") && !foundationUri.EndsWith("unspecified"))
            {
                var ofoundation = _historyFolder.GetVersionNameAtOrBefore(foundationUri, version);
                var older = _historyFolder.GetJsonFor(foundationUri, ofoundation);
                // Foundation JSON is primary here; the linearization JSON adds only keys the
                // foundation lacks.
                Init(older, newly);
            }
            else
            {
                Init(newly, null);
            }
        }

        /// <summary>
        /// Loads the snapshot selected by GetVersionNameAtOrBefore for the given version and keeps
        /// the ontology, folder and version for later title lookups.
        /// </summary>
        public static SimplifiedConcept GetVersion(string historyFolder, IConcept con, string version)
        {
            var sc = new SimplifiedConcept() { _theOntology = con.TheOntology, _historyFolder = historyFolder, _version = version };

            string jsonOlder = null;
            if (con is ILinearizationConcept linearizationConcept)
            {
                var foundation = linearizationConcept.TheConcept;
                // If the linearization has no version here, the exception is swallowed, jsonOlder
                // stays null and only the foundation JSON is used. The foundation lookup below is
                // not guarded, so its failure propagates.
                try
                {
                    var ofoundation = historyFolder.GetVersionNameAtOrBefore(con.URI, version);
                    jsonOlder = historyFolder.GetJsonFor(con.URI, ofoundation);
                }
                catch (PreviousVersionDoesNotExistException)
                {

                }
                var vnameFoundation = historyFolder.GetVersionNameAtOrBefore(foundation.URI, version);
                var jsonNewer = historyFolder.GetJsonFor(foundation.URI, vnameFoundation);
                sc.Init(jsonNewer, jsonOlder);
            }
            else
            {
                var vname = historyFolder.GetVersionNameAtOrBefore(con.URI, version);
                var jsonNewer = historyFolder.GetJsonFor(con.URI, vname);
                sc.Init(jsonNewer, null);
            }

            return sc;
        }

        /// <summary>
        /// Same flow as GetVersion but selects names with GetVersionNameBefore.
        /// </summary>
        public static SimplifiedConcept GetPreviousVersion(string historyFolder, IConcept con, string version)
        {
            var sc = new SimplifiedConcept() { _theOntology = con.TheOntology, _historyFolder = historyFolder, _version = version };

            string jsonOlder = null;
            if (con is ILinearizationConcept linearizationConcept)
            {
                var foundation = linearizationConcept.TheConcept;
                try
                {
                    var ofoundation = historyFolder.GetVersionNameBefore(con.URI, version);
                    jsonOlder = historyFolder.GetJsonFor(con.URI, ofoundation);
                }
                catch (PreviousVersionDoesNotExistException)
                {

                }
                var vnameFoundation = historyFolder.GetVersionNameBefore(foundation.URI, version);
                var jsonNewer = historyFolder.GetJsonFor(foundation.URI, vnameFoundation);
                sc.Init(jsonNewer, jsonOlder);
            }
            else
            {
                var vname = historyFolder.GetVersionNameBefore(con.URI, version);
                var jsonNewer = historyFolder.GetJsonFor(con.URI, vname);
                sc.Init(jsonNewer, null);
            }

            return sc;
        }

        /// <summary>
        /// Has no try/catch, so a linearization without history makes the call throw. _version is
        /// taken from the linearization's latest name, not the foundation's.
        /// </summary>
        public static SimplifiedConcept GetLatestVersion(string historyFolder, IConcept con)
        {
            var sc = new SimplifiedConcept() { _theOntology = con.TheOntology, _historyFolder = historyFolder };

            string jsonOlder;
            if (con is ILinearizationConcept linearizationConcept)
            {
                var foundation = linearizationConcept.TheConcept;
                var vnameOlder = historyFolder.GetLatestVersionName(con.URI);
                sc._version = vnameOlder;
                jsonOlder = historyFolder.GetJsonFor(con.URI, vnameOlder);
                var vnameFoundation = historyFolder.GetLatestVersionName(foundation.URI);
                var jsonNewer = historyFolder.GetJsonFor(foundation.URI, vnameFoundation);
                sc.Init(jsonNewer, jsonOlder);
            }
            else
            {
                var vname = historyFolder.GetLatestVersionName(con.URI);
                sc._version = vname;
                var jsonNewer = historyFolder.GetJsonFor(con.URI, vname);
                sc.Init(jsonNewer, null);
            }

            return sc;
        }

        /// <summary>
        /// Precondition: jsonText must contain "LastUpdateDate" and "Id", otherwise the indexer
        /// throws; the dynamic assignment also requires the date value to convert to DateTime.
        /// </summary>
        private void Init(string jsonText, string jsonText2 = null)
        {
            _propertyValues = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonText);
            _date = _propertyValues["LastUpdateDate"];
            _id = (string)_propertyValues["Id"];

            if (jsonText2 != null)
            {
                var propertyValues2 = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonText2);
                // Keys already present from the first text win; the second text only fills gaps.
                foreach (var kvp in propertyValues2)
                {
                    if (!_propertyValues.ContainsKey(kvp.Key))
                        _propertyValues.Add(kvp.Key, kvp.Value);
                }
                // The second text also needs "LastUpdateDate". When it is later, both _date and
                // the stored value are replaced, so Date and the dictionary stay consistent.
                var modified = propertyValues2["LastUpdateDate"];
                if (modified > _date)
                {
                    _date = modified;
                    _propertyValues["LastUpdateDate"] = modified;
                }
            }
        }

        /// <summary>
        /// Returns "" for a missing property, which Diff treats the same as an empty value.
        /// </summary>
        private string GetPropertyValue(string propertyName, bool stringifyURIReferences)
        {
            if (_propertyValues.ContainsKey(propertyName))
            {
                return GetString(propertyName, _propertyValues[propertyName], stringifyURIReferences);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Finds the label of one item inside a property. Term items match when Id + "/" +
        /// propertyName equals propertyId: for example, a Synonym item with Id "x1" matches
        /// "x1/Synonym". Concept references match on CodeInVS. Returns null if the property is
        /// absent, unknown to the ontology or has no matching item.
        /// </summary>
        public string GetPropertyValue(string propertyName, string propertyId)
        {
            if (!_propertyValues.ContainsKey(propertyName))
                return null;

            var prop = _theOntology.GetProperty(propertyName);
            if (prop == null)
                return null;

            if (prop.GetPropertTypeEnum() == PropertyTypeEnum.Term)
            {
                if (prop.PropertyCardinality == PropertyCardinalities.Single || prop.PropertyCardinality == PropertyCardinalities.SinglePerLanguage)
                {
                    var pv = _propertyValues[propertyName];
                    if (pv.Id + "/" + propertyName == propertyId)
                        return pv.Label;
                    return null;
                }
            }

            // Multiple-term values must be arrays; the JArray assignment throws otherwise.
            if (prop.GetPropertTypeEnum() == PropertyTypeEnum.Term && prop.PropertyCardinality == PropertyCardinalities.Multiple)
            {
                JArray terms = _propertyValues[propertyName];
                foreach (dynamic term in terms)
                {
                    if (term.Id + "/" + propertyName == propertyId)
                        return term.Label;
                }
                return null;
            }

            // Concept-type properties are also read as an array of references.
            if (_theOntology.GetProperty(propertyName).GetPropertTypeEnum() == PropertyTypeEnum.Concept)
            {
                JArray references = _propertyValues[propertyName];
                foreach (dynamic reference in references)
                {
                    if (reference.CodeInVS == propertyId)
                        return reference.Label;
                }
                return null;
            }

            // Any other property type returns the raw value cast to string.
            return (string)_propertyValues[propertyName];
        }

        /// <summary>
        /// These three lists fix which properties Diff compares and in what order: initial,
        /// hierarchical, then other. Properties not listed never appear in Diff output.
        /// </summary>
        private static readonly string[] _hieararchichalProperties = new[] { "Parents", "Children", "Ancestors", "LinearizationParent", "LinearizationChildren", "LinearizationAncestors" };
        private static readonly string[] _initialProperties = new[] { "Code", "Title", "FullySpecifiedName", "Definition", "LongDefinition" };
        private static readonly string[] _otherProperties = new[] { "Synonym", "NarrowerTerm", 
            "Inclusion", "Exclusion", "BodySite", "BodySystem", "Histopathology", "SignsAndSymptoms", "InvestigationFindings", "CausalAgents", "CausalMechanisms", "GenomicCharacteristics",
            "Intent", "MechanismOfInjury", "ObjectOrSubstanceProducingInjury", "PlaceOfOccurrence", "ActivityWhenInjured", "SubstanceUse", "AggregatedFoundationEntities" };
        /// <summary>
        /// Parses the previous snapshot with the single-text constructor, so that snapshot has no
        /// ontology or history folder.
        /// </summary>
        internal List<string> DiffSummary(string jsonPrev)
        {
            var scPrev = new SimplifiedConcept(jsonPrev);
            return DiffSummary(scPrev);
        }

        /// <summary>
        /// Emits "+P" for keys only here, "-P" for keys only in scPrev and "~P" for changed values.
        /// Keys in _ignoreInHashCalculation are skipped for additions and changes; the removal loop
        /// at the end does not exclude them.
        /// </summary>
        public List<string> DiffSummary(SimplifiedConcept scPrev)
        {
            List<string> res = new List<string>();
            foreach (var p in PropertyValues.Keys.Except(VersioningExtensionMethods._ignoreInHashCalculation))
            {
                if (scPrev.PropertyValues.ContainsKey(p))
                {
                    // Values are compared by ToString of the whole value, so reordering an array's
                    // items counts as a change.
                    if(PropertyValues[p].ToString() != scPrev.PropertyValues[p].ToString())
                    {
                        // LinearizationSpecs is compared per child property and must be a JObject
                        // on both sides. Example: current keys a, b and previous keys b, c with a
                        // changed b give "+LinearizationSpecs-a", "~LinearizationSpecs-b" and
                        // "-LinearizationSpecs-c".
                        if (p == "LinearizationSpecs")
                        {
                            JObject jobj = PropertyValues[p];
                            foreach (JToken kvp in jobj.Children())
                            {
                                JProperty prop = (JProperty)kvp;
                                string pname = prop.Name;
                                JObject jobj1 = scPrev.PropertyValues[p];
                                JToken val1 = jobj1.GetValue(pname);

                                if (val1 == null)
                                {
                                    res.Add("+" + p + "-" + pname);
                                }
                                else
                                {
                                    string sval = prop.Value.ToString();
                                    string sval1 = val1.ToString();
                                    if (sval!= sval1)
                                    {                                        
                                        res.Add("~" + p + "-" + pname);
                                    }
                                }
                            }
                            foreach (JToken kvp in scPrev.PropertyValues[p].Children())
                            {
                                JProperty prop = (JProperty)kvp;
                                string pname = prop.Name;

                                JToken val = jobj.GetValue(pname);

                                if (val == null)
                                {
                                    res.Add("-" + p + "-" + pname);
                                }
                            }
                        }
                        else
                            res.Add("~" + p);
                    }
                }
                else
                {
                    res.Add("+" + p);
                }
            }

            foreach (var p in scPrev.PropertyValues.Keys.Except(PropertyValues.Keys))
            {
                res.Add("-" + p);
            }

            return res;
        }

        /// <summary>
        /// The instance is the older snapshot and the argument the newer one. As an iterator,
        /// nothing runs until the result is enumerated.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Diff(SimplifiedConcept newerConcept, bool showOnlyModified = false, bool stringifyURIReferences = true)
        {
            var initials = _initialProperties.Concat(_hieararchichalProperties).Concat(_otherProperties);
            foreach (var p in initials)
            {
                string oldp = GetPropertyValue(p, stringifyURIReferences);
                string newp = newerConcept.GetPropertyValue(p, stringifyURIReferences);
                // Properties missing or empty on both sides produce no entry.
                if (oldp == "" && newp == "") continue;
                if (oldp == newp)
                {
                    if (!showOnlyModified)
                    {
                        // Unchanged values are HTML-encoded with newlines turned into <br/>, and
                        // initial properties are wrapped in a multiline div.
                        var val = WebUtility.HtmlEncode(oldp).Replace("\n", "<br/>");
                        if (_initialProperties.Contains(p))
                            val = "<div class='multiline'>" + val + "</div>";
                        yield return new KeyValuePair<string, string>(p, val);
                    }
                    continue;
                }
                else if (p == "Ancestors" || p == "LinearizationAncestors")
                {
                    // Ancestor lists are not compared item by item; the whole old text is shown
                    // deleted and the whole new text inserted.
                    var val = "<div class='old'><del>" + WebUtility.HtmlEncode(oldp).Replace("\n", "<br/>") + "</del></div><div class='new'><ins>" + WebUtility.HtmlEncode(newp).Replace("\n", "<br/>") + "</ins></div><div style='clear:both'></div>";
                    yield return new KeyValuePair<string, string>(p, val);
                }
                else if (_initialProperties.Contains(p))
                {
                    // Initial properties get a word-level diff that splits on space, comma, colon
                    // and semicolon, rendered with diff_prettyHtml.
                    DiffMatchPatch.diff_match_patch _diff = new diff_match_patch();
                    var diffs = _diff.diff_wordMode(oldp, newp, new[] { ' ', ',', ':', ';' });
                    var html = "<div class='multiline'>" + _diff.diff_prettyHtml(diffs) + "</div>";
                    yield return new KeyValuePair<string, string>(p, html);
                }
                else
                {
                    // Other properties are compared as item sets, and each must be stored as an
                    // array or the cast in GetPropertyValues throws. olds and news are lazy, so
                    // each Contains and Except runs GetString again on the items.
                    var olds = GetPropertyValues(p, stringifyURIReferences);
                    var news = newerConcept.GetPropertyValues(p, stringifyURIReferences);
                    string val = "";
                    // Items are listed in the newer order: items also in the old list are plain
                    // and new ones are wrapped in <ins>, then removed items follow in <del>.
                    // Example: old A,B and new B,C give B, <ins>C</ins>, <del>A</del>, each
                    // followed by <br/>.
                    foreach (var ap in news)
                    {
                        if (olds.Contains(ap))
                            val += "<span>" + WebUtility.HtmlEncode(ap) + "</span>";
                        else
                            val += "<ins>" + WebUtility.HtmlEncode(ap) + "</ins>";
                        val += "<br/>";
                    }
                    foreach (var ap in olds.Except(news))
                    {
                        val += "<del>" + WebUtility.HtmlEncode(ap) + "</del>";
                        val += "<br/>";
                    }

                    yield return new KeyValuePair<string, string>(p, val);
                }

            }
        }

        /// <summary>
        /// Returns an empty sequence for a missing property, so every newer item is then marked as
        /// inserted.
        /// </summary>
        private IEnumerable<string> GetPropertyValues(string p, bool stringifyURIReferences)
        {
            if (PropertyValues.ContainsKey(p))
            {
                var ret = (JArray)PropertyValues[p];
                return ret.Select(e => GetString(p, e, stringifyURIReferences));
            }
            else
                return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Turns a value into text. Strings are used as is, arrays are joined with "\n"
        /// recursively, JValues give their Value, and JObjects give Label, or ReferencedEntityId
        /// when Label is blank. Any other shape throws.
        /// </summary>
        private string GetString(string property, dynamic pv, bool stringifyURIReferences)
        {
            var ret = "";
            if (pv is string)
                ret = (string)pv;
            else if (pv is JArray arr)
            {
                ret = String.Join("\n", arr.Select(e => GetString(property, e, stringifyURIReferences)));
            }
            else if (pv is JValue)
                ret = pv.Value;
            else if (pv is JObject)
            {
                IEnumerable<JProperty> props = pv.Properties();
                if (props.Where(p => p.Name == "Label").Any())
                {
                    if (string.IsNullOrWhiteSpace(pv.Label.Value) && props.Where(p => p.Name == "ReferencedEntityId").Any())
                        ret = pv.ReferencedEntityId.Value;
                    else
                        ret = pv.Label.Value;
                }
                else
                    throw new RENLARELException("Unexcpected type!");
            }
            else
            {
                throw new RENLARELException("Unexcpected type!");
            }

            // Leading dashes are hierarchy indentation. They are counted, removed before the URI
            // check and put back at the end.
            var indent = 0;
            foreach (char c in ret)
            {
                if (c == '-') indent++; else break;
            }

            // Trim also removes trailing dashes.
            if (indent > 0) ret = ret.Trim('-');

            if (ret.StartsWith("http://id.who.int"))
            {

                // AggregatedFoundationEntities references are always resolved; others only when
                // stringifyURIReferences is true.
                if (stringifyURIReferences|| property == "AggregatedFoundationEntities")
                {
                    // Resolution order: the URI as a concept in the ontology, then the foundation
                    // URI derived from it, then the history folder's title for _version. Titles
                    // come from the English preferred term.
                    if (_theOntology != null)
                    {
                        var rc = _theOntology.GetConcept(ret);
                        if (rc != null)
                            ret = rc.GetPreferredTerm(Language.EN);
                        else
                        {
                            var tt = ret.GetFoundationURIFromUri();
                            var res = _theOntology.GetConcept(tt);
                            if (res != null)
                                ret = res.GetPreferredTerm(Language.EN);
                            else if(_historyFolder!=null)
                            {
                                try
                                {
                                    // On failure the error is logged and the URI text is kept.
                                    ret = _historyFolder.GetTitleFor(ret, _version);
                                }
                                catch(Exception ex)
                                {
                                    Log.Error(ex,"Exception occurred");
                                }
                            }
                        }
                    }
                    else if (_historyFolder != null)
                    {
                        // Without an ontology, only the history folder can supply a title.
                        try
                        {
                            ret = _historyFolder.GetTitleFor(ret, _version);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Exception occurred");
                        }
                    }
                }
            }

            var strind = new string('-', indent);
            return strind + ret;
        }
    }
}
