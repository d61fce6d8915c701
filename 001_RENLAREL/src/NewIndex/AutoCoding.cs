/*
 * Codes a free-text phrase against one SingleIndex and returns an AutoCodingSearchResult holding
 * the match level, score, code, URIs and label. GetBestMatch first runs a plain search over the
 * given or default subtrees. If the top hit is not Important and free post-coordination is
 * requested, MultiMatch splits the tokens into pieces and searches each piece.
 * SetMultiCodeAndUriLabel then builds one post-coordinated code from a stem and the other pieces.
 * Otherwise the score threshold decides between a good match, a match with additional words, a
 * retry with flexisearch, or no match. The constructor picks the default subtree filters once,
 * from the index's linearization ID.
 */
using SearchableIndex.Lucene;
using RENLAREL;
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.InMemory;
using RENLAREL.LinearizationsNS;
using RENLAREL.PostCoordination;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENLAREL.NewIndex
{
    public class AutoCoding
    {
        /// <summary>
        /// Every search runs against this index, and its ontology, shared repository and analyzers
        /// are read on each call.
        /// </summary>
        SingleIndex TheIndex { get; set; }
        /// <summary>
        /// The constructor fills this with a reference to one of the static arrays below, not a
        /// copy. It stays null for a linearization without defaults, and GetBestMatch then passes a
        /// null filter on.
        /// </summary>
        string[] _defaultSubtreeFilter = null;
        /// <summary>
        /// MultiMatch adds these extension chapter subtrees to the query's filter when it searches
        /// each piece.
        /// </summary>
        string[] _defaultXChapterSubtreeFilter = null;
        static string[] _defaultSubtreeFilterForMMS = new string[] { "http://id.who.int/icd/entity/1435254666", "http://id.who.int/icd/entity/1630407678", "http://id.who.int/icd/entity/1766440644", "http://id.who.int/icd/entity/1954798891", "http://id.who.int/icd/entity/21500692", "http://id.who.int/icd/entity/334423054", "http://id.who.int/icd/entity/274880002", "http://id.who.int/icd/entity/1296093776", "http://id.who.int/icd/entity/868865918", "http://id.who.int/icd/entity/1218729044", "http://id.who.int/icd/entity/426429380", "http://id.who.int/icd/entity/197934298", "http://id.who.int/icd/entity/1256772020", "http://id.who.int/icd/entity/1639304259", "http://id.who.int/icd/entity/1473673350", "http://id.who.int/icd/entity/30659757", "http://id.who.int/icd/entity/577470983", "http://id.who.int/icd/entity/714000734", "http://id.who.int/icd/entity/1306203631", "http://id.who.int/icd/entity/223744320", "http://id.who.int/icd/entity/1843895818", "http://id.who.int/icd/entity/435227771", "http://id.who.int/icd/entity/850137482", "http://id.who.int/icd/entity/1249056269", "http://id.who.int/icd/entity/1596590595" };
        /// <summary>
        /// This array is shared by MMS and DER indexes, like the subtree filter above.
        /// </summary>
        static string[] _defaultXChapterSubtreeFilterForMMS = new string[] { ICD11RelatedExtensions.ICDXChapterId };
        static string[] _defaultSubtreeFilterForICHI = new string[] { "http://id.who.int/icd/entity/1190112446" };
        static string[] _defaultXChapterSubtreeFilterForICHI = new string[] { ICD11RelatedExtensions.ICHIXChapterId };
        static string[] _defaultSubtreeFilterForICF = new string[] { "http://id.who.int/icd/entity/619527855" };
        static string[] _defaultXChapterSubtreeFilterForICF = new string[] { ICD11RelatedExtensions.ICFQualifiersId };
        /// <summary>
        /// Used only when the index's ontology is not a linearization. Such an index gets no
        /// default subtree filter.
        /// </summary>
        static string[] _defaultXChapterSubtreeFilterForFoundation = new string[] { "http://id.who.int/icd/entity/1320036174" };
        /// <summary>
        /// Each instance takes the default subtree filters of its own index. A linearization other
        /// than MMS, DER, ICHI or ICF has none.
        /// </summary>
        public AutoCoding(SingleIndex theIndex)
        {
            TheIndex = theIndex;
            if (TheIndex.TheOntology is ILinearization ii)
            {
                if (ii.LinearizationID == "MMS" || ii.LinearizationID == "DER")
                {
                    _defaultSubtreeFilter = _defaultSubtreeFilterForMMS;
                    _defaultXChapterSubtreeFilter = _defaultXChapterSubtreeFilterForMMS;
                }
                else if (ii.LinearizationID == "ICHI")
                {
                    _defaultSubtreeFilter = _defaultSubtreeFilterForICHI;
                    _defaultXChapterSubtreeFilter = _defaultXChapterSubtreeFilterForICHI;
                }
                else if (ii.LinearizationID == "ICF")
                {
                    _defaultSubtreeFilter = _defaultSubtreeFilterForICF;
                    _defaultXChapterSubtreeFilter = _defaultXChapterSubtreeFilterForICF;
                }
            }
            else
            {
                _defaultXChapterSubtreeFilter = _defaultXChapterSubtreeFilterForFoundation;
            }
        }
        /// <summary>
        /// With the default of -999, an empty hit list still falls below the threshold, because
        /// GetTopScored then returns double.MinValue. That case leads to the flexisearch retry.
        /// </summary>
        public AutoCodingSearchResult GetBestMatch(string searchText, IEnumerable<string> subtreesFilter = null,
            bool useFreePostcoordinationMatch = false, int maxNumberOfPieces = 3, double? matchThreshHold = null)
        {
            if (matchThreshHold is null)
            {
                matchThreshHold = -999;
            }
            var res = new AutoCodingSearchResult();
            res.SearchText = searchText;
            // A null filter falls back to this index's default, which may itself be null.
            if(subtreesFilter == null)
            {
                subtreesFilter = _defaultSubtreeFilter;
            }
            // The whole text is coded, so its last word is not taken as one still being typed; the
            // index's combination entries count where it holds them.
            var psq = new NewIndexProcessedSearchQuery(searchText + " ", null, subtreesFilter, false, TheIndex, includePostCoordination: true);
            IEnumerable<IndexInfoWithScore> results;
            // The first pass searches without flexisearch. Flexisearch is tried only below, after
            // the top score falls short of the threshold.
            results = TheIndex.BaseSearch(psq, flexisearch: false);
            var topResult = GetTopScored(results);
            // A split is tried only when the whole text has no Important top hit. A successful
            // split returns here, before any threshold check, with the score of 1 set by
            // UpdateResultWithMultipleIndexInfoWithScore.
            if (!topResult.Important && useFreePostcoordinationMatch)
            {
                var stopMatchingComboResult = MultiMatch(psq,
                        maxNumberOfPieces, res);
                if (stopMatchingComboResult)
                {
                    res.MatchType = PropertyValueTypeEnum.PostCoordinationCombination;
                    return res;
                }
            }
            // Example: with a threshold of 0.5 and a top score of 0.3, flexisearch is retried.
            // With a threshold of 1.2 and the same score, the result is NoMatch straight away,
            // because the retry needs a threshold under 1.
            if (topResult.Score < matchThreshHold)
            {
                if (matchThreshHold < 1)
                {
                    // The retry reuses the same processed query with flexisearch turned on, and
                    // its top hit must also reach the threshold.
                    results = TheIndex.BaseSearch(psq, flexisearch: true);
                    topResult = GetTopScored(results);
                    if (topResult.Score < matchThreshHold)
                    {
                        res.MatchLevel = MatchLevelEnum.NoMatch;
                        return res;
                    }
                    else
                    {
                        res.MatchLevel = MatchLevelEnum.FlexiMatch;
                        res.MatchingText = topResult.IndexInfo.GetLabel(TheIndex.SharedIndexRepo);
                        res.MatchScore = topResult.Score;
                        res.IsTitle = topResult.IndexInfo.IsTitle(TheIndex.SharedIndexRepo);
                        SetCodeAndUri(res, topResult);
                        res.MatchType = topResult.IndexInfo.Type(TheIndex.SharedIndexRepo);
                    }
                }
                else
                {
                    res.MatchLevel = MatchLevelEnum.NoMatch;
                    return res;
                }
            }
            else
            {
                // A top hit at or above the threshold is a GoodMatch when Important and
                // MatchHasAdditionalWords otherwise. The same fields are filled either way.
                if (topResult.Important)
                {
                    res.MatchLevel = MatchLevelEnum.GoodMatch;
                }
                else
                {
                    res.MatchLevel = MatchLevelEnum.MatchHasAdditionalWords;
                }
                res.MatchScore = topResult.Score;
                SetCodeAndUri(res, topResult);
                res.MatchingText = topResult.IndexInfo.GetLabel(TheIndex.SharedIndexRepo);
                res.MatchType = topResult.IndexInfo.Type(TheIndex.SharedIndexRepo);
                res.IsTitle = topResult.IndexInfo.IsTitle(TheIndex.SharedIndexRepo);
            }
            return res;
        }
        /// <summary>
        /// Tries to split the query tokens into 2 up to maxNumberOfPieces groups, each matching an
        /// Important entry on its own. The first split that works fills res and returns true,
        /// unless its stem has no post-coordination set; pieces are searched in the given filter
        /// plus the extension chapter subtrees.
        /// </summary>
        bool MultiMatch(
            NewIndexProcessedSearchQuery psq, int maxNumberOfPieces, AutoCodingSearchResult res)
        {
            // Pieces may also hit the extension chapter subtrees, but the subtree check below uses
            // only the query's own filters.
            IEnumerable<string> subtreesFilter = psq.SubtreeFilters.Union(_defaultXChapterSubtreeFilter).ToList();
            var analyzers = TheIndex.Analyzers;
            var normalizedTokens = psq.NormalizedTokens.ToList();
            // Connection words are removed before splitting, so they never form or join a piece.
            // The indices in the partitions below refer to this shortened list.
            IndexingHelper.RemoveContiguousSubsequences(normalizedTokens, analyzers.MulticonditionConnectionsNormalized);
            // Fewer pieces are tried first, from 2 up to maxNumberOfPieces. A maximum below 2
            // means the loop never runs and false is returned.
            for (int i = 2; i <= maxNumberOfPieces; i++)
            {
                List<List<List<int>>> groupsRaw;
                
                // With up to 5 tokens, any grouping of tokens is tried; above that, only runs of
                // adjacent tokens. The count tested is the query's own, taken before connection
                // words were removed.
                if (psq.NormalizedTokenCount <= 5)
                {
                    groupsRaw = IndexingHelper.GetPartitionsUnordered(normalizedTokens.Count, i);
                }
                else
                {
                    groupsRaw = IndexingHelper.GetPartitionsConsecutive(normalizedTokens.Count, i);
                }
                var groups = groupsRaw;
                if (groups.Count > 0)
                {
                    foreach (var group in groups)
                    {
                        var canGo = true;
                        var resultIndexInfos = new List<IndexInfoWithScore>();
                        // Larger pieces are searched first. The first piece whose top hit is not
                        // Important drops the whole split, and later pieces are not searched.
                        foreach (var piece in group.OrderByDescending(p => p.Count))
                        {
                            var psql = new NewIndexProcessedSearchQuery(piece.Select(p => normalizedTokens[p]).ToList(),
                                null, subtreesFilter, false, TheIndex);
                            var results2 = TheIndex.BaseSearch(psql, flexisearch: false);
                            var topResult2 = GetTopScored(results2);
                            if (!topResult2.Important)
                            {
                                canGo = false;
                                break;
                            }
                            resultIndexInfos.Add(topResult2);
                        }
                        if (canGo)
                        {
                            //check subfilter
                            bool isGood = true;
                            // Anchors are looked up in the linearization's underlying ontology, so
                            // this path casts the index ontology to ILinearization.
                            var ont = ((ILinearization)TheIndex.TheOntology).TheOntology;
                            // The first result becomes the stem for SetMultiCodeAndUriLabel, so it
                            // must lie in the query's subtrees. If it does not, the first later
                            // result that does is swapped into position 0. If none does, this
                            // split is dropped and the next one is tried. Example: results [X, Y,
                            // Z] where only Z is in the filter become [Z, Y, X].
                            if (!resultIndexInfos[0].IndexInfo.GetFoundationAnchor(ont, TheIndex.SharedIndexRepo).IsInOneOfSubtrees(psq.SubtreeFilters))
                            {
                                isGood = false;
                                for (int k = 1; k < resultIndexInfos.Count; k++)
                                {
                                    if (resultIndexInfos[k].IndexInfo.GetFoundationAnchor(ont, TheIndex.SharedIndexRepo).IsInOneOfSubtrees(psq.SubtreeFilters))
                                    {
                                        IndexInfoWithScore ixinfo = resultIndexInfos[k];
                                        resultIndexInfos[k] = resultIndexInfos[0];
                                        resultIndexInfos[0] = ixinfo;
                                        isGood = true;
                                        break;
                                    }
                                }
                            }
                            //end check subfilter
                            if (isGood)
                            {
                                // A stem without a post-coordination set leaves the single hit.
                                UpdateResultWithMultipleIndexInfoWithScore(resultIndexInfos, res);
                                // By this point res has been filled or set to NoMatch, and no
                                // further split is tried in either case.
                                return res.MatchLevel != MatchLevelEnum.NoMatch;
                            }
                        }
                    }
                }
            }
            // Reached only when no split of any size had all pieces Important together with a stem
            // inside the filters.
            return false;
        }
        AutoCodingSearchResult UpdateResultWithMultipleIndexInfoWithScore(List<IndexInfoWithScore> resultIndexInfos, AutoCodingSearchResult res)
        {
            // The free post-coordination level and a score of 1 are set first.
            // SetMultiCodeAndUriLabel may still overwrite the level with NoMatch.
            if (TheIndex.IsLinearizationIndex)
            {
                res.MatchLevel = MatchLevelEnum.GoodMatchWithFreePostcoordination;
                res.MatchScore = 1;
                SetMultiCodeAndUriLabel(res, resultIndexInfos);
            }
            else
            {
                throw new NotImplementedException("This method is not implemented for non-linearization indexes yet. ");
            }
            return res;
        }
        IndexInfoWithScore GetTopScored(IEnumerable<IndexInfoWithScore> r)
        {
            // Starting from double.MinValue with a strict comparison keeps the first of several
            // equal scores. An empty input returns this sentinel, whose IndexInfo is left at its
            // default.
            IndexInfoWithScore topResult = new IndexInfoWithScore { Score = double.MinValue };
            foreach (var res in r)
            {
                if (res.Score > topResult.Score)
                {
                    topResult = res;
                }
            }
            return topResult;
        }
        void SetCodeAndUri(AutoCodingSearchResult res, IndexInfoWithScore topResult)
        {
            // IndexInfoLinearization is tested before IndexInfo, from which it derives. A plain
            // IndexInfo gets only a foundation URI, and any other type leaves all three fields
            // unset.
            if (topResult.IndexInfo is IndexInfoLinearization iil)
            {
                res.TheCode = iil.GetCode((ILinearization)TheIndex.TheOntology, TheIndex.SharedIndexRepo);
                res.FoundationURI = iil.GetFoundationURI(TheIndex.SharedIndexRepo);
                res.LinearizationURI = iil.GetLinearizationURI(TheIndex.TheOntology.URI, TheIndex.SharedIndexRepo, TheIndex);
            }
            else if (topResult.IndexInfo is IVirtualIndex iiv)
            {
                var ut = iiv.GetCodeAndLinearizationUri((ILinearization)TheIndex.TheOntology, TheIndex, TheIndex.SharedIndexRepo);
                res.TheCode = ut.Item1;
                res.LinearizationURI = ut.Item2;
                res.FoundationURI = iiv.GetFoundationURI(TheIndex.SharedIndexRepo);
            }
            else if (topResult.IndexInfo is IndexInfo ii)
            {
                res.FoundationURI = ii.GetFoundationURI(TheIndex.SharedIndexRepo);
            }
        }
        /// <summary>
        /// Returns true when i2's anchor is among i1's ancestors. Anchors come from the index's own
        /// ontology, and a missing anchor on either side gives false.
        /// </summary>
        bool IsDescendantOf(IndexInfoWithScore i1, IndexInfoWithScore i2)
        {
            //i1 descendant of i2?
            var anchor1 = i1.IndexInfo.GetFoundationAnchor(TheIndex.TheOntology, TheIndex.SharedIndexRepo);
            var anchor2 = i2.IndexInfo.GetFoundationAnchor(TheIndex.TheOntology, TheIndex.SharedIndexRepo);
            if(anchor1 != null && anchor2 != null && anchor1.TraverseAncestors().Contains(anchor2))
            {
                return true;
            }
            return false;
        }
        void Simplify(List<IndexInfoWithScore> resultIndexInfos)
        {
            //from freePost, exclude those that are descendants of others
            for (int i = resultIndexInfos.Count - 1; i >= 0; i--)
            {
                for (int j = 0; j < resultIndexInfos.Count; j++)
                {
                    if (i != j && IsDescendantOf(resultIndexInfos[j], resultIndexInfos[i]))
                    {
                        resultIndexInfos.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        void SetMultiCodeAndUriLabel(AutoCodingSearchResult res, List<IndexInfoWithScore> resultIndexInfos)
        {
            var dic = new Dictionary<string, string>(); //entityUri, label
            // An empty list gives NoMatch, with no code set.
            if (resultIndexInfos == null || resultIndexInfos.Count == 0)
            {
                res.MatchLevel = MatchLevelEnum.NoMatch;
                return;
            }
            // Simplify runs before the stem is read, so the stem is the first entry left after
            // ancestors are removed.
            Simplify(resultIndexInfos);
            List<PostcoordinationCodeSet> axesToCombine = new List<PostcoordinationCodeSet>();

            var ixinfo = resultIndexInfos[0].IndexInfo;
            // The stem's code set is the base that every other piece is added to. Without one, the
            // whole combination is NoMatch and the score is reset to 0.
            var pccs = GetPCCSFromIndexInfo(ixinfo);
            dic.Add(ixinfo.GetFoundationURI(TheIndex.SharedIndexRepo), ixinfo.GetLabel(TheIndex.SharedIndexRepo));

            if (pccs == null)
            {
                res.MatchLevel = MatchLevelEnum.NoMatch;
                res.MatchScore = 0;
                return;
            }

            axesToCombine.Add(pccs);

            List<IConcept> xChapterValues = new List<IConcept>();

            var allOnt = ((ILinearization)TheIndex.TheOntology).TheOntology;

            // Each further entry outside the extension chapter joins as another code set if it has
            // one. An extension chapter entry is kept as a value to place on an axis below. An
            // entry outside the extension chapter with no code set adds nothing to the code, but
            // its label stays in dic.
            for (int i = 1; i < resultIndexInfos.Count; i++)
            {
                var rix = resultIndexInfos[i];
                var anchor = rix.IndexInfo.GetFoundationAnchor(allOnt, TheIndex.SharedIndexRepo);
                var foUri = rix.IndexInfo.GetFoundationURI(TheIndex.SharedIndexRepo);
                // Two pieces with the same foundation URI give only one label entry.
                if (!dic.ContainsKey(foUri))
                {
                    dic.Add(foUri, rix.IndexInfo.GetLabel(TheIndex.SharedIndexRepo));
                }
                if (!anchor.IsInXChapter())
                {
                    var pccs2 = GetPCCSFromIndexInfo(rix.IndexInfo);
                    if (pccs2 != null)
                    {
                        pccs.AddInnerPostcoordinationCodeSetAsOtherPostcoordination(pccs, pccs2);
                        axesToCombine.Add(pccs2);
                    }
                }
                else
                {
                    xChapterValues.Add(anchor);
                }
            }
            // Extension values are placed only when the ontology supports post-coordination;
            // otherwise they are left out of the code.
            if (allOnt is IPostcoordinationSupportingOntology multiOnt)
            {
                foreach (var anchor in xChapterValues)
                {
                    var done = false;
                    // The stem's set is first in axesToCombine, and the others follow in the order
                    // they were added. Each value goes only to the first set that has a fitting
                    // axis for its own stem.
                    foreach (var pccs2 in axesToCombine)
                    {
                        var axis = pccs.GetAxisForScaleValue(pccs2.StemFoundationEntity, anchor);
                        if (axis != null)
                        {
                            pccs2.AddFlatValue(axis, anchor.ConceptID);
                            done = true;
                            break;
                        }
                    }
                    if (!done)
                    {
                        // When no set has a fitting axis, the stem is asked again with the extra
                        // true argument. If that also fails, the value goes under the
                        // associatedWith axis.
                        var axisToApply = pccs.GetAxisForScaleValue(pccs.StemFoundationEntity, anchor, true);
                        if (axisToApply is null)
                        {
                            axisToApply = multiOnt.GetPostcoordinationAxis("http://who.int/icd#associatedWith");
                        }
                        pccs.AddFlatValue(axisToApply, anchor.ConceptID);
                    }

                }
            }
            // The code, URI and foundation URI strings are all read from the stem's set after
            // every value has been added.
            res.TheCode = pccs.GetTheCodeString(true);
            res.LinearizationURI = pccs.GetTheURIString(true, false);
            res.FoundationURI = pccs.GetTheFoundationURIString();
            // The label is the foundation URI string with each known URI replaced by the label of
            // its piece.
            var matchingText = res.FoundationURI;
            // Longer URIs go first, so one that begins with another is replaced whole.
            foreach (var key in dic.Keys.OrderByDescending(k => k.Length))
            {
                matchingText = matchingText.Replace(key, dic[key]);
            }
            res.MatchingText = matchingText;
        }
        PostcoordinationCodeSet GetPCCSFromIndexInfo(IIndexInfo ixinfo)
        {
            // Both branches build the set from the entry's foundation URI. An error gives null,
            // which callers treat as no post-coordination for that piece. Any other entry type
            // throws.
            if (ixinfo is IndexInfoLinearization iil)
            {
                var pccsRes =
                            PostcoordinationCodeSet.CreateFromFoundationUri((ILinearization)TheIndex.TheOntology,
                            iil.GetFoundationURI(TheIndex.SharedIndexRepo));
                if (!pccsRes.Error)
                {
                    return pccsRes.PCCS;
                }
                else
                {
                    return null;
                }
            }
            else if (ixinfo is IVirtualIndex iiv)
            {
                var fURI = iiv.GetFoundationURI(TheIndex.SharedIndexRepo);
                var pccsRes =
                            PostcoordinationCodeSet.CreateFromFoundationUri((ILinearization)TheIndex.TheOntology, fURI);
                if (!pccsRes.Error)
                {
                    return pccsRes.PCCS;
                }
                else
                {
                    return null;
                }
            }
            throw new Exception("Unexpected IndexInfo type in GetPCCSFromIndexInfo: " + ixinfo.GetType().Name);
        }
    }
}
