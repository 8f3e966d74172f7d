/*
 * Declares the services that take payment notifications through validation, storage and follow-up.
 * Batch results come back as MiLibResponseStatusEntity<CollectionReportOutput>, single-report
 * checks as ResponseStatusEntity<CollectionReport>, and simpler steps as MessageClass or
 * Response<T>.
 */
using Application.Dtos;
using Application.Models;
using Application.Models.Collections;
using Application.PaymentNotificationResponses;
using Application.Queries;
using Domain.Entities;

namespace Application.Interfaces
{
    public interface IEntityManager
    {
        Task<List<CollectionSearchResponseDto>> GetBadBalancesOnAccountCollectionAsync(VerifyPaymentQuery request);
        Task<Response<List<PaymentDetails>>> UpdateCollectionReceitasPaymentDebtByFailrity(VerifyPaymentQuery request, CancellationToken cancellationToken);
        Task<MessageClass> UpdatePushedPaymentAssessmentDetailsToPlatFormOwner(string paymentRefNumber);
        Task<Response<string>> TriggerAssessmentPaymentNormalizationToPlatFormOwner(NormalizedPaymentRequest normalizedPaymentRequest);
        Task<MessageClass> SendPaymentToNormalizationDatabase(CollectionReport request, CancellationToken cancellationToken = default);
        /// <summary>
        /// collectionReportsDto and the token are both optional, so a call may pass the bank's
        /// request alone.
        /// </summary>
        Task<MessageClass> ProcessPaymentNotification(CollectionReportsRequest collectionDetails, CollectionReportsDto collectionReportsDto = null, CancellationToken cancellationToken = default);
        Task LogCollectionRestrictionValidationResponse(List<CollectionRestrictionValidationLogDto> request);
        Task<MiLibResponseStatusEntity<CollectionReportOutput>> ValidatePaymentNotificationRestriction(CollectionValidationRequest input, CancellationToken cancellationToken);
        /// <summary>
        /// The only synchronous member. It returns its result directly from the input batch, so it
        /// can run inline before any awaited processing.
        /// </summary>
        MiLibResponseStatusEntity<CollectionReportOutput> CollectionCountError(CollectionReportInput colReport);
        Task<MiLibResponseStatusEntity<CollectionReportOutput>> ProcessCollectionNotification(CollectionReportInput input, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a response that has already been built for the batch, so it needs the result of
        /// batch processing. It returns no value, so its outcome is not reported back to the
        /// caller.
        /// </summary>
        Task TriggerOtherCollectionNotificationProcessing(CollectionReportInput input, MiLibResponseStatusEntity<CollectionReportOutput> response, CancellationToken cancellationToken);
        Task CollectionRestrictionValidationReconciliationAsync(List<CollectionRestrictionValidationLogDto> requests, CancellationToken cancellationToken);
        Task<Response<List<PaymentDetails>>> GetReceitasDebtsPaymentByGuidAsync(string guid);
    }

    public interface IPaymentRestrictionValidationService
    {
        /// <summary>
        /// providerCode is passed apart from the reports, so every report in one call is checked
        /// under the same provider. validationRequest is optional.
        /// </summary>
        Task<List<ResponseStatusEntity<CollectionReport>>> ValidatePaymentRestriction(List<CollectionReportsRequest> reports, string providerCode, CollectionValidationRequest validationRequest = null);
    }

    public interface ICollectionValidationExecutor
    {
        /// <summary>
        /// The invoice check happens before this call, and only its result comes in as
        /// isInvoiceNoValid.
        /// </summary>
        Task<ResponseStatusEntity<CollectionReport>> PushToEndToEndValidation(CollectionReportsRequest report, string merchantCode, string providerCode, bool isInvoiceNoValid);
    }
}
