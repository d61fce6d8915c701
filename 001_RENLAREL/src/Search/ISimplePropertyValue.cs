using RENLAREL.NewIndex;

namespace RENLAREL.Search
{
    public interface ISimplePropertyValue
    {
        /// <summary>
        /// One matched property value with its own score.
        /// </summary>
        string PropertyId { get; }
        string Label { get; }
        double Score { get; }

        bool Important { get; }

        /// <summary>
        /// Needed for e.g. the FlexiSearch which currently uses friendly names, and find links to values from other foundation entities that way.
        /// (by a lookup)
        /// </summary>
        string FoundationUri { get; set; }

        PropertyValueTypeEnum PropertyValueType { get; set; }
    }
}
