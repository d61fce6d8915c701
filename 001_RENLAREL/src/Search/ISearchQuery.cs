/*
 * Runs a search for a query string under a SearchConfiguration and returns an ISearchResult,
 * either directly or as a ValueTask. Each call takes the properties to search, chapter and subtree
 * filters, and flags for postcoordination, broader synonyms, flexi search, flat results, title
 * removal, highlighting and medical coding search.
 */
using System.Collections.Generic;

namespace RENLAREL.Search
{
    public interface ISearchQuery
    {
        ISearchResult Search(string searchStr, SearchConfiguration searchConfig, bool includeLikelyKeywordResult,
            IEnumerable<string> propertiesToBeSearched, string chapterFilter, IEnumerable<string> subtreesFilter, 
            bool subtreeFilterUsesFoundationDescendants, bool includePostcoordination, bool useBroaderSynonyms, bool useFlexiSearch, bool flatResults, bool removeTitleFromSearchResult,
            bool highlightingEnabled, bool medicalCodingSearch);

        /// <summary>
        /// Mirrors Search parameter for parameter, so a change to one signature must be repeated in
        /// the other to keep both callers consistent.
        /// </summary>
        System.Threading.Tasks.ValueTask<ISearchResult> SearchAsync(string searchStr, SearchConfiguration searchConfig, bool includeLikelyKeywordResult,
            IEnumerable<string> propertiesToBeSearched, string chapterFilter, IEnumerable<string> subtreesFilter,
            bool subtreeFilterUsesFoundationDescendants, bool includePostcoordination, bool useBroaderSynonyms, bool useFlexiSearch, bool flatResults, bool removeTitleFromSearchResult,
            bool highlightingEnabled, bool medicalCodingSearch);
    }
}
