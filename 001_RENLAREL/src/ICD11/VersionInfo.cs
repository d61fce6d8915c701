/*
 * Describes one released version: its short and long version strings, its year, its prerelease
 * flag and, for each linearization, the released and prerelease languages. The query members merge
 * languages across linearizations, and the naming methods build PBF data and index file names from
 * these values. ReleasedVersions sets fullList during parsing, linking each version to the others
 * from the same parse so the all-versions index name can list every released version that has a
 * language.
 */
using RENLAREL.Base;
using RENLAREL.NewIndex;
using System;
using System.Collections.Generic;
using System.Linq;
using UtilityClasses;

namespace RENLAREL.ICD11
{
    public class VersionInfo
    {
        /// <summary>
        /// Union merges the released and prerelease languages of all linearizations and drops
        /// duplicates, so a language listed for both ICF and MMS appears once.
        /// </summary>
        public IEnumerable<Language> Languages
        {
            get
            {
                return LinearizationVersionInfos.SelectMany(lvi => lvi.Languages).Union(
                    LinearizationVersionInfos.SelectMany(lvi => lvi.PrereleaseLanguages));
            }
        }

        public IEnumerable<string> LinearizationIds
        {
            get
            {
                return LinearizationVersionInfos.Select(lvi => lvi.LinearizationId);
            }
        }

        public IEnumerable<string> GetLinearizationsForLanguage(Language lang)
        {
            // A linearization is included whether the language is released in it or only a
            // prerelease language.
            return LinearizationVersionInfos.Where(l => l.Languages.Contains(lang) || l.PrereleaseLanguages.Contains(lang)).Select(l=>l.LinearizationId);
        }

        public IEnumerable<Language> GetLanguagesForLinearization(string linId)
        {
            return LinearizationVersionInfos.Where(l=>l.LinearizationId == linId).SelectMany(l=>l.Languages);
        }

        public IEnumerable<Language> GetPrereleaseLanguagesForLinearization(string linId)
        {
            return LinearizationVersionInfos.Where(l=>l.LinearizationId == linId).SelectMany(l=>l.PrereleaseLanguages);
        }

        public IEnumerable<Language> GetAllLanguagesForLinearization(string linId)
        {
            return LinearizationVersionInfos.Where(l=>l.LinearizationId == linId).SelectMany(l=>l.PrereleaseLanguages.Union(l.Languages));
        }

        public string ShortVersion { get; set; }

        public string LongVersion { get; set; }

        public int Year { get; set; }

        public LinearizationVersionInfo[] LinearizationVersionInfos { get; set; }

        public bool IsPrerelease { get; set; }

        /// <summary>
        /// A prerelease version gets no name. Language codes and linearization ids are each sorted
        /// and joined with '-'; for the 2024-01 row the name begins
        /// cloud_2024-01-21_release-icf-mms_, followed by the sorted codes.
        /// </summary>
        public string GetPbfVersionWithAllLanguages()
        {
			if (IsPrerelease)
				return null;

			string lang_part = string.Join("-", Languages.Select(l => l.LanguageCode).OrderBy(l => l));
            string lin_part = string.Join("-", LinearizationIds.OrderBy(l => l)).ToLower();
            return "cloud_" + LongVersion + "_release-" + lin_part + "_" + lang_part;
        }
		
        public string GetPbfVersionInEnglish()
		{
			return GetPbfVersionInEnglishAndAdditionalLanguage(Language.EN);
		}

        /// <summary>
        /// Returns null unless the version has the language, either released or as a prerelease.
        /// For English only en is appended. Otherwise en and the given code are sorted, so a code
        /// that sorts before "en" is placed first.
        /// </summary>
        public string GetPbfVersionInEnglishAndAdditionalLanguage(Language lang)
        {
            if (!Languages.Contains(lang))
                return null;

			string lin_part = string.Join("-", LinearizationIds.OrderBy(l => l)).ToLower();
            
	        if (lang == Language.EN)
				return $"cloud_{LongVersion}_{(IsPrerelease ? $"prerelease-{lin_part}" : $"release-{lin_part}")}_en";
            
			string lang_part = string.Join("-", new List<string>{"en", lang.LanguageCode}.OrderBy(l => l));
			return $"cloud_{LongVersion}_{(IsPrerelease ? $"prerelease-{lin_part}" : $"release-{lin_part}")}_{lang_part}";
        }

        /// <summary>
        /// The linearization part lists only the linearizations that have this language, sorted and
        /// lowercased. The name ends with SingleIndex.SerializationFormatVersion, so a change of
        /// format gives a new file name.
        /// </summary>
        public string GetSingleVersionIndexFileName(Language lang)
        {
            if (!Languages.Contains(lang))
                return null;
            string linearizations = string.Join("-", GetLinearizationsForLanguage(lang).OrderBy(l => l)).ToLower();            
            return "ix_(" + LongVersion + ")_" + "foundation-" +
                linearizations + "_" + lang.LanguageCode + "_" + SingleIndex.SerializationFormatVersion + ".pbf.zip";
        }

		/// <summary>
		/// Appends, each in parentheses, every non-prerelease version in fullList that has the
		/// language, in fullList order; for the built-in table that order is newest first. Requires
		/// fullList to be set, as ParseReleasedVersions does.
		/// </summary>
		public string GetAllVersionsIndexFileName(Language lang)
        {
            if (!Languages.Contains(lang) || IsPrerelease)
                return null;
            string linearizations = string.Join("-", LinearizationIds.OrderBy(l => l)).ToLower();            
            string versions = string.Join("", fullList.Where(vi => !vi.IsPrerelease && vi.Languages.Contains(lang)).Select(vi=>"("+vi.LongVersion+")"));
            return "ix_" + versions + "_" + "foundation-" +
                linearizations + "_" + lang.LanguageCode + "_" + SingleIndex.SerializationFormatVersion + ".pbf.zip";
        }

		/// <summary>
		/// The shared list of all versions from the same parse, including this one. It is assigned
		/// before this entry is added to it.
		/// </summary>
		public List<VersionInfo> fullList;
    }

    public class LinearizationVersionInfo
    {
        public string LinearizationId { get; set; }
        public Language[] Languages { get; set; }
        public Language[] PrereleaseLanguages { get; set; }
    }

}
