/*
 * Data objects for results: NewIndexSimpleEntity carries one matched entity with its flags, code,
 * chapter and score, the property values that matched it, and child entities collected through
 * AddToDescendants. NewIndexSimplePropertyValue carries one matched property value with its own
 * score and Important flag. The backing lists are hidden from JSON and are exposed only as
 * interface sequences.
 */
using RENLAREL.Base;
using RENLAREL.PostCoordination;
using RENLAREL.Search;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RENLAREL.NewIndex {
    internal class NewIndexSimpleEntity : ISimpleEntity {

        /// <summary>
        /// Not serialized to JSON, and ResetImportant leaves it unchanged.
        /// </summary>
        [JsonIgnore]
        public bool HasImportantPV { get; set; } = false;

        public string Id { get; set; }
        public string Title { get; set; }
        public string StemId { get; set; }
        public bool IsLeaf { get; set; }
        public PostcoordinationAvailabilityEnum PostcoordinationAvailability { get; set; }
        public bool HasCodingNote { get; set; }
        public bool HasMaternalChapterLink { get; set; }
        public bool HasPerinatalChapterLink { get; set; }
        public bool PropertiesTruncated { get; set; }
        public bool IsResidualOther { get; set; }
        public bool IsResidualUnspecified { get; set; }
        public string Chapter { get; set; }
        public string TheCode { get; set; }
        public double Score { get; set; }
        public bool TitleIsASearchResult { get; set; }
        public bool TitleIsTopScore { get; set; }
        public EntityTypeEnum EntityType { get; set; }
        public bool Important { get; set; }

        /// <summary>
        /// Public field that callers fill directly; it is hidden from JSON, which sees the same
        /// list through MatchingPVs.
        /// </summary>
        [JsonIgnore]
        public List<NewIndexSimplePropertyValue> _matchingPVs = new();
        public IEnumerable<ISimplePropertyValue> MatchingPVs { get => _matchingPVs; }

        [JsonIgnore]
        private readonly List<NewIndexSimpleEntity> _descendants = new List<NewIndexSimpleEntity>();
        public IEnumerable<ISimpleEntity> Descendants { get => _descendants; }

        /// <summary>
        /// Duplicates are not checked, so adding an entity twice lists it twice.
        /// </summary>
        public void AddToDescendants(NewIndexSimpleEntity ne) {
            this._descendants.Add(ne);
        }

        /// <summary>
        /// Clears Important on this entity and on every matching value, but not on descendants or
        /// HasImportantPV; the cast holds because MatchingPVs returns _matchingPVs itself.
        /// </summary>
        internal void ResetImportant() {
            this.Important = false;
            foreach (var it in this.MatchingPVs) {
                ((NewIndexSimplePropertyValue)it).Important = false;
            }
        }
    }

    internal class NewIndexSimplePropertyValue : ISimplePropertyValue {

        public string PropertyId { get; set; }
        public string Label { get; set; }
        public double Score { get; set; }
        public bool Important { get; set; }
        public string FoundationUri { get; set; }
        public PropertyValueTypeEnum PropertyValueType { get; set; }
    }
}
