/*
 * Supplies the collection-notification helpers of the entity manager. It checks merchant and
 * provider codes, records validation errors, inserts or updates collection records and queues
 * webhook notifications for stored payments. It also reconciles restriction-validation logs and
 * reads payment details by Guid. All methods work through the one injected ApplicationDbContext.
 * The error recorders go through RecordValidationErrors, which maps an ErrorCodeEnum to a status
 * code via CollectionErrorCodes and returns a ResponseStatusEntity with Status false.
 */
using Application;
using Application.Dtos;
using Application.Enums;
using Application.Interfaces;
using Application.Interfaces.Services.ETL;
using Application.Interfaces.Webhook;
using Application.Models;
using Application.Models.Collections;
using Application.PaymentNotificationResponses;
using AutoMapper;
using Domain.Entities;
using Infrastructure.Persistence.Contexts;
using Infrastructure.Shared.ApiNegotiator;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Infrastructure.Persistence.Repositories
{
    public partial class EntityManagerAsync : IEntityManager
    {
        private readonly ApplicationDbContext _context;
        private readonly ILogger<EntityManagerAsync> _logger;
        private readonly IMapper _mapper;
        private readonly AppSettings _appSettings;
        private readonly IGenericHttpClientHandlerService _genericHttpClientHandlerService;
        private readonly IWebhookDispatcher _iWebhookDispatcher;
        private readonly IPaymentRestrictionValidationService _iPaymentRestrictionValidationService;
        private readonly ICollectionValidationExecutor collectionValidationExecutor;
        private readonly IIntegrationsManager _integrationsManager;

        /// <summary>
        /// The AppSettings section is bound once per instance. If the section is absent, Get
        /// returns null and _appSettings stays null. The other dependencies are kept as injected.
        /// </summary>
        public EntityManagerAsync(ApplicationDbContext context, ILogger<EntityManagerAsync> logger, IMapper mapper,
            IConfiguration configuration, IGenericHttpClientHandlerService genericHttpClientHandlerService,
            IWebhookDispatcher webhookDispatcher, IPaymentRestrictionValidationService paymentRestrictionValidationService,
            ICollectionValidationExecutor collectionValidationExecutor, IIntegrationsManager integrationsManager)
        {
            _context = context;
            _logger = logger;
            _mapper = mapper;
            _appSettings = configuration.GetSection("AppSettings").Get<AppSettings>();
            _genericHttpClientHandlerService = genericHttpClientHandlerService;
            _iWebhookDispatcher = webhookDispatcher;
            _iPaymentRestrictionValidationService = paymentRestrictionValidationService;
            this.collectionValidationExecutor = collectionValidationExecutor;
            _integrationsManager = integrationsManager;
        }

        /// <summary>
        /// Twelve independent Random.Shared.Next(10) digits joined as text. Leading zeros are kept,
        /// for example "004918273650", so the value should be treated as a string rather than a
        /// number.
        /// </summary>
        private static string GetDigitRandomNumbers()
        {
            return string.Concat(Enumerable.Range(0, 12).Select(_ => Random.Shared.Next(10)));
        }

        /// <summary>
        /// True when any merchant row carries the code, whether active or not.
        /// ValidateAndActivateMerchant also requires IsActive.
        /// </summary>
        private Task<bool> IsMerchantValidAsync(string merchantCode)
        {
            return _context.CollectionMerchants.AnyAsync(x => x.MerchantCode == merchantCode);
        }

        /// <summary>
        /// Only queries: no merchant row is changed. Status is true only when an active merchant
        /// has the code.
        /// </summary>
        private async Task<ResponseStatusEntity> ValidateAndActivateMerchant(string merchantCode)
        {
            var isActive = await _context.CollectionMerchants.AnyAsync(x => x.MerchantCode == merchantCode && x.IsActive);
            return ActivationStatus(isActive, ErrorCodeEnum.InvalidMerchant);
        }

        private async Task<ResponseStatusEntity> ValidateAndActivateProvider(string providerCode)
        {
            var isActive = await _context.CollectionProviders.AnyAsync(x => x.ProviderCode == providerCode && x.IsActive);
            return ActivationStatus(isActive, ErrorCodeEnum.InvalidProvider);
        }

        /// <summary>
        /// Chooses the Success code when active, otherwise the given code. For example, isActive
        /// false with InvalidProvider gives StatusCode "102" and message "Invalid or inactive
        /// collection provider code".
        /// </summary>
        private static ResponseStatusEntity ActivationStatus(bool isActive, ErrorCodeEnum inactiveCode)
        {
            var errorDetails = CollectionErrorCodes.GetErrorCode(isActive ? ErrorCodeEnum.Success : inactiveCode);
            return new ResponseStatusEntity { Status = isActive, StatusCode = errorDetails.StatusCode, StatusMessage = errorDetails.StatusDescription };
        }

        /// <summary>
        /// An unknown provider code gives false, the same as a known provider that does not require
        /// restriction.
        /// </summary>
        private Task<bool> IsProviderRestrictionRequiredAsync(string providerCode)
        {
            return _context.CollectionProviders.AnyAsync(x => x.ProviderCode == providerCode && x.IsRestrictionRequired);
        }

        private ResponseStatusEntity InsertMerchantValidationErrors(string merchantCode)
        {
            return RecordValidationErrors(ErrorCodeEnum.InvalidMerchant, $"Invalid merchant code {merchantCode} recorded",
                new CollectionValidationError { MerchantCode = merchantCode, Indicator = "MERCHANT", ErrorMessage = "Invalid or inactive merchant code" });
        }

        /// <summary>
        /// CollectionReports must be non-null, because its Count is read. For example, a declared
        /// count of 5 with 4 items gives "Inconsistent payment record(s) count 5 to item count 4"
        /// and StatusCode "111".
        /// </summary>
        private ResponseStatusEntity InsertCollectionReportCountErrorsValidation(CollectionReportInput colReport)
        {
            var message = $"Inconsistent payment record(s) count {colReport.CollectionReportCount} to item count {colReport.CollectionReports.Count}";
            return RecordValidationErrors(ErrorCodeEnum.Error_111, $"{message} recorded for merchant {colReport.MerchantCode}",
                new CollectionValidationError { MerchantCode = colReport.MerchantCode, Indicator = "COUNT", ErrorMessage = message });
        }

        /// <summary>Records one row per record; indicator REC marks a receipt duplicate, REF a reference duplicate.</summary>
        private ResponseStatusEntity InsertDuplicateReceiptValidationErrors(List<CollectionReportsDto> colReport, string indicator, string merchant)
        {
            // Any indicator other than "REC" gets the payment-reference wording, not only "REF".
            // Three duplicate records produce three rows and "... recorded for 3 record(s) ...".
            var rows = colReport.Select(x => new CollectionValidationError
            {
                MerchantCode = merchant,
                PaymentRefNumber = x.PaymentRefNumber,
                Indicator = indicator,
                ErrorMessage = indicator == "REC" ? $"Duplicate Receipt No. in batch: {x.ReceiptNo}" : $"Duplicate Payment Ref. No. in batch: {x.PaymentRefNumber}"
            }).ToArray();
            return RecordValidationErrors(ErrorCodeEnum.Duplicate, $"Duplicate ({indicator}) validation errors recorded for {rows.Length} record(s) of merchant {merchant}", rows);
        }

        private ResponseStatusEntity ProcessTransactionError(CollectionReportInput input)
        {
            // input may be null; the error row then has a null MerchantCode through the ?.
            // operator.
            return RecordValidationErrors(ErrorCodeEnum.Error_109, "Empty payment notification batch recorded",
                new CollectionValidationError { MerchantCode = input?.MerchantCode, Indicator = "NULL", ErrorMessage = "No payment notification batch was submitted" });
        }

        private ResponseStatusEntity RecordValidationErrors(ErrorCodeEnum errorCode, string message, params CollectionValidationError[] rows)
        {
            // The code is looked up before the try, so the save path and the failure path report
            // the same StatusCode. Only the message differs.
            var errorDetails = CollectionErrorCodes.GetErrorCode(errorCode);
            try
            {
                // All rows of the call are committed by one SaveChanges. On a failure, the added
                // rows stay tracked by the shared context, so a later save through that context
                // tries them again.
                _context.CollectionValidationErrors.AddRange(rows);
                _context.SaveChanges();
                return new ResponseStatusEntity { Status = false, StatusCode = errorDetails.StatusCode, StatusMessage = message };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to record validation errors: {Message}", message);
                // Status is false on both paths. The message becomes the exception chain from
                // Output, for example "outer --> inner", and nothing is thrown to the caller.
                return new ResponseStatusEntity { Status = false, StatusCode = errorDetails.StatusCode, StatusMessage = ex.Output() };
            }
        }

        /// <summary>
        /// Inserts each record, or updates the stored one with the same reference; one result for all.
        /// </summary>
        private ResponseStatusEntity InsertUpdateCollectionReport(List<CollectionReport> collectionReports)
        {
            // One SaveChanges after the loop commits every insert and update together, so a single
            // failure leaves the whole batch unsaved and yields the one failing result.
            try
            {
                foreach (var collectionReport in collectionReports)
                {
                    // Looks up the stored row by PaymentRefNumber, one query per record. A record
                    // with no match is added as new.
                    var stored = _context.CollectionReports.FirstOrDefault(x => x.PaymentRefNumber == collectionReport.PaymentRefNumber);
                    if (stored == null)
                    {
                        _context.CollectionReports.Add(collectionReport);
                        continue;
                    }
                    // The stored key is copied onto the incoming record first. SetValues copies
                    // every mapped property, key included, and EF Core rejects a change to the key
                    // of a tracked entity.
                    collectionReport.Id = stored.Id;
                    // The stored row's tracked values take the incoming values, and only the
                    // properties that differ are marked modified. The incoming object itself is
                    // not tracked.
                    _context.Entry(stored).CurrentValues.SetValues(collectionReport);
                }
                _context.SaveChanges();
                var success = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Success);
                return new ResponseStatusEntity { Status = true, StatusCode = success.StatusCode, StatusMessage = "Record saved into collections table successfully" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to save collection records");
                // A failed save reports Error_109, that is StatusCode "109", with the exception
                // chain as the message.
                return new ResponseStatusEntity { Status = false, StatusCode = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Error_109).StatusCode, StatusMessage = ex.Output() };
            }
        }

        /// <summary>
        /// Queues the webhook notifications of every stored payment of the batch.
        /// </summary>
        public async Task TriggerOtherCollectionNotificationProcessing(CollectionReportInput input, MiLibResponseStatusEntity<CollectionReportOutput> response, CancellationToken cancellationToken)
        {
            // Only reports whose StatusCode is "00", the Success code of CollectionErrorCodes, are
            // queued. They are handled one at a time, in order. response.ResponseObject and its
            // CollectionReports must be non-null.
            foreach (var report in response.ResponseObject.CollectionReports.Where(x => x.StatusCode == "00"))
            {
                // Each stored payment is queued under the "collection.notification" event type.
                // The outcome is only logged, so a failure does not stop the remaining reports.
                var result = await PersistWebhookTransactions(report.PaymentRefNumber, AppConstants.CollectionNotificationEventType, cancellationToken);
                _logger.LogInformation("Webhook for {PaymentRefNumber}: {StatusMessage}", report.PaymentRefNumber, result.StatusMessage);
            }
        }

        /// <summary>
        /// Marks the restriction-validation log rows of each stored payment as used for its
        /// notification, adding the row where none exists.
        /// </summary>
        public async Task CollectionRestrictionValidationReconciliationAsync(List<CollectionRestrictionValidationLogDto> requests, CancellationToken cancellationToken)
        {
            // Each request is matched on both PaymentRefNumber and ColProviderCode. A pair can
            // match several log rows, and all of them are updated.
            foreach (var request in requests)
            {
                var logs = await _context.CollectionRestrictionValidationLogs
                    .Where(x => x.PaymentRefNumber == request.PaymentRefNumber && x.ColProviderCode == request.ColProviderCode)
                    .ToListAsync(cancellationToken);
                // When no row exists, the request is mapped to a new log row, which is added to
                // the context and to the list. The loop below then sets Success and
                // UseForNotification on it as well.
                if (logs.Count == 0)
                {
                    var log = _mapper.Map<CollectionRestrictionValidationLog>(request);
                    _context.CollectionRestrictionValidationLogs.Add(log);
                    logs.Add(log);
                }
                foreach (var log in logs)
                {
                    log.Success = request.Success;
                    log.UseForNotification = true;
                }
            }
            // One save for all requests after the loop, so either every update and insert is
            // committed or none is.
            await _context.SaveChangeAsync(cancellationToken);
        }

        public async Task<Response<List<PaymentDetails>>> GetReceitasDebtsPaymentByGuidAsync(string guid)
        {
            // Every row with the given Guid is returned. An empty result still builds a response,
            // with the count in the message, for example "0 payment detail(s) found".
            var paymentDetails = await _context.PaymentDetails.Where(x => x.Guid == guid).ToListAsync();
            return new Response<List<PaymentDetails>>(paymentDetails, true, $"{paymentDetails.Count} payment detail(s) found");
        }
    }
}
