/*
 * Describes one index entry while keeping only numbers on the instance: the shared info number,
 * its ancestor numbers and the number of its title entry. Label, tokens, term type and foundation
 * number are read from a SharedIndexRepository on each call, so most methods take one. The class
 * is serialized with protobuf, with IndexInfoLinearization included as a subtype under tag 100.
 * Subtypes can override SharedBasicIndexInfo, UniqueConceptId and Type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using RENLAREL.ICD11;
using RENLAREL.Base;
using RENLAREL.LinearizationsNS;
using RENLAREL.InMemory;
using SearchableIndex.Lucene;
using ProtoBuf;
using RENLAREL.PostCoordination;

namespace RENLAREL.NewIndex
{
	[ProtoContract]
    [ProtoInclude(100, typeof(IndexInfoLinearization))]
    public class IndexInfo : IIndexInfo
    {
        
        [ProtoMember(5)]
        public SharedGenericIndexInfoNumber SharedIndexInfoNo { get; set; }

        /// <summary>
        /// Every shared-data accessor below goes through this lookup, so a subtype that overrides
        /// it changes where all of them read.
        /// </summary>
        internal virtual SharedIndexInfo SharedBasicIndexInfo(SharedIndexRepository sharedRepo)
        {
            return sharedRepo.GetSharedIndexInfo(SharedIndexInfoNo);
        }

        public IEnumerable<int> NormalizedTokenNos(SharedIndexRepository sharedRepo)
        {
            return SharedBasicIndexInfo(sharedRepo).NormalizedTokenInfos.Select(c => c.NormalizedTokenNo);
        }

        public IEnumerable<TokenInfoWithLocation> NormalizedTokenInfos(SharedIndexRepository sharedRepo)
        {
            return SharedBasicIndexInfo(sharedRepo).NormalizedTokenInfos;
        }

        public IEnumerable<int> NotNormalizedTokenNos(SharedIndexRepository sharedRepo)
        {
            // A null list gives an empty sequence rather than null.
            if(SharedBasicIndexInfo(sharedRepo).NotNormalizedTokenNos == null)
            {
                return Enumerable.Empty<int>();
            }
            return SharedBasicIndexInfo(sharedRepo).NotNormalizedTokenNos;
        }

        public int NumberOfNotNormalizedTokens(SharedIndexRepository sharedRepo)
        {
            // Without a not-normalized list, the count falls back to the number of distinct
            // normalized token numbers.
            if(SharedBasicIndexInfo(sharedRepo).NotNormalizedTokenNos == null)
            {
	           return NumberOfNormalizedTokens(sharedRepo);
            }
            return SharedBasicIndexInfo(sharedRepo).NotNormalizedTokenNos.Length;
        }

        public int NumberOfNormalizedTokens(SharedIndexRepository sharedRepo)
        {
            // Counts distinct numbers, so token infos numbered 4, 4 and 7 count as 2.
            return SharedBasicIndexInfo(sharedRepo).NormalizedTokenInfos.Select(nti => nti.NormalizedTokenNo).Distinct().Count();
        }

        [ProtoMember(8)]
        protected int[] _ancestors;

        public string GetFoundationURI(SharedIndexRepository sharedRepo)
        {
            // The URI is rebuilt on each call from the stored foundation number, the same number
            // UniqueConceptId returns.
            return $"http://id.who.int/icd/entity/{SharedBasicIndexInfo(sharedRepo).FoundationUriNo}";
        }

        virtual public string UniqueConceptId(SharedIndexRepository sharedRepo)
        {
            return  $"{FoundationUriNo(sharedRepo)}";
        }
        public string GetHighlightedLabel(IEnumerable<int> tokensNosToBeHighlighted, string wordBeingEdited, string highlightStart,
            string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, Language lang, SharedIndexRepository sharedRepo)
        {
            return IndexingHelper.GetHighlightedLabel(tokensNosToBeHighlighted, wordBeingEdited,
                    highlightStart, highlightEnd, secondaryHighlightStart, secondaryHighlightEnd, lang, GetLabel(sharedRepo), NormalizedTokenInfos(sharedRepo));
        }
        public void SetNormalizedTokenInfos(List<TokenInfoWithLocation> normalizedTokenInfos, SharedIndexRepository sharedRepo)
        {
            // Only the first call stores the tokens, sorted by token number. Later calls leave the
            // shared info unchanged.
            if (SharedBasicIndexInfo(sharedRepo).NormalizedTokenInfos == null)
            {
                SharedBasicIndexInfo(sharedRepo).NormalizedTokenInfos = normalizedTokenInfos.OrderBy(t => t.NormalizedTokenNo).ToArray();
            }
        }
        public TermType TermType(SharedIndexRepository sharedRepo)
        {
            return SharedBasicIndexInfo(sharedRepo).TermType;
        }
        public int FoundationUriNo(SharedIndexRepository sharedRepo)
        {
            return SharedBasicIndexInfo(sharedRepo).FoundationUriNo;
        }

        public IConcept GetFoundationAnchor(IOntology ont, SharedIndexRepository sharedRepo)
        {
            return ont.GetConcept(GetFoundationURI(sharedRepo));
        }

        public string GetLabel(SharedIndexRepository sharedRepo)
        {
            return SharedBasicIndexInfo(sharedRepo).Label;
        }

        protected void SetAncestorsBase(IEnumerable<string> ancestorUris, ref int[] ancestors)
        {
            var list = new List<int>();
            foreach (var uri in ancestorUris)
            {
                // Keeps only the last path segment as an int, so a URI ending in /42 gives 42. A
                // non-numeric segment makes Convert.ToInt32 throw.
                var num = Convert.ToInt32(uri.Split(new Char[] { '/' }).Last());
                list.Add(num);
            }
            // Stored sorted ascending, not in the order given.
            ancestors = list.OrderBy(s => s).ToArray();
        }

        public void SetAncestors(IEnumerable<string> ancestorUris)
        {
            SetAncestorsBase(ancestorUris, ref _ancestors);
        }
        public int[] GetAncestors(SingleIndex index, SharedIndexRepository sharedRepo)
        {
            // Only title entries hold ancestors. Any other entry asks its title entry, found
            // through TitleIndexInfoNo in the index. A title without stored ancestors gives an
            // empty array.
            if (TermType(sharedRepo) == RENLAREL.NewIndex.TermType.Title)
            {
                if (_ancestors == null)
                {
                    return [];
                }
                return _ancestors;
            }
            else
            {
                return index.GetIndexInfoFromNo(TitleIndexInfoNo).GetAncestors(index, sharedRepo);
            }
        }

        [ProtoMember(9)]
        protected int _titleIndexInfoNo;

        public int TitleIndexInfoNo
        {
            get
            {
                return _titleIndexInfoNo;
            }
            set
            {
                _titleIndexInfoNo = value;
            }
        }
        

        public bool IsTitle(SharedIndexRepository sharedRepo)
        {
            // The base Type is always Real, so every Title entry of this class counts as a title.
            // A subtype returning UnderShoreLine is excluded.
            return TermType(sharedRepo) == RENLAREL.NewIndex.TermType.Title && !(Type(sharedRepo) == PropertyValueTypeEnum.UnderShoreLine);
        }

        virtual public PropertyValueTypeEnum Type(SharedIndexRepository sharedRepo)
        {
            return PropertyValueTypeEnum.Real;
        }
    }
}
