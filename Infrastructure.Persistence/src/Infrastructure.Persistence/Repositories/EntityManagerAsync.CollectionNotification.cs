/*
 * Handles one collection notification batch from a provider: it checks the merchant, the record
 * count, the provider and the assessment amount, then screens each record for restriction failures
 * and duplicates. Batch-level failures return at once with a single status, while record-level
 * failures only drop the affected records. Records that pass are validated end to end in parallel,
 * saved, and followed by background jobs. Failed and successful records are merged into one
 * per-record list on the response. The overall Status is true only when every listed record
 * carries status code "00".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Dtos;
using Application.Enums;
using Application.Interfaces;
using Application.Models.Collections;
using Application.PaymentNotificationResponses;
using AutoMapper;
using Domain.Entities;
using Hangfire;
using Hangfire.Server;
using Infrastructure.Shared.Helpers;
using Microsoft.Extensions.Logging;

namespace Infrastructure.Persistence.Repositories
{
    public partial class EntityManagerAsync : IEntityManager
    {
        public async Task<MiLibResponseStatusEntity<CollectionReportOutput>> ProcessCollectionNotification(
            CollectionReportInput input, CancellationToken cancellationToken)
        {
            // The merchant code is echoed even when input is null, because the null-conditional
            // read leaves it null instead of throwing.
            MiLibResponseStatusEntity<CollectionReportOutput> response = new()
            {
                ResponseObject = new CollectionReportOutput
                {
                    MerchantCode = input?.MerchantCode
                }
            };

            // A null input skips every check and goes to the error-logging branch at the end.
            if (input != null)
            {
                //1. validate merchant & activate
                if (await IsMerchantValidAsync(input.MerchantCode) == false)
                {
                    ErrorCode errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.InvalidMerchant);

                    // Logs the rejected merchant code before the early return, so the invalid
                    // attempt is recorded even though nothing else runs.
                    InsertMerchantValidationErrors(input.MerchantCode);
                    response.StatusCode = errorDetails.StatusCode;
                    response.StatusMessage = errorDetails.StatusDescription;
                    return response;
                }

                //1.b. validate merchant & activate
                var merchantActivateResponse = await ValidateAndActivateMerchant(input.MerchantCode);
                if (!merchantActivateResponse.Status)
                {
                    // Converts the activation failure to the generic response type, so the caller
                    // gets its status instead of a collection report.
                    return merchantActivateResponse.ToMiLibResponseStatusEntity<CollectionReportOutput>();
                }

                //2. avoid count mismatch
                if (input.CollectionReportCount != input.CollectionReports.Count)
                {
                    // The whole batch is rejected when the declared count differs from the list
                    // length, for example a count of 3 with 2 records. The status code comes from
                    // the BankCodeNotUp entry, and the message is fixed text.
                    CollectionCountError(input);
                    ErrorCode errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.BankCodeNotUp);

                    response.StatusCode = errorDetails.StatusCode;
                    response.StatusMessage = "Inconsistent payment record(s) count";
                    return response;
                }


                //3. validate & activate for collectionProvide MDA
                var providerActivateResponse = await ValidateAndActivateProvider(input.ColProviderCode);
                // Gathers per-record failures from the restriction and duplicate checks. Records
                // whose PaymentRefNumber appears here are left out of end-to-end validation.
                var validationFailedResponses = new List<ResponseStatusEntity<CollectionReport>>();
                if (!providerActivateResponse.Status)
                {
                    ErrorCode errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.InvalidProvider);

                    // Logs the provider code under the template name restrictedRecords.
                    _logger.LogInformation("Unknown Provider : {@restrictedRecords} detected", input.ColProviderCode);
                    response.StatusCode = errorDetails.StatusCode;
                    response.StatusMessage = errorDetails.StatusDescription;
                    return response;
                }

                //4b. Invoice number validation
                var validateInvoiceNoDto = new ValidateInvoiceNoDto
                {
                    InvoiceNo = input.AssessmentNo,
                    IsVerificationPurpose = "Payment Collection Service"
                };

                // Posts the assessment number to the VIS service to check whether it is a valid
                // invoice.
                var validateInvoiceResponse = await _genericHttpClientHandlerService.PostAsync<ValidateInvoiceNoDto, Response<ValidatePaymentCodeResponse>>(
                    $"{_appSettings.VISServiceUrl}{AppConstants.ValidateInvoiceNoMethod}", validateInvoiceNoDto, "");

                bool isInvoiceNoValid = false;

                // A null or unsuccessful VIS reply leaves isInvoiceNoValid false, and processing
                // continues without failing the batch.
                if (validateInvoiceResponse != null && validateInvoiceResponse.Succeeded)
                {
                    // if the amount paid from the request is equal to the amount assessed in VIS
                    if (validateInvoiceResponse.Data.AmountPaid == input.AmountPaid)
                    {
                        isInvoiceNoValid = true;
                    }
                    else
                    {
                        // An amount mismatch fails the whole batch with VIS's own status code. For
                        // example, if VIS reports 5000 and the request pays 4500, the batch is
                        // rejected.
                        response.StatusCode = $"{validateInvoiceResponse.StatusCode}";
                        response.StatusMessage = $"The assessment amount {validateInvoiceResponse.Data.AmountPaid} is not equal to anount you are trying to pay {input.AmountPaid}";
                        response.Status = false;


                        return response;
                    }
                }

                // restricted check
                var isProviderRestrictionRequired = await IsProviderRestrictionRequiredAsync(input.ColProviderCode);
                // Restriction rules are applied only when the provider requires them and the
                // invoice was not confirmed by VIS. A confirmed invoice bypasses them.
                if (isProviderRestrictionRequired && !isInvoiceNoValid)
                {

                    var restrictedDetails = await _iPaymentRestrictionValidationService.ValidatePaymentRestriction(input.CollectionReports, input.ColProviderCode);
                    if (restrictedDetails.Any(x => x.Status == false))
                    {
                        // Keeps the first failure for each payment reference, so a record that
                        // breaks two rules still yields one failure entry.
                        List<ResponseStatusEntity<CollectionReport>> distinctErrorDetails = restrictedDetails
                            .Where(x => x.Status == false)
                            .GroupBy(x => x.PaymentRefNumber)
                            .Select(g => g.First())
                            .ToList();

                        _logger.LogInformation("Restricted Failed Records : {@restrictedRecords}", distinctErrorDetails);

                        validationFailedResponses.AddRange(distinctErrorDetails);
                    }
                }

                //5A. Duplicate detection
                var dupReceipts = input.CollectionReports.Duplicates(x => x.ReceiptNo).ToList();
                if (dupReceipts.Count != 0)
                {
                    ErrorCode errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Duplicate);
                    _logger.LogInformation("Duplicate Receipt No: {@dupReceipts}", dupReceipts);

                    // Maps the full batch, not just the duplicates, so the duplicate error log
                    // gets every submitted record, tagged "REC" for receipt duplicates.
                    List<CollectionReportsDto> batchRecords = _mapper.Map<List<CollectionReportsDto>>(input.CollectionReports);

                    CollectionDuplicateError(batchRecords, "REC", input.MerchantCode);

                    // Adds one failure per record returned by the receipt duplicate check, keyed
                    // by that record's payment reference.
                    validationFailedResponses.AddRange(dupReceipts.Select(x => new ResponseStatusEntity<CollectionReport>
                    {
                        StatusCode = errorDetails.StatusCode,
                        StatusMessage = $"Duplicate Receipt Detected :: {x.ReceiptNo}",
                        ErrorCodeEnum = ErrorCodeEnum.Duplicate,
                        PaymentRefNumber = x.PaymentRefNumber
                    }));
                }

                // Repeats the duplicate check on payment reference and logs under "REF". A record
                // can be flagged by both checks and get two entries.
                var dupPaymentRefs = input.CollectionReports.Duplicates(x => x.PaymentRefNumber).ToList();

                //5b. Duplicate PaymentreferenceNo detection
                if (dupPaymentRefs.Count != 0)
                {
                    ErrorCode errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Duplicate);
                    _logger.LogInformation("Duplicate Payment Reference : {@dupPaymentReference}", dupPaymentRefs);

                    List<CollectionReportsDto> batchRecords = _mapper.Map<List<CollectionReportsDto>>(input.CollectionReports);

                    CollectionDuplicateError(batchRecords, "REF", input.MerchantCode);

                    validationFailedResponses.AddRange(dupPaymentRefs.Select(x => new ResponseStatusEntity<CollectionReport>
                    {
                        StatusCode = errorDetails.StatusCode,
                        StatusMessage = $"Duplicate Payment Reference Detected:: {x.PaymentRefNumber}",
                        ErrorCodeEnum = ErrorCodeEnum.Duplicate,
                        PaymentRefNumber = x.PaymentRefNumber
                    }));
                }

                //6.

                var collectionReportsTask = input.CollectionReports
                    .Where(x => !validationFailedResponses.Select(p => p.PaymentRefNumber).Contains(x.PaymentRefNumber))
                    .Select(x => collectionValidationExecutor.PushToEndToEndValidation(x, input.MerchantCode,
                        input.ColProviderCode, isInvoiceNoValid));

                // Task.WhenAll runs the remaining records' validations concurrently and returns
                // the results in input order. The exclusion filter is evaluated when the tasks are
                // enumerated.
                var collectionReports = await Task.WhenAll(collectionReportsTask);

                // Keeps the validated payloads of records that passed; these are the ones inserted
                // below.
                var successReport = collectionReports.Where(x => x.Status)
                    .Select(x => x.ResponseObject)
                    .ToList();
                var failedValidationResponse = collectionReports.Where(x => x.Status == false)
                    .ToList();

                // Adds the earlier restriction and duplicate failures after the end-to-end
                // failures, so all rejections are reported together.
                failedValidationResponse.AddRange(validationFailedResponses.Distinct());


                //process end to end collection
                if (successReport.Count != 0)
                {
                    // Saves all passing records in one call. That call's single status code and
                    // message are then copied onto every success row.
                    ResponseStatusEntity entityStatus = InsertUpdateCollectionReport(successReport);

                    var addSuccessResponse = successReport.Select(x => new CollectionReportResponse
                    {
                        CollectionReport = new ValidationResponse
                        {
                            AmountPaid = x.Amount,
                            ReceiptNo = x.ReceiptNo,
                            RevenueCode = x.RevenueCode,
                            PayerName = x.PayerName,
                            PayerAddress = x.PayerAddress,
                            PayerId = x.PayerUtin,
                            TaxPeriod = x.PaymentPeriod
                        },
                        PaymentRefNumber = x.PaymentRefNumber,
                        StatusCode = entityStatus.StatusCode,
                        StatusMessage = entityStatus.StatusMessage
                    });

                    response.ResponseObject.CollectionReports.AddRange(addSuccessResponse);
                    // Hangfire serializes the job arguments when the job is enqueued. The job
                    // therefore receives the response with success rows only, because failure rows
                    // are appended later at the summary step.
                    BackgroundJob.Enqueue(() =>
                        TriggerOtherCollectionNotificationProcessing(input, response, cancellationToken));
                    // Checks the provider restriction flag again to decide whether a
                    // reconciliation log is needed for the saved records.
                    var restrict = await IsProviderRestrictionRequiredAsync(input.ColProviderCode);
                    if (restrict)
                    {
                        List<CollectionRestrictionValidationLogDto> requests = new();


                        foreach (var item in successReport)
                        {
                            // Matches each saved record back to its request record by payment
                            // reference, taking the first match.
                            var collectionRequestDetails =
                                input.CollectionReports.FirstOrDefault(x => x.PaymentRefNumber == item.PaymentRefNumber);


                            if (collectionRequestDetails is not null)
                            {
                                // AmountPaid.Value throws if the request amount is null. Success
                                // is computed over all response rows built so far, so every entry
                                // in this loop gets the same value.
                                var request = new CollectionRestrictionValidationLogDto
                                {
                                    PayerId = collectionRequestDetails.PayerUtin,
                                    Amount = collectionRequestDetails.AmountPaid.Value,
                                    RevenueCode = collectionRequestDetails.RevenueCode,
                                    PaymentRefNumber = collectionRequestDetails.PaymentRefNumber,
                                    ColProviderCode = collectionRequestDetails.ProviderCode,
                                    PaymentCode = collectionRequestDetails.AssessmentNo,
                                    Success = response.ResponseObject.CollectionReports.All(x => x.StatusCode == "00"),
                                    UseForNotification = null,
                                };

                                requests.Add(request);
                            }
                        }

                        // Reconciliation runs as its own background job, given
                        // CancellationToken.None rather than the request token.
                        BackgroundJob.Enqueue(() => CollectionRestrictionValidationReconciliationAsync(requests, CancellationToken.None));
                    }

                }
                //Summarize the result
                if (failedValidationResponse.Count != 0)
                {
                    // Failure rows carry only the reference and status, with no payment details.
                    var collectionRes = failedValidationResponse.Select(x => new CollectionReportResponse
                    {
                        PaymentRefNumber = x.PaymentRefNumber,
                        StatusCode = x.StatusCode,
                        StatusMessage = x.StatusMessage
                    });
                    response.ResponseObject.CollectionReports.AddRange(collectionRes);
                }

                // All returns true on an empty list, so a batch with zero records and a matching
                // count of 0 ends with Status true.
                response.Status = response.ResponseObject.CollectionReports.All(x => x.StatusCode == "00");

            }
            //write the error submitted to the DB
            else if (input is null)
            {
                var errorlog = ProcessTransactionError(input);
                // For a null input, the status code comes from the Duplicate entry and the message
                // comes from the logged transaction error.
                ErrorCode errorDetails = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Duplicate);

                response.StatusCode = errorDetails.StatusCode;
                response.StatusMessage = errorlog.StatusMessage;
            }
            return response;
        }
    }
}
