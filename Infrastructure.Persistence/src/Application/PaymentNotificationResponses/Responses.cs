/*
 * Results of payment-notification checks come in two forms. ResponseStatusEntity<T> adds a
 * payload, an ErrorCodeEnum and a payment reference to a status, code and message, while
 * MiLibResponseStatusEntity<T> carries only those three plus a payload. CollectionReportOutput
 * holds the replies for each payment in a batch.
 */
using Application.Enums;

namespace Application.PaymentNotificationResponses
{
    public class ResponseStatusEntity
    {
        public bool Status { get; set; }
        public string StatusCode { get; set; }
        public string StatusMessage { get; set; }

        /// <summary>
        /// Copies only Status, StatusCode and StatusMessage. ResponseObject stays default(T), and a
        /// derived entity's payload, ErrorCodeEnum and PaymentRefNumber are dropped.
        /// </summary>
        public MiLibResponseStatusEntity<T> ToMiLibResponseStatusEntity<T>()
        {
            return new MiLibResponseStatusEntity<T>
            {
                Status = Status,
                StatusCode = StatusCode,
                StatusMessage = StatusMessage
            };
        }
    }

    public class ResponseStatusEntity<T> : ResponseStatusEntity
    {
        public T ResponseObject { get; set; }
        /// <summary>
        /// Defaults to Success (0), so a failure code must be set explicitly.
        /// </summary>
        public ErrorCodeEnum ErrorCodeEnum { get; set; }
        public string PaymentRefNumber { get; set; }
    }

    public class MiLibResponseStatusEntity<T>
    {
        public bool Status { get; set; }
        public string StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public T ResponseObject { get; set; }
    }

    public class CollectionReportOutput
    {
        public string MerchantCode { get; set; }
        public List<CollectionReportResponse> CollectionReports { get; set; } = new();
    }

    public class CollectionReportResponse
    {
        public string PaymentRefNumber { get; set; }
        public string StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public ValidationResponse CollectionReport { get; set; }
    }

    public class ValidationResponse
    {
        public decimal AmountPaid { get; set; }
        public string ReceiptNo { get; set; }
        public string RevenueCode { get; set; }
        public string PayerName { get; set; }
        public string PayerAddress { get; set; }
        public string PayerId { get; set; }
        public string TaxPeriod { get; set; }
    }
}
