using System.Collections.Generic;
using RENLAREL.PostCoordination;

namespace RENLAREL.Search
{
    /// <summary>
    /// A simple representation of an ICD search result or keyword result. This is a new representation as opposed to others used in the MMS API, such as EntityDO.
    /// Because it is designed to support new features and be concise.
    /// </summary>
    public interface ISimpleEntity
    {
        /// <summary>
        /// The id of the entity. This will identify the best match if duplicate results (for the same entity) appear in the search result set
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// The title of the entity
        /// </summary>
        string Title { get; set; }

        /// <summary>
        ///The linearization independent stem id (eg, "01NIZPQw3UUw" instead of ICD-10-MMS:01NIZPQw3UUw). Needed to disambigutate shadow entities in EntityListItems (which are, next to TheEntity, DynamicParents, DynamicChildren and  DynamicSiblingsAtStemEntity in the old code), as each of those has a shadow entity for different linearizations.
        /// </summary>
        string StemId { get; set; }

        /// <summary>
        /// Whether this is a leaf in the linearization
        /// </summary>
        bool IsLeaf { get; set; }

        /// <summary>
        /// Whether this entity is postcoordinatable
        /// </summary>
        PostcoordinationAvailabilityEnum PostcoordinationAvailability { get; set; }

        /// <summary>
        /// Whether this entity has a coding note
        /// </summary>
        bool HasCodingNote { get; set; }

        /// <summary>
        /// Whether this entity has a link to the maternal care chapter (meaning that minimally one of its LinkedFoundationEntities is also in the maternal care foundation)
        /// </summary>
        bool HasMaternalChapterLink { get; set; }

        /// <summary>
        /// Whether this entity has a link to the perinatal care chapter (meaning that minimally one of its LinkedFoundationEntities is also in the mperinatal care foundation)
        /// </summary>
        bool HasPerinatalChapterLink { get; set; }

        /// <summary>
        /// Matching propertyvalues of this search result, not necessarily in a format as we will them in the search UI / HTML
        /// </summary>
        IEnumerable<ISimplePropertyValue> MatchingPVs { get; }

        /// <summary>
        /// Whether the PropertyValues for this concept have beentruncated or not. This will be only used if we request 
        /// to always return a given amount of property values for a search result
        /// </summary>
        bool PropertiesTruncated { get; }

        /// <summary>
        /// The residual flags match those on the linearization concept.
        /// </summary>
        bool IsResidualOther { get; }
        bool IsResidualUnspecified { get; }

        /// <summary>
        /// The chapter that this concept resides in. We might need to make this only a string and not a concept, or convert
        /// it to a string when we return it
        /// </summary>
        string Chapter { get; }
        string TheCode { get; }

        /// <summary>
        /// Score used to rank results; titles get a fixed score when added artificially.
        /// </summary>
        double Score { get; }

        /// <summary>
        /// Whether the title is a "genuine result" (e.g. matches in the usually DB query sense), or whether it gets an artifical score
        /// because we want to include it for other reasons, e.g. to make sure the title is one the search results if it is not already
        /// (or was removed due to query optimizations)
        /// </summary>
        bool TitleIsASearchResult { get; }

        /// <summary>
        /// Whether the title got the highest score. Since title matches always get the same score,
        /// this means if mulitpple title get the same highest score, they all get this flag
        /// </summary>
        bool TitleIsTopScore { get; }

        /// <summary>
        /// The kind of entity: real, logically defined, or a postcoordination combination.
        /// </summary>
        EntityTypeEnum EntityType { get; }

        bool Important { get; }

        /// <summary>
        /// Child results nested under this entity when results are not flat.
        /// </summary>
        IEnumerable<ISimpleEntity> Descendants { get; }
    }
}
