using System;
using System.Collections.Generic;

namespace RENLAREL.Search
{
    public interface ISearchResult
    {
        IEnumerable<ISimpleEntity> DestinationEntities { get; }

        /// <summary>
        /// Whether this search result is valid.
        /// </summary>
        bool Error { get;  }

        /// <summary>
        /// This variable tells why an search is error
        /// </summary>
        string ErrorMessage { get;  }

        /// <summary>
        /// Whether there are more destination entities possible in the search for the search
        /// </summary>
        bool ResultChopped { get;  }

        /// <summary>
        /// Whether there are more words in the Words property for this search than calculated. This is
        /// always dependent on the number of requested entities
        /// </summary>
        bool WordSuggestionsChopped { get;  }

        /// <summary>
        /// The kind of word guess that produced Words.
        /// </summary>
        GuessTypeEnum GuessType { get;  }

        /// <summary>
        /// A unique search id identifying this search . A search consists of the searchterm and the (flatened) searchconfiguration in Json format- Normalized)
        /// This way we dont return differnt uniqueid if configurations are the same but different content.
        /// The same goes for previews. preview searches dont use the full combination of searchterms + configuration but use serch terms only and uses flags to specify
        /// what preview it needs (next word etc). Previews and full searches dont use the same cache 
        /// </summary>
        Guid UniqueSearchId { get; set; }
        /// <summary>
        /// Word suggestions; WordSuggestionsChopped says whether the list was cut.
        /// </summary>
        List<GuessWord> Words { get;  }
    }
}
