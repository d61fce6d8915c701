using ICD10;
using RENLAREL.Base;
using RENLAREL.InMemory;
using System;
using System.IO;
using System.Linq;


namespace RENLAREL.ClaML.ICD10
{
    /// <summary>
    /// Small helper class to create ICD10 version from a ClaML file
    /// </summary>
    public class ICD10Classification : ClaMLClassification
    {

        private ICD10Index? _theICD10Index;
        private readonly string _minorVersion;
        private readonly ILanguageResource _languageResources;

        /// <summary>
        /// Creates a classification from a ClaML-MD file, eventually from an indexFolder containing the Index of ICD10
        /// </summary>
        /// <param name="claMLFile">The fully qualified path to the ClaML file</param>
        /// <param name="indexFolder">The fully qualified path to the Index folder</param>
        /// <param name="loadIndex">Whether to load the index XML file</param>
        /// <param name="enhanceWithAdditionalTerms">Some ICb10 index files could be enhanced with an ihtsdo aux file for Italian</param>
        /// <param name="includeCodeInIndexTerm">Whether to use code in the index term</param>
        public ICD10Classification(string minorVersion, string claMLFile, string indexFolder, ILanguageResource languageResource, bool loadIndex = true, bool enhanceWithAdditionalTerms = true , bool includeCodeInIndexTerm = true )
          :base( claMLFile, 
              "ICD-10 Version:" + minorVersion,
              "ICD10-" + minorVersion, 
              "10", 
              minorVersion, 
              0, 
              ProcessModifiersEnum.NonOptionalOnly, null)
        {

            _languageResources = languageResource;
            _minorVersion = minorVersion;
            if (loadIndex)
            {
                // The Index property allows many values per concept because a code can appear in
                // many index entries.
                AddProperty(new InMemoryProperty("Index", "Index entry", typeof(InMemoryTerm), PropertyCardinalities.Multiple, false, "", false, ""));
                // The index is loaded in the first supported language, which is the language of
                // the main ClaML file.
                LoadIndex(SupportedLanguages.First(), indexFolder , enhanceWithAdditionalTerms, includeCodeInIndexTerm);
            }
        }

        public ICD10Index TheICD10Index
        {
            get
            {
                if (_theICD10Index == null)
                {
                    throw (new RENLARELException("Index not loaded. Run LoadIndex before referring to the index"));
                }
                return _theICD10Index;
            }
        }

        private void LoadIndex(Language lang, string indexFolder , bool enhanceWithAdditionalTerms , bool includeCode=true )
        {            
            _theICD10Index = new ICD10Index(indexFolder, lang,_languageResources, enhanceWithAdditionalTerms, true);
            int totalcount = AllConcepts.Count();
            Console.WriteLine("total classes:" + totalcount.ToString());
            foreach (ICD10IndexItem ii in _theICD10Index.IndexItems)
            {
                var codes = ii.Code;

                foreach (string cod in codes)
                {
                    string code = cod.Trim();
                    if (code != "")
                    {
                        string uriCode = code;
                        // A trailing "+" or "*" (dagger/asterisk marks) is stripped for the
                        // concept lookup but kept in the index text when the code is included.
                        if (code.EndsWith("+") || code.EndsWith("*"))
                            uriCode = code.Replace("*", "").Replace("+", "");
                        InMemoryConcept cl = GetConcept(uriCode) as InMemoryConcept;
                        // Index entries whose code does not match a loaded concept are silently
                        // skipped.
                        if (cl != null)
                        {
                            string cumulText;
                            if (includeCode) cumulText = ii.CumulTextSep + " " + code;
                            else cumulText = ii.CumulTextSep;
                            cl.SetProperty(new InMemoryPropertyValue("Index", this, new InMemoryTerm(lang, cumulText, Guid.NewGuid().ToString(), StringHolder, null, null, true)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads a ClaML File containing the ICD10 tabular list in other language and adds representation to the already loaded classification
        /// </summary>
        /// <param name="clamlFileName">The ClaML file name with its full path</param>
        /// <param name="indexFolder">The index folder containing the index in the other language</param>
        public void LoadOtherLanguageVersion(string clamlFileName , string indexFolder)
        {
            var langsBefore = SupportedLanguages.ToList();
            LoadOtherLanguageVersionFromFile(clamlFileName, null, null, null);
            // Comparing languages before and after the load identifies the added language; loading
            // a language already present, or one adding several, is rejected.
            var newLangs = SupportedLanguages.Except(langsBefore).ToList();
            if (newLangs.Count()!=1)
            {
                throw new RENLARELException("LoadOtherLanguageVersion should add a new language to the Ontology");
            }
            var theNewLang = newLangs.First();
            SetLocalizedShortName(theNewLang, _languageResources.GetText("ICD-10",  theNewLang.LanguageCode) + " "
                + _languageResources.GetText("Version", theNewLang.LanguageCode) 
                + ":" + _minorVersion);
            // Additional terms are never added for other language versions, and the code is always
            // included in the index text.
            LoadIndex(theNewLang, indexFolder, false, true);
        }


        /// <summary>
        /// Gets the corresponding "other residual" for a  category (e.g. "Z00.8") that has one;
        /// The residual is defined as a subclass of the category that has a ".8" ICD10 code.
        /// Returns null if such residual does not exist.
        /// </summary>
        /// <param name="clas">The category having the residual</param>        
        /// <returns>The ".8" residual class</returns>
        public ClaMLClassItem GetOtherResidualFor(ClaMLClassItem clas)
        {
            if (clas.GetPropertyValue("ClassKind").StringValue.TheString == "category")
            {
                // SingleOrDefault throws if more than one child code ends in ".8".
                return clas.Children.Where(c => c.ConceptID.EndsWith(".8")).SingleOrDefault() as ClaMLClassItem;
            }
            return null;
        }

      

        /// <summary>
        /// Gets the corresponding "unspecified residual" for a  category (e.g. "Z00.9") that has one;
        /// The residual is defined as a subclass of the category that has a ".9" ICD10 code.
        /// Returns null if such residual does not exist.
        /// </summary>
        /// <param name="clas">The category having the residual</param>        
        /// <returns>The ".9" residual class</returns>
        public ClaMLClassItem GetUnspecifiedResidualFor(ClaMLClassItem clas)
        {
            if (clas.GetPropertyValue("ClassKind").StringValue.TheString == "category")
            {
                // SingleOrDefault throws if more than one child code ends in ".9".
                return clas.Children.Where(c => c.ConceptID.EndsWith(".9")).SingleOrDefault() as ClaMLClassItem;
            }
            return null;
        }


        public string VersionString { get { return "ICD10-" + _minorVersion; } }

    }
}
