/*
 * Holds a fixed lookup from TAG topic ids to readable topic titles, filled by a collection
 * initializer each time an instance is created.
 */
using System.Collections.Generic;

namespace RENLAREL.ICD11
{
    /// <summary>
    /// gets the title of a TAG TOPIC from its id.  (the mapping may be incomplete)
    /// </summary>
    public class TAGIdToTopic
    {
        /// <summary>
        /// The field is public and mutable, so callers can add or replace entries after
        /// construction. Keys use the default case-sensitive string comparer, so "tag_dentistry"
        /// would not match "TAG_Dentistry". The indexer throws KeyNotFoundException for an id
        /// missing from the table, so TryGetValue suits ids that may be absent.
        /// </summary>
        public Dictionary<string, string> Items = new Dictionary<string, string>()
        {
            {"TAG_Dentistry", "Dentistry"},
            {"TAG_Dermatology", "Dermatology"},
            {"TAG_External_Causes", "External Causes"},
            {"TAG_GURM", "Genitourinary, Reproductive and Maternal"},
            {"TAG_IM_Cardiovascular", "Cardiovascular"},
            {"TAG_IM_Endocrinology", "Endocrinology"},
            {"TAG_IM_Gastroenterology", "Gastroenterology"},
            {"TAG_IM_Haematology", "Haematology"},

            {"TAG_IM_Hepatology_and_Pancreatobiliary", "Hepatology and Pancreatobiliary"},
            {"TAG_IM_Nephrology", "Nephrology"},
            {"TAG_IM_Respiratory", "Respiratory"},
            {"TAG_IM_Rheumatology", "Rheumatology"},
            {"TAG_Mental_Health", "Mental Health"},
            {"TAG_Musculoskeletal", "Musculoskeletal"},
            {"TAG_Neoplasms", "Neoplasms"},
            {"TAG_Neurology", "Neurology"},

            {"TAG_Ophthalmology", "Ophthalmology"},
            {"TAG_Paediatrics", "Paediatrics"},
            {"TAG_Rare_Diseases", "Rare Diseases"},
            {"ICTM", "Traditional Medicine"},
            {"TAG_WG_Environmental", "Environmental"},
            {"TAG_WG_Nutrition", "Nutrition"},
            {"TAG_WG_Occupational", "Occupational"}
        };
    }
}
