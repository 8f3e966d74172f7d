/*
 * Decides, per record, whether a payment passes the provider's restriction rule and returns one
 * result per record, in input order. It reads the provider's IsRestrictionRequired flag once. It
 * takes the records either from the request list or, when that is null, from the validation
 * request, as tuples of reference, payment code and amount. Passing records get the Success code;
 * failing ones get RestrictedPayment, with the reference in the message.
 */
using Application.Enums;
using Application.Interfaces;
using Application.Models.Collections;
using Application.PaymentNotificationResponses;
using Domain.Entities;
using Infrastructure.Persistence.Contexts;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Persistence.Services
{
    /// <summary>
    /// For a provider that requires restriction, a record passes only with a payment code and an
    /// amount above zero; for any other provider every record passes.
    /// </summary>
    public class PaymentRestrictionValidationService : IPaymentRestrictionValidationService
    {
        private readonly ApplicationDbContext _context;

        public PaymentRestrictionValidationService(ApplicationDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// reports takes precedence. validationRequest is read only when reports is null, and at
        /// least one of the two must be non-null. An empty list gives an empty result.
        /// </summary>
        public async Task<List<ResponseStatusEntity<CollectionReport>>> ValidatePaymentRestriction(List<CollectionReportsRequest> reports, string providerCode, CollectionValidationRequest validationRequest = null)
        {
            // An unknown provider code counts as unrestricted, so all its records pass.
            var isRestricted = await _context.CollectionProviders.AnyAsync(x => x.ProviderCode == providerCode && x.IsRestrictionRequired);
            // From a request, AssessmentNo serves as the payment code and a null AmountPaid
            // becomes 0, so under restriction it fails.
            var records = reports?.Select(x => (x.PaymentRefNumber, PaymentCode: x.AssessmentNo, Amount: x.AmountPaid ?? 0))
                ?? validationRequest.CollectionReportValidationRequests.Select(x => (x.PaymentRefNumber, x.PaymentCode, x.Amount));

            return records.Select(record =>
            {
                // Under restriction, a code of "  " with Amount 100 fails, and so does a code "X"
                // with Amount 0. A code "X" with Amount 100 passes.
                var passed = !isRestricted || (!string.IsNullOrWhiteSpace(record.PaymentCode) && record.Amount > 0);
                var errorCode = passed ? ErrorCodeEnum.Success : ErrorCodeEnum.RestrictedPayment;
                var errorDetails = CollectionErrorCodes.GetErrorCode(errorCode);
                return new ResponseStatusEntity<CollectionReport>
                {
                    Status = passed,
                    StatusCode = errorDetails.StatusCode,
                    StatusMessage = passed ? "Payment restriction validation passed" : $"{errorDetails.StatusDescription} :: {record.PaymentRefNumber}",
                    ErrorCodeEnum = errorCode,
                    PaymentRefNumber = record.PaymentRefNumber
                };
            }).ToList();
        }
    }
}
