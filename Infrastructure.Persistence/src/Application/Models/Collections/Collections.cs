/*
 * Models the inbound side of collection processing: single payments, batches of them, and batches
 * of restriction checks. Nearly every field is a string or a nullable value, so nothing here
 * enforces that a value is present. GeneralProfile supplies defaults for a missing amount (0) and
 * a missing payment date (the current time) when it maps a request to CollectionReportsDto.
 */
namespace Application.Models.Collections
{
    /// <summary>
    /// One payment notification as a bank sends it.
    /// </summary>
    public class CollectionReportsRequest
    {
        public string PlatformCode { get; set; }
        public string AgencyCode { get; set; }
        public string RevenueCode { get; set; }
        public string BankCode { get; set; }
        public string BranchCode { get; set; }
        public string ProviderCode { get; set; }
        public string ChannelCode { get; set; }
        public string PaymentRefNumber { get; set; }
        /// <summary>
        /// Nullable, unlike CollectionReport.PaymentDate, which is why the map falls back to
        /// DateTime.Now.
        /// </summary>
        public DateTime? PaymentDate { get; set; }
        /// <summary>
        /// A missing amount maps to 0, so after mapping a zero amount and an absent amount look the
        /// same.
        /// </summary>
        public decimal? AmountPaid { get; set; }
        public string PayerName { get; set; }
        /// <summary>
        /// Maps to the DTO's and the entity's PayerUtin, not to CollectionReport.PayerID.
        /// </summary>
        public string PayerUtin { get; set; }
        public string PayerAddress { get; set; }
        public string DepositSlipNumber { get; set; }
        public string TelephoneNumber { get; set; }
        public string PaymentMethodCode { get; set; }
        public string PaymentValueStatusCode { get; set; }
        public string ValueStatus { get; set; }
        public DateTime? ValueDate { get; set; }
        public string ReceiptNo { get; set; }
        public DateTime? ReceiptDate { get; set; }
        public string IcmaReceipt { get; set; }
        public string ChequeNumber { get; set; }
        public string ChequeBankCode { get; set; }
        public string ChequeBankName { get; set; }
        public string PostedBy { get; set; }
        public string TransactionReference { get; set; }
        public string AssessmentNo { get; set; }
        public string ControlNumber { get; set; }
        public string PaymentPeriod { get; set; }
        public string CurrencyCode { get; set; }
    }

    /// <summary>
    /// A batch of payment notifications from one merchant and collection provider.
    /// </summary>
    public class CollectionReportInput
    {
        public string MerchantCode { get; set; }
        public string ColProviderCode { get; set; }
        public string AssessmentNo { get; set; }
        public decimal? AmountPaid { get; set; }
        /// <summary>
        /// Supplied by the sender, not derived from the list, so it can differ from
        /// CollectionReports.Count, e.g. 3 declared with 2 reports.
        /// IEntityManager.CollectionCountError takes this input.
        /// </summary>
        public int CollectionReportCount { get; set; }
        /// <summary>
        /// Starts empty rather than null, so an input without reports enumerates cleanly.
        /// </summary>
        public List<CollectionReportsRequest> CollectionReports { get; set; } = new();
    }

    public class CollectionValidationRequest
    {
        public string MerchantCode { get; set; }
        public string ColProviderCode { get; set; }
        /// <summary>
        /// Like CollectionReportCount, supplied by the sender and not derived from the list below,
        /// so the two may differ.
        /// </summary>
        public int CollectionReportValidationCount { get; set; }
        public List<CollectionReportValidationRequest> CollectionReportValidationRequests { get; set; } = new();
    }

    public class CollectionReportValidationRequest
    {
        public string PaymentRefNumber { get; set; }
        public string PayerId { get; set; }
        public decimal Amount { get; set; }
        public string RevenueCode { get; set; }
        public string PaymentCode { get; set; }
    }
}
