/*
 * Builds and parses linearization-specific property IDs of the form '_L_' + linearization ID + '_'
 * + property ID. It also maps properties to URIs: five known IDs go to SKOS URIs, and all others
 * go to the schema namespace with the first letter lowercased.
 */
using RENLAREL.Base;
using System;
using System.Collections.Generic;

namespace RENLAREL.Base
{
    public static class PropertyExtension
    {
        /// <summary>
        /// Looked up by exact PropertyID, before the linearization-specific check.
        /// </summary>
        private static readonly Dictionary<String, string> _propertyMapper = new Dictionary<string, string>()
            {
                { "Definition" , "http://www.w3.org/2004/02/skos/core#definition" },
                { "Parent" , "http://www.w3.org/2004/02/skos/core#broader" },
                { "Child" , "http://www.w3.org/2004/02/skos/core#narrower" },
                { "Title" , "http://www.w3.org/2004/02/skos/core#prefLabel" },
                { "Synonym" , "http://www.w3.org/2004/02/skos/core#altLabel" }
          };

        /// <summary>
        /// For linId 'abc' and 'Title' this gives '_L_abc_Title'. The round trip through the two
        /// parsers below holds only when neither part contains '_'.
        /// </summary>
        public static string GetLinearizationSpecificPropertyId(this string linId, string propertyId)
        {
            return "_L_" + linId + "_" + propertyId;
        }
        public static string GetLinIdForLinearizationSpecificProperty(String propertyId)
        {
            if (!IsPropertyIdLinerizationSpecificProperty(propertyId))
            {
                return null;
            }

            string plainPropertyId = propertyId.Substring(3);
            // Splits at the last '_': '_L_abc_Title' gives 'abc'. With no '_' after the prefix,
            // lastIndex is -1 and Substring throws.
            int lastIndex = plainPropertyId.LastIndexOf('_');
            return plainPropertyId.Substring(0, lastIndex);
        }
        public static string GetPlainLinerizationSpecificPropertyId(String propertyId)
        {
            if (!IsPropertyIdLinerizationSpecificProperty(propertyId))
            {
                return null;
            }

            string plainPropertyId = propertyId.Substring(3);
            // Splits at the first '_': 'abc_Title' gives 'Title'. With no '_', IndexOf returns -1
            // and the whole remainder is returned.
            int firstIndex = plainPropertyId.IndexOf('_');
            if (plainPropertyId.Length > firstIndex)
            {
                return plainPropertyId.Substring(firstIndex + 1);
            }

            return null;
        }
        public static bool IsPropertyIdLinerizationSpecificProperty(String propertyId)
        {
            // A null ID throws here, and so do the parsers above, which call this first.
            if (propertyId.StartsWith("_L_"))
            {
                return true;
            }
            return false;
        }

        public static string GetPropertyUri(this IProperty property)
        {
            if (_propertyMapper.ContainsKey(property.PropertyID))
            {
                return _propertyMapper[property.PropertyID];
            }
            else
            {
                if (property.IsLinerizationSpecificProperty)
                {
                    // '_L_abc_Title' isn't in the mapper, so it gets the schema URI ending in
                    // 'title', not the SKOS one. An empty ID makes Substring throw.
                    return "http://id.who.int/icd/schema/" + property.PlainLinerizationSpecificPropertyId.Substring(0, 1).ToLower() + property.PlainLinerizationSpecificPropertyId.Substring(1);
                }
                else
                {
                    return "http://id.who.int/icd/schema/" + property.PropertyID.Substring(0, 1).ToLower() + property.PropertyID.Substring(1);
                }
            }
        }
    }
}
