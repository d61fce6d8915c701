/*
 * Builds and queries one searchable index for one ontology and language, on top of a
 * SharedIndexRepository that holds the tokens, posting lists and entries shared between indices.
 * BuildIndex tokenizes every entry label the ontology yields and collects token-to-entry postings.
 * It then fills the map from shared entry numbers to this index's local positions and the bit set
 * of virtual (post-coordinated) entries that belong here. Search turns a query into a
 * NewIndexProcessedSearchQuery and runs RegularSearch (all tokens must match) or FlexiSearch
 * (scores add up per matched token). Both map shared numbers to local ones, filter by search
 * style, term type, post-coordination and subtree, and score with ScoreIncrement and InitialScore.
 * Only ProtoMember fields survive serialization, so the repository, analyzers and ontology must be
 * set again after loading, and the protobuf hooks convert the availability BitArray to and from
 * bytes.
 */
using RENLAREL.Base;
using RENLAREL.ICD11;
using RENLAREL.LinearizationsNS;
using RENLAREL.Search;
using ProtoBuf;
using ProtoBuf.Meta;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SearchableIndex.Lucene;


namespace RENLAREL.NewIndex
{
    /// <summary>
    /// Only members marked ProtoMember are written by protobuf-net, so Analyzers, SharedIndexRepo,
    /// TheOntology, the build-time dictionaries and the MMS code map are empty after
    /// deserialization and must be assigned before searching.
    /// </summary>
    [ProtoContract]
    public class SingleIndex : Search.ISearchQuery
    {
        /// <summary>
        /// Version tag for the serialized form of this class and its index info classes.
        /// </summary>
        [ProtoMember(10)]
        public static readonly string SerializationFormatVersion = "v5.7"; //version of the serialization/index/index info classes and methods

        /// <summary>
        /// Non-virtual entries of this index in the order BuildIndex added them; a position in this
        /// list is the local index info number that GetIndexInfoFromNo, TitleIndexInfoNo and
        /// _mapSharedIndexInfoToIndexInfo use.
        /// </summary>
        [ProtoMember(2)]
        List<IndexInfo> _indexInfos;

        /// <summary>
        /// Filled by ProtoBeforeSerialization from _virtualIndexInfoAvailability, and turned back
        /// into the BitArray and set to null by ProtoAfterDeserialization.
        /// </summary>
        [ProtoMember(3)]
        byte[] _virtualIndexInfoAvailability_BitArray_Serialized;  //for virtual index infos, the virtual index info has an address in overall array of virtual index infos. But each single index (each language, or maybe it's ontology type also) has its own set of virtual index info entities that are not shared between other indices. So this array is used. If a bit is on/true, it means that this virtual index info class exists in this index
        /// <summary>
        /// Bit i is true when the virtual shared entry numbered VIRTUAL_INDEXINFO_OFFSET + i
        /// belongs to this index; set at the end of BuildIndex or rebuilt after deserialization.
        /// </summary>
        BitArray _virtualIndexInfoAvailability;

        /// <summary>
        /// Not serialized; needed by the wildcard fallback in GetWildCardIndexInfos and by all
        /// tokenization in BuildIndex.
        /// </summary>
        AnalyzerResourcesRepository _analyzers;
        public AnalyzerResourcesRepository Analyzers { get => _analyzers; set => _analyzers = value; }

        /// <summary>
        /// Indexed by the shifted shared number (minus LINEARIZATION_INDEXINFO_OFFSET for
        /// linearization ontologies, unshifted otherwise); holds the position in _indexInfos, or -1
        /// for shared entries that are not part of this index.
        /// </summary>
        [ProtoMember(11)]
        public List<int> _mapSharedIndexInfoToIndexInfo = new List<int>();
        /// <summary>
        /// Read by BuildIndex for every virtual entry it meets and used to set the availability
        /// bits; it is not serialized, so after loading it is empty.
        /// </summary>
        public Dictionary<IVirtualIndex, SharedGenericIndexInfoNumber> _mapINdexInfoVirtualToSharedIndexInfoNumber_BuildTime = new Dictionary<IVirtualIndex, SharedGenericIndexInfoNumber>();

        /// <summary>
        /// Only the code is stored; TheLanguage looks the Language up from it on every access.
        /// </summary>
        [ProtoMember(9)]
        readonly string _languageCode;

        /// <summary>
        /// Pairs of chapter code and concept id for the MMS root concepts; stays null until
        /// InitializeMMSCodeUriMap runs, and GetURIForMMSChapterCode scans it linearly.
        /// </summary>
        Tuple<string, string>[]? mmsCodeUriMap;

        /// <summary>
        /// Build-time postings: normalized token number to the set of local positions (below
        /// VIRTUAL_INDEXINFO_OFFSET) or virtual shared numbers (at or above it) whose label holds
        /// the token.
        /// </summary>
        Dictionary<int, HashSet<int> > _coreIndexBuildTime;
        /// <summary>
        /// File of "token,priority" lines read by BuildIndex; tokens without a line get priority
        /// 10.
        /// </summary>
        readonly string _priorityFile;

        public List<IndexInfo> IndexInfos => _indexInfos;

        public SharedIndexRepository SharedIndexRepo { get; set; }

        public Language TheLanguage => RENLAREL.Base.Language.GetLanguage(_languageCode);

        public IOntology TheOntology { get; set; }

        public bool VirtualIndexInfoExistsInThisIndex(SharedGenericIndexInfoNumber sharedGenericIndexInfoNumber)
        {
            // Virtual numbers start at VIRTUAL_INDEXINFO_OFFSET, so subtracting it gives the bit
            // position, e.g. offset + 5 reads bit 5; the BitArray must already exist, from
            // BuildIndex or ProtoAfterDeserialization.
            int virtualIndexInfoNumberInAvailibilityArray = sharedGenericIndexInfoNumber.Number - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET;
            // Numbers past the end of the bit set, including shared entries added after this index
            // was built, count as absent.
            if (virtualIndexInfoNumberInAvailibilityArray >= _virtualIndexInfoAvailability.Length)
            {
                return false;
            }
            return _virtualIndexInfoAvailability[virtualIndexInfoNumberInAvailibilityArray];
        }


        /// <summary>
        /// Lazy; each shared number is mapped one by one and -1 is passed through for entries that
        /// are not in this index, unlike MapSharedIndexInfosToIndexInfos, which drops them.
        /// </summary>
        public IEnumerable<int> GetAllIndexInfoNosForToken(string token)
        {
            TokenInfo theToken = SharedIndexRepo.GetBasicTokeInfo(token);
            if (theToken == null)
            {
                yield break;
            }
            foreach (SharedGenericIndexInfoNumber sharedIndexInfoNo in theToken.GetAllIndexInfoNos(SharedIndexRepo))
            {
                yield return MapSharedIndexInfoToIndexInfo(sharedIndexInfoNo);
            }
        }

        /// <summary>
        /// Returns shared numbers unmapped, so entries of other indices sharing the repository are
        /// included; an unknown token gives an empty sequence.
        /// </summary>
        public IEnumerable<SharedGenericIndexInfoNumber> GetAllSharedIndexInfoNosForToken(string token)
        {
            TokenInfo theToken = SharedIndexRepo.GetBasicTokeInfo(token);
            if (theToken == null)
            {
                return Enumerable.Empty<SharedGenericIndexInfoNumber>();
            }
            return theToken.GetAllIndexInfoNos(SharedIndexRepo);
        }

        /// <summary>
        /// Same as GetAllSharedIndexInfoNosForToken but skips virtual entries, which is what the
        /// wildcard fallback uses when post-coordination is not wanted.
        /// </summary>
        public IEnumerable<SharedGenericIndexInfoNumber> GetSharedNonVirtualIndexInfoNosForToken(string token)
        {
            TokenInfo theToken = SharedIndexRepo.GetBasicTokeInfo(token);
            if (theToken == null)
            {
                return Enumerable.Empty<SharedGenericIndexInfoNumber>();
            }
            return theToken.GetNonVirtualSharedIndexInfoNos(SharedIndexRepo);
        }

        /// <summary>
        /// Lazy mapping of the token's non-virtual shared numbers to local numbers; -1 values for
        /// entries of other indices are passed through.
        /// </summary>
        public IEnumerable<int> GetNonVirtualIndexInfoNosForToken(string token)
        {
            TokenInfo theToken = SharedIndexRepo.GetBasicTokeInfo(token);
            if (theToken == null)
            {
                yield break;
            }
            else
            {
                foreach (SharedGenericIndexInfoNumber sharedIndexInfoNo in theToken.GetNonVirtualSharedIndexInfoNos(SharedIndexRepo))
                {
                    int indexInfoNo = MapSharedIndexInfoToIndexInfo(sharedIndexInfoNo);
                    yield return indexInfoNo;
                }
            }
        }

        /// <summary>
        /// _prefixes maps a prefix to a window of _allNotNormalizedTokens, so the result is a span
        /// over the repository's own array with no copy; an unknown prefix gives an empty span.
        /// </summary>
        public ReadOnlySpan<string> PrefixedTokens(string prefix)
        {
            if (!SharedIndexRepo._prefixes.TryGetValue(prefix, out LocationAndSize value)) return ReadOnlySpan<string>.Empty;
            return new ReadOnlySpan<string>(SharedIndexRepo._allNotNormalizedTokens, value.Location, value.Size);
        }

        /// <summary>
        /// Returns (-1, -1) for an unknown prefix; callers loop from pStart to pStart + length, so
        /// i runs from -1 while i &lt; -2 and the loop body never executes.
        /// </summary>
        public (int, int) PrefixedTokenNos(string prefix)
        {
            if (!SharedIndexRepo._prefixes.TryGetValue(prefix, out LocationAndSize value)) return (-1, -1);
            return (value.Location, value.Size);
        }

        //will return a list of all normalized tokens in the index, whose not normalized token status is this prefix. In other words if I'm typing "kara" then it will return tokens like "kara", "karak", etc, or "guul-e" [being edited] then it will return "faryadi", "sot", etc
        public HashSet<int> NormalizedTokensNosOfPrefix(string prefix)
        {
            HashSet<int> result = new HashSet<int>();
            (int pStart, int length) = PrefixedTokenNos(prefix);
            // A not-normalized token can map to several normalized tokens; a prefix with k hyphens
            // keeps only the first k + 1 of them, e.g. "guul-e" has one hyphen, so 2 per token.
            int numberOfHypens = prefix.Where(c => c == '-').Count()+1;
            for (int i = pStart; i < (pStart + length); i++)
            {
                int[] normalizedTokenNos = SharedIndexRepo.NormalizedOfNotNormalizedTokens[i];
                if (normalizedTokenNos.Any())
                {
                    // The extra bound guards tokens that have fewer normalized parts than the
                    // prefix has hyphen-separated parts.
                    for (int j = 0; j < numberOfHypens && j < normalizedTokenNos.Length; j++)
                    {
                        result.Add(normalizedTokenNos[j]);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Local positions only; virtual numbers must go through GetIndexInfosFromNos instead.
        /// </summary>
        public IndexInfo GetIndexInfoFromNo(int iinfoNo)
        {
            return IndexInfos[iinfoNo];
        }

        public IEnumerable<IIndexInfo> GetIndexInfosFromNos(IEnumerable<int> iinfoNos)
        {
            foreach (int iinfoNo in iinfoNos)
            {
                // Local numbers below VIRTUAL_INDEXINFO_OFFSET are positions in IndexInfos; larger
                // ones are the virtual shared numbers that MapSharedIndexInfoToIndexInfo returns
                // unchanged, and the repository resolves them.
                if (iinfoNo < SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET)
                {
                    yield return IndexInfos[iinfoNo];
                }
                else
                {
                    yield return SharedIndexRepo.GetSharedIndexInfoVirtual(iinfoNo);
                }
            }
        }

        public IndexInfoLinearization GetLinIndexInfoFromSharedIndexInfoNo(SharedGenericIndexInfoNumber sharedIndexInfoNo)
        {
            // The cast assumes the shared number maps to an IndexInfoLinearization; it is used for
            // the stem entity of virtual entries, which exist only in linearization indices.
            int indexInfoNo = MapSharedIndexInfoToIndexInfo(sharedIndexInfoNo);
            if (indexInfoNo == -1)
            {
                return null;
            }
            else
            {
                return (IndexInfoLinearization)IndexInfos[indexInfoNo];
            }
        }
        public IndexInfo GetIndexInfoFromSharedIndexInfoNo(SharedGenericIndexInfoNumber sharedIndexInfoNo)
        {
            // Returns null when the shared entry does not belong to this index, including every
            // virtual entry, since a virtual number is returned as itself and not -1 but is not a
            // list position here.
            int indexInfoNo = MapSharedIndexInfoToIndexInfo(sharedIndexInfoNo);
            if (indexInfoNo == -1)
            {
                return null;
            }
            else
            {
                return IndexInfos[indexInfoNo];
            }
        }


        public bool IsLinearizationIndex
        {
            get
            {
                // Decides the numbering scheme used by MapSharedIndexInfoToIndexInfo and whether
                // virtual entries can be found at all.
                return (TheOntology is ILinearization);
            }
        }

        /// <summary>
        /// The repository's array itself, shared with every index built on the same repository.
        /// </summary>
        public string[] AllNotNormalizedTokens => SharedIndexRepo._allNotNormalizedTokens;

        #region Other Methods

        /// <summary>
        /// Collects suggestion keywords from the scored results: tokens already in the query are
        /// skipped, tokens with the same normalized form are merged into one group whose first seen
        /// spelling represents it, and group scores add up over results.
        /// </summary>
        public IEnumerable<string> GetRelatedTokens(IEnumerable<int> normalizedTokensNos, IEnumerable<IndexInfoWithScore> r, SearchConfiguration conf)
        {
            Dictionary<int, (int ntRep, double score)> dic = new Dictionary<int, (int ntRep, double score)>();
            foreach (IndexInfoWithScore res in r)
            {
                foreach (int notNormToken in res.IndexInfo.NotNormalizedTokenNos(SharedIndexRepo))
                {
                    // A token with no normalized form is always kept; otherwise it is dropped when
                    // its first normalized token is already one of the query's tokens.
                    if (SharedIndexRepo.NormalizedOfNotNormalizedTokens[notNormToken].Length == 0 || !normalizedTokensNos.Contains(SharedIndexRepo.NormalizedOfNotNormalizedTokens[notNormToken][0]))
                    {
                        // Grouping key is a hash of the whole normalized token array, so spellings
                        // that normalize to the same tokens land in one entry.
                        int hash = IndexingHelper.GetHash(SharedIndexRepo.NormalizedOfNotNormalizedTokens[notNormToken]);
                        if (!dic.Keys.Contains(hash))
                        {
                            dic.Add(hash, (notNormToken, res.Score));
                            // The break leaves only the current result's token loop, so each
                            // further result can still add one more group before the limit stops
                            // it again.
                            if (dic.Count > conf.MAX_KEYWORD_SUGGESTIONS_PER_QUERY)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Later occurrences keep the first representative and add the result's
                            // score, e.g. 0.8 then 0.5 gives 1.3.
                            dic[hash] = (dic[hash].ntRep, dic[hash].score + res.Score);
                        }
                    }
                }
            }
            // Highest summed score first, turned back into display text through the representative
            // token number.
            return dic.Values.OrderByDescending<(int ntRep, double score), double>(r2 => r2.score).Select(e => SharedIndexRepo._allNotNormalizedTokens[e.ntRep]);
        }

        public int GetIxNoFromNotNormalizedToken(string nntoken)
        {
            // Requires _allNotNormalizedTokens to be sorted ordinally; a missing token gives a
            // negative value, the bitwise complement of its insertion point.
            return Array.BinarySearch<string>(SharedIndexRepo._allNotNormalizedTokens, nntoken, StringComparer.Ordinal);
        }

        public ISearchResult Search(string q, SearchConfiguration conf = null, bool includeLikelyKeywordResult = false, IEnumerable<string> propertiesToBeSearched = null, string chapterFilter = null, IEnumerable<string> subtreesFilter = null, bool subtreeFilterUsesFoundationDescendants = false, bool includePostcoordination = true, bool useBroaderSynonyms = false, bool useFlexiSearch = false, bool flatResults = true, bool removeTitleFromSearchResult = true, bool highlightingEnabled = true, bool medicalCodingSearch = true)
        {
            if (conf == null)
            {
                // A null configuration falls back to the shared default, which GetRelatedTokens
                // and the result object then read.
                conf = SearchConfiguration.DefaultSearchConfiguration;
            }
            // Chapter codes, separated by ';', are turned into subtree URIs only when no explicit
            // subtree filter was given; an explicit filter wins.
            if (chapterFilter != null && subtreesFilter == null)
            {
                string[] frs = chapterFilter.Trim().Split(';');
                if (TheOntology is ILinearization theLinearization)
                {
                    // Codes the linearization does not know give null and are removed; the Select
                    // is lazy and runs each time the filter is enumerated.
                    subtreesFilter = frs.Select((chCode) => theLinearization.GetLinearizationConceptByCode(chCode)?.URI).Where(c => c != null);
                }
                else
                {
                    // Other ontologies resolve chapters through mmsCodeUriMap, so
                    // InitializeMMSCodeUriMap must have run first or the scan fails on a null
                    // array.
                    subtreesFilter = frs.Select((chCode) => GetURIForMMSChapterCode(chCode)).Where(c => c != null);
                }
            }
            // Using foundation descendants for subtree filtering is only kept for linearization
            // indices; for any other ontology it is forced to false.
            NewIndexProcessedSearchQuery psq = new NewIndexProcessedSearchQuery(q, propertiesToBeSearched, subtreesFilter, TheOntology is ILinearization? subtreeFilterUsesFoundationDescendants: false, this, includePostcoordination, true, highlightingEnabled, medicalCodingSearch);
            // An invalid subtree filter gives an error result and no search is run.
            if (!IndexingHelper.IsValidSubtreeFilter(subtreesFilter, TheOntology))
            {
                return new ErrorSearchResult() { Error = true, ErrorMessage = "BadRequest: The subtreefilter is not valid" };
            }

            // BaseSearch returns an array, so GetRelatedTokens and NewIndexSearchResult can both
            // enumerate the results without running the search again.
            IEnumerable<IndexInfoWithScore> baseIxInfos = BaseSearch(psq, useFlexiSearch);
            // Assigning null gives an empty span.
            ReadOnlySpan<string> relatedTokens = null;
            IEnumerable<string>? relatedKeywords = null;
            // Suggestions are chosen by query shape: only a partial word gives every token with
            // that prefix; complete keywords give related tokens from the results; both give
            // related tokens narrowed to the partial word's prefix set.
            if (includeLikelyKeywordResult)
            {
                if (psq.WordBeingEdited != null && !psq.FullKeywords.Any())
                {
                    relatedTokens = PrefixedTokens(psq.WordBeingEdited);
                }
                else
                {
                    if (psq.FullKeywords.Any())
                    {
                        relatedKeywords = GetRelatedTokens(psq.NormalizedTokenNos, baseIxInfos, conf);
                    }

                    if (psq.WordBeingEdited != null)
                    {
                        // This branch can run when relatedKeywords is still null, and it narrows
                        // suggestions by binary search in the prefix span, which is sorted
                        // with the same default string comparer.
                        relatedKeywords = relatedKeywords.Where(w => (PrefixedTokens(psq.WordBeingEdited).BinarySearch(w) >= 0));
                    }
                }
            }
            return new NewIndexSearchResult(psq, conf, baseIxInfos, this, TheLanguage, includeLikelyKeywordResult, relatedTokens, relatedKeywords, flatResults, removeTitleFromSearchResult);
        }

        /// <summary>
        /// Runs the search synchronously and wraps the finished result, so no work is deferred.
        /// </summary>
        public ValueTask<ISearchResult> SearchAsync(string searchStr, SearchConfiguration conf, bool includeLikelyKeywordResult, IEnumerable<string> propertiesToBeSearched, string chapterFilter, IEnumerable<string> subtreesFilter, bool subtreeFilterUsesFoundationDescendants, bool includePostcoordination, bool useBroaderSynonyms, bool useFlexiSearch, bool flatResults, bool removeTitleFromSearchResult, bool highlightingEnabled, bool medicalCodingSearch)
        {
            return new ValueTask<ISearchResult>(Search(searchStr, conf, includeLikelyKeywordResult, propertiesToBeSearched, chapterFilter, subtreesFilter, subtreeFilterUsesFoundationDescendants, includePostcoordination, useBroaderSynonyms, useFlexiSearch, flatResults, removeTitleFromSearchResult, highlightingEnabled, medicalCodingSearch));
        }


        public IEnumerable<IndexInfoWithScore> BaseSearch(NewIndexProcessedSearchQuery psq, bool flexisearch=false)
        {

            // Both paths sort by descending score and materialize, which also runs the lazy filter
            // chains exactly once.
            if (flexisearch)
            {
                return FlexiSearch(psq).OrderByDescending(i => i.Score).ToArray();
            }
            else
            {
                return RegularSearch(psq).OrderByDescending(i => i.Score).ToArray();
            }
        }


        /// <summary>
        /// AND search: every complete keyword must occur in an entry, and a partial last word must
        /// match as a prefix; entries holding exactly the query's number of tokens score 1, others
        /// lose score for each extra token.
        /// </summary>
        IEnumerable<IndexInfoWithScore> RegularSearch(NewIndexProcessedSearchQuery psq)
        {
            int normTokCount = psq.NormalizedTokenCountNewIndex;
            bool searchNormTokens = psq.NormalizedTokens.Any();
            // Computed once per query and used below to bring partial matches onto a 0..1 scale.
            double maxScore = GetSearchQueryMaxScore(psq);
            // A query with no normalized tokens and no partial word yields nothing.
            if (searchNormTokens || psq.WordBeingEdited != null)
            {
                IEnumerable<SharedGenericIndexInfoNumber> iinfoNos = null;
                if (searchNormTokens)
                {
                    iinfoNos = GetIntersectedSharedIndexIInfosFromTokens(psq);
                }

                if (psq.WordBeingEdited != null)
                {
                    if (searchNormTokens)
                    {
                        // If the complete keywords already match nothing, the prefix step cannot
                        // add anything and the search stops.
                        if (!iinfoNos.Any())
                        {
                            yield break;
                        }
                        else
                        {
                            // Materialized because GetWildCardIndexInfos intersects against an
                            // array of shared numbers.
                            iinfoNos = GetWildCardIndexInfos(psq, iinfoNos.ToArray());
                        }
                    }
                    else
                    {
                        // Only a partial word: its prefix matches are the whole candidate set.
                        iinfoNos = GetWildCardIndexInfos(psq);
                    }
                }

                // Drops shared entries that belong to other indices, then resolves local numbers
                // to entries.
                IEnumerable<int> indexInfoNos = MapSharedIndexInfosToIndexInfos(iinfoNos);

                IEnumerable<IIndexInfo> results = GetIndexInfosFromNos(indexInfoNos);

                // Filters run in order: search style and term type, then post-coordination, then
                // subtree; each is lazy, so nothing runs until the foreach below.
                results = FilterForSearchStyleAndPropertiesToBeIncluded(psq, results);


                if (psq.UseVirtualIndexResults)
                {
                    results = FilterForPostCoordination(results, psq.WordBeingEdited, psq);
                }

                if (psq.SubtreeFilters != null && psq.SubtreeFilters.Any())
                {
                    results = FilterForSubtree(results, psq.SubtreeFilters, psq.SubtreeFilterUsesFoundationDescendants, psq.MedicalCodingSearch);
                }

                foreach (IIndexInfo res in results)
                {
                    // Important means the entry has as many normalized tokens as the query, i.e.
                    // nothing extra beyond what was searched.
                    IndexInfoWithScore ret = new IndexInfoWithScore()
                    {
                        IndexInfo = res,
                        Important = res.NumberOfNormalizedTokens(SharedIndexRepo) == normTokCount,
                    };
                    if (ret.Important)
                    {
                        ret.Score = 1d;
                    }
                    else
                    {
                        // InitialScore is minus the weight of the entry's extra tokens, e.g.
                        // maxScore 10 and extra weight 3 give (-3 + 10) / 10 = 0.7.
                        ret.Score = (InitialScore(res, psq) + maxScore) / maxScore;
                    }
                    yield return ret;
                }
            }
            yield break;
        }


        /// <summary>
        /// Keeps regular entries only when they are enabled for the current search style and their
        /// term type is one of the searched properties; virtual entries pass through unchanged.
        /// </summary>
        private IEnumerable<IIndexInfo> FilterForSearchStyleAndPropertiesToBeIncluded(NewIndexProcessedSearchQuery psq, IEnumerable<IIndexInfo> results)
        {
            foreach (IIndexInfo res in results)
            {
                if (res is IndexInfo basicIndexInfo)
                {
                    // In medical coding mode, linearization entries not flagged for coding search
                    // are dropped; non-linearization entries are not checked here.
                    if (psq.MedicalCodingSearch)
                    {
                        if (res is IndexInfoLinearization linIndexInfo)
                        {
                            if (!linIndexInfo.UsedInMedicalCodingSearch(SharedIndexRepo))
                            {
                                continue;
                            }
                        }
                    }


                    // In browser mode the browser-style flag decides instead.
                    if (!psq.MedicalCodingSearch)
                    {
                        if (res is IndexInfoLinearization linIndexInfo)
                        {
                            if (!linIndexInfo.UsedInBrowserStyleSearch(SharedIndexRepo))
                            {
                                continue;
                            }
                        }
                    }

                    // Term type check applies to every regular entry, linearization or not.
                    if (psq.PropertiesToBeSearchedTermType.Contains(basicIndexInfo.TermType(SharedIndexRepo)))
                    {
                        yield return res;
                    }
                }
                else
                {
                    yield return res;
                }
            }
            yield break;
        }

        //this function finds index infos with the token being edited at the end of them. For example, if the query  is "pain in k", kidney will be one of the returned values, alightd with pain in kidney, and not "falling in kidney of 2 year olds".
        //two cases, when the keyword is done (ended with pace) and then the last word does not need a wildcard. Or the last keyword is still being typed and I need to find all keywords starting with it.
        private IEnumerable<SharedGenericIndexInfoNumber> GetWildCardIndexInfos(NewIndexProcessedSearchQuery psq, SharedGenericIndexInfoNumber[] fullKeywordRes = null)
        {
            (int pStart, int length) = PrefixedTokenNos(psq.WordBeingEdited);
            // Stays empty when the prefix is unknown and tokenizing the partial word yields
            // nothing.
            IEnumerable<SharedGenericIndexInfoNumber> res = Enumerable.Empty<SharedGenericIndexInfoNumber>();
            // The prefix is known: union the postings of every token in its window.
            if (length > 0)
            {
                // Last single normalized token seen; consecutive window entries normalizing to the
                // same single token are looked up once.
                int lTok = -1;
                List<SharedGenericIndexInfoNumber[]> resAll = new List<SharedGenericIndexInfoNumber[]>(length);
                // Virtual entries are included only for a prefix that follows complete keywords
                // and only when post-coordination is enabled.
                bool includesPostCoordination = psq.IncludePostcoordination && fullKeywordRes != null;
                for (int i = pStart; i < (pStart + length); i++)
                {
                    int[] normalizedTokenNos = SharedIndexRepo.NormalizedOfNotNormalizedTokens[i];
                    if (normalizedTokenNos.Any())
                    {
                        int firstNoramlizedTokenNo = normalizedTokenNos[0];
                        // Only single-token entries are deduplicated, and only against the one
                        // just before them; hyphenated entries are always intersected.
                        if (normalizedTokenNos.Length == 1)
                        {
                            if (firstNoramlizedTokenNo == lTok)
                            {
                                continue;
                            }
                            else
                            {
                                lTok = firstNoramlizedTokenNo;
                            }
                        }
                        // Entries whose not-normalized token splits into several normalized tokens
                        // must contain all of them.
                        SharedGenericIndexInfoNumber[] res1 = GetIntersectedSharedIndexIInfosFromTokens(normalizedTokenNos, includesPostCoordination).ToArray();
                        resAll.Add(res1);
                    }
                }
                // Without complete keywords the prefix union is the result; otherwise it is also
                // intersected with the keyword matches, which requires both to be sorted.
                if (fullKeywordRes == null)
                {
                    res = IndexingHelper.UnionMultipleSortedArrays(resAll);
                }
                else
                {
                    res = IndexingHelper.UnionMultipleSortedArraysAndIntersectWith(resAll, fullKeywordRes);
                }
            }
            else
            {
                // Unknown prefix: the partial word is tokenized and its first token's postings are
                // used as an exact match.
                HashSet<string> theToken = Analyzers.Tokenize(psq.WordBeingEdited, "icdanalyzer");
                if (theToken.Any())
                {
                    // Virtual entries are included only when there are keyword results to
                    // intersect with and post-coordination is on.
                    if (fullKeywordRes == null || !psq.IncludePostcoordination)
                    {
                        res = GetSharedNonVirtualIndexInfoNosForToken(theToken.First()); //post-coordination is not considered here in regular search
                    }
                    else
                    {
                        res = GetAllSharedIndexInfoNosForToken(theToken.First());
                        res = IndexingHelper.IntersectSortedArrays(res.ToArray(), fullKeywordRes);
                    }
                }
            }
            return res;
        }

        public IEnumerable<SharedGenericIndexInfoNumber> GetIntersectedSharedIndexIInfosFromTokens(NewIndexProcessedSearchQuery psq)
        {
            // -1 marks a query token missing from the repository; under AND matching no entry can
            // contain it.
            if (psq.NormalizedTokenNos.Contains(-1))
            {
                return Enumerable.Empty<SharedGenericIndexInfoNumber>();
            }
            return GetIntersectedSharedIndexIInfosFromTokens(psq.NormalizedTokenNos, psq.UseVirtualIndexResults);
        }


        /// non main titles need two or more many tokens. Main titles have exactly one token.
        /// But both main titles and non-main titles can have multiple infoInfos
        public IEnumerable<SharedGenericIndexInfoNumber> GetIntersectedSharedIndexIInfosFromTokens(int[] tokenNos, bool includeVirtualIndex)
        {
            // One token needs no intersection; its posting list is returned as stored.
            if (tokenNos.Length == 1)
            {
                if (includeVirtualIndex)
                {
                    return SharedIndexRepo.GetBasicTokeInfo(tokenNos[0]).GetAllIndexInfoNos(SharedIndexRepo);
                }
                else
                {
                    return SharedIndexRepo.GetBasicTokeInfo(tokenNos[0]).GetNonVirtualSharedIndexInfoNos(SharedIndexRepo);
                }
            }
            else
            {
                // One posting list per token, all intersected; this relies on each list being
                // sorted ascending, and every token number must exist in the repository.
                List<SharedGenericIndexInfoNumber[]> intersection = new List<SharedGenericIndexInfoNumber[]>();
                foreach (var t in tokenNos)
                {
                    if (includeVirtualIndex)
                    {
                        intersection.Add(SharedIndexRepo.GetBasicTokeInfo(t).GetAllIndexInfoNos(SharedIndexRepo));
                    }
                    else
                    {
                        // Materialized because the intersection helper works on arrays.
                        intersection.Add(SharedIndexRepo.GetBasicTokeInfo(t).GetNonVirtualSharedIndexInfoNos(SharedIndexRepo).ToArray());
                    }
                }

                return IndexingHelper.IntersectMultipleSortedArrays(intersection);
            }
        }



        /// <summary>
        /// Best possible score for the query: 8 for a partial word, 8 for each unknown token, and
        /// for each known token its weight with no virtual penalty (priority / 10 * idf).
        /// </summary>
        double GetSearchQueryMaxScore(NewIndexProcessedSearchQuery psq)
        {
            double max = 0;
            if (psq.WordBeingEdited != null)
            {
                max += 8d;
            }
            foreach (var ntokenInfo in psq.NormalizedTokenInfos)
            {
                if (ntokenInfo == null)
                {
                    // A single unknown token makes the whole maximum 0, even with a partial word
                    // present; FlexiSearch treats 0 as no result.
                    if (psq.NormalizedTokenCount == 1)
                    {
                        return 0d;
                    }
                    else
                    {
                        max += 8d;
                    }
                }
                else
                {
                    // Passing no entry keeps the increment at 1, e.g. priority 10 and idf 2.5 add
                    // 2.5.
                    max += ScoreIncrement(null, ntokenInfo, -1);
                }
            }
            return max;
        }


        /// <summary>
        /// non main titles need two or more tokens. Main titles have exactly one token.
        /// But both main titles and non-main titles can have multiple indexInfos
        /// </summary>
        /// <param name="psq"></param>
        /// <returns></returns>
        public IEnumerable<IndexInfoWithScore> FlexiSearch(NewIndexProcessedSearchQuery psq)
        {
            // OR search: each known query token adds its weighted score to every entry it matches,
            // entries lose weight for their extra tokens, and the total is divided by the query's
            // maximum score.
            if (psq.NormalizedTokens.Any())
            {
                Dictionary<IIndexInfo, double> allIndexInfoNos = null;
                bool onlyOneToken = psq.NormalizedTokenCount == 1;

                // Virtual entries are only considered for multi-token queries; a single token
                // returns plain entries.
                bool includeVirtualIndex = psq.UseVirtualIndexResults && !onlyOneToken;

                if (!onlyOneToken)
                {
                    allIndexInfoNos = new Dictionary<IIndexInfo, double>();
                }
                else
                {
                    // A single unknown token cannot match anything, so the search returns at once.
                    if (psq.NormalizedTokenNos[0] == -1)
                    {
                        return Enumerable.Empty<IndexInfoWithScore>();
                    }
                }


                List<(int, TokenInfo, bool)> tokenInfos = new List<(int, TokenInfo, bool)>();
                double maxScore = GetSearchQueryMaxScore(psq);
                // Prevents division by zero in the final normalization.
                if (maxScore == 0d)
                {
                    return Enumerable.Empty<IndexInfoWithScore>();
                }
                foreach (int tokenNo in psq.NormalizedTokenNos)
                {
                    TokenInfo ti = null;
                    if (tokenNo != -1)
                    {
                        ti = SharedIndexRepo.GetBasicTokeInfo(tokenNo);
                    }
                    if (ti != null)
                    {
                        // Tokens in more than TOO_FREQUENT_TOKEN_THRESHOLD entries are flagged;
                        // their virtual postings are not loaded, and they score virtual entries
                        // only in the pass after the main loop.
                        if (ti.NumberOfAllIndexInfosNos > TOO_FREQUENT_TOKEN_THRESHOLD)
                        {
                            tokenInfos.Add((tokenNo, ti, true));
                        }
                        else
                        {
                            tokenInfos.Add((tokenNo, ti, false));
                        }
                    }
                }

                foreach (var tokenInfoP in tokenInfos)
                {
                    TokenInfo tokenInfo = tokenInfoP.Item2;

                    IEnumerable<SharedGenericIndexInfoNumber> weightedIndexInfos;
                    // Frequent tokens and single-token queries fetch only non-virtual postings.
                    if (includeVirtualIndex && !tokenInfoP.Item3)
                    {
                        weightedIndexInfos = tokenInfo.GetAllIndexInfoNos(SharedIndexRepo);
                    }
                    else
                    {
                        weightedIndexInfos = tokenInfo.GetNonVirtualSharedIndexInfoNos(SharedIndexRepo);
                    }


                    IEnumerable<int> indexInfoNos = MapSharedIndexInfosToIndexInfos(weightedIndexInfos);

                    IEnumerable<IIndexInfo> results = GetIndexInfosFromNos(indexInfoNos);

                    results = FilterForSearchStyleAndPropertiesToBeIncluded(psq, results);

                    if (includeVirtualIndex)
                    {
                        results = FilterForPostCoordinationFlexi(results, psq);
                    }

                    if (psq.SubtreeFilters != null && psq.SubtreeFilters.Any())
                    {
                        results = FilterForSubtree(results, psq.SubtreeFilters, psq.SubtreeFilterUsesFoundationDescendants, psq.MedicalCodingSearch);
                    }

                    // A single-token query has at most one known token, so its results are
                    // returned straight away, without the dictionary.
                    if (onlyOneToken)
                    {
                        return results.Select(ixinfo => new IndexInfoWithScore() { IndexInfo = ixinfo, Score = (InitialScore(ixinfo, psq) + ScoreIncrement(ixinfo, tokenInfo, tokenInfoP.Item1)) / maxScore });
                    }

                    foreach (var indexInfo in results)
                    {
                        // The extra-token penalty is added once, on first sight; every further
                        // matching token only adds its increment.
                        if (!allIndexInfoNos.ContainsKey(indexInfo))
                        {
                            allIndexInfoNos.Add(indexInfo, InitialScore(indexInfo, psq) + ScoreIncrement(indexInfo, tokenInfo, tokenInfoP.Item1));
                        }
                        else
                        {
                            allIndexInfoNos[indexInfo] += ScoreIncrement(indexInfo, tokenInfo, tokenInfoP.Item1);
                        }
                    }
                }


                // Adds frequent tokens' weight to virtual entries already found through other
                // tokens, since their virtual postings were skipped above.
                foreach (var tokenInfoP in tokenInfos.Where(tp => tp.Item3))
                {
                    foreach (var virtInfo in allIndexInfoNos.Keys)
                    {
                        if (virtInfo is SharedIndexInfoVirtualStruct sivs && virtInfo.NormalizedTokenNos(SharedIndexRepo).Contains(tokenInfoP.Item1))
                        {
                            allIndexInfoNos[virtInfo] += ScoreIncrement(virtInfo, tokenInfoP.Item2, tokenInfoP.Item1);
                        }
                    }
                }

                // Scores are divided by the maximum, e.g. a sum of 4.2 against a maximum of 6
                // gives 0.7.
                return allIndexInfoNos.Select(ds => new IndexInfoWithScore() { IndexInfo = ds.Key, Score = ds.Value / maxScore });
            }
            return Enumerable.Empty<IndexInfoWithScore>();
        }


        public double ScoreIncrement(IIndexInfo indexInfo, TokenInfo tokenInfo, int tokenNo)
        {
            // A virtual entry matched through a post-coordination part, not through its stem
            // entity's own tokens, gets pcMatchWeight instead of 1.
            double increment = 1d;
            if (indexInfo != null)
            {
                if (indexInfo is SharedIndexInfoVirtualStruct)
                {
                    var vindexInfo = ((SharedIndexInfoVirtualStruct)indexInfo);
                    if (!VirtualIndexExtensions.StemEnityIndeexInfo(vindexInfo, SharedIndexRepo).NormalizedTokenNos(SharedIndexRepo).Contains(tokenNo))
                    {
                        increment = pcMatchWeight;
                    }
                }
            }
            // Priority 10 gives a factor of 1, so e.g. priority 5, idf 2 and a post-coordination
            // match give 0.7 * 0.5 * 2 = 0.7.
            double priorityWeight = tokenInfo.Priority / 10d;
            return (increment * priorityWeight * tokenInfo.Idf);
        }

        double InitialScore(IIndexInfo ixinfo, NewIndexProcessedSearchQuery psq)
        {
            double res = 0d;
            // Except yields each extra token once, so a token repeated in the label is subtracted
            // once.
            foreach (int tokNo in ixinfo.NormalizedTokenNos(SharedIndexRepo).Except(psq.NormalizedTokenNos))
            {
                TokenInfo tif = SharedIndexRepo.GetBasicTokeInfo(tokNo);
                res -= ScoreIncrement(ixinfo, tif, tokNo);
            }

            return res;
        }

        IEnumerable<IIndexInfo> FilterForSubtree(IEnumerable<IIndexInfo> res, IEnumerable<string> subtreeFilters, bool useFoundationDescendants, bool medicalCodingSearch)
        {
            int[] subtreeIds;
            int[] otherResidualSubtreeFilters;
            // URIs ending in "/other" select residual entries of that subtree; all other URIs are
            // converted to numbers and sorted, as the ancestor intersection below needs.
            if (subtreeFilters != null && subtreeFilters.Any())
            {
                subtreeIds = subtreeFilters.Where(s => !s.EndsWith("/other")).
                    Select(c => IndexingHelper.GetLinearizationUriNumberFromUri(c)).
                    OrderBy(t => t).ToArray();

                otherResidualSubtreeFilters = subtreeFilters.Where(s => s.EndsWith("/other")).
                    Select(c => IndexingHelper.GetLinearizationUriNumberFromUri(c)).
                    ToArray();
            }
            else
            {
                subtreeIds = new int[] { };
                otherResidualSubtreeFilters = new int[] { };
            }

            foreach (IIndexInfo ixInfo in res)
            {
                int[] ancestors;
                // Linearization entries match directly on their own linearization URI number, or,
                // if they are "other" residuals, on an "/other" filter for that number.
                if (ixInfo is IndexInfoLinearization ixInfoLin)
                {
                    if (subtreeIds.Contains(ixInfoLin.LinearizationUriNo(SharedIndexRepo)))
                    {
                        yield return ixInfo;
                        continue;
                    }
                    else if (ixInfoLin.ResidualState(SharedIndexRepo) == ResidualState.OtherRes && otherResidualSubtreeFilters.Contains(ixInfoLin.LinearizationUriNo(SharedIndexRepo)))
                    {
                        yield return ixInfo;
                        continue;
                    }
                }
                else
                {
                    // Other entries match directly on their foundation URI number.
                    if (subtreeIds.Contains(ixInfo.FoundationUriNo(SharedIndexRepo)))
                    {
                        yield return ixInfo;
                        continue;
                    }
                }

                // Otherwise an ancestor must be one of the subtrees; foundation ancestors are used
                // only when requested and the entry is a linearization entry.
                if (useFoundationDescendants && ixInfo is IndexInfoLinearization ixInfoLin2)
                {
                    ancestors = ixInfoLin2.GetFoundationAncestors(this, SharedIndexRepo);
                }
                else
                {
                    ancestors = ixInfo.GetAncestors(this, SharedIndexRepo);
                }

                // The "/other" filters take no part in the ancestor test, only in the direct
                // residual match above.
                if (IndexingHelper.IntersectSortedArrays(subtreeIds, ancestors).Any())
                {
                    yield return ixInfo;
                }
            }

        }


        /// <summary>
        /// Flexi mode passes no partial word and skips the already-covered-title check.
        /// </summary>
        IEnumerable<IIndexInfo> FilterForPostCoordinationFlexi(IEnumerable<IIndexInfo> results, NewIndexProcessedSearchQuery psq)
        {
            return FilterForPostCoordinationShared(results, psq.OrderedNormalizedTokenNos, null, true);
        }

        /// <summary>
        /// Regular mode passes the partial word and suppresses virtual entries whose stem title is
        /// already among the results.
        /// </summary>
        IEnumerable<IIndexInfo> FilterForPostCoordination(IEnumerable<IIndexInfo> results, string? wildcard, NewIndexProcessedSearchQuery psq)
        {
            return FilterForPostCoordinationShared(results, psq.OrderedNormalizedTokenNos, wildcard, false);
        }


        IEnumerable<IIndexInfo> FilterForPostCoordinationShared(IEnumerable<IIndexInfo> results, int[] searchTokenNos, string? wildcard, bool flexiMode)
        {
            // Marks TitleIndexInfoNo of each regular entry yielded; only regular entries
            // enumerated before a virtual one can suppress it, so this depends on input order.
            BitArray bitArray = null;
            if (!flexiMode)
            {
                bitArray = new BitArray(IndexInfos.Count);
            }
            foreach (var res in results)
            {
                // Regular entries always pass.
                if (res is IndexInfo iinfo)
                {
                    if (!flexiMode)
                    {
                        bitArray[iinfo.TitleIndexInfoNo] = true;
                    }
                    yield return res;
                }
                else if (res is IVirtualIndex virtIinfo)
                {
                    // Tokens of the virtual entry's stem entity; the entry is kept only if the
                    // stem shares at least one token with the query.
                    var virtComparable = VirtualIndexExtensions.StemEnityIndeexInfo(virtIinfo, SharedIndexRepo).NormalizedTokenNos(SharedIndexRepo).ToArray();
                    if (IndexingHelper.IntersectSortedArraysHasAnyMemeber(virtComparable, searchTokenNos))
                    {
                        // In regular mode a virtual entry is skipped when its stem entity's title
                        // entry already appeared among the results.
                        if (flexiMode || !bitArray[GetLinIndexInfoFromSharedIndexInfoNo(virtIinfo.StemEnityIndeexInfoNo).TitleIndexInfoNo])
                        {
                            bool add = false;
                            int[] remaining;
                            // Remaining query tokens are those the stem does not cover, e.g. query
                            // {3, 7, 9} and stem {3, 5} leave {7, 9}.
                            if (wildcard == null)
                            {
                                remaining = IndexingHelper.AExceptB(searchTokenNos, virtComparable).ToArray();
                            }
                            else
                            {
                                // With a partial word, all normalized tokens of its prefix are
                                // added too, and the set is sorted again for the sorted
                                // intersection below.
                                var wildcardSTs = NormalizedTokensNosOfPrefix(wildcard);
                                remaining = searchTokenNos.Union(wildcardSTs).Except(virtComparable).OrderBy(t => t).ToArray();
                            }



                            // The entry is yielded only when every post-coordination part shares a
                            // token with the remaining set; the first part with no shared token
                            // sets add and drops it, e.g. parts {7} and {9, 12} keep it, a part
                            // {4} drops it.
                            foreach (SharedIndexInfoLinearization pcEntity in VirtualIndexExtensions.PcEntitiesListOfIndexInfos(virtIinfo, SharedIndexRepo))
                            {
                                if (!IndexingHelper.IntersectSortedArraysHasAnyMemeber(remaining, pcEntity.NormalizedTokenNos(SharedIndexRepo).ToArray()))
                                {
                                    add = true;
                                    break;
                                }
                            }
                            if (!add)
                            {
                                yield return res;
                            }
                        }
                    }
                }
            }
            yield break;
        }

        /// <summary>
        /// Must be called before Search uses a chapter filter on a non-linearization index; it
        /// stores each root concept's code and concept id in enumeration order.
        /// </summary>
        public void InitializeMMSCodeUriMap(ILinearization mms)
        {
            mmsCodeUriMap = new Tuple<string, string>[mms.RootConcepts.Count()];
            int i = 0;
            foreach (ILinearizationConcept aca in mms.RootConcepts)
            {
                mmsCodeUriMap[i] = new Tuple<string, string>(aca.TheCode, aca.ConceptID);
                i++;
            }
        }

        /// <summary>
        /// Exact, case-sensitive code match; null for an unknown code, which Search then drops from
        /// the filter.
        /// </summary>
        string GetURIForMMSChapterCode(string code)
        {
            foreach (Tuple<string, string> cuMap in mmsCodeUriMap)
            {
                if (cuMap.Item1 == code)
                {
                    return cuMap.Item2;
                }
            }
            return null;
        }

        //We don't want to serialize _virtualIndexInfoAvailability, so we use a bit array to serialize it. The old way (_virtualIndexInfoAvailabilityList) takes up 30 MBs for each index. That seems too much, especially since only the first third of an index infos is important (the other parts only show up at the build time as far as I know. So it's better to use a bit array and a custom copy/serializer for serialization
        [ProtoAfterDeserialization]
        public void ProtoAfterDeserialization()
        {
            // A BitArray built from bytes holds 8 bits per byte, so up to 7 false padding bits can
            // follow the real ones; they read as absent.
            if (_virtualIndexInfoAvailability_BitArray_Serialized != null)
            {
                _virtualIndexInfoAvailability = new BitArray(_virtualIndexInfoAvailability_BitArray_Serialized);
            }
            // The byte copy is released once the BitArray exists.
            _virtualIndexInfoAvailability_BitArray_Serialized = null;
        }

        //We don't want to serialize _virtualIndexInfoAvailability, so we use a bit array to serialize it. The old way (_virtualIndexInfoAvailabilityList) takes up 30 MBs for each index. That seems too much, especially since only the first third of an index infos is important (the other parts only show up at the build time as far as I know. So it's better to use a bit array and a custom copy/serializer for serialization
        //Since a bitarray is an array of booleans, it will probably take 1 byte per bit, which isn't what we want. So, we serialize it as an array of bytes. Two lines of code for converting the Bitarray to bytes were taken from here: https://stackoverflow.com/questions/8100779/bytes-to-bitarray-bits-to-bytes-conversions-with-added-padding
        [ProtoBeforeSerialization]
        public void ProtoBeforeSerialization()
        {
            // If no availability set exists, the byte field is left as it is.
            if (_virtualIndexInfoAvailability != null)
            {
                // Rounds up to whole bytes, e.g. 13 bits need (13 + 7) / 8 = 2 bytes.
                int numBytes = (_virtualIndexInfoAvailability.Length + 7) / 8;
                if (numBytes == 0)
                {
                    _virtualIndexInfoAvailability_BitArray_Serialized = new byte[0];
                }
                else
                {
                    _virtualIndexInfoAvailability_BitArray_Serialized = new byte[numBytes];
                    // CopyTo packs 8 bits per byte, the first bit in the lowest bit of byte 0.
                    _virtualIndexInfoAvailability.CopyTo(_virtualIndexInfoAvailability_BitArray_Serialized, 0);
                }
            }
        }

        #endregion

        public int MapSharedIndexInfoToIndexInfo(SharedGenericIndexInfoNumber sharedGenericIndexInfoNumber)
        {
            // Three numbering cases: virtual shared numbers, linearization entries in a
            // linearization index, and non-linearization entries elsewhere; -1 means not in this
            // index.
            if (sharedGenericIndexInfoNumber.IsVirtualIndexInfo)
            {
                // A virtual number is returned unchanged, so it stays at or above
                // VIRTUAL_INDEXINFO_OFFSET, which GetIndexInfosFromNos relies on to tell it from
                // list positions.
                if (TheOntology is ILinearization && VirtualIndexInfoExistsInThisIndex(sharedGenericIndexInfoNumber)) //if the shared index info is Virtual, then we don't need any complexity, since all virtual entities are unique between different indexes. it's either there's or not (i.e., not present in this index)
                {
                    return sharedGenericIndexInfoNumber.Number;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (TheOntology is ILinearization)
                {
                    // Linearization numbers are shifted down by LINEARIZATION_INDEXINFO_OFFSET,
                    // e.g. offset + 42 reads slot 42; slots beyond the map's end or
                    // non-linearization entries give -1.
                    if ((sharedGenericIndexInfoNumber.IsLinearizationIndexInfo) && _mapSharedIndexInfoToIndexInfo.Count > (sharedGenericIndexInfoNumber.Number - SharedGenericIndexInfoNumber.LINEARIZATION_INDEXINFO_OFFSET))
                    {
                        return _mapSharedIndexInfoToIndexInfo[sharedGenericIndexInfoNumber.Number - SharedGenericIndexInfoNumber.LINEARIZATION_INDEXINFO_OFFSET];
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    // Non-linearization indices use the shared number itself as the slot and
                    // reject linearization numbers.
                    if ((!(sharedGenericIndexInfoNumber.IsLinearizationIndexInfo)) && _mapSharedIndexInfoToIndexInfo.Count > sharedGenericIndexInfoNumber.Number)
                    {
                        return _mapSharedIndexInfoToIndexInfo[sharedGenericIndexInfoNumber.Number];
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
        }

        /// <summary>
        /// Lazy; drops entries that do not belong to this index, so the output can be shorter than
        /// the input.
        /// </summary>
        public IEnumerable<int> MapSharedIndexInfosToIndexInfos(IEnumerable<SharedGenericIndexInfoNumber> sharedGenericIndexInfoNumber)
        {
            foreach (SharedGenericIndexInfoNumber sharedNumber in sharedGenericIndexInfoNumber)
            {
                int tempMap = MapSharedIndexInfoToIndexInfo(sharedNumber);
                if (tempMap != -1)
                {
                    yield return tempMap;
                }
            }

        }

        public void SetMapSharedIndexInfoToIndexInfo(SharedGenericIndexInfoNumber sharedGenericIndexInfoNumber, int indexInfoNumber)
        {
            // Virtual entries have no slot in the map and are tracked by the availability bit set
            // instead.
            if (sharedGenericIndexInfoNumber.IsVirtualIndexInfo)
            {
                throw new RENLARELException("SetMapSharedIndexInfoToIndexInfo should not be called for tual index entities");
            }
            else
            {
                int shiftedSharedIndexInfo;
                if (sharedGenericIndexInfoNumber.IsLinearizationIndexInfo)
                {
                    shiftedSharedIndexInfo = sharedGenericIndexInfoNumber.Number - SharedGenericIndexInfoNumber.LINEARIZATION_INDEXINFO_OFFSET;
                }
                else
                {
                    shiftedSharedIndexInfo = sharedGenericIndexInfoNumber.Number;
                }
                // The list must already be sized, filled with -1 in BuildIndex; an index beyond
                // its end throws.
                _mapSharedIndexInfoToIndexInfo[shiftedSharedIndexInfo] = indexInfoNumber;
            }
        }

        /// <summary>
        /// Leaves every field unset; the language code, entries, map and availability bits come
        /// from deserialization, and the other references must be assigned afterwards.
        /// </summary>
        public SingleIndex()
        {

        }

        public SingleIndex(IOntology ont, Language lang, AnalyzerResourcesRepository analyzers, SharedIndexRepository sharedRepo, string priorityFile = null)
        {
            TheOntology = ont;
            _languageCode = lang.LanguageCode;
            Analyzers = analyzers;
            SharedIndexRepo = sharedRepo;
            // Without an explicit path, prioritytokens.txt in the analyzers' local configuration
            // folder is used.
            if (priorityFile != null)
            {
                _priorityFile = priorityFile;
            }
            else
            {
                _priorityFile = analyzers.LocalConfFolder + "/prioritytokens.txt";
            }
        }

        /// <summary>
        /// Reads token priorities, tokenizes each entry the ontology yields, records postings per
        /// token, builds the shared-to-local map and the virtual availability bits, links entries
        /// to their title entries and finally hands all postings to the shared repository.
        /// </summary>
        public void BuildIndex(bool includeVirtual = false, PostCoordinatedIndexingConfig pcIxConf = null, string[] propertiesForIndex = null, string[] otherProperties = null, bool exportAllIndex = false, string exportFolder = null)
        {
            // Key is the first analyzed token of a line's first field, value its priority byte.
            Dictionary<string, byte> priorities = new Dictionary<string, byte>();

            IEnumerable<string> priorityLines = Enumerable.Empty<string>();
            if (File.Exists(_priorityFile))
            {
                priorityLines = File.ReadAllLines(_priorityFile);
            }
            // A non-empty line without a comma, or with a value outside 0..255, throws; for a
            // repeated token the first line wins.
            foreach (string line in priorityLines)
            {
                string s = line.Trim();
                if (s.Length == 0)
                {
                    continue;
                }
                string[] keyValue = s.Split(',');
                string token = Analyzers.Tokenize(keyValue[0], "icdanalyzer").FirstOrDefault();
                if (token != null)
                {
                    if (!priorities.ContainsKey(token))
                    {
                        priorities.Add(token, Convert.ToByte(keyValue[1]));
                    }
                }
            }

            // Local position of the next regular entry; after the first virtual entry it is reused
            // as a counter starting at VIRTUAL_INDEXINFO_OFFSET.
            int termi = 0;

            DateTime beg = DateTime.Now;
            DateTime lastVirtPhase = DateTime.MinValue;

            // Postings and entries from any previous build are discarded.
            _coreIndexBuildTime = new Dictionary<int, HashSet<int>>();
            _indexInfos = new List<IndexInfo>();
            // Unique concept id of each title entry to its local position; Add throws if two
            // titles share an id.
            Dictionary<string, int> _titleIxInfos = new Dictionary<string, int>();

            

            IndexInfoFactory ixInfoFactory = new IndexInfoFactory(this);

            // Adds one regular entry: records its raw tokens for searched term types, appends it
            // to _indexInfos, assigns token numbers with locations and adds its position to each
            // token's postings.
            void IndexNonVirtualEntity(IndexInfo baseixInfo, string labelToBeUsedInIndexing = null)
            {
                string label;
                if (labelToBeUsedInIndexing == null)
                {
                    label = baseixInfo.GetLabel(SharedIndexRepo);
                }
                else
                {
                    label = labelToBeUsedInIndexing;
                }

                // The 23 characters removed are exactly " [possible translation]", so such markers
                // are not indexed in other languages.
                if (TheLanguage != RENLAREL.Base.Language.EN)
                {
                    if (label.EndsWith(" [possible translation]"))
                    {
                        label = label.Substring(0, label.Length - 23);
                    }
                }

                // Only default-searched term types record raw tokens, which GetRelatedTokens uses
                // for suggestions.
                if (NewIndexProcessedSearchQuery.DefaultPropertiesToBeSearched.Contains(baseixInfo.TermType(SharedIndexRepo)))
                {
                    // Uses the analyzer without synonyms, with hyphens trimmed from token ends.
                    IEnumerable<string> theTokens = Analyzers.Tokenize(label, "icdanalyzerWOSynonyms").Select(s => s.Trim('-')).Where(s => !string.IsNullOrWhiteSpace(s));

                    // A label with no tokens gets an empty token list and is not added to
                    // _indexInfos, so it gets no local position and termi does not advance.
                    if (!theTokens.Any())
                    {
                        baseixInfo.SharedBasicIndexInfo(SharedIndexRepo).NormalizedTokenInfos = new TokenInfoWithLocation[] { };
                        return;
                    }

                    // Each raw token is stored once per shared entry.
                    foreach (string tkn in theTokens)
                    {
                        if (SharedIndexRepo._mapIInfosToNotNormalizedTokens.ContainsKey(baseixInfo.SharedIndexInfoNo))
                        {
                            if (!SharedIndexRepo._mapIInfosToNotNormalizedTokens[baseixInfo.SharedIndexInfoNo].Contains(tkn))
                            {
                                SharedIndexRepo._mapIInfosToNotNormalizedTokens[baseixInfo.SharedIndexInfoNo].Add(tkn);
                            }
                        }
                        else
                        {
                            SharedIndexRepo._mapIInfosToNotNormalizedTokens.Add(baseixInfo.SharedIndexInfoNo, new List<string>() { tkn });
                        }
                    }
                }

                if (baseixInfo.TermType(SharedIndexRepo) == TermType.Title)
                {
                    _titleIxInfos.Add(baseixInfo.UniqueConceptId(SharedIndexRepo), termi);
                }
                // Its position in this list equals termi, which the postings below rely on.
                _indexInfos.Add(baseixInfo);


                // The synonym-aware analyzer gives the searchable tokens with their positions in
                // the label.
                TokensWithinText tokens = Analyzers.TokenizeWithTokenLocations(label, "icdanalyzer");

                List<TokenInfoWithLocation> locationAndNormalizedTokenNos = new List<TokenInfoWithLocation>();
                foreach (TokenWithinText tt in tokens.TokensList)
                {
                    bool tExists = SharedIndexRepo.ExistsBasicTokenInfo(tt.Token);

                    // Lengths above 255 are capped to fit a byte.
                    byte tknLength = (byte)(tt.Length > 255 ? 255 : tt.Length);
                    int tkn = SharedIndexRepo.GetOrAddBasicTokenInfo(tt.Token);
                    // Priority is set only when the token is new to the repository, so a token
                    // first seen by another index keeps that index's priority.
                    if (!tExists)
                    {
                        TokenInfo toki = SharedIndexRepo.GetBasicTokeInfo(tkn);
                        if (priorities.ContainsKey(tt.Token))
                        {
                            toki.Priority = priorities[tt.Token];
                        }
                        else
                        {
                            toki.Priority = 10;
                        }
                    }

                    // The HashSet holds each position once, even if the label repeats the token.
                    if (_coreIndexBuildTime.ContainsKey(tkn))
                    {
                        if (!_coreIndexBuildTime[tkn].Contains(termi))
                        {
                            _coreIndexBuildTime[tkn].Add(termi);
                        }
                    }
                    else
                    {
                        _coreIndexBuildTime.Add(tkn, new HashSet<int>() { termi });
                    }

                    locationAndNormalizedTokenNos.Add(new TokenInfoWithLocation() { NormalizedTokenNo = tkn, Length = tknLength, Start = tt.Start });
                }

                baseixInfo.SetNormalizedTokenInfos(locationAndNormalizedTokenNos, SharedIndexRepo);

                termi++;
            }

            // Linearizations can also yield virtual entries when includeVirtual is set; other
            // ontologies use their own enumeration.
            IEnumerable<IIndexInfo> indexInfos;
            if (TheOntology is ILinearization cpts)
            {
                if (includeVirtual)
                {
                    indexInfos = cpts.GetAllIndexInformationForLinearizationWithVirtualIndex(TheLanguage, s => Analyzers.Tokenize(s, "icdanalyzer"), ixInfoFactory, pcIxConf, propertiesForIndex, otherProperties);
                }
                else
                {
                    indexInfos = cpts.GetAllIndexInformationForLinearization(TheLanguage, ixInfoFactory, propertiesForIndex, otherProperties);
                }
            }
            else
            {
                indexInfos = TheOntology.GetIndexAllIndexInformation(TheLanguage, ixInfoFactory, propertiesForIndex, otherProperties);
            }


            bool virtInfoStarted = false;

            // Optional dump of every entry's foundation URI and label, one tab-separated line
            // each.
            StreamWriter sw = null;
            if (exportAllIndex)
            {
                sw = new StreamWriter(Path.Combine(exportFolder, "export_" + TheOntology.OntologyID + ".txt"));
            }
            foreach (IIndexInfo indexInfo in indexInfos)
            {

                if (exportAllIndex)
                {
                    string exportedLabel = indexInfo.GetLabel(SharedIndexRepo);
                    sw.WriteLine(indexInfo.GetFoundationURI(SharedIndexRepo) + "\t" + exportedLabel);
                }

                if (indexInfo is IndexInfo basicIndexInfo)
                {
                    string label = basicIndexInfo.GetLabel(SharedIndexRepo);
                    // The 7-character "@ABBRV@" marker is removed; if the label holds an
                    // abbreviation, the text without the extended form is indexed instead.
                    if (label.EndsWith("@ABBRV@"))
                    {
                        label = label.Substring(0, label.Length - 7);
                        AbbreviationHelper abbrHelper = new AbbreviationHelper(label);
                        if (abbrHelper.ContainsAbbreviation)
                        {
                            IndexNonVirtualEntity(basicIndexInfo, abbrHelper.TextWithoutExtendedForm);
                        }
                        else
                        {
                            IndexNonVirtualEntity(basicIndexInfo);
                        }
                    }
                    else
                    {
                        IndexNonVirtualEntity(basicIndexInfo);
                    }
                }
                else if (indexInfo is IVirtualIndex virtIndexInfo)
                {
                    // On the first virtual entry the regular part is taken as complete, so the
                    // shared-to-local map is built from _indexInfos at this point.
                    if (!virtInfoStarted)
                    {
                        lastVirtPhase = DateTime.Now;
                        System.Console.WriteLine("Non virtual part finished in " + (lastVirtPhase - beg).TotalMilliseconds + " milli seconds");


                        // Sized to the repository's linearization entry count, every slot -1 until
                        // set.
                        _mapSharedIndexInfoToIndexInfo = new List<int>(Enumerable.Repeat<int>(-1, SharedIndexRepo.LinearizationBasicIndexInfo.Count));

                        
                        int lastR = 0;
                        foreach (IndexInfo ixSff in _indexInfos)
                        {
                            SetMapSharedIndexInfoToIndexInfo(ixSff.SharedIndexInfoNo, lastR);
                            lastR++;
                        }

                        // Counting from the offset keeps termi - VIRTUAL_INDEXINFO_OFFSET equal to
                        // the number of virtual entries.
                        termi = SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET;
                        virtInfoStarted = true;
                    }

                    // Adds the virtual entry's shared number to each of its tokens' postings; the
                    // token must already have postings from a regular entry and the entry must be
                    // in the build-time dictionary, otherwise the lookup throws.
                    foreach (int normalizedTokenNo in virtIndexInfo.NormalizedTokenNos(SharedIndexRepo))
                    {
                        _coreIndexBuildTime[normalizedTokenNo].Add(_mapINdexInfoVirtualToSharedIndexInfoNumber_BuildTime[virtIndexInfo].Number);
                    }
                    // Prints progress every 10000 virtual entries.
                    if ((++termi - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET) % 10000 == 0)
                    {
                        Console.WriteLine(termi - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET);
                    }
                }
                else
                {
                    // Only IndexInfo and IVirtualIndex entries are accepted.
                    throw new Exception("There is no 3rd option");
                }
            }

            if (exportAllIndex)
            {
                sw.Close();
                sw.Dispose();
            }

                Console.WriteLine($"Toal virtual index entries: {termi - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET}");

            // No virtual entry came, so the map was not built above and is built here.
            if (_mapSharedIndexInfoToIndexInfo.Count == 0)
            {
                if (TheOntology is ILinearization)
                {
                    // Linearization indices need a slot per linearization entry, other ontologies
                    // one per non-virtual repository entry.
                    _mapSharedIndexInfoToIndexInfo = new List<int>(Enumerable.Repeat<int>(-1, SharedIndexRepo.LinearizationBasicIndexInfo.Count));
                }
                else
                {
                    _mapSharedIndexInfoToIndexInfo = new List<int>(Enumerable.Repeat<int>(-1, SharedIndexRepo.NonVirtualIndexEntryCount));
                }


                int position = 0;
                foreach (IndexInfo ix in _indexInfos)
                {
                    SetMapSharedIndexInfoToIndexInfo(ix.SharedIndexInfoNo, position);
                    position++;
                }
            }

            int rowi = 0;
            // One bit per virtual entry in the repository; only those in this index's build-time
            // dictionary are set.
            _virtualIndexInfoAvailability = new BitArray(SharedIndexRepo.VirtualIndexEntryCount); //the virtual index availability array created for when this virtual index was created. It is possible that this same virtual index infos is not included later in other single indexes created.

            foreach (SharedGenericIndexInfoNumber vsin in _mapINdexInfoVirtualToSharedIndexInfoNumber_BuildTime.Values)
            {
                _virtualIndexInfoAvailability[vsin.Number - SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET] = true;
            }

            Console.WriteLine(_virtualIndexInfoAvailability.Length);
            int nonFalseCounter = 0;
            int falseCounter = 0;
            for (int i = 0; i < _virtualIndexInfoAvailability.Length; i++)
            {
                if (_virtualIndexInfoAvailability[i])
                {
                    nonFalseCounter++;
                }
                else
                {
                    falseCounter++;
                }
            }


            // TitleIndexInfoNo links every entry to the local position of its concept's title;
            // FilterForPostCoordinationShared uses it.
            foreach (IndexInfo ixInfo in _indexInfos.Where(iinfo => iinfo != null))
            {
                if (ixInfo.TermType(SharedIndexRepo) != TermType.Title)
                {
                    if (_titleIxInfos.TryGetValue(ixInfo.UniqueConceptId(SharedIndexRepo), out int nind))
                    {
                        ixInfo.TitleIndexInfoNo = nind;
                    }
                    else
                    {
                        // Entries whose concept has no title point to position 0.
                        ixInfo.TitleIndexInfoNo = 0;
                    }
                }
                else
                {
                    // A title points to itself; rowi follows the list position.
                    ixInfo.TitleIndexInfoNo = rowi;
                }

                // Under-shoreline linearization entries also get the title position of their stem,
                // or 0 if none is found.
                if (ixInfo is IndexInfoLinearization linIxInfo && ixInfo.Type(SharedIndexRepo) == PropertyValueTypeEnum.UnderShoreLine) //note that this part of the code is specific to extracting one-off residuals
                {
                    // Key made from the linearization URI number twice and the residual state
                    // byte, joined by '|'; it matches only when a title's UniqueConceptId gives
                    // the same string.
                    string titIndexInfoKey = linIxInfo.LinearizationUriNo(SharedIndexRepo) + "|" + linIxInfo.LinearizationUriNo(SharedIndexRepo) + "|" + (byte)linIxInfo.ResidualState(SharedIndexRepo);
                    if (_titleIxInfos.TryGetValue(titIndexInfoKey, out int titind))
                    {
                        linIxInfo.StemTitleIndexInfoNo = titind;
                    }
                    else
                    {
                        linIxInfo.StemTitleIndexInfoNo = 0;
                    }
                }

                rowi++;
            }

            // Converts the build-time postings into shared numbers: positions below the offset
            // become that entry's shared number, larger values are already virtual shared numbers.
            foreach (KeyValuePair<int, HashSet<int>> kvp in _coreIndexBuildTime)
            {
                TokenInfo ti = SharedIndexRepo.GetBasicTokeInfo(kvp.Key);

                // Regular entries come first, then virtual ones, each in the HashSet's enumeration
                // order.
                IEnumerable<SharedGenericIndexInfoNumber> indexInfoNos = kvp.Value.Where(i => i < SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET).Select(i => GetIndexInfoFromNo(i).SharedIndexInfoNo);
                IEnumerable<SharedGenericIndexInfoNumber> virtualIndexInfoNos = kvp.Value.Where(i => i >= SharedGenericIndexInfoNumber.VIRTUAL_INDEXINFO_OFFSET).Select(i => new SharedGenericIndexInfoNumber() { Number = i });
                indexInfoNos = indexInfoNos.Concat(virtualIndexInfoNos);

                SharedIndexRepo.AddIndexInfosForTokenInfoBuildTime(ti, indexInfoNos);
            }

            var span = DateTime.Now - beg;
            Console.WriteLine(span.TotalMilliseconds);
        }

        /// <summary>
        /// Above this many entries a token counts as too frequent for FlexiSearch to load its
        /// virtual postings.
        /// </summary>
        static int TOO_FREQUENT_TOKEN_THRESHOLD = 80000;

        /// <summary>
        /// Factor in ScoreIncrement for tokens matched only through a post-coordination part of a
        /// virtual entry.
        /// </summary>
        static double pcMatchWeight = 0.7d; 
    }
}
