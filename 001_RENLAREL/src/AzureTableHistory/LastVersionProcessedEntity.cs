/*
 * Azure table row that stores one LastVersionProcessed string value.
 */
using Microsoft.Azure.Cosmos.Table;

namespace RENLAREL.AzureTableHistory
{
    public class LastVersionProcessedEntity : TableEntity
    {
        public string LastVersionProcessed { get; set; }
    }
}
