/*
 * Carries one JvAPI row as read by Program's per-level query, and derives the values a journal
 * line needs. It picks debit or credit amounts by comparing DebitCredit with configured symbols,
 * builds a posting date string, and rewrites three segments of the cost center.
 */
using System;
using System.Configuration;

namespace GlApiIntegration.Dto
{
    public class JvAPIDto
    {

        public int SerialAuto { get; set; }
        public int EmployeeCode { get; set; }
        public DateTime MDT { get; set; }
        public decimal LineValue { get; set; }
        public string CostCenter { get; set; }
        public string AccountCode { get; set; }
        public string GeneralTypeDescriptions { get; set; }
        public string DebitCredit { get; set; }
        public int PYear { get; set; }
        public int Period { get; set; }
        public string CostCenterTypeJvText { get; set; }
        public string JvSemesterText { get; set; }

        public DateTime? PostingDate { get; set; }

        /// <summary>
        /// Field initializers run for every instance, so these settings are read again for each row
        /// object the query builds.
        /// </summary>
        private readonly string _CreditSymbol = ConfigurationManager.AppSettings["CreditSymbol"];
        private readonly string _DebitSymbol = ConfigurationManager.AppSettings["DebitSymbol"];
        private readonly string _PostingDate = ConfigurationManager.AppSettings["PostingDate"];

        /// <summary>
        /// The comparison ignores case through ToUpper. A DebitCredit matching neither symbol gives
        /// zero on both sides; LineValue 150 with the debit symbol gives debit 150 and credit 0.
        /// </summary>
        public decimal FillDebitAmount => DebitCredit.ToUpper() == _DebitSymbol.ToUpper() ? LineValue : decimal.Zero;
        public decimal FillCreditAmount => DebitCredit.ToUpper() == _CreditSymbol.ToUpper() ? LineValue : decimal.Zero;
        public string FillMDT
        {
            // A parsable PostingDate setting overrides every row's own dates. Otherwise the row's
            // PostingDate is used, falling back to MDT. The time is dropped and the text is always
            // yyyy-MM-dd, which RequestLedgerJournalLineDto parses again.
            get { return (string.IsNullOrEmpty(_PostingDate) || !DateTime.TryParse(_PostingDate, out DateTime dateTime) ? (PostingDate?? MDT) : dateTime).Date.ToString("yyyy-MM-dd"); }
        }
        public string FillAccountCode => AccountCode;
        public string FillCostCenter
        {
            get
            {
                // With 12 segments, segments 0 to 8 are kept and 9, 10 and 11 become
                // CostCenterTypeJvText, EmployeeCode and JvSemesterText; segments past 11 are
                // kept. A null value or fewer segments return CostCenter unchanged.
                if (CostCenter?.Split('|').Length >= 12)
                {
                    string[] costCenterArr = CostCenter.Split('|');
                    costCenterArr[9] = CostCenterTypeJvText;
                    costCenterArr[10] = EmployeeCode.ToString();
                    costCenterArr[11] = JvSemesterText;
                    return String.Join('|', costCenterArr);
                }

                return CostCenter;
            }
        }
    }
}
