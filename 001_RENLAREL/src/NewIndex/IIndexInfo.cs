using System.Collections.Generic;
using RENLAREL.Base;

namespace RENLAREL.NewIndex
{
    /// <summary>
    /// One index entry; every member needs the shared repository because its data is stored there
    /// by number.
    /// </summary>
    public interface IIndexInfo
    {
        /// <summary>
        /// Returns a label or precoordination combination tha correspond to this Indexinfo
        /// </summary>
        /// <param name="sharedRepo"></param>
        /// <returns></returns>
        string GetLabel(SharedIndexRepository sharedRepo);

        /// <summary>
        /// Returns the label for this IndexInfo with highlighting.
        /// For note that his will return the type for the IndexInfo descibing 
        /// a token index info, but could return a "real label" or the result of a postcoordination combination.
        /// The IndexInfo parameters starting with "PreviewSearchResult", "ChopBefore", "ChopAfter" are for 
        /// displaying incomplte words at the beginning or end of a search. The "hint box" logic describes them as
        /// "completePreviewWord, hasTooManyCharsBefore, hasTooManyCharsAfter"
        /// </summary>
        /// <param name="tokensNosToBeHighlighted"></param>
        /// <param name="wordBeingEdited"></param>
        /// <param name="highlightStart"></param>
        /// <param name="highlightEnd"></param>
        /// <param name="lang"></param>
        /// <param name="sharedRepo"></param>
        /// <returns></returns>
        string GetHighlightedLabel(IEnumerable<int> tokensNosToBeHighlighted, string wordBeingEdited,
            string highlightStart, string highlightEnd, string secondaryHighlightStart, string secondaryHighlightEnd, Language lang, SharedIndexRepository sharedRepo);

        /// <summary>
        /// Tells whether this is a real entry, a shoreline entry or a postcoordination combination.
        /// </summary>
        PropertyValueTypeEnum Type(SharedIndexRepository sharedRepo);
        IConcept GetFoundationAnchor(IOntology ont, SharedIndexRepository sharedRepo);
        int FoundationUriNo(SharedIndexRepository sharedRepo);
        string GetFoundationURI(SharedIndexRepository sharedRepo);
        string UniqueConceptId(SharedIndexRepository sharedRepo);
        int NumberOfNormalizedTokens(SharedIndexRepository sharedRepo);
        /// <summary>
        /// Ancestors come back as numbers, not concepts.
        /// </summary>
        int[] GetAncestors(SingleIndex theIndex, SharedIndexRepository sharedRepo);
        IEnumerable<int> NormalizedTokenNos(SharedIndexRepository sharedRepo);
        IEnumerable<TokenInfoWithLocation> NormalizedTokenInfos(SharedIndexRepository sharedRepo);

        /// <summary>
        /// Tokens are kept in normalized and unnormalized form, with a count for each.
        /// </summary>
        IEnumerable<int> NotNormalizedTokenNos(SharedIndexRepository sharedRepo);

        int NumberOfNotNormalizedTokens(SharedIndexRepository sharedRepo);

        bool IsTitle(SharedIndexRepository sharedRepo);
    }
}
