using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;

namespace RENLAREL.ICD11
{
    /// <summary>
    /// The ICD-11 entities the code treats specially, and the questions asked of a concept about
    /// them.
    /// </summary>
    public static class ICD11RelatedExtensions
    {
        /// <summary>Chapter X, the extension codes of MMS.</summary>
        public const string ICDXChapterId = "http://id.who.int/icd/entity/979408586";
        public const string XChapterId = ICDXChapterId;
        /// <summary>Chapter V, supplementary section for functioning assessment.</summary>
        public const string VChapterId = "http://id.who.int/icd/entity/231358748";
        /// <summary>Chapter 26, traditional medicine conditions.</summary>
        public const string ICTMChapterId = "http://id.who.int/icd/entity/718687701";
        public const string ICHIXChapterId = "http://id.who.int/icd/entity/1153570334";
        public const string ICFQualifiersId = "http://id.who.int/icd/entity/152976210";
        public const string ICHIInterventions = "http://id.who.int/icd/entity/289140506";
        public const string ICHITargetId = "http://id.who.int/icd/entity/775570186";
        public const string ICHIActionId = "http://id.who.int/icd/entity/1855234240";
        public const string ICHIMeansId = "http://id.who.int/icd/entity/1994942409";
        /// <summary>The root of the ICHI linearization.</summary>
        public const string ICHICategoryId = "http://id.who.int/icd/entity/60347385";

        public const string SuppressOtherResidualProperty = "SuppressOtherResidual";
        public const string SuppressUnspecifiedResidualProperty = "SuppressUnspecifiedResidual";

        private static bool IsIn(IConcept con, string rootId) =>
            con.ConceptID == rootId || con.AncestorsDistinct().Any(a => a.ConceptID == rootId);

        public static bool IsInXChapter(this IConcept con) => IsIn(con, ICDXChapterId);
        public static bool IsInICHIXChapter(this IConcept con) => IsIn(con, ICHIXChapterId);
        public static bool IsInICFQualifiers(this IConcept con) => IsIn(con, ICFQualifiersId);

        /// <summary>Whether the concept or one of its ancestors is one of the given subtree roots.</summary>
        public static bool IsInOneOfSubtrees(this IConcept con, IEnumerable<string> uris) =>
            new[] { con }.Concat(con.AncestorsDistinct()).Any(c => uris.Contains(c.URI) || uris.Contains(c.ConceptID));

        /// <summary>Residuals are made with ids ending /other and /unspecified.</summary>
        public static bool IsResidualConcept(this IConcept con) =>
            con.ConceptID.EndsWith("/other") || con.ConceptID.EndsWith("/unspecified");

        public static bool IsOtherResidualSupressed(this ILinearizableConcept con) => IsSet(con, SuppressOtherResidualProperty);
        public static bool IsUnspecifiedResidualSupressed(this ILinearizableConcept con) => IsSet(con, SuppressUnspecifiedResidualProperty);

        private static bool IsSet(IConcept con, string propertyId) =>
            con.TheOntology.GetProperty(propertyId) != null && string.Equals(con.GetPropertyValue(propertyId)?.StringValue?.TheString, "true", StringComparison.OrdinalIgnoreCase);

        public static string OtherResidualTextEN(this ILinearizableConcept con) =>
            DefaultResidualTranslations.GetDefaultOtherSpecified(Language.EN, con.GetPreferredTerm(Language.EN));

        public static string UnspecifiedResidualTextEN(this ILinearizableConcept con) =>
            DefaultResidualTranslations.GetDefaultUnspecified(Language.EN, con.GetPreferredTerm(Language.EN));

        /// <summary>
        /// The concept that is coded for this one and the rule that chose it: the concept itself
        /// when it is terminal, else its unspecified residual, else a child whose title says
        /// unspecified or NOS.
        /// </summary>
        public static Tuple<TerminalCodeTypeEnum, ILinearizationConcept> GetTerminalEntity(this ILinearizationConcept con)
        {
            if (con.IsTerminal || !con.Children.Any())
                return Tuple.Create(TerminalCodeTypeEnum.Self, con);
            if (con.ResidualUnspecified != null)
                return Tuple.Create(TerminalCodeTypeEnum.UnspecifiedResdual, con.ResidualUnspecified);
            var nos = con.Children.Cast<ILinearizationConcept>().FirstOrDefault(c =>
                c.GetPreferredTerm(Language.EN) is string title
                && (title.EndsWith(", unspecified", StringComparison.OrdinalIgnoreCase) || title.EndsWith(" NOS")));
            if (nos != null)
                return Tuple.Create(TerminalCodeTypeEnum.ContainsNOSorUnspecified, nos);
            return Tuple.Create(TerminalCodeTypeEnum.Self, con);
        }

        /// <summary>The foundation URI of a linearization URI, with or without its release id.</summary>
        public static string GetFoundationURIFromUri(this string uri) =>
            ICD11Helper.LinURIWithReleaseIdToConceptId(uri) ?? ICD11Helper.LinURIWithoutReleaseIdToConceptId(uri) ?? uri;
    }
}
