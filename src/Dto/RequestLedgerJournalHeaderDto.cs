/*
 * Builds the JSON body for creating a journal header: a fixed dataAreaId, and a description of
 * "Payroll - " followed by the English short month name.
 */
using System;
using System.Globalization;

namespace GlApiIntegration.Dto
{
    public class RequestLedgerJournalHeaderDto
    {
        private readonly string _description = "Payroll - ";
        public RequestLedgerJournalHeaderDto(int month)
        {
            dataAreaId = "nu";
            Month = month;
        }
        public string dataAreaId { get; set; }
        public string JournalName { get; set; }
        public string IntegrationKey { get; set; }

        private int Month { get; set; }
        public string Description
        {
            get
            {

                // Month must be 1 to 12 or the DateTime constructor throws; Month 3 gives "Payroll
                // - Mar". Month is private, so Newtonsoft does not serialize it.
                return (_description + new DateTime(1, Month, 1).ToString("MMM", CultureInfo.CreateSpecificCulture("en-US")));
            }
        }
    }
}
