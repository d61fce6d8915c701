/*
 * Extension methods that derive identifiers, keys, token sets, labels, foundation URIs,
 * linearization codes and titles for a virtual index built from one stem index info and an ordered
 * list of pc index infos. The virtual index holds only numbers, so each method resolves them
 * through SharedIndexRepository, or through SingleIndex for linearization output, and then writes
 * the stem's result followed by each pc's result. The separator placed before each pc part depends
 * on whether that pc is flagged IsXChapter, IsQualifier or neither. Nothing is cached, so every
 * call and every enumeration repeats the lookups.
 */
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RENLAREL.NewIndex
{
    /// <summary>
    /// Stateless helpers; every result is rebuilt from the repository and index passed in, so
    /// results follow whatever those objects hold at the time of the call.
    /// </summary>
    public static class VirtualIndexExtensions
    {
        /// <summary>
        /// The order of this array is the pc order that the label, identifier and title methods
        /// below keep.
        /// </summary>
        public static SharedGenericIndexInfoNumber[] PcEntitiesListOfIndexInfoNos(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            return sharedRepo.GetPCntitiesListOfIndexInfosArrayFromIndexNo(vi.PcEntitiesListOfIndexInfosNo);
        }

        public static SharedIndexInfoLinearization StemEnityIndeexInfo(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            return sharedRepo.GetSharedLinearizationIndexInfo(vi.StemEnityIndeexInfoNo);
        }

        public static IEnumerable<SharedIndexInfoLinearization> PcEntitiesListOfIndexInfos(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Deferred Select, so each enumeration of the result repeats one repository lookup per
            // pc number.
            return vi.PcEntitiesListOfIndexInfoNos(sharedRepo).Select(c => sharedRepo.GetSharedLinearizationIndexInfo(c));
        }

        public static PropertyValueTypeEnum Type(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Constant result; neither the virtual index nor the repository is read.
            return PropertyValueTypeEnum.PostCoordinationCombination;
        }

        public static string UniqueConceptId(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // The stem's identifier comes first, then each pc in list order, preceded by a
            // separator.
            var builder = new StringBuilder();
            builder.Append(vi.StemEnityIndeexInfo(sharedRepo).UniqueConceptId(sharedRepo));
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfos(sharedRepo))
            {
                // XChapter pcs get "&" and all others "/", qualifiers included; for example, stem
                // "A" with an XChapter pc "B" and an ordinary pc "C" gives "A&B/C".
                if (pcInfo.IsXChapter)
                    builder.Append("&");
                else
                    builder.Append("/");

                builder.Append(pcInfo.UniqueConceptId(sharedRepo));
            }

            return builder.ToString();
        }


        public static int FoundationUriNo(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Only the stem supplies this number; pc foundation numbers appear only in
            // GetFoundationURI.
            return vi.StemEnityIndeexInfo(sharedRepo).FoundationUriNo(sharedRepo);
        }

        public static int NumberOfNormalizedTokens(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Sums array lengths, so a token shared by stem and pc counts twice, while
            // NormalizedTokenInfos merges with Union and drops such repeats.
            return vi.StemEnityIndeexInfo(sharedRepo).NormalizedTokenInfos(sharedRepo).Length +
                   vi.PcEntitiesListOfIndexInfos(sharedRepo).Sum(i => i.NormalizedTokenInfos(sharedRepo).Length);
        }

        public static IEnumerable<int> NormalizedTokenNos(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            return vi.NormalizedTokenInfos(sharedRepo).Select(c => c.NormalizedTokenNo);
        }

        public static IEnumerable<TokenInfoWithLocation> NormalizedTokenInfos(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Union yields the stem's tokens first, then unseen pc tokens in pc order, dropping
            // duplicates by TokenInfoWithLocation equality.
            return vi.StemEnityIndeexInfo(sharedRepo).NormalizedTokenInfos(sharedRepo)
                .Union(vi.PcEntitiesListOfIndexInfos(sharedRepo).SelectMany(p => p.NormalizedTokenInfos(sharedRepo)));
        }


        public static IEnumerable<int> NotNormalizedTokenNos(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Same Union merge as for normalized tokens, so a token number shared by stem and pc
            // appears once.
            return vi.StemEnityIndeexInfo(sharedRepo).NotNormalizedTokenNos(sharedRepo)
                .Union(vi.PcEntitiesListOfIndexInfos(sharedRepo).SelectMany(p => p.NotNormalizedTokenNos(sharedRepo)));
        }

        public static int NumberOfNotNormalizedTokens(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Like NumberOfNormalizedTokens, this adds per-entry lengths without removing repeats,
            // so it can exceed the count of NotNormalizedTokenNos.
            return vi.StemEnityIndeexInfo(sharedRepo).NotNormalizedTokenNos(sharedRepo).Length +
                   vi.PcEntitiesListOfIndexInfos(sharedRepo).Sum(i => i.NotNormalizedTokenNos(sharedRepo).Length);
        }

        public static bool IsTitle(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // True only if the stem and every pc are synonyms; with an empty pc list the stem
            // alone decides.
            if (vi.StemEnityIndeexInfo(sharedRepo).TermType(sharedRepo) == TermType.Synonym && !vi.PcEntitiesListOfIndexInfos(sharedRepo).Where(pceixi => pceixi.TermType(sharedRepo) != TermType.Synonym).Any())
                return true;
            return false;
        }

        public static ResidualState ResidualState(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Residual state comes from the stem alone; pcs play no part.
            return vi.StemEnityIndeexInfo(sharedRepo).ResidualState;
        }

        public static int LinearizationUriNo(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // The stem alone gives this number.
            return vi.StemEnityIndeexInfo(sharedRepo).LinearizationUriNo;
        }


        public static string GetKey(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            return RENLAREL.NewIndex.VirtualIndexExtensions.GetKey(vi.StemEnityIndeexInfoNo, vi.PcEntitiesListOfIndexInfoNos(sharedRepo));
        }

        public static string GetKey(SharedGenericIndexInfoNumber stemEnityIndeexInfoNo, SharedGenericIndexInfoNumber[] pcEntitiesListOfIndexInfos)
        {
            // For stem number 5 and pc numbers 7 and 9 the key is "5_7_9"; with no pcs it is "5_",
            // so the trailing underscore stays.
            return $"{stemEnityIndeexInfoNo.Number}_{GetKeyForPCEntities(pcEntitiesListOfIndexInfos)}";
        }

        public static string GetKeyForPCEntities(SharedGenericIndexInfoNumber[] pcEntitiesListOfIndexInfos)
        {
            // Joins pc numbers in array order, so the same pcs in another order give a different
            // key.
            return string.Join("_", pcEntitiesListOfIndexInfos.Select(e => e.Number));
        }

        public static string GetLabel(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Stem label followed by each pc label in square brackets with no space, for example
            // "Stem[Pc1][Pc2]".
            var builder = new StringBuilder(vi.StemEnityIndeexInfo(sharedRepo).Label(sharedRepo));
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfos(sharedRepo))
            {
                builder.Append($"[{pcInfo.Label(sharedRepo)}]");
            }

            return builder.ToString();
        }

        public static string GetHighlightedLabel(this IVirtualIndex vi, IEnumerable<int> tokensNosToBeHighlighted, string wordBeingEdited,
            string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, Language lang, SharedIndexRepository sharedRepo)
        {
            var builder = new StringBuilder(vi.StemEnityIndeexInfo(sharedRepo).GetHighlightedLabel(tokensNosToBeHighlighted, wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, sharedRepo));
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfos(sharedRepo))
            {
                // Unlike GetLabel, each bracketed pc label here is preceded by a space; every part
                // gets the same highlight settings.
                builder.Append($" [{pcInfo.GetHighlightedLabel(tokensNosToBeHighlighted, wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, sharedRepo)}]");
            }

            return builder.ToString();
        }


        public static IConcept GetFoundationAnchor(this IVirtualIndex vi, IOntology ont, SharedIndexRepository sharedRepo)
        {
            // Looks up the combined foundation URI string from GetFoundationURI, with all its pc
            // parts, in the ontology.
            return ont.GetConcept(vi.GetFoundationURI(sharedRepo));
        }

        public static string GetFoundationURI(this IVirtualIndex vi, SharedIndexRepository sharedRepo)
        {
            // Built in three passes over the pcs, so the output is grouped XChapter parts, then
            // qualifiers, then the rest, whatever the list order.
            var builder = new StringBuilder($"http://id.who.int/icd/entity/{vi.FoundationUriNo(sharedRepo)}");
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfos(sharedRepo))
            {
                if (pcInfo.IsXChapter)
                {
                    builder.Append(" & ");
                    builder.Append($"http://id.who.int/icd/entity/{pcInfo.FoundationUriNo(sharedRepo)}");
                }
            }

            // Second pass: qualifier pcs, each preceded by " . ".
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfos(sharedRepo))
            {
                if (pcInfo.IsQualifier)
                {
                    builder.Append(" . ");
                    builder.Append($"http://id.who.int/icd/entity/{pcInfo.FoundationUriNo(sharedRepo)}");
                }
            }

            // Third pass: pcs that are neither XChapter nor qualifier, each preceded by " / ".
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfos(sharedRepo))
            {
                if (!pcInfo.IsXChapter && !pcInfo.IsQualifier)
                {
                    builder.Append(" / ");
                    builder.Append($"http://id.who.int/icd/entity/{pcInfo.FoundationUriNo(sharedRepo)}");
                }
            }

            return builder.ToString();
        }

        public static (string code, string linearizationUri) GetCodeAndLinearizationUri(this IVirtualIndex vi, ILinearization lin, SingleIndex theIndex, SharedIndexRepository sharedRepo)
        {
            // Builds the code and the linearization URI side by side with matching separators; the
            // code gets compact separators and the URI spaced ones.
            var builder = new StringBuilder(theIndex.GetLinIndexInfoFromSharedIndexInfoNo(vi.StemEnityIndeexInfoNo).GetCode(lin, sharedRepo));
            var builder2 = new StringBuilder(theIndex.GetLinIndexInfoFromSharedIndexInfoNo(vi.StemEnityIndeexInfoNo).GetLinearizationURI(lin.URI, sharedRepo));
            // Pcs come from PcEntitiesLinIndexInfos, so XChapter pcs come first and pcs without
            // linearization info are left out.
            foreach (var pcInfo in PcEntitiesLinIndexInfos(vi, sharedRepo, theIndex))
            {
                var str = pcInfo.GetCode(lin, sharedRepo);
                // The XChapter check comes before the qualifier check, so a pc with both flags
                // gets "&".
                if (pcInfo.IsXChapter(sharedRepo))
                {
                    builder.Append("&");
                    builder2.Append(" & ");
                }
                else if (pcInfo.IsQualifier(sharedRepo))
                {
                    builder.Append(".");
                    builder2.Append(" . ");
                }
                else
                {
                    builder.Append("/");
                    builder2.Append(" / ");
                }

                builder.Append(str);
                builder2.Append(pcInfo.GetLinearizationURI(lin.URI, sharedRepo));
            }

            return (builder.ToString(), builder2.ToString());
        }

        public static string GetLinearizationURI(this IVirtualIndex vi, string linUri, SharedIndexRepository sharedRepo, SingleIndex theIndex)
        {
            // Same separator rules and pc order as the URI half of GetCodeAndLinearizationUri,
            // without the code.
            var builder = new StringBuilder(theIndex.GetLinIndexInfoFromSharedIndexInfoNo(vi.StemEnityIndeexInfoNo).GetLinearizationURI(linUri, sharedRepo));
            foreach (var pcInfo in PcEntitiesLinIndexInfos(vi, sharedRepo, theIndex))
            {
                if (pcInfo.IsXChapter(sharedRepo))
                    builder.Append(" & ");
                else if (pcInfo.IsQualifier(sharedRepo))
                    builder.Append(" . ");
                else
                    builder.Append(" / ");

                builder.Append(pcInfo.GetLinearizationURI(linUri, sharedRepo));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Lazily yields the pcs' linearization infos with all XChapter pcs first and then the
        /// other pcs, each group in list order; numbers with no linearization info in theIndex are
        /// skipped.
        /// </summary>
        public static IEnumerable<IndexInfoLinearization> PcEntitiesLinIndexInfos(IVirtualIndex vi, SharedIndexRepository sharedRepo, SingleIndex theIndex)
        {
            // Records whether any non-XChapter pc was seen, so the second scan runs only when it
            // can yield something.
            bool slashPCExists = false;

            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfoNos(sharedRepo))
            {
                var linPCInfo = theIndex.GetLinIndexInfoFromSharedIndexInfoNo(pcInfo);
                // A null here means the pc has no linearization info in theIndex, and it is left
                // out of both scans.
                if (linPCInfo != null)
                {
                    if (linPCInfo.IsXChapter(sharedRepo))
                    {
                        yield return linPCInfo;
                    }
                    else
                        slashPCExists = true;
                }
            }

            if (slashPCExists)
            {
                // Rescans the list and looks each number up again, so the repository and index are
                // consulted twice for such pcs.
                foreach (var pcInfo in vi.PcEntitiesListOfIndexInfoNos(sharedRepo))
                {
                    var linPCInfo = theIndex.GetLinIndexInfoFromSharedIndexInfoNo(pcInfo);
                    if (linPCInfo != null && !linPCInfo.IsXChapter(sharedRepo))
                    {
                        yield return linPCInfo;
                    }
                }
            }
        }


        public static string GetLinearizationStemURI(this IVirtualIndex vi, string linUri, SharedIndexRepository sharedRepo, SingleIndex theIndex)
        {
            // Only the stem's part of the URI, with no pc parts.
            return theIndex.GetLinIndexInfoFromSharedIndexInfoNo(vi.StemEnityIndeexInfoNo).GetLinearizationURI(linUri, sharedRepo);
        }

        public static int[] GetAncestors(this IVirtualIndex vi, SingleIndex theIndex, SharedIndexRepository sharedRepo)
        {
            return theIndex.GetLinIndexInfoFromSharedIndexInfoNo(vi.StemEnityIndeexInfoNo).GetAncestors(theIndex, sharedRepo);
        }

        public static ILinearizationConcept GetLinearizationAnchor(this IVirtualIndex vi, SingleIndex theIndex, SharedIndexRepository sharedRepo)
        {
            return theIndex.GetLinIndexInfoFromSharedIndexInfoNo(vi.StemEnityIndeexInfoNo).GetLinearizationAnchor(theIndex, sharedRepo);
        }

        public static int GetTitleIndexInfoNo(this IVirtualIndex vi, SingleIndex theIndex)
        {
            // A negative TitleIndexInfoNo is treated by GetHighlightedTitle as having no title
            // term to show.
            return theIndex.GetLinIndexInfoFromSharedIndexInfoNo(vi.StemEnityIndeexInfoNo).TitleIndexInfoNo;
        }


        public static string GetHighlightedTitle(this IVirtualIndex vi, ILinearization lin, Language lang, IEnumerable<int> tokensNosToBeHighlighted, List<IndexInfo> termNosToIndexInfo, string wordBeingEdited,
            string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, SingleIndex theIndex, SharedIndexRepository sharedRepo, bool medicalCodingSearch)
        {
            var builder = new StringBuilder();
            // Stem text has three cases: a synonym stem shows its own highlighted label, otherwise
            // a title term is used if its number is not negative, otherwise the anchor's preferred
            // term is shown without highlighting.
            if (vi.StemEnityIndeexInfo(sharedRepo).TermType(sharedRepo) == TermType.Synonym)
                builder.Append(vi.StemEnityIndeexInfo(sharedRepo).GetHighlightedLabel(tokensNosToBeHighlighted, wordBeingEdited, highlightStart,
                    highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, sharedRepo));
            else if (vi.GetTitleIndexInfoNo(theIndex) >= 0)
                builder.Append(termNosToIndexInfo[vi.GetTitleIndexInfoNo(theIndex)].GetHighlightedLabel(tokensNosToBeHighlighted,
                    wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart,
                    secondaryHighlightEnd, lang, sharedRepo));
            else
                builder.Append(vi.GetLinearizationAnchor(theIndex, sharedRepo)
                    .GetPreferredTerm(lang));

            // Pcs follow list order here, not the XChapter-first order used for codes, and each
            // one gets its own bracketed part.
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfoNos(sharedRepo))
            {
                var pcInfoLin = theIndex.GetLinIndexInfoFromSharedIndexInfoNo(pcInfo);
                // Entries with no linearization info in theIndex are skipped, as for codes.
                if (pcInfoLin == null)
                    continue;

                // Each pc goes through the same three cases as the stem, bracketed and preceded by
                // a space.
                if (pcInfoLin.TermType(sharedRepo) == TermType.Synonym)
                    builder.Append(
                        $" [{pcInfoLin.GetHighlightedLabel(tokensNosToBeHighlighted, wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, sharedRepo)}]");
                else if (pcInfoLin.TitleIndexInfoNo >= 0)
                    builder.Append(
                        $" [{termNosToIndexInfo[pcInfoLin.TitleIndexInfoNo].GetHighlightedLabel(tokensNosToBeHighlighted, wordBeingEdited, highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, sharedRepo)}]");
                else
                    builder.Append($" [{pcInfoLin.GetLinearizationAnchor(lin, sharedRepo).GetPreferredTerm(lang)}]");
            }

            return builder.ToString();
        }

        public static string GetTitle(this IVirtualIndex vi, SingleIndex theIndex, SharedIndexRepository sharedRepo)
        {
            // Uses preferred terms in the index's own language only, with no highlighting and no
            // synonym handling.
            var result = new StringBuilder(vi.GetLinearizationAnchor(theIndex, sharedRepo).GetPreferredTerm(theIndex.TheLanguage));

            // Pcs follow list order, each as " [term]" after the stem's term.
            foreach (var pcInfo in vi.PcEntitiesListOfIndexInfoNos(sharedRepo))
            {
                var linPc = theIndex.GetLinIndexInfoFromSharedIndexInfoNo(pcInfo).GetLinearizationAnchor(theIndex, sharedRepo);
                result.Append($" [{linPc.GetPreferredTerm(theIndex.TheLanguage)}]");
            }


            return result.ToString();
        }
    }
}
