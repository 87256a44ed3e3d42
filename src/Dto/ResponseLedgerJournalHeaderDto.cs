/*
 * Receives the JSON returned after a journal header is created. Program deserializes the response
 * body into it and reads only JournalBatchNumber, which groups every line of one level.
 */
using SST.Integration.Dto;
using Newtonsoft.Json;

namespace GlApiIntegration.Dto
{
    public class ResponseLedgerJournalHeaderDto 
    {


        /// <summary>
        /// JsonProperty maps the OData metadata keys, whose @ and dot cannot appear in C# property
        /// names.
        /// </summary>
        [JsonProperty("@odata.context")]
        public string OdataContext { get; set; }
        [JsonProperty("@odata.etag")]
        public string OdataEtag { get; set; }
        public string dataAreaId { get; set; }
        public string JournalBatchNumber { get; set; }
        public string AccountingCurrency { get; set; }
        public string JournalName { get; set; }
        public string IntegrationKey { get; set; }
        public string Description { get; set; }
        public string PostingLayer { get; set; }
        public string IsPosted { get; set; }
        /// <summary>
        /// Totals are currency amounts and may carry fractions.
        /// </summary>
        public decimal JournalTotalCredit { get; set; }
        public decimal JournalTotalDebit { get; set; }





    }
}
