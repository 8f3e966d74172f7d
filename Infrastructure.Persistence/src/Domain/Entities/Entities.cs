/*
 * Defines the stored records of collection processing: each payment notification as a
 * CollectionReport; reference rows for agencies, revenues, banks, branches, merchants and
 * providers; validation errors and restriction-check logs; payer normalisations; and road-tax
 * records with their product lines and problem invoices. CollectionReport holds agency, revenue,
 * bank and branch ids, codes and names itself rather than only a link to a lookup row.
 * GeneralProfile fills CollectionReport, CollectionRestrictionValidationLog, RoadTaxesRecord and
 * RoadTaxesTransactionDetails from DTOs by property name.
 */
namespace Domain.Entities
{
    public class CollectionReport
    {
        /// <summary>
        /// A report built by mapping has Id 0, since no DTO supplies one.
        /// </summary>
        public int Id { get; set; }
        public string MerchantCode { get; set; }
        public string ColProviderCode { get; set; }
        public string ChannelCode { get; set; }
        public string PaymentRefNumber { get; set; }
        /// <summary>
        /// Not nullable, so a report mapped from a request without a payment date carries the time
        /// of mapping instead.
        /// </summary>
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public string PayerName { get; set; }
        /// <summary>
        /// Separate from PayerUtin and FinalUTIN. Mapping from CollectionReportsDto fills PayerUtin
        /// only and leaves this null.
        /// </summary>
        public string PayerID { get; set; }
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
        public DateTime? IcmaReceiptDate { get; set; }
        /// <summary>
        /// RevenueId and AgencyId are non-nullable ints with no source in CollectionReportsDto, so
        /// a mapped report has 0 in both. The same goes for the names: RevenueName, AgencyName,
        /// BankName and BranchName stay null, and the nullable BranchId stays null.
        /// </summary>
        public int RevenueId { get; set; }
        public string RevenueCode { get; set; }
        public string RevenueName { get; set; }
        public int AgencyId { get; set; }
        public string AgencyCode { get; set; }
        public string AgencyName { get; set; }
        public string BankCode { get; set; }
        public string BankName { get; set; }
        public int? BranchId { get; set; }
        public string BranchCode { get; set; }
        public string BranchName { get; set; }
        public string ChequeNumber { get; set; }
        public string ChequeBankCode { get; set; }
        public string ChequeBankName { get; set; }
        public string PostedBy { get; set; }
        /// <summary>
        /// Has no initializer, unlike CreatedDate in the log entities below, so a mapped report
        /// holds DateTime.MinValue until one is set.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public bool IsReversed { get; set; }
        public DateTime? ReversedDate { get; set; }
        /// <summary>
        /// ReversedDate and ReversalId are nullable, so a report that was never reversed can leave
        /// both empty next to IsReversed false.
        /// </summary>
        public int? ReversalId { get; set; }
        public string TransactionReference { get; set; }
        public string AssessmentNo { get; set; }
        public string ControlNumber { get; set; }
        public string PaymentPeriod { get; set; }
        public string Exception { get; set; }
        public bool IsModified { get; set; }
        /// <summary>
        /// IsUsed and IsSplitted are nullable bools, so null, false and true are three distinct
        /// states, and a test written as == true treats null like false.
        /// </summary>
        public bool? IsUsed { get; set; }
        public bool? IsSplitted { get; set; }
        public string PayerUtin { get; set; }
        public string NormalisedBy { get; set; }
        public DateTime? NormalisedDate { get; set; }
        public string UserId { get; set; }
        public string PlatformCode { get; set; }
        /// <summary>
        /// Nullable, while AmountUsed is not, so a report can have an AmountUsed of 0 and no
        /// balance at all.
        /// </summary>
        public decimal? Balance { get; set; }
        public string StateCode { get; set; }
        public bool IsPaymentPeriodSplitted { get; set; }
        /// <summary>
        /// Non-nullable flags like this one start false on every new report, including those mapped
        /// from a DTO.
        /// </summary>
        public bool IsPushedToPlatformOwner { get; set; }
        public string FinalUTIN { get; set; }
        public string CurrencyCode { get; set; }
        public bool IsDateExtended { get; set; }
        public decimal AmountUsed { get; set; }
        public bool? IsRepositoryUpdate { get; set; }
        public bool IsReconciliationDownloadable { get; set; }
        public bool SentToRoadTaxesTbl { get; set; }
        /// <summary>
        /// The timestamp is nullable, so a report whose SentToRoadTaxesTbl is false can have none.
        /// </summary>
        public DateTime? SentToRoadTaxesTblOn { get; set; }
    }

    /// <summary>
    /// The lookup types here hold the same id, code and name triple that CollectionReport keeps in
    /// its own fields.
    /// </summary>
    public class CollectionAgency
    {
        public int AgencyId { get; set; }
        public string AgencyCode { get; set; }
        public string AgencyName { get; set; }
    }

    public class CollectionRevenue
    {
        public int RevenueId { get; set; }
        public string RevenueCode { get; set; }
        public string RevenueName { get; set; }
    }

    public class CollectionBank
    {
        public int BankId { get; set; }
        public string BankCode { get; set; }
        public string BankName { get; set; }
    }

    public class CollectionBankBranch
    {
        public int BranchId { get; set; }
        public string BranchCode { get; set; }
        public string BranchName { get; set; }
    }

    public class CollectionMerchant
    {
        public int Id { get; set; }
        public string MerchantCode { get; set; }
        public string MerchantName { get; set; }
        /// <summary>
        /// Merchants and providers both carry IsActive, so a code can exist in its table and still
        /// be inactive.
        /// </summary>
        public bool IsActive { get; set; }
    }

    public class CollectionProvider
    {
        public int Id { get; set; }
        public string ProviderCode { get; set; }
        public string ProviderName { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// A flag set per provider. Restriction requests and logs name the provider through
        /// ColProviderCode, which matches ProviderCode here.
        /// </summary>
        public bool IsRestrictionRequired { get; set; }
    }

    /// <summary>
    /// One rejected batch or record of a payment notification: the merchant, the reference when
    /// there is one, what kind of error (indicator) and the message.
    /// </summary>
    public class CollectionValidationError
    {
        public int Id { get; set; }
        public string MerchantCode { get; set; }
        public string PaymentRefNumber { get; set; }
        public string Indicator { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Set to local time when the object is built, not when it is saved.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// The stored form of CollectionReportNormalisationDto, plus UserId and FinalUTIN.
    /// NormalisedDate is required here, so a DTO's null date needs a value before it can be stored.
    /// </summary>
    public class CollectionReportNormalisation
    {
        public int Id { get; set; }
        public string PaymentRefNumber { get; set; }
        public string PayerName { get; set; }
        public string PayerUtin { get; set; }
        public string NormalisedBy { get; set; }
        public DateTime NormalisedDate { get; set; }
        public string PlatformCode { get; set; }
        public string UserId { get; set; }
        public string FinalUTIN { get; set; }
    }

    public class CollectionRestrictionValidationLog
    {
        public int Id { get; set; }
        public string PayerId { get; set; }
        public decimal Amount { get; set; }
        public string RevenueCode { get; set; }
        public string PaymentRefNumber { get; set; }
        public string ColProviderCode { get; set; }
        public string PaymentCode { get; set; }
        public bool Success { get; set; }
        public bool? UseForNotification { get; set; }
        /// <summary>
        /// The same local-time default, taken at construction, as
        /// CollectionValidationError.CreatedDate.
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// A revenue code kept with an IsActive flag, so it can be made inactive without deleting its
    /// row.
    /// </summary>
    public class RoadTaxesRevenue
    {
        public int Id { get; set; }
        public string RevenueCode { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Has every RoadTaxesDto field, with Address in place of PayerAddress, plus status fields for
    /// VIS and AutoReg.
    /// </summary>
    public class RoadTaxesRecord
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string PaymentRefNumber { get; set; }
        public string TransactionRefNo { get; set; }
        public decimal Amount { get; set; }
        public string RevenueCode { get; set; }
        public string RevenueName { get; set; }
        public string AgencyCode { get; set; }
        public string AgencyName { get; set; }
        public DateTime DateCreated { get; set; }
        public string TransactionTypeCode { get; set; }
        public string TransactionTypeName { get; set; }
        public string VehicleType { get; set; }
        public string VehicleMake { get; set; }
        public string VehicleModel { get; set; }
        public string VehicleColor { get; set; }
        public string VehicleNo { get; set; }
        public string VehicleEngineNo { get; set; }
        public string VehicleChasisNo { get; set; }
        public string StateRegistered { get; set; }
        public string OwnersStateofResidence { get; set; }
        public string EngineCapacity { get; set; }
        public string IssueDate { get; set; }
        public string ExpiryDate { get; set; }
        public string TransDate { get; set; }
        public string ProcessingPoint { get; set; }
        public string UniqueReference { get; set; }
        /// <summary>
        /// IsSentToVIS is a plain bool, but NotifyAutoReg below is nullable, so the AutoReg status
        /// has a third, null state that VIS lacks. Each status has a nullable timestamp and a
        /// message string.
        /// </summary>
        public bool IsSentToVIS { get; set; }
        public DateTime? SentToVISOn { get; set; }
        public string VISResponseMsg { get; set; }
        public bool? NotifyAutoReg { get; set; }
        public DateTime? NotifyAutoRegOn { get; set; }
        public string NotifyAutoRegMsg { get; set; }
    }

    /// <summary>
    /// One product line per row. Rows for a transaction share its TransactionRefNo with
    /// RoadTaxesRecord, and no property links them otherwise.
    /// </summary>
    public class RoadTaxesTransactionDetails
    {
        public int Id { get; set; }
        public string TransactionRefNo { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public decimal Amount { get; set; }
        public DateTime CreationTime { get; set; }
    }

    /// <summary>
    /// Pairs free-text Issue with the invoice's reference, amount, payer and revenue details, so
    /// each row can be read on its own.
    /// </summary>
    public class RoadTaxesInvoiceWithIssues
    {
        public int Id { get; set; }
        public string TransactionRefNo { get; set; }
        public decimal Amount { get; set; }
        public string Name { get; set; }
        public string PayerAddress { get; set; }
        public string PaymentRefNumber { get; set; }
        public DateTime PaymentDate { get; set; }
        public string RevenueCode { get; set; }
        public string RevenueName { get; set; }
        public string AgencyCode { get; set; }
        public string AgencyName { get; set; }
        /// <summary>
        /// Has no default here, unlike the two log entities, so it stays DateTime.MinValue until it
        /// is set.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public string Issue { get; set; }
    }
}
