/*
 * Checks a batch of payment-notification records against collection restrictions and builds a
 * per-reference report for the merchant. The main method first compares the declared count with
 * the item count, then rejects a batch that repeats a payment reference, before it calls the
 * restriction service. It then merges failed and passed results into one report and queues a
 * background log of the passing requests. Two helpers write count or duplicate-receipt errors
 * through insert methods and copy that insert's status onto a fresh response.
 */
using Application.Dtos;
using Application.Enums;
using Application.Interfaces;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using Application.Models.Collections;
using Application.PaymentNotificationResponses;
using Domain.Entities;
using Infrastructure.Shared.Helpers;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Http;

namespace Infrastructure.Persistence.Repositories
{
    public partial class EntityManagerAsync : IEntityManager
    {
        /// <summary>
        /// Every outcome, including a caught exception, comes back as a response rather than a
        /// throw. On the count-mismatch path Status is never assigned. On the duplicate path Status
        /// is set true, so callers must read the per-reference entries to see that the batch was
        /// rejected.
        /// </summary>
        public async Task<MiLibResponseStatusEntity<CollectionReportOutput>> ValidatePaymentNotificationRestriction(CollectionValidationRequest input, CancellationToken cancellationToken)
        {
            var errorList = new List<ResponseStatusEntity<CollectionReport>>();
            // The merchant code is copied in before any check, so each return path, errors
            // included, carries it.
            var response = new MiLibResponseStatusEntity<CollectionReportOutput> { ResponseObject = new CollectionReportOutput { MerchantCode = input.MerchantCode} };
            try
            {
                // Example: a declared count of 3 with 2 items gives Error_111 and "Inconsistent
                // payment record(s) 3 count to item count 2". The method returns before any
                // duplicate or restriction check.
                if (input.CollectionReportValidationRequests.Count != input.CollectionReportValidationCount)
                {
                    var errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Error_111);
                    response.StatusCode = errorDetails.StatusCode;
                    response.StatusMessage = $"Inconsistent payment record(s) {input.CollectionReportValidationCount} count to item count {input.CollectionReportValidationRequests.Count}";
                    return response;
                }

                //duplicate requests validation
                var duplicate = input.CollectionReportValidationRequests.Duplicates(x => x.PaymentRefNumber).ToList();
                // Any repeated reference rejects the whole batch without calling the restriction
                // service. Each element returned by Duplicates becomes its own Error_109 row.
                if (duplicate.Count != 0)
                {
                    var errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Error_109);
                    _logger.LogInformation("Duplicate Payment Reference : {@dupPaymentReference} during payment restriction validation process", duplicate);
                    errorList.AddRange(duplicate.Select(x => new ResponseStatusEntity<CollectionReport>
                    {
                        StatusCode = errorDetails.StatusCode,
                        StatusMessage = "Duplicate Payment Reference Detected:: "+ x.PaymentRefNumber,
                        ErrorCodeEnum = ErrorCodeEnum.Error_109,
                        PaymentRefNumber = x.PaymentRefNumber
                    }));
                    // At this point errorList holds only the duplicate entries, so each of them
                    // becomes one report row.
                    var errorResponse = errorList.Select(x => new CollectionReportResponse
                    {
                        PaymentRefNumber = x.PaymentRefNumber,
                        StatusCode =  x.StatusCode,
                        StatusMessage = x.StatusMessage,
                    });
                    response.ResponseObject.CollectionReports.AddRange(errorResponse);
                    response.Status = true;
                    return response;
                }


                // The service gets null as its first argument, plus the provider code and the
                // whole request.
                var validationResponse = await _iPaymentRestrictionValidationService.ValidatePaymentRestriction(
                    null,
                    input.ColProviderCode,
                    input).ConfigureAwait(false);
                // One entry is kept per payment reference.
                validationResponse = validationResponse.GroupBy(x => x.PaymentRefNumber)
                .Select(g => g.First()).ToList();
                // Failed rows are added before passed rows, so the report lists rejected
                // references first.
                var failResponses = validationResponse.Where(x => !x.Status).Distinct().ToList();
                if (failResponses.Count !=0)
                {
                    var failedrecords = failResponses.Select(x => new CollectionReportResponse
                    {
                        PaymentRefNumber = x.PaymentRefNumber,
                        StatusCode = x.StatusCode,
                        StatusMessage = x.StatusMessage,
                    }).ToList();
                    response.ResponseObject.CollectionReports.AddRange(failedrecords);
                    _logger.LogInformation("Restricted Failed Records : {@restrictedRecords}", response);
                }

                // Check successful transactions
                var validResponses = validationResponse.Where(x => x.Status).ToList();
                // Rows are split by each entry's Status flag, but the overall Status below tests
                // StatusCode "00". An entry can therefore appear among the passed rows while still
                // making Status false. An empty result makes All return true.
                if (validResponses.Count != 0)
                {
                    var validRecords = validResponses.Select(x => new CollectionReportResponse
                    {
                        PaymentRefNumber = x.PaymentRefNumber,
                        StatusCode = x.StatusCode,
                        StatusMessage = x.StatusMessage
                    });
                    response.ResponseObject.CollectionReports.AddRange(validRecords);
                    _logger.LogInformation("Restricted Good Records : {@restrictedRecords}", response);
                }
                // True only when every record of the batch passed restriction.
                response.Status = validationResponse.All(x => x.StatusCode == "00");

                var logRestrictionDataList = new List<CollectionRestrictionValidationLogDto>();
                // Requests are matched to passed results by payment reference. Because duplicates
                // were rejected earlier, each reference matches at most one request.
                var validatedRequests = input.CollectionReportValidationRequests
                     .Where(x => validResponses.Select(y => y.PaymentRefNumber).Contains(x.PaymentRefNumber))
                     .ToList();
                if(validatedRequests.Count > 0)
                {
                    foreach (var x in validatedRequests)
                    {
                        // Success takes the batch-wide Status, not this record's own result. A
                        // passing record is logged with false when any other record in the batch
                        // failed.
                        var requestData = new CollectionRestrictionValidationLogDto
                        {
                            PayerId = x.PayerId,
                            Amount = x.Amount,
                            RevenueCode = x.RevenueCode,
                            PaymentRefNumber = x.PaymentRefNumber,
                            ColProviderCode = input.ColProviderCode,
                            PaymentCode = x.PaymentCode,
                            Success = response.Status,
                            UseForNotification = null
                        };
                        logRestrictionDataList.Add(requestData);
                    }

                    // Hangfire stores the call and its list argument and runs the logging later on
                    // a worker, so the response does not wait for it. Nothing is queued when no
                    // record passed.
                    BackgroundJob.Enqueue(() => LogCollectionRestrictionValidationResponse(logRestrictionDataList));
                }
                return response;
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Concurrency failures reuse the Error_109 status code and differ only in their
                // message.
                var errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Error_109);
                response.StatusCode = errorDetails.StatusCode;
                response.StatusMessage = "Concurrency server error: occurred while processing payment notification";
                _logger.LogInformation(ex, "Concurrency error occurred while processing payment notification");
                return response;
            }
            catch (Exception ex)
            {
                // Any other exception gets the same Error_109 code with a general server-error
                // message. The exception is logged at information level.
                var errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Error_109);
                response.StatusCode = errorDetails.StatusCode;
                response.StatusMessage = "Server error: occurred while processing payment notification.";
                _logger.LogInformation(ex, "Exception error occurred while processing payment notification");
                return response;
            }

        }

        /// <summary>
        /// A null report returns a bare response with no ResponseObject and no status. Otherwise
        /// the insert result decides the returned code and message.
        /// </summary>
        public MiLibResponseStatusEntity<CollectionReportOutput> CollectionCountError(CollectionReportInput colReport)
        {
            var response = new MiLibResponseStatusEntity<CollectionReportOutput>();
            if (colReport != null)
            {
                response = new MiLibResponseStatusEntity<CollectionReportOutput>
                { ResponseObject = new CollectionReportOutput { MerchantCode = colReport.MerchantCode } };
                ResponseStatusEntity insertResponse = InsertCollectionReportCountErrorsValidation(colReport);
                var errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Error_109);
                // The Error_109 details only carry the value; the code actually returned is the
                // insert's own status code.
                errorDetails.StatusCode = insertResponse.StatusCode;
                response.StatusCode = errorDetails.StatusCode;
                response.StatusMessage = insertResponse.StatusMessage;
            }
            return response;
        }

        /// <summary>
        /// Same shape as CollectionCountError, but records duplicate-receipt errors for the given
        /// indicator and merchant instead of count errors.
        /// </summary>
        private MiLibResponseStatusEntity<CollectionReportOutput> CollectionDuplicateError(List<CollectionReportsDto> colReport, string indicator, string merchant)
        {
            var response = new MiLibResponseStatusEntity<CollectionReportOutput>();
            // As with the count helper, a null list skips the insert and returns an empty
            // response.
            if (colReport != null)
            {
                response = new MiLibResponseStatusEntity<CollectionReportOutput>
                { ResponseObject = new CollectionReportOutput { MerchantCode = merchant } };
                ResponseStatusEntity insertResponse = InsertDuplicateReceiptValidationErrors(colReport, indicator, merchant);
                var errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Error_109);
                // Here too the insert's status code replaces the Error_109 code before it is
                // copied onto the response.
                errorDetails.StatusCode = insertResponse.StatusCode;
                response.StatusCode = errorDetails.StatusCode;
                response.StatusMessage = insertResponse.StatusMessage;
            }
            return response;
        }
    }
}
