using System;
using System.Text.Json;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using Lucene.Net.Search;
using RENLAREL.Contributions;
using RENLAREL.PostCoordination;

namespace RENLAREL.ICD11
{
    public static class DefaultResidualTranslations
    {
        /// <summary>
        /// Picks the "other specified" template for the given language. Some languages return a
        /// fixed placeholder that ignores the title. Any language not listed gets the title
        /// followed by a not-supported marker.
        /// </summary>
        public static string GetDefaultOtherSpecified(Language lang, string title)
        {
            //Note that we we do not manipulate the input title in any way here. 
            //Any lower casing, pluralization, addition of quotes, etc will have to be done 
            //by the callee of this method.

            if (lang == Language.EN)
                return GetDefaultOtherSpecifiedEN(title);
            else if (lang == Language.FR)
                return GetDefaultOtherSpecifiedFR(title);
            else if (lang == Language.ES)
                return GetDefaultOtherSpecifiedES(title);
            else if (lang == Language.ZH)
                return GetDefaultOtherSpecifiedZH(title);
            else if (lang == Language.JA)
                return GetDefaultOtherSpecifiedJA(title);
            else if (lang == Language.KO)
                return GetDefaultOtherSpecifiedKO(title);
            else if (lang == Language.TH)
                return GetDefaultOtherSpecifiedTH(title);
            else if (lang == Language.CA)
                return GetDefaultOtherSpecifiedCA(title);
            else if (lang == Language.IT)
                return GetDefaultOtherSpecifiedIT(title);
            else if (lang == Language.TR)
                return GetDefaultOtherSpecifiedTR(title);
            else if (lang == Language.DE)
                return GetDefaultOtherSpecifiedDE(title);
            else if (lang == Language.AR)
                return GetDefaultOtherSpecifiedAR(title);
            else if (lang == Language.RU)
                return GetDefaultOtherSpecifiedRU(title);
            else if (lang == Language.PT)
                return GetDefaultOtherSpecifiedPT(title);
            else if (lang == Language.SV)
                return GetDefaultOtherSpecifiedSV(title);
            else if (lang == Language.NO)
                return GetDefaultOtherSpecifiedNO(title);
            else if (lang == Language.NL)
                return GetDefaultOtherSpecifiedNL(title);
            else
                return NotSupportedOtherResidual(title);
        }
        private static string NotSupportedOtherResidual(string title)
        {
            return title + "_residuals are not supported in this language yet";
        }
        /// <summary>
        /// Picks the "unspecified" template for the given language. Most templates append a suffix,
        /// but ZH puts a prefix in front of the title. Languages not listed get the same
        /// not-supported marker as above.
        /// </summary>
        public static string GetDefaultUnspecified(Language lang, string title /*if this is a grouping title, then normally give only the text without the term(s)*/)
        {
                //The title is normally NOT a preferred term. It is expected to be plural and in lower case.
                //The title may also end with (disease).
            if (lang == Language.EN)
                return GetDefaultUnspecifiedEN(title);
            else if (lang == Language.FR)
                return GetDefaultUnspecifiedFR(title);
            else if (lang == Language.ES)
                return GetDefaultUnspecifiedES(title);
            else if (lang == Language.ZH)
                return GetDefaultUnspecifiedZH(title);
            else if (lang == Language.JA)
                return GetDefaultUnspecifiedJA(title);
            else if (lang == Language.KO)
                return GetDefaultUnspecifiedKO(title);
            else if (lang == Language.TH)
                return GetDefaultUnspecifiedTH(title);
            else if (lang == Language.CA)
                return GetDefaultUnspecifiedCA(title);
            else if (lang == Language.IT)
                return GetDefaultUnspecifiedIT(title);
            else if (lang == Language.TR)
                return GetDefaultUnspecifiedTR(title);
            else if (lang == Language.DE)
                return GetDefaultUnspecifiedDE(title);
            else if (lang == Language.AR)
                return GetDefaultUnspecifiedAR(title);
            else if (lang == Language.RU)
                return GetDefaultUnspecifiedRU(title);
            else if (lang == Language.PT)
                return GetDefaultUnspecifiedPT(title);
            else if (lang == Language.SV)
                return GetDefaultUnspecifiedSV(title);
            else if (lang == Language.NO)
                return GetDefaultUnspecifiedNO(title);
            else if (lang == Language.NL)
                return GetDefaultUnspecifiedNL(title);
			else
				return NotSupportedUnspecifiedResidual(title);
		}
		private static string NotSupportedUnspecifiedResidual(string title)
		{
			return title + "_residuals are not supported in this language yet";
		}

		private static string GetDefaultOtherSpecifiedEN(string title)
        {
			//Convert to lowercase first, because these messages were developed for inclusion in foundation export, where all titles are lower case.
			return "Other specified " + LowerCaseFirstChar(title);
        }
		private static string GetDefaultUnspecifiedEN(string title)
        {
			//Here we add the suffix ", unspecified" to the title as is.
			//The title should be lower case, but that should be done by the application code, and not within this method.
			//The reasons for returning only the text and not handling the insertion is that the suffix could be inserted at different 
			//places depending on the context where the grouping takes place. Therefore we do not handle this here.
			return title + ", unspecified";
        }
		private static string GetDefaultOtherSpecifiedFR(string title)
        {
			//Convert to lowercase first, because these messages were developed for inclusion in foundation export, where all titles are lower case.
			return "Autres " + LowerCaseFirstChar(title);
        }
		private static string GetDefaultUnspecifiedFR(string title)
        {
			//Here we add the suffix ", unspecified" to the title as is.
            //The title should be lower case, but that should be done by the application code, and not within this method.
            //The reasons for returning only the text and not handling the insertion is that the suffix could be inserted at different 
            //places depending on the context where the grouping takes place. Therefore we do not handle this here.
            return title + ", sans précision";
        }

        private static string GetDefaultOtherSpecifiedPT(string title)
        {
                    return "[No translation available][Residual translation rule not defined]";
        }
        private static string GetDefaultUnspecifiedPT(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }

        private static string GetDefaultOtherSpecifiedRU(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }
        private static string GetDefaultUnspecifiedRU(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }

        private static string GetDefaultOtherSpecifiedAR(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }
        private static string GetDefaultUnspecifiedAR(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }

        private static string GetDefaultOtherSpecifiedDE(string title)
        {
            // Unlike EN, FR, ES, SV and NL, the title is used unchanged here, with no lower-casing
            // of its first letter.
            return "Sonstige näher bezeichnete " + title;
        }
        private static string GetDefaultUnspecifiedDE(string title)
        {
            return title + ", nicht näher bezeichnet";
        }

        private static string GetDefaultOtherSpecifiedTR(string title)
        {
            // The "other" wording goes in as a suffix, and the title keeps its case.
            return title + ", diğer";
        }
        private static string GetDefaultUnspecifiedTR(string title)
        {
            return title + ", tanımlanmamış";
        }

        private static string GetDefaultOtherSpecifiedIT(string title)
        {
                    return "[No translation available][Residual translation rule not defined]";
        }
        private static string GetDefaultUnspecifiedIT(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }

        private static string GetDefaultOtherSpecifiedCA(string title)
        {
                    return "[No translation available][Residual translation rule not defined]";
        }
        private static string GetDefaultUnspecifiedCA(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }

        private static string GetDefaultOtherSpecifiedTH(string title)
        {
            // The qualifier is appended to the title rather than placed in front of it, and there
            // is no separating comma.
            return title + " ที่ระบุรายละเอียดเป็นแบบอื่น";
        }
        private static string GetDefaultUnspecifiedTH(string title)
        {
			//Here we add the suffix ", unspecified" to the title as is.
			//The title should be lower case, but that should be done by the application code, and not within this method.
			//The reasons for returning only the text and not handling the insertion is that the suffix could be inserted at different 
			//places depending on the context where the grouping takes place. Therefore we do not handle this here.
            return title + ", ไม่ระบุรายละเอียด";
        }

        private static string GetDefaultOtherSpecifiedKO(string title)
        {
                    return "[No translation available][Residual translation rule not defined]";
        }
		private static string GetDefaultUnspecifiedKO(string title)
		{
                    return "[No translation available][Residual translation rule not defined]";
        }

		private static string GetDefaultOtherSpecifiedJA(string title)
        {
			// The prefix is joined straight onto the title with no space, as is usual in Japanese.
			return "その他の明示された" + title;
        }
		private static string GetDefaultUnspecifiedJA(string title)
        {
			//Here we add the suffix ", unspecified" to the title as is.
			//The title should be lower case, but that should be done by the application code, and not within this method.
			//The reasons for returning only the text and not handling the insertion is that the suffix could be inserted at different 
			//places depending on the context where the grouping takes place. Therefore we do not handle this here.
			return title + "，詳細不明";
        }

		private static string GetDefaultOtherSpecifiedZH(string title)
        {
			// The prefix is joined with no space; the unspecified form below uses the same prefix
			// pattern.
			return "其他特指的" + title;
        }
		private static string GetDefaultUnspecifiedZH(string title)
        {
			return "未特指的" + title;
        }

		private static string GetDefaultOtherSpecifiedES(string title)
        {
			//Convert to lowercase first, because these messages were developed for inclusion in foundation export, where all titles are lower case.
			return "Otro(a)(s) " + LowerCaseFirstChar(title) + " especificado(a)(s)";
        }
		private static string GetDefaultUnspecifiedES(string title)
        {
			//Here we add the suffix ", unspecified" to the title as is.
			//The title should be lower case, but that should be done by the application code, and not within this method.
			//The reasons for returning only the text and not handling the insertion is that the suffix could be inserted at different 
			//places depending on the context where the grouping takes place. Therefore we do not handle this here.
			return title + ", sin especificación";
        }
        
        private static string GetDefaultOtherSpecifiedSV(string title)
        {
            //Convert to lowercase first, because these messages were developed for inclusion in foundation export, where all titles are lower case.
            return "Andra specificerade " + LowerCaseFirstChar(title);
        }
		
        private static string GetDefaultUnspecifiedSV(string title)
        {
            //Here we add the suffix ", unspecified" to the title as is.
            //The title should be lower case, but that should be done by the application code, and not within this method.
            //The reasons for returning only the text and not handling the insertion is that the suffix could be inserted at different 
            //places depending on the context where the grouping takes place. Therefore we do not handle this here.
            return title + ", ospecificerade";
        }

		private static string GetDefaultOtherSpecifiedNO(string title)
        {
                    return "[No translation available][Residual translation rule not defined]";
        }
		private static string GetDefaultUnspecifiedNO(string title)
        {
            return "[No translation available][Residual translation rule not defined]";
        }

		private static string GetDefaultOtherSpecifiedNL(string title)
        {
			return "Overige gespecifceerde " + LowerCaseFirstChar(title);
		}
		private static string GetDefaultUnspecifiedNL(string title)
		{
			// The suffix is appended to the title as is, with no lower-casing of its first letter.
			return title + ", niet-gespecifceerd";
		}

		/// <summary>
		/// Null is returned unchanged, and so are titles shorter than 3 characters. This keeps
		/// short acronyms intact.
		/// </summary>
		private static string LowerCaseFirstChar(string t)
		{
			if (t == null || t.Length < 3)
				return t;
			var s3 = t.Substring(1, 1);
			// Only the second character is checked. "Diseases" becomes "diseases", but "HIV
			// infection" stays the same because 'I' changes under ToLower. This comparison uses
			// the current culture.
			if (s3.ToLower() != s3)
                //Only lower case the first string if the second one is all lower case to indicate that this is a real capitalized word.
                return t;
            // Only the first character is lower-cased and the rest stays unchanged, so "Lyme
            // Disease" becomes "lyme Disease".
            return t.Substring(0, 1).ToLower() + t.Substring(1, t.Length - 1);
		}
	}
}
