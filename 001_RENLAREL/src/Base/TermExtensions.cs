/*
 * Resolves the concept a term references and derives labels from it. GetReferencedEntity falls
 * back from a linearization to its underlying ontology and projects the concept found there back
 * into the linearization. ReferencedLabel looks only in the given ontology, and the other two
 * methods build on it.
 */
using RENLAREL.LinearizationsNS;
using System.Linq;

namespace RENLAREL.Base
{
    public static class TermExtensions
    {
        public static IConcept GetReferencedEntity(this ITerm term, IOntology ont)
        {
            if (string.IsNullOrEmpty(term.ReferencedEntityId))
            {
                return null;
            }
            IConcept c = ont.GetConcept(term.ReferencedEntityId);
            if (c == null)
            {
                ILinearization lin = ont as ILinearization;
                if (lin != null)
                {
                    // This is probably because this is an estimated version
                    // the term is not from the version of the ont passed
                    ILinearizableConcept lc = (ILinearizableConcept)(lin.TheOntology.GetConcept(term.ReferencedEntityId));
                    if (lc == null)
                    {
                        return null;
                    }
                    return lc.GetCodableLinearizationProjectionEntity(lin, false);
                }
            }
            return c;
        }

        /// <summary>
        /// True only when the term references a concept whose label in the term's language is
        /// non-empty, and the term's own label is empty or equal to that label.
        /// </summary>
        public static bool IsPureReferencedTerm(this ITerm term, IOntology ont)
        {
            if (!string.IsNullOrEmpty(term.ReferencedEntityId))
            {
                string l = term.ReferencedLabel(ont);
                if (!string.IsNullOrEmpty(l))
                {
                    if (l == term.Label || string.IsNullOrEmpty(term.Label))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static string ReferencedLabel(this ITerm term, IOntology ont)
        {
            // There is no fallback to a linearization's underlying ontology here; a missing
            // concept gives "".
            IConcept con = ont.GetConcept(term.ReferencedEntityId);
            if (con != null)
            {
                return con.GetPreferredTerm(term.TheLanguage);
            }
            return "";
        }

        public static string PlainOrReferencedLabel(this ITerm term, IOntology ont)
        {
            // The term's own label wins even when a reference exists. The reference is used only
            // when the label is null or empty.
            if (string.IsNullOrEmpty(term.Label) && !string.IsNullOrEmpty(term.ReferencedEntityId))
            {
                return term.ReferencedLabel(ont);
            }
            return term.Label;
        }
    }
}
