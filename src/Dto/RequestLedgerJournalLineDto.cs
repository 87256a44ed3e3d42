/*
 * Builds the JSON body for one journal line from values JvAPIDto prepares: fixed company, currency
 * and account-type values, the account joined with the cost center, and the posting date sent as
 * both document and transaction date.
 */
using System;
using System.Configuration;

namespace GlApiIntegration.Dto
{
    public class RequestLedgerJournalLineDto
    {
        private readonly string _PostingDateFormat = ConfigurationManager.AppSettings["PostingDateFormat"];
        public RequestLedgerJournalLineDto(string journalBatchNumber, decimal debitAmount, decimal creditAmount,
                                           string postingDate, string accountCode, string costCenter)
        {
            dataAreaId = "nu";
            JournalBatchNumber = journalBatchNumber;
            DocumentDate = postingDate;
            DebitAmount = debitAmount;
            CreditAmount = creditAmount;
            OffsetCompany = "nu";
            CurrencyCode = "EGP";
            Company = "nu";
            AccountType = "Ledger";
            // The account and cost center are joined by a pipe; with no cost center, the account
            // is padded with empty pipe-separated segments instead.
            AccountDisplayValue = string.IsNullOrEmpty(costCenter) ? accountCode + "||||||||||||||" : accountCode + "|" + costCenter;
            OffsetAccountType = "Ledger";
            // postingDate arrives as yyyy-MM-dd from FillMDT. It is parsed again and rewritten in
            // the PostingDateFormat setting, while DocumentDate keeps the original text. An
            // unparsable value throws FormatException from the constructor.
            TransDate = DateTime.Parse(postingDate).Date.ToString(_PostingDateFormat);
        }


        public string dataAreaId { get; set; }
        public string JournalBatchNumber { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public string DocumentDate { get; set; }
        public string OffsetCompany { get; set; }
        public string CurrencyCode { get; set; }
        public string Company { get; set; }
        public string AccountType { get; set; }
        public string AccountDisplayValue { get; set; }
        public string OffsetAccountType { get; set; }
        public string TransDate { get; set; } 
    }
}
