/*
 * Checks whether a property value carries a usable term, and renders a value as display text in a
 * language, resolving concept references through the ontology or through a linearization's
 * underlying ontology.
 */
using System;

namespace RENLAREL.Base
{
    public static class PropertyValueExtensions
    {
        public static bool HasATermValue(this IPropertyValue pv)
        {
            // Whitespace-only labels count as empty because of Trim.
            if (pv == null || pv.TermValue == null || pv.TermValue.Label == null || pv.TermValue.Label.Trim() == "")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null lang means English. A term in another language yields "", while a term in the
        /// requested language with no translation yields null, so callers can tell the two apart.
        /// An unrecognised property type throws from GetPropertTypeEnum.
        /// </summary>
        public static string Label(this IPropertyValue pValue, IOntology ont, Language lang = null)
        {
            if (lang == null)
            {
                lang = Language.EN;
            }
            string label = "";
            var p = pValue.TheProperty;
            if (p.GetPropertTypeEnum() == PropertyTypeEnum.Concept)
            {
                var concept = ont.GetConcept(pValue.ConceptValueId);
                if (concept == null)
                {
                    // When ont is a linearization, a concept absent from it is looked up again in
                    // its underlying ontology.
                    if (ont is RENLAREL.LinearizationsNS.ILinearization lin)
                    {
                        concept = lin.TheOntology.GetConcept(pValue.ConceptValueId);
                    }
                }
                // A concept found in neither ontology gives "".
                label = concept == null ? "" : concept.GetPreferredTerm(lang);
            }
            else if (p.GetPropertTypeEnum() == PropertyTypeEnum.Term &&
                pValue.TermValue.TheLanguage.LanguageCode == lang.LanguageCode)
            {
                if (pValue.TermValue is ITranslationTerm tt && tt.TranslationAvailable == false)
                {
                    label = null;
                }
                else
                {
                    label = pValue.TermValue.PlainOrReferencedLabel(ont);
                }
            }
            else if (p.GetPropertTypeEnum() == PropertyTypeEnum.SimpleString)
            {
                label = pValue.StringValue.TheString;
            }

            return label;
        }
    }
}
