/*
 * An Azure table row that describes one stored version of a concept: identifiers, title, language,
 * a hash, change notes and a version type. The concept's JSON is kept compressed and Base64
 * encoded. SetJson and GetJsonString convert to and from that form through the AzureTableHistory
 * helpers. The row key encodes the version time, and AsSimplifiedConcept parses the stored JSON
 * once into a cached SimplifiedConcept.
 */
using Microsoft.Azure.Cosmos.Table;
using RENLAREL.Base;
using RENLAREL.History;
using System;

namespace RENLAREL.AzureTableHistory
{
    public class RENLARELHistoryEntity : TableEntity
    {
        public String Id { get; set; }

        public string OntologyId { get; set; }

        //Concept Title
        public string Title { get; set; }
        public string Language { get; set; }



        public void SetJson(string value)
        {
            JsonAsCompressedAndBase64 = AzureTableHistory.ZipAndBase64Encode(value);
        }

        public string GetJsonString()
        {
            if (this.JsonAsCompressedAndBase64 != null)
            {
                return AzureTableHistory.Base64DecodeAndUnzip(this.JsonAsCompressedAndBase64);
            }
            else
            {
                return null;
            }
        }
        public string JsonAsCompressedAndBase64 { get; set; }

        public int TheHash { get; set; }

        public string WhatsChanged { get; set; }

        public int VersionType { get; set; }


        private SimplifiedConcept _sc;


        public DateTime VersionDateTime
        {
            get
            {
                DateTime result;
                try
                {
                    result = DateTime.MaxValue;
                    // RowKey holds DateTime.MaxValue ticks minus the version's ticks, so later
                    // versions get smaller keys. A key of "0" maps back to MaxValue, and a
                    // non-numeric or out-of-range key yields DateTime.MinValue.
                    result = new DateTime(result.Ticks - Convert.ToInt64(RowKey));
                }
                catch
                {
                    result = DateTime.MinValue;
                }
                return result;
            }
        }


        public SimplifiedConcept AsSimplifiedConcept(IOntology theOnt)
        {
            // The JSON is parsed only on the first call. Later calls return the cached instance
            // and ignore their theOnt argument.
            if (_sc == null)
            {
                _sc = new SimplifiedConcept(this.GetJsonString());
                _sc.TheOntology = theOnt;
            }

            return _sc;
        }


    }
}
