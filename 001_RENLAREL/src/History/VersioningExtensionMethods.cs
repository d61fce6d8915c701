/*
 * Turns ontology concepts into JSON snapshots and keeps a file-based history of them. It also
 * answers version queries by parsing the history file names. JsonSerialize on an ontology visits
 * each traversable concept and builds a key/value dictionary through
 * GetDictionaryForSerialization, AddProperties and AddProperty. It serializes that dictionary with
 * Newtonsoft, hashes a reduced copy with CRC32, and writes a new file only when the hash differs
 * from the newest stored version. Each file name packs the shortened URI, hash, minute-precision
 * version date and a change summary, separated by '#'. GetFileNameInfo parses those names, and the
 * GetVersion* and LastUpdateDate methods read them back, ordered newest first.
 */
using Newtonsoft.Json.Serialization;
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.LinearizationsNS;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace RENLAREL.History
{
    public static class VersioningExtensionMethods
    {
        /// <summary>
        /// Properties that AddProperties skips. Title is listed here because
        /// GetDictionaryForSerialization adds it explicitly near the top of every concept
        /// dictionary.
        /// </summary>
        internal static string[] _ignoredProperties = { "Title", "DisplayStatus", "InvolvedTAGs", "PrimaryTAG", "ClaMLKind", "CodeInVS", "VSName", "Errors", "Note", "CodingHint", "SortingLabel" };
        /// <summary>
        /// Keys removed before hashing, so a change only in the date, the change placeholder or the
        /// codes leaves the hash, and therefore the stored version, unchanged.
        /// </summary>
        internal static string[] _ignoreInHashCalculation = { "LastUpdateDate", "WhatsChanged", "Code", "ICD10Code" };
        /// <summary>
        /// Property names compared with a version's change entries, after their leading '~', '+' or
        /// '-' marker is trimmed, to decide whether an underlying entity's change counts for a
        /// linearization concept.
        /// </summary>
        internal static string[] _linearizationAffectingProperties = { "Definition", "LongDefinition", "Inclusion", "Exclusion", "NarrowerTerm", "Synonym", "FullySpecifiedName" };

        /// <summary>
        /// Label and Id are always written. AlternativeLabel and ReferencedEntityId are only added
        /// when non-empty, so empty values appear as missing keys rather than empty strings.
        /// </summary>
        private static Dictionary<string, string> GetDictionaryForSerialization(ITerm term)
        {
            var d = new Dictionary<string, string>
            {
                { "Label", term.Label },
                { "Id", term.Id }
            };
            if (!string.IsNullOrEmpty(term.AlternativeLabel))
                d.Add("AlternativeLabel", term.AlternativeLabel);
            if (!string.IsNullOrEmpty(term.ReferencedEntityId))
                d.Add("ReferencedEntityId", term.ReferencedEntityId);
            return d;
        }
        /// <summary>
        /// Builds the dictionary that becomes a concept's JSON. Its key order and value order must
        /// be stable between runs, because the CRC32 hash computed from it decides whether a new
        /// history file is written.
        /// </summary>
        private static Dictionary<string, object> GetDictionaryForSerialization(IConcept con, Language lang)
        {
            var d = new Dictionary<string, object>
            {
                { "Id", con.URI },
                { "LastUpdateDate", con.TheOntology.Date },
                { "WhatsChanged", "~#~" }
            };
            AddProperty(con, lang, d, con.TheOntology.GetProperty("Title"));

            string parentName = "Parents";
            string childrenName = "Children";
            string ancestorsName = "Ancestors";
            // Linearization concepts store their hierarchy under different key names, so a
            // foundation concept and a linearization concept with the same relations still produce
            // different JSON.
            if (con is ILinearizationConcept)
            {
                parentName = "LinearizationParent";
                childrenName = "LinearizationChildren";
                ancestorsName = "LinearizationAncestors";
            }

            // Sorting by URI keeps the JSON, and thus the hash, independent of the order in which
            // the ontology returns parents and children.
            d.Add(parentName, con.Parents.OrderBy(p => p.URI).Select(p => p.URI));
            d.Add(childrenName, con.Children.OrderBy(p => p.URI).Select(p => p.URI));


            var separator = new string[] { "\r\n" };
            // The ancestors text is one entry per line. Splitting on CRLF with RemoveEmptyEntries
            // turns it into an array without blank items.
            d.Add(ancestorsName, con.AncestorsAsText().Split(separator, StringSplitOptions.RemoveEmptyEntries));


            var cla = con as ILinearizationConcept;
            // Linearization concepts get only their code and linked foundation entities. They do
            // not get the ontology's general properties.
            if (cla != null)
            {
                d.Add("Code", cla.TheCode);
                var linCount = cla.LinkedFoundationEntities.Select(c => c.URI);
                var linCount2 = linCount.Count();

                d.Add("AggregatedFoundationEntities", ((ILinearizationConcept)con).LinkedFoundationEntities.Select(c => c.URI));
            }
            else
            {
                // Non-linearization concepts get every property not in _ignoredProperties.
                AddProperties(con, lang, d);
                var lcon = con as ILinearizableConcept;
                if (lcon != null)
                {
                    // The cast assumes that a linearizable concept always belongs to a
                    // linearizable ontology. Any other ontology type would throw
                    // InvalidCastException here.
                    var ont = (ILinearizableOntology)con.TheOntology;

                    var lindDictionary = new Dictionary<string, Dictionary<string, object>>();
                    foreach (var lind in ont.Linearizations)
                    {
                        var spec = lcon.GetLinearizationSpec(lind.LinearizationID);
                        // Linearizations without a spec for this concept are left out entirely
                        // rather than written as empty entries.
                        if (spec != null)
                        {
                            var linDict = new Dictionary<string, object>();
                            linDict.Add("IsIntheLinearization", spec.IsIntheLinearization);
                            if (spec.LinearizationParentID != null)
                                linDict.Add("LinearizationParentID", spec.LinearizationParentID);
                            linDict.Add("IsGrouping", spec.IsGrouping);
                            if (spec.DeclaredLinearizationParentID != null)
                                linDict.Add("DeclaredLinearizationParentID", spec.DeclaredLinearizationParentID);
                            // The stored key renames the linearization id, e.g. an id containing
                            // "Specialty_Linearization" is written under the same id with
                            // "Specialty_Adaptation" in its place.
                            var linIndName = lind.LinearizationID.Replace("Specialty_Linearization", "Specialty_Adaptation");
                            lindDictionary.Add(linIndName, linDict);
                        }
                    }
                    d.Add("LinearizationSpecs", lindDictionary);
                }

            }

            return d;
        }
        private static void AddProperties(IConcept con, Language lang, Dictionary<string, object> dict)
        {
            // Filtering out ignored properties and ordering by PropertyID keeps key order stable
            // for hashing.
            foreach (var p in con.TheOntology.Properties.Where(p => !_ignoredProperties.Contains(p.PropertyID)).OrderBy(p => p.PropertyID))
            {
                AddProperty(con, lang, dict, p);
            }
        }
        /// <summary>
        /// Adds one property's value(s) to dict. The shape depends on cardinality: single-valued
        /// properties give one object or string, while all others give an array. Term, Concept and
        /// SimpleString property types are handled, and any other type adds nothing.
        /// </summary>
        private static void AddProperty(IConcept con, Language lang, Dictionary<string, object> dict, IProperty p)
        {
            if (p.PropertyCardinality == PropertyCardinalities.Single
                || p.PropertyCardinality == PropertyCardinalities.SinglePerLanguage)
            {
                var pn = p.PropertyID;
                // Only single-valued keys lose a trailing "Property" suffix (8 characters), e.g.
                // "XProperty" becomes "X". Multi-valued keys keep the full PropertyID.
                if (pn.EndsWith("Property"))
                {
                    pn = pn.Substring(0, pn.Length - 8);
                }

                if (p.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                {
                    var pv = con.GetPropertyValue(p.PropertyID, lang);
                    // A term with an empty label is treated as absent and no key is added.
                    if (pv != null && pv.TermValue.Label != "")
                    {
                        dict.Add(pn, GetDictionaryForSerialization(pv.TermValue));
                    }
                }
                else if (p.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                {


                    var pv = con.GetPropertyValue(p.PropertyID);
                    if (pv != null && pv.ConceptValueId != "")
                    {
                        var c = con.TheOntology.GetConcept(pv.ConceptValueId);
                        if (c != null)
                        {

                            // A concept value is written only when the target concept has both
                            // CodeInVS and VSName. Otherwise the property is omitted.
                            var cc = c.GetPropertyValue("CodeInVS");
                            var cn = c.GetPropertyValue("VSName");
                            if (cc != null && cn != null)
                            {
                                var d = new Dictionary<string, string>
                                {
                                    { "Label", c.GetPreferredTerm(lang) },
                                    { "VSName", c.GetPropertyValue("VSName").StringValue.TheString },
                                    { "CodeInVS", c.GetPropertyValue("CodeInVS").StringValue.TheString }
                                };

                                dict.Add(pn, d);
                            }
                        }
                    }
                }
                else if (p.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                {
                    var pv = con.GetPropertyValue(p.PropertyID);
                    if (pv != null && pv.StringValue.TheString != "")
                    {

                        dict.Add(pn, pv.StringValue.TheString);
                    }
                }
            }
            else
            {
                if (p.GetPropertTypeEnum() == PropertyTypeEnum.Term)
                {
                    var vals = con.GetPropertyValues(p.PropertyID, lang);
                    if (vals.Any())
                    {
                        // The key is added whenever any value exists, even if the filter then
                        // removes all of them, which yields an empty JSON array. A term survives
                        // the filter if it has either a label or a referenced entity id.
                        dict.Add(p.PropertyID,
                            vals
                            .Where(pv => !string.IsNullOrEmpty(pv.TermValue.Label) || (!string.IsNullOrEmpty(pv.TermValue.ReferencedEntityId)))
                            .Select(pv => GetDictionaryForSerialization(pv.TermValue)));
                    }
                }
                else if (p.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
                {
                    var vals = con.GetPropertyValues(p.PropertyID);
                    if (vals.Any())
                    {
                        // Ids that do not resolve to a concept are dropped. Unlike the term and
                        // string branches, the key is only added when at least one value
                        // qualifies.
                        var concepts = vals.Select(pv => con.TheOntology.GetConcept(pv.ConceptValueId)).Where(c => c != null);
                        var list = new List<Dictionary<string, string>>();
                        foreach (var c in concepts)
                        {
                            var d = new Dictionary<string, string>();
                            var cc = c.GetPropertyValue("CodeInVS");
                            var cn = c.GetPropertyValue("VSName");
                            if (cc != null && cn != null)
                            {
                                d.Add("Label", c.GetPreferredTerm(lang));
                                d.Add("CodeInVS", c.GetPropertyValue("CodeInVS").StringValue.TheString);
                                d.Add("VSName", c.GetPropertyValue("VSName").StringValue.TheString);
                                list.Add(d);
                            }
                        }
                        if (list.Any())
                            dict.Add(p.PropertyID, list);
                    }
                }
                else if (p.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
                {
                    var vals = con.GetPropertyValues(p.PropertyID);
                    if (vals.Any())
                    {
                        // Empty strings are filtered out. As in the term branch, the key is still
                        // added when every value was empty.
                        dict.Add(p.PropertyID,
                            vals
                            .Where(pv => pv.StringValue.TheString != "")
                            .Select(pv => pv.StringValue.TheString));
                    }
                }

            }
        }

        /// <summary>
        /// Returns both the full indented JSON and a CRC32 hash. The hash is computed over a second
        /// serialization that omits the _ignoreInHashCalculation keys. A null language defaults to
        /// English.
        /// </summary>
        public static JsonConcept JsonSerialize(this IConcept con, Language lang = null)
        {
            if (lang == null) lang = Language.EN;

            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            var jw = new Newtonsoft.Json.JsonTextWriter(sw);

            var jsSettings = new Newtonsoft.Json.JsonSerializerSettings();
            jsSettings.Formatting = Newtonsoft.Json.Formatting.Indented;
            var serializer = Newtonsoft.Json.JsonSerializer.Create(jsSettings);

            var bef = GetDictionaryForSerialization(con, lang);

            serializer.Serialize(jw, bef);
            jw.Flush();

            var res = new JsonConcept { TheJson = sb.ToString() };
            // The same writer is reused for the second serialization, so the builder must be
            // emptied first or the hash would cover both documents.
            sb.Clear();

            // A copy of the dictionary without the ignored keys. The values are the same objects,
            // so the remaining fields serialize exactly as in the full JSON.
            var remainingStuff = bef.Where(e => !_ignoreInHashCalculation.Contains(e.Key)).ToDictionary(x => x.Key, x => x.Value);

            serializer.Serialize(jw, remainingStuff);
            var mem = new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));

            // The CRC32 of the UTF-8 bytes of the reduced JSON becomes the version's identity in
            // its file name.
            uint compressed = Force.Crc32.Crc32Algorithm.Compute(Encoding.UTF8.GetBytes(sb.ToString()));
            res.TheHash = compressed;
            return res;
        }
        /// <summary>
        /// Writes one history file per concept whose content hash differs from its newest stored
        /// version. Files go to outputFolder/&lt;subfolder&gt;, and the output folder is created if
        /// needed.
        /// </summary>
        public static void JsonSerialize(this IOntology ont, string outputFolder, Language lang = null)
        {
            // Cache of parsed file names per subfolder. Each subfolder is read from disk once and
            // then extended in memory as files are written.
            var umbrellaDicts = new Dictionary<string, List<FileNameInfo>>();
            if (lang == null) lang = Language.EN;
            if (!Directory.Exists(outputFolder)) Directory.CreateDirectory(outputFolder);
            var count = ont.TraversableConcepts().Count();
            var done = 0;
            foreach (var con in ont.TraversableConcepts())
            {
                done++;
                // The carriage return rewrites the same console line with the integer percentage
                // done.
                Console.Write("\r{00}%", done * 100 / count);

                // Only URIs under this base are stored, because file names abbreviate exactly this
                // prefix as "@" and GetId expands it back.
                if (!con.ConceptID.StartsWith("http://id.who.int/"))
                {
                    Log.Warning("Incorrect Id:" + con.TheOntology.Date.ToString() + " " + con.ConceptID);
                    continue;
                }

                var umbrella = GetSubFolder(con.URI);
                var theFolder = outputFolder + "/" + GetSubFolder(con.URI);

                if (!umbrellaDicts.ContainsKey(umbrella))
                {
                    if (!Directory.Exists(theFolder)) Directory.CreateDirectory(theFolder);
                    var folderContent = new DirectoryInfo(theFolder);
                    var dictContents = folderContent.GetFiles().Select(fi => GetFileNameInfo(fi.Name)).ToList();
                    umbrellaDicts.Add(umbrella, dictContents);
                }
                // A concept's versions are found by filtering this cached list on the exact Id.
                var umbrellaDictionary = umbrellaDicts[umbrella]; //entry contains files for concept that has the same beginning as concept.URI


                var res = con.JsonSerialize(lang);

                //find the latest version of the concept stored in the archive
                FileNameInfo latest = null;
                // If the newest stored version of this concept already has the same hash, nothing
                // is written. An identical hash found only on an older version still leads to a
                // new file.
                if (umbrellaDictionary.Any())
                {
                    var thingsThatExist = umbrellaDictionary.Where(f => f.Id == con.URI)
                        .OrderByDescending(f => f.Version);
                    if (thingsThatExist.Any())
                    {
                        latest = thingsThatExist.First();
                        var alreadyThere = umbrellaDictionary.Where(f => f.Id == con.URI && f.Hash == res.TheHash);
                        if (alreadyThere.Select(fni=>fni.FullName).Contains(latest.FullName)) //no changes in this version
                            continue;
                    }

                }

                var changeString = string.Empty;
                var summaryString = string.Empty;
                // With no earlier file, the change list is just a marker naming an initial
                // version. It gets a "~" prefix and is compressed for the file name.
                if (latest == null)
                {
                    string title;
                    if (con is ILinearizationConcept)
                        title = "InitialVersionInLinearization";
                    else
                        title = "InitialVersion";
                    changeString = title;
                    summaryString = "~" + IdCompression.GetCompressed(title);
                }
                else
                {
                    // The newest stored file is diffed against the freshly serialized JSON to list
                    // what changed.
                    var latestVersionFileContents = System.IO.File.ReadAllText(theFolder + "/" + latest.FullName + ".json");
                    var ec = new SimplifiedConcept(res.TheJson);
                    var summary = ec.DiffSummary(latestVersionFileContents);
                    summaryString = "";
                    changeString = String.Join(",", summary);
                    // Each summary entry is a one-character marker followed by a name. The name is
                    // replaced by its IdCompression form when one exists, keeping file names
                    // short.
                    foreach (var c in summary)
                    {
                        var t = c.Substring(1, c.Length - 1);
                        var id = IdCompression.GetCompressed(t);
                        if (id != null)
                            summaryString = summaryString + c[0] + id + ",";
                        else
                            summaryString = summaryString + c + ",";
                    }
                    // Removes the trailing comma left by the loop.
                    summaryString = summaryString.Substring(0, summaryString.Length - 1);
                }

                // The change placeholder is filled only now, because the diff needs the JSON
                // produced before it.
                var fileContents = res.TheJson.Replace("~#~", changeString);
                var fileName = GetFileNameHeader(con.URI) + "#" + res.TheHash.ToString() + "#" + GetVersionStringFromDate(con.TheOntology.Date) + "#" + summaryString + ".json";
                var fileNameFull = theFolder + "/" + fileName;
                File.WriteAllText(fileNameFull, fileContents);

                var fileNameInfo = GetFileNameInfo(fileName);

                // Appending the new file lets a later concept in the same run find it in the
                // cache.
                umbrellaDictionary.Add(fileNameInfo);




            }
        }

        /// <summary>
        /// Minute precision, e.g. 2020-03-05 14:07 gives "2020-03-05-14-07". Two ontology dates
        /// within the same minute give the same version string.
        /// </summary>
        public static string GetVersionStringFromDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd-HH-mm");
        }
        /// <summary>
        /// Reads fixed positions of the format above: year 0–3, month 5–6, day 8–9, hour 11–12,
        /// minute 14–15. Seconds are always zero.
        /// </summary>
        public static DateTime GetDateFromVersionString(string version)
        {
            var year = Convert.ToInt32(version.Substring(0, 4));
            var month = Convert.ToInt32(version.Substring(5, 2));
            var day = Convert.ToInt32(version.Substring(8, 2));
            var hr = Convert.ToInt32(version.Substring(11, 2));
            var min = Convert.ToInt32(version.Substring(14, 2));
            return new DateTime(year, month, day, hr, min, 0);
        }
        /// <summary>
        /// Markers stripped from change entries before they are compared with
        /// _linearizationAffectingProperties.
        /// </summary>
        private static readonly char[] _toBeTrimmed = new char[] { '~', '+', '-' };
        /// <summary>
        /// Parses a history file name. The last 5 characters (".json") are removed, and the rest is
        /// split on '#' into header, hash, version and changes. A change entry shorter than 2
        /// characters or not starting with '~', '+' or '-' throws. Compressed names are expanded,
        /// and the marker is kept.
        /// </summary>
        public static FileNameInfo GetFileNameInfo(string fileName)
        {
            fileName = fileName.Substring(0, fileName.Length - 5);
            var sr = fileName.Split('#');
            var res = new FileNameInfo
            {
                FullName = fileName,
                Id = GetId(sr[0]), //html-like shorter version of URI
                Hash = Convert.ToUInt32(sr[1]),
                Version = sr[2]
            };
            var changes = sr[3].Split(',').ToList();
            var uncompressedChanges = new List<string>();
            foreach (var c in changes)
            {
                if (c.Length <= 1 || (c[0] != '~' && c[0] != '+' && c[0] != '-'))
                    throw new RENLARELException("Error! in file name. The changes should be at least 2 characters each!");
                var term = c.Substring(1, c.Length - 1);
                var unc = IdCompression.GetUncompressed(term);
                if (unc != null)
                    uncompressedChanges.Add(c[0] + unc);
                else
                    uncompressedChanges.Add(c);
            }
            res.Changes = uncompressedChanges;



            return res;
        }

        /// <summary>
        /// Picks the three-character subfolder from the URI's tail. For ".../123456/other" and
        /// ".../123456/unspecified", the offsets skip the suffix and one separator, so both map to
        /// "456", the same folder as ".../123456".
        /// </summary>
        private static string GetSubFolder(string uri)
        {
            if (uri.EndsWith("other"))
                return uri.Substring(uri.Length - 9, 3);
            if (uri.EndsWith("unspecified"))
                return uri.Substring(uri.Length - 15, 3);
            return uri.Substring(uri.Length - 3, 3);
        }

        private static string GetFileNameHeader(string uri)
        {
            return uri.Replace("http://id.who.int/", "@").Replace("/", "_");
        }

        private static string GetId(string fnHeader)
        {
            //shortened URIs.
            return fnHeader.Replace("@", "http://id.who.int/").Replace("_", "/");
        }

        public static IEnumerable<FileNameInfo> GetVersions(string historyFolder, string uri)
        {
            var folder = historyFolder + "/" + GetSubFolder(uri);
            var fileName = GetFileNameHeader(uri);
            var folderContent = new DirectoryInfo(folder);
            var dictContents = folderContent.GetFiles(fileName + "*").Select(fi => GetFileNameInfo(fi.Name));
            return dictContents.Where(f => f.Id == uri).OrderByDescending(f => f.TheDate);
        }
        public static IEnumerable<FileNameInfo> GetVersions(this IConcept con, string historyFolder)
        {
            return GetVersions(historyFolder, con.URI);
        }
        public static string GetVersionNameBefore(this string historyFolder, string uri, string version)
        {
            return GetVersionNameBefore(historyFolder, uri, GetDateFromVersionString(version));
        }
        /// <summary>
        /// Returns the newest version strictly earlier than date. If none exists, it throws
        /// PreviousVersionDoesNotExistException.
        /// </summary>
        public static string GetVersionNameBefore(this string historyFolder, string uri, DateTime date)
        {
            var history = GetVersions(historyFolder, uri);
            foreach (var f in history)
                if (f.TheDate < date)
                    return f.Version;
            throw new PreviousVersionDoesNotExistException("No previous version exists");
        }
        public static string GetVersionNameAtOrBefore(this string historyFolder, string uri, string version)
        {
            return GetVersionNameAtOrBefore(historyFolder, uri, GetDateFromVersionString(version));
        }
        /// <summary>
        /// Same as GetVersionNameBefore, but a version dated exactly at date also qualifies.
        /// </summary>
        public static string GetVersionNameAtOrBefore(this string historyFolder, string uri, DateTime date)
        {
            var history = GetVersions(historyFolder, uri);
            foreach (var f in history)
                if (f.TheDate <= date)
                    return f.Version;
            throw new PreviousVersionDoesNotExistException("No previous version exists");
        }
        /// <summary>
        /// Returns the newest stored version string, or null when the concept has no history files.
        /// </summary>
        public static string GetLatestVersionName(this string historyFolder, string uri)
        {
            var history = GetVersions(historyFolder, uri).ToList();
            if (history.Any())
                return history.First().Version;
            else
                return null;
        }
        /// <summary>
        /// Finds the file for an exact uri and version. The glob narrows the search, and the Id and
        /// Version checks confirm the match. Returns null if there is no such file.
        /// </summary>
        private static string GetFileNameFor(string historyFolder, string uri, string version)
        {
            var folder = historyFolder.TrimEnd('\\').TrimEnd('/') + "/" + GetSubFolder(uri);
            var folderContent = new DirectoryInfo(folder);
            var fileName = GetFileNameHeader(uri) + "#*" + version + "#*";
            var contents = folderContent.GetFiles(fileName).Select(fi => GetFileNameInfo(fi.Name));
            var resource = contents.Where(f => f.Id == uri).Where(f => f.Version == version).FirstOrDefault();
            if (resource == null)
                return null;
            return historyFolder + "/" + GetSubFolder(uri) + "/" + resource.FullName + ".json";
        }
        /// <summary>
        /// Returns the raw stored JSON, or null when the version is not found.
        /// </summary>
        public static string GetJsonFor(this string historyFolder, string uri, string version)
        {
            var filename = GetFileNameFor(historyFolder, uri, version);
            if (filename == null) return null;
            return File.ReadAllText(filename);
        }
        /// <summary>
        /// Resolves version to the newest stored version at or before it, then reads Title.Label
        /// from that JSON. It throws if no such version exists.
        /// </summary>
        public static string GetTitleFor(this string historyFolder, string uri, string version)
        {
            var latestReallyExisingVersion = GetVersionNameAtOrBefore(historyFolder, uri, version);

            var jsonContent = VersioningExtensionMethods.GetJsonFor(historyFolder, uri, latestReallyExisingVersion);

            var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonContent);
            // Title was written by AddProperty as a term object, so its Label is reached
            // dynamically through the deserialized JSON object.
            return ((dynamic)deserialized["Title"]).Label.Value;
        }

        /// <summary>
        /// Returns the date of the concept's newest stored version. If the concept has no history,
        /// it logs an error and returns the current time. For non-residual linearization concepts,
        /// a later change to the underlying entity also counts, but only if that change touches one
        /// of _linearizationAffectingProperties.
        /// </summary>
        public static DateTime LastUpdateDate(string historyFolder, IConcept concept)
        {
            var firstversion = VersioningExtensionMethods.GetVersions(historyFolder, concept.URI).FirstOrDefault();
            if (firstversion == null)
            {
                Log.Error("Couldn't find the concept in history" + concept.URI);
                return DateTime.Now;
            }
            if (concept is ILinearizationConcept lc)
            {
                if (lc.IsResidualOther || lc.IsResidualUnspecified)
                    return firstversion.TheDate;

                var underlying = lc.TheConcept;
                //select changes that affect linearizations of the underlying class
                var changes = VersioningExtensionMethods.GetVersions(historyFolder, underlying.URI).Where(fc => fc.Changes.Select(c => c.TrimStart(_toBeTrimmed)).Intersect(_linearizationAffectingProperties).Any());

                if (changes.Any())
                {
                    // The later of the two dates wins, e.g. an own version in 2020 and a
                    // definition change on the underlying entity in 2021 give the 2021 date.
                    if (firstversion.TheDate < changes.First().TheDate)
                        return changes.First().TheDate;
                    else
                        return firstversion.TheDate;
                }
                else
                    return firstversion.TheDate;
            }
            else
                return firstversion.TheDate;
        }


    }
}
