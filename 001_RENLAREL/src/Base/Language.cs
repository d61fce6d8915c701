/*
 * Holds a fixed registry of languages, built once in the static constructor and keyed by language
 * code. It hands out the same instance for a given code through GetLanguage and the named static
 * properties, each of which looks its code up on every access. Because the constructor is private,
 * every Language object is one of these registry entries, so reference comparison and the
 * code-based Equals agree for them. IsLatin classifies a language by comparing it against a fixed
 * set of those shared instances.
 */
using System;
using System.Collections.Generic;

namespace RENLAREL.Base
{
    /// <summary>
    /// Equality is by LanguageCode, and GetHashCode hashes the same code, so instances behave as
    /// dictionary or set keys in step with Equals.
    /// </summary>
    public class Language : IEquatable<Language>
    {
        /// <summary>
        /// Keyed by the exact code string with the dictionary's default comparer, so lookups are
        /// case-sensitive: 'zh-Hant' is found, 'zh-hant' is not.
        /// </summary>
        private static readonly Dictionary<String, Language> _languages;

        /// <summary>
        /// Exposes the registry's value collection rather than a copy. Nothing adds to the
        /// dictionary after the static constructor, so it always holds the same entries.
        /// </summary>
        public static IEnumerable<Language> Languages
        {
            get
            {
                return _languages.Values;
            }
        }

        /// <summary>
        /// Runs once, before first use of the type. Dictionary.Add throws on a repeated key, so
        /// adding a code that is already present would make the type initializer fail and every
        /// later use of Language throw TypeInitializationException.
        /// </summary>
        static Language()
        {
            _languages = new Dictionary<string, Language>();

            // Each entry's key equals its own LanguageCode, which keeps
            // GetLanguage(code).LanguageCode equal to code for every registered code.
            _languages.Add("en", new Language("en", "English"));
            _languages.Add("fr", new Language("fr", "French"));
            _languages.Add("ru", new Language("ru", "Russian"));
            _languages.Add("ar", new Language("ar", "Arabic"));
            _languages.Add("es", new Language("es", "Spanish"));
            _languages.Add("zh", new Language("zh", "Chinese"));
            // The only registered code with a suffix beyond two letters. Its property is ZH_HANT,
            // because a hyphen can't appear in an identifier.
            _languages.Add("zh-Hant", new Language("zh-Hant", "Chinese - Traditional"));
            _languages.Add("ja", new Language("ja", "Japanese"));
            _languages.Add("ko", new Language("ko", "Korean"));
            _languages.Add("it", new Language("it", "Italian"));
            _languages.Add("de", new Language("de", "German"));
            _languages.Add("pt", new Language("pt", "Portuguese"));
            _languages.Add("ca", new Language("ca", "Catalan"));
            _languages.Add("tr", new Language("tr", "Turkish"));
            _languages.Add("nl", new Language("nl", "Dutch"));
            _languages.Add("sq", new Language("sq", "Albanian"));
            _languages.Add("hy", new Language("hy", "Armenian"));
            _languages.Add("az", new Language("az", "Azerbaijani"));
            _languages.Add("eu", new Language("eu", "Basque"));
            _languages.Add("bg", new Language("bg", "Bulgarian"));
            _languages.Add("hr", new Language("hr", "Croatian"));
            _languages.Add("cs", new Language("cs", "Czech"));
            _languages.Add("da", new Language("da", "Danish"));
            _languages.Add("et", new Language("et", "Estonian"));
            _languages.Add("fi", new Language("fi", "Finnish"));
            _languages.Add("el", new Language("el", "Greek"));
            _languages.Add("hi", new Language("hi", "Hindi"));
            _languages.Add("he", new Language("he", "Hebrew"));
            _languages.Add("hu", new Language("hu", "Hungarian"));
            _languages.Add("is", new Language("is", "Icelandic"));
            _languages.Add("lt", new Language("lt", "Lithuanian"));
            _languages.Add("lv", new Language("lv", "Latvian"));
            _languages.Add("la", new Language("la", "Latin"));
            _languages.Add("mk", new Language("mk", "Macedonian"));
            _languages.Add("mn", new Language("mn", "Mongolian"));
            _languages.Add("no", new Language("no", "Norwegian"));
            _languages.Add("fa", new Language("fa", "Persian"));
            _languages.Add("pl", new Language("pl", "Polish"));
            _languages.Add("ro", new Language("ro", "Romanian"));
            _languages.Add("sr", new Language("sr", "Serbian"));
            _languages.Add("sk", new Language("sk", "Slovak"));
            _languages.Add("sl", new Language("sl", "Slovene"));
            _languages.Add("sv", new Language("sv", "Swedish"));
            _languages.Add("th", new Language("th", "Thai"));
            _languages.Add("tk", new Language("tk", "Turkmen"));
            _languages.Add("tl", new Language("tl", "Tagalog"));
            _languages.Add("uk", new Language("uk", "Ukrainian"));
            _languages.Add("uz", new Language("uz", "Uzbek"));
            _languages.Add("vi", new Language("vi", "Vietnamese"));
            _languages.Add("af", new Language("af", "Afrikaans"));
            _languages.Add("be", new Language("be", "Belarusian"));
            _languages.Add("bn", new Language("bn", "Bengali"));
            _languages.Add("my", new Language("my", "Burmese"));
            _languages.Add("ka", new Language("ka", "Georgian"));
            _languages.Add("jv", new Language("jv", "Javanese"));
            _languages.Add("kk", new Language("kk", "Kazakh"));
            _languages.Add("lo", new Language("lo", "Lao"));
            _languages.Add("mr", new Language("mr", "Marathi"));
            _languages.Add("ne", new Language("ne", "Nepali"));
            _languages.Add("so", new Language("so", "Somali"));
            _languages.Add("su", new Language("su", "Sundanese"));
            _languages.Add("ta", new Language("ta", "Tamil"));
            _languages.Add("te", new Language("te", "Telugu"));
            _languages.Add("ur", new Language("ur", "Urdu"));
            // Catch-all entry with no named property; reach it with GetLanguage("xx"). It is still
            // included in Languages.
            _languages.Add("xx", new Language("xx", "Unknown"));
        }

        /// <summary>
        /// Private, so instances exist only as the registry entries created above.
        /// </summary>
        private Language(string langCode, string languageName)
        {
            this.LanguageCode = langCode;
            this.LanguageName = languageName;
        }
        /// <summary>
        /// Set only by the constructor. This code is the registry key and the sole basis of Equals
        /// and GetHashCode.
        /// </summary>
        public string LanguageCode
        {
            get;
            private set;
        }
        public string LanguageName
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns true for a fixed list of 22 languages and false for every other language.
        /// </summary>
        public bool IsLatin()
        {
            // The == operator isn't overloaded, so these are reference comparisons. They work
            // because each property returns the single shared instance for its code. Each property
            // access does its own dictionary lookup, so one call may do up to 22 lookups.
            if (this == EN ||
                this == FR ||
                this == ES ||
                this == NL ||
                this == DE ||
                this == TR ||
                this == IT ||
                this == PT ||
                this == NO ||
                this == FI ||
                this == PL ||
                this == SV ||
                this == SK ||
                this == IS ||
                this == HU ||
                this == ET ||
                this == LA ||
                this == CS ||
                this == UZ ||
                this == DA ||
                this == HR ||
                this == CA)
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Like every named property below, this reads the registry on each access instead of
        /// caching, and returns the same instance each time.
        /// </summary>
        public static Language EN
        {
            get
            {
                return GetLanguage("en");
            }
        }
        public static Language FR
        {
            get
            {
                return GetLanguage("fr");
            }
        }

        public static Language AR
        {
            get
            {
                return GetLanguage("ar");
            }
        }

        public static Language RU
        {
            get
            {
                return GetLanguage("ru");
            }
        }



        public static Language ES
        {
            get
            {
                return GetLanguage("es");
            }
        }

        public static Language ZH
        {
            get
            {
                return GetLanguage("zh");
            }
        }

        /// <summary>
        /// Maps to the registry key 'zh-Hant'. The key keeps its mixed case, and the lookup depends
        /// on that case exactly.
        /// </summary>
        public static Language ZH_HANT
        {
            get
            {
                return GetLanguage("zh-Hant");
            }
        }

        public static Language IT
        {
            get
            {
                return GetLanguage("it");
            }
        }

        public static Language KO
        {
            get
            {
                return GetLanguage("ko");
            }
        }
        public static Language JA
        {
            get
            {
                return GetLanguage("ja");
            }
        }

        public static Language DE
        {
            get { return GetLanguage("de"); }
        }

        public static Language PT
        {
            get { return GetLanguage("pt"); }
        }

        public static Language SQ
        {
            get { return GetLanguage("sq"); }
        }

        public static Language HY
        {
            get { return GetLanguage("hy"); }
        }

        public static Language AZ
        {
            get { return GetLanguage("az"); }
        }

        public static Language EU
        {
            get { return GetLanguage("eu"); }
        }

        public static Language BG
        {
            get { return GetLanguage("bg"); }
        }

        public static Language HR
        {
            get { return GetLanguage("hr"); }
        }

        public static Language CS
        {
            get { return GetLanguage("cs"); }
        }

        public static Language DA
        {
            get { return GetLanguage("da"); }
        }

        public static Language ET
        {
            get { return GetLanguage("et"); }
        }

        public static Language FI
        {
            get { return GetLanguage("fi"); }
        }

        public static Language EL
        {
            get { return GetLanguage("el"); }
        }

        public static Language HI
        {
            get { return GetLanguage("hi"); }
        }

        public static Language HE
        {
            get { return GetLanguage("he"); }
        }

        public static Language HU
        {
            get { return GetLanguage("hu"); }
        }

        public static Language IS
        {
            get { return GetLanguage("is"); }
        }

        public static Language LT
        {
            get { return GetLanguage("lt"); }
        }

        public static Language LV
        {
            get { return GetLanguage("lv"); }
        }

        public static Language LA
        {
            get { return GetLanguage("la"); }
        }

        public static Language MK
        {
            get { return GetLanguage("mk"); }
        }

        public static Language MN
        {
            get { return GetLanguage("mn"); }
        }

        public static Language NO
        {
            get { return GetLanguage("no"); }
        }

        public static Language FA
        {
            get { return GetLanguage("fa"); }
        }

        public static Language PL
        {
            get { return GetLanguage("pl"); }
        }

        public static Language RO
        {
            get { return GetLanguage("ro"); }
        }

        public static Language SR
        {
            get { return GetLanguage("sr"); }
        }

        public static Language SK
        {
            get { return GetLanguage("sk"); }
        }

        public static Language SL
        {
            get { return GetLanguage("sl"); }
        }

        public static Language SV
        {
            get { return GetLanguage("sv"); }
        }

        public static Language TH
        {
            get { return GetLanguage("th"); }
        }

        public static Language TK
        {
            get { return GetLanguage("tk"); }
        }

        public static Language TL
        {
            get { return GetLanguage("tl"); }
        }

        public static Language UK
        {
            get { return GetLanguage("uk"); }
        }

        public static Language UZ
        {
            get { return GetLanguage("uz"); }
        }

        public static Language VI
        {
            get { return GetLanguage("vi"); }
        }

        public static Language CA
        {
            get { return GetLanguage("ca"); }
        }

        public static Language TR
        {
            get { return GetLanguage("tr"); }
        }

        public static Language NL
        {
            get { return GetLanguage("nl"); }
        }

        public static Language AF
        {
            get { return GetLanguage("af"); }
        }

        public static Language BE
        {
            get { return GetLanguage("be"); }
        }

        public static Language BN
        {
            get { return GetLanguage("bn"); }
        }

        public static Language MY
        {
            get { return GetLanguage("my"); }
        }

        public static Language KA
        {
            get { return GetLanguage("ka"); }
        }

        public static Language JV
        {
            get { return GetLanguage("jv"); }
        }
        public static Language KK
        {
            get { return GetLanguage("kk"); }
        }
        public static Language LO
        {
            get { return GetLanguage("lo"); }
        }
        public static Language MR
        {
            get { return GetLanguage("mr"); }
        }
        public static Language NE
        {
            get { return GetLanguage("ne"); }
        }
        public static Language SO
        {
            get { return GetLanguage("so"); }
        }
        public static Language SU
        {
            get { return GetLanguage("su"); }
        }
        public static Language TA
        {
            get { return GetLanguage("ta"); }
        }
        public static Language TE
        {
            get { return GetLanguage("te"); }
        }

        public static Language UR
        {
            get { return GetLanguage("ur"); }
        }

        /// <summary>
        /// Typed equality for IEquatable: it compares codes, so two distinct objects with equal
        /// codes would count as equal. A null argument gives false.
        /// </summary>
        public bool Equals(Language l)
        {
            if (l == null)
            {
                return false;
            }
            if (l.LanguageCode == this.LanguageCode)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns the shared instance for an exact, case-sensitive code, or null for an
        /// unregistered code such as 'EN' or 'en-US'. A null code makes TryGetValue throw
        /// ArgumentNullException. Callers that compare the result must handle null.
        /// </summary>
        public static Language GetLanguage(string langCode)
        {
            Language l;

            if (_languages.TryGetValue(langCode, out l))
            {
                return l;
            }

            return null;
        }

        /// <summary>
        /// Consistent with both Equals overloads, because all three use only LanguageCode.
        /// </summary>
        public override int GetHashCode()
        {
            return LanguageCode.GetHashCode();
        }

        /// <summary>
        /// Object equality mirrors Equals(Language): null and non-Language objects give false;
        /// otherwise the codes are compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Parsed as (obj is Language) == false, because 'is' binds tighter than '=='.
            if (obj is Language == false)
            {
                return false;
            }
            if ((obj as Language).LanguageCode == this.LanguageCode)
            {
                return true;
            }
            return false;
        }
    }
}
