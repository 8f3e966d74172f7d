/*
 * Holds the request and reply shapes passed between the collection services: the generic
 * Response<T> and MessageClass results, payment normalization requests and replies, collection
 * records, restriction-validation log rows, invoice checks, road-tax records and collection
 * searches. Only Response<T> has any code, in its constructors. GeneralProfile maps
 * CollectionReportsDto, CollectionRestrictionValidationLogDto, RoadTaxesDto and
 * RoadTaxesTransactionDetailsDto onto stored entities by matching property names, so renaming a
 * property here silently stops it from being copied.
 */
namespace Application.Dtos
{
    public class MessageClass
    {
        /// <summary>
        /// A plain int rather than ApiResponseStatus, so any value is accepted.
        /// </summary>
        public int StatusId { get; set; }
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// The values are explicit, 1 and -1, and 0 is no member, so a default ApiResponseStatus holds
    /// an undefined value.
    /// </summary>
    public enum ApiResponseStatus
    {
        Success = 1,
        Error = -1
    }

    public class Response<T>
    {
        /// <summary>
        /// Leaves Succeeded false, Message null and Data at default(T).
        /// </summary>
        public Response()
        {
        }

        /// <summary>
        /// For outcomes without a payload: Data stays default(T), for example null for a list.
        /// </summary>
        public Response(string message, bool succeeded)
        {
            Message = message;
            Succeeded = succeeded;
        }

        /// <summary>
        /// The argument order differs from the two-argument constructor: data first, then
        /// succeeded, then message, e.g. new Response&lt;List&lt;PaymentDetails&gt;&gt;(list, true,
        /// "ok").
        /// </summary>
        public Response(T data, bool succeeded, string message)
        {
            Data = data;
            Succeeded = succeeded;
            Message = message;
        }

        public bool Succeeded { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
        /// <summary>
        /// No constructor sets it, so it stays 0 unless it is assigned.
        /// </summary>
        public int StatusCode { get; set; }
    }

    /// <summary>
    /// The argument taken by IEntityManager.TriggerAssessmentPaymentNormalizationToPlatFormOwner.
    /// </summary>
    public class NormalizedPaymentRequest
    {
        public string InvoiceNo { get; set; }
        public decimal AmountPaid { get; set; }
        public string RevenueCode { get; set; }
        public string PaymentRefNumber { get; set; }
        public string PayerUtin { get; set; }
        public string PaymentProvider { get; set; }
        public string PaymentChannel { get; set; }
    }

    public class NormalizedPaymentResponse
    {
        public string PayerName { get; set; }
        public string PayerId { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Starts empty rather than null, so a reply with no items can be enumerated without a null
        /// check.
        /// </summary>
        public List<NormalizedPaymentDetailsResponse> normalizedPaymentDetailsResponse { get; set; } = new();
    }

    public class NormalizedPaymentDetailsResponse
    {
        public string AgencyCode { get; set; }
        public string AgencyName { get; set; }
        public string RevenueCode { get; set; }
        public string RevenueName { get; set; }
        /// <summary>
        /// Nullable, so a line can have no amount at all, which is not the same as an amount of
        /// zero.
        /// </summary>
        public decimal? ItemAmount { get; set; }
        public string ItemPaymentCode { get; set; }
        public string AssessedYear { get; set; }
        public string AssessedPeriod { get; set; }
        public string PlatFormCode { get; set; }
    }

    /// <summary>
    /// A collection record as handed in ready-made; mapped onto the stored collection report.
    /// </summary>
    public class CollectionReportsDto
    {
        /// <summary>
        /// Holds only part of CollectionReportsRequest's fields, so values such as
        /// DepositSlipNumber or ChequeNumber are lost when a request is mapped to this DTO and then
        /// to CollectionReport.
        /// </summary>
        public string MerchantCode { get; set; }
        /// <summary>
        /// GeneralProfile fills this from the request's ProviderCode; the names differ, so the map
        /// needs its own member rule.
        /// </summary>
        public string ColProviderCode { get; set; }
        public string ChannelCode { get; set; }
        public string PaymentRefNumber { get; set; }
        /// <summary>
        /// Not nullable. When it is mapped from a request, a missing PaymentDate becomes
        /// DateTime.Now and a missing AmountPaid becomes 0.
        /// </summary>
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public string PayerName { get; set; }
        public string PayerAddress { get; set; }
        public string PayerUtin { get; set; }
        public string ReceiptNo { get; set; }
        public string RevenueCode { get; set; }
        public string AgencyCode { get; set; }
        public string BankCode { get; set; }
        public string BranchCode { get; set; }
        public string AssessmentNo { get; set; }
        public string PaymentPeriod { get; set; }
        public string PlatformCode { get; set; }
        public string CurrencyCode { get; set; }
    }

    /// <summary>
    /// Mapped by name onto CollectionRestrictionValidationLog. The entity's Id has no source here,
    /// so it stays 0, and CreatedDate keeps its DateTime.Now initializer.
    /// </summary>
    public class CollectionRestrictionValidationLogDto
    {
        public string PayerId { get; set; }
        public decimal Amount { get; set; }
        public string RevenueCode { get; set; }
        public string PaymentRefNumber { get; set; }
        public string ColProviderCode { get; set; }
        public string PaymentCode { get; set; }
        public bool Success { get; set; }
        /// <summary>
        /// Nullable, so a row may leave it unset, while Success is always true or false.
        /// </summary>
        public bool? UseForNotification { get; set; }
    }

    public class ValidateInvoiceNoDto
    {
        public string InvoiceNo { get; set; }
        /// <summary>
        /// A string rather than a bool, so any text binds to it.
        /// </summary>
        public string IsVerificationPurpose { get; set; }
    }

    public class ValidatePaymentCodeResponse
    {
        public string InvoiceNo { get; set; }
        /// <summary>
        /// Nullable, so a reply can name an invoice without an amount.
        /// </summary>
        public decimal? AmountPaid { get; set; }
    }

    /// <summary>
    /// GeneralProfile maps this onto RoadTaxesRecord, renaming PayerAddress to Address and matching
    /// every other property by name. The record's VIS and AutoReg status fields have no source
    /// here, so a new record starts with IsSentToVIS false and NotifyAutoReg null.
    /// </summary>
    public class RoadTaxesDto
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string PayerAddress { get; set; }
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
        /// <summary>
        /// The issue, expiry and transaction dates stay strings as received, so no date format is
        /// checked.
        /// </summary>
        public string IssueDate { get; set; }
        public string ExpiryDate { get; set; }
        public string TransDate { get; set; }
        public string ProcessingPoint { get; set; }
        public string UniqueReference { get; set; }
    }

    /// <summary>
    /// One product line of a road-tax transaction. It shares TransactionRefNo with RoadTaxesDto and
    /// maps one-to-one onto RoadTaxesTransactionDetails.
    /// </summary>
    public class RoadTaxesTransactionDetailsDto
    {
        public string TransactionRefNo { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public decimal Amount { get; set; }
        public DateTime CreationTime { get; set; }
    }

    public class CollectionRoadTaxesReportsDto
    {
        public string PaymentRefNumber { get; set; }
        public string AssessmentNo { get; set; }
        public decimal Amount { get; set; }
        public string PayerName { get; set; }
        public string PayerAddress { get; set; }
        public string RevenueCode { get; set; }
        public string RevenueName { get; set; }
        public string AgencyCode { get; set; }
        public string AgencyName { get; set; }
        public DateTime PaymentDate { get; set; }
    }

    public class CollectionSearchResponseDto
    {
        public string PaymentRefNumber { get; set; }
        public string PayerName { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountUsed { get; set; }
        /// <summary>
        /// Nullable, while Amount and AmountUsed are not, so a row can carry both amounts and no
        /// balance.
        /// </summary>
        public decimal? Balance { get; set; }
    }

    public class PaymentNormalizationRequest
    {
        public string PayerUtin { get; set; }
        public string PayerName { get; set; }
        public decimal PaymentAmount { get; set; }
        public string PaymentName { get; set; }
        public DateTime PaymentDate { get; set; }
        public string RevenueName { get; set; }
        public string RequestedBy { get; set; }
        public DateTime RequestedDate { get; set; }
        public bool IsApproved { get; set; }
        /// <summary>
        /// IsApprovedBy and ApprovedBy are separate strings. ApprovedDate is not nullable, so an
        /// unapproved request still carries DateTime.MinValue unless a date is set.
        /// </summary>
        public string IsApprovedBy { get; set; }
        public int PayerType { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime ApprovedDate { get; set; }
        public Guid TransactionId { get; set; }
        public string PaymentRefNumber { get; set; }
    }
}
