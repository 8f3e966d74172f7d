/*
 * Runs scheduled log-cleanup and payment-forwarding jobs against the collections data. The two
 * cleanup jobs hand their work to the injected cleaner, each with its own connection string from
 * settings. The three forwarding jobs work the same way. Each loads up to 100 CollectionReport
 * rows not yet handled, newest first and on or after the configured start date. It turns each row
 * into a NormalizedPaymentRequest, posts it to the assessment repository or the platform owner,
 * and after a successful reply writes the result back to the database. Each job keeps one
 * MessageClass that every record overwrites, so the returned status describes the last record
 * handled, not the whole batch.
 */
using Application;
using Application.Dtos;
using Application.Enums;
using Application.Interfaces;
using Application.LogsCleanUp;
using AutoMapper;
using Domain.Entities;
using Infrastructure.Persistence.Contexts;
using Infrastructure.Shared.ApiNegotiator;
using Infrastructure.Shared.DapperHelper;
using Infrastructure.Shared.Enums;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using System.Globalization;


namespace WebApi.Services
{
    public partial class ServiceScheduler
    {
        private readonly ApplicationDbContext _context;
        private readonly IGenericHttpClientHandlerService _genericHttpClientHandlerService;
        /// <summary>
        /// Bound from the AppSettings section once in the constructor. Every job reads its
        /// connection strings, unclassified revenue code, start date and repository base URL from
        /// this instance.
        /// </summary>
        private readonly AppSettings _appSettings;
        private readonly IConfiguration _configs;
        private readonly IDapper _dapper;
        private readonly IMapper _mapper;
        private readonly IEntityManager _iEntityManager;
        private readonly ICleanEventLogs _cleanEventLogs;
        private readonly ILogger<ServiceScheduler> _logger;


        public ServiceScheduler(ApplicationDbContext context,
             IGenericHttpClientHandlerService genericHttpClientHandlerService,
            Microsoft.Extensions.Configuration.IConfiguration configs,
            IDapper dapper,
            IMapper mapper, IEntityManager iEntityManager, ICleanEventLogs cleanEventLogs, Microsoft.Extensions.Logging.ILogger<ServiceScheduler> logger)
        {
            _context = context;
            _dapper = dapper;
            _genericHttpClientHandlerService = genericHttpClientHandlerService;
            _configs = configs;
            _appSettings = _configs.GetSection("AppSettings").Get<AppSettings>();
            _mapper = mapper;
            _iEntityManager = iEntityManager;
            _logger = logger;
            _cleanEventLogs = cleanEventLogs;
        }

        /// <summary>
        /// This function is to delete invalid collection restriction validation logs
        /// </summary>
        public async Task<MessageClass> DeleteCollectionRestrictionValidationLogsAsync()
        {
            // Cleanup here runs against DefaultConnection, while DeletePreviousLogsAsync targets
            // the separate log-events connection. In both cases the cleaner's MessageClass is
            // passed back unchanged.
            MessageClass response = await _cleanEventLogs.DeleteCollectionRestrictionValidationLogsAsync(_appSettings.DefaultConnection);
            return response;
        }

        /// <summary>
        /// This function is to delete some old logs
        /// </summary>
        public async Task<MessageClass> DeletePreviousLogsAsync()
        {
            MessageClass response = await _cleanEventLogs.DeletePreviousLogsAsync(_appSettings.DMPSLOGEVENTSConnection);
            return response;
        }
        
        #region ==================   RoadWorthinessServices   ===============================
        /// <summary>
        /// Keeps only the characters that char.IsLetterOrDigit or char.IsWhiteSpace accept, in
        /// their original order, so "AB-12 #c" becomes "AB12 c". A null text makes the LINQ Where
        /// call throw ArgumentNullException.
        /// </summary>
        private static string KeepLettersDigitsAndWhitespace(string text)
        {
            return string.Join("", text.Where(ch => char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch)));
        }

        #endregion


        #region ============================  Assessment Repository   =======================================
        /// <summary>
        /// Forwards unclassified-revenue payments that carry an assessment number to the
        /// repository's normalization endpoint. Each successful reply's Data goes to
        /// InsertMultipleIntoCollectionsTable together with the source row.
        /// </summary>
        public async Task<MessageClass> PushUnSpecifyAgencyPaymentDetailsToRepository()
        {
            Log.Information($"Push UnSpecify Agency Payment Details To Assessment Repository Job Started successfully As At  - {DateTime.UtcNow}");
            MessageClass _messageClass = new MessageClass();

            Response<NormalizedPaymentResponse> paymentResponse = new Response<NormalizedPaymentResponse>();

            // The configured start date is parsed, printed as year, month and day only, and parsed
            // again, which drops the time of day. A start value at 14:30 becomes midnight of that
            // day, so the whole first day qualifies. Both conversions sit outside the try, so a
            // value that cannot be parsed throws to the caller instead of coming back as a -1
            // status.
            DateTime PdmsStartTime = Convert.ToDateTime(_appSettings.PDMSStartDate);
            DateTime pdmsStartDate = Convert.ToDateTime(PdmsStartTime.ToString("yyyy MM dd", DateTimeFormatInfo.InvariantInfo));
            try
            {
                // Rows with IsRepositoryUpdate false or null count as unprocessed. With the
                // descending order and Take(100), each run handles at most the 100 newest, and any
                // row left unmarked stays eligible for later runs.
                List<CollectionReport> validInvoicePayments = await _context.CollectionReports
                         .Where(x => x.IsRepositoryUpdate == false || x.IsRepositoryUpdate == null)
                         .Where(x => x.RevenueCode == _appSettings.UnclassifiedRevenueCode)
                         .Where(x => x.AssessmentNo != null)
                         .Where(x => x.PaymentDate >= pdmsStartDate)
                         .OrderByDescending(x => x.PaymentDate)
                         .Distinct()
                         .Take(100)
                         .ToListAsync()
                         .ConfigureAwait(false);

                // An empty batch is reported with status 1, because having nothing to do is not an
                // error.
                if (validInvoicePayments.Any())
                {
                    // The two checks together exclude null, empty and whitespace-only AssessmentNo.
                    var ValidPaymentRecord = validInvoicePayments
                        .Where(x => !string.IsNullOrEmpty(x.AssessmentNo) && !string.IsNullOrWhiteSpace(x.AssessmentNo)).OrderByDescending(x => x.PaymentDate);

                    // Only empty or whitespace-only numbers can be removed at this point, since
                    // the query already excluded null ones.
                    if (ValidPaymentRecord.Any())
                    {
                        foreach (var paymentRecord in ValidPaymentRecord)
                        {
                            var unSpecifyAgencyPaymentAssNormalizationRequest = new NormalizedPaymentRequest()
                            {
                                InvoiceNo = paymentRecord.AssessmentNo,
                                AmountPaid = paymentRecord.Amount,
                                RevenueCode = paymentRecord.RevenueCode,
                                PaymentRefNumber = paymentRecord.PaymentRefNumber,
                                PayerUtin = paymentRecord.PayerUtin,
                                PaymentProvider = paymentRecord.ColProviderCode,
                                PaymentChannel = paymentRecord.ChannelCode
                            };

                            #region ======================= Calling Assessment Repository NormalizationForInterface  Service =========================

                            // Each post is awaited before the next record is built, so payments go
                            // out one at a time in newest-first order.
                            paymentResponse = await _genericHttpClientHandlerService.PostAsync<NormalizedPaymentRequest, Response<NormalizedPaymentResponse>>($"{_appSettings.AssessmentRepositoryServiceBaseUrl}{AppConstants.UnSpecifyAgencyPaymentAssNormalizationMethod}", unSpecifyAgencyPaymentAssNormalizationRequest, "", null);

                            // A null reply and an unsuccessful reply both log a -1 status and move
                            // on to the next record without writing anything back.
                            if (paymentResponse == null)
                            {
                                _messageClass.StatusId = -1;
                                // Interpolating the null response yields an empty string, so the
                                // logged message ends right after the dash.
                                _messageClass.StatusMessage = $"Service Return this error - {paymentResponse}";
                                Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                continue;
                            }
                            else if (paymentResponse != null && !paymentResponse.Succeeded)
                            {
                                _messageClass.StatusId = -1;
                                _messageClass.StatusMessage = "Service Return this message - " + paymentResponse.Message;
                                Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                continue;
                            }
                            else
                            {
                                _messageClass.StatusId = 1;
                                _messageClass.StatusMessage = paymentResponse.Message;
                                Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");

                                //save the update response in collections table
                                var response = await InsertMultipleIntoCollectionsTable(paymentRecord, paymentResponse.Data);
                                // Only the insert result is logged. _messageClass keeps status 1
                                // from the service reply even if the insert reports a failure.
                                Log.Information(JsonConvert.SerializeObject(response) ?? "");
                            }
                            #endregion
                        }

                    }
                    else
                    {
                        // Reached when every loaded row had an empty or whitespace-only assessment
                        // number. The status is still 1.
                        _messageClass.StatusId = 1;
                        _messageClass.StatusMessage = $"No Valid Assessment No. Found in the Available Record To Process UnSpecify Agency Payment In Assessment Repository Database - {DateTime.Now} ";
                        Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                    }
                }
                else
                {
                    _messageClass.StatusId = 1;
                    _messageClass.StatusMessage = $"No Record Found To Process UnSpecify Agency Payment In Assessment Repository Database. - {DateTime.Now} ";
                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                }
            }
            catch (Exception ex)
            {
                // The exception's Output() text becomes the status message, stamped with the UTC
                // time and logged as fatal. Records handled before the exception stay handled.
                string ErrorMessage = ex.Output();

                _messageClass.StatusId = -1;
                _messageClass.StatusMessage = $"{ErrorMessage} as at {DateTime.UtcNow}";
                Log.Fatal(JsonConvert.SerializeObject(_messageClass) ?? "");
                return _messageClass;
            }
            return _messageClass;
        } 

        #endregion


        #region =============================== Clearance services ===========================================
        /// <summary>
        /// Forwards classified-revenue payments not yet pushed to the platform owner, routing each
        /// by the row's PlatformCode. Only NRS rows are sent, and only they are then flagged
        /// through the entity manager.
        /// </summary>
        public async Task<MessageClass> PushPaymentDetailsToPlatformOwner()
        {
            Log.Information($"Push Payment(s) With Payment/Invoice/Assessment Code/Ref. Details To Platform Owner Job Started successfully As At  - {DateTime.UtcNow}");
            MessageClass _messageClass = new MessageClass();

            Response<string> response = new Response<string>();
            try
            {
                // Here the start-date conversions sit inside the try, so a bad configured date
                // comes back as a -1 status rather than an exception. The same time-of-day
                // truncation applies.
                DateTime PdmsStartTime = Convert.ToDateTime(_appSettings.PDMSStartDate);
                DateTime pdmsStartDate = Convert.ToDateTime(PdmsStartTime.ToString("yyyy MM dd", DateTimeFormatInfo.InvariantInfo));
                // Classified revenue only, not yet pushed to the platform owner, from the start
                // date, newest first, 100 per run.
                var ActiveInvoices = await _context.CollectionReports
                   .Where(x => x.IsPushedToPlatformOwner == false)
                   .Where(x => x.RevenueCode != _appSettings.UnclassifiedRevenueCode)
                   .Where(x => x.AssessmentNo != null)
                   .Where(x => x.PaymentDate >= pdmsStartDate)
                   .OrderByDescending(x => x.PaymentDate)
                   .Distinct()
                   .Take(100)
                   .ToListAsync()
                   .ConfigureAwait(false);

                // Unlike the repository jobs, an empty batch returns at once instead of falling
                // through to the common return.
                if (ActiveInvoices.Count == 0)
                {
                    _messageClass.StatusId = 1;
                    _messageClass.StatusMessage = $"No Valid Payment Ref. No. Found in the Available Record To Process Payment In Collection Database - {DateTime.Now} ";
                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                    return _messageClass;
                }

                foreach (var paymentRecord in ActiveInvoices)
                {
                    var oPaymentRequest = new NormalizedPaymentRequest()
                    {
                        InvoiceNo = paymentRecord.AssessmentNo,
                        AmountPaid = paymentRecord.Amount,
                        RevenueCode = paymentRecord.RevenueCode,
                        PaymentRefNumber = paymentRecord.PaymentRefNumber,
                        PayerUtin = paymentRecord.PayerUtin,
                        PaymentProvider = paymentRecord.ColProviderCode,
                        PaymentChannel = paymentRecord.ChannelCode
                    };

                    // Enum.TryParse here is case-sensitive and also accepts numeric text. A code
                    // such as "nrs" fails to parse, while a number matching no named member parses
                    // and lands in the default case.
                    if (Enum.TryParse(paymentRecord.PlatformCode, out Platform platform))
                    {
                        switch (platform)
                        {
                            // FRSC and HopBAPI rows are skipped without a status change or a flag.
                            // Nothing here marks them, so they stay unpushed and can keep taking
                            // slots in later batches of 100.
                            case Platform.FRSC:
                                continue;
                            case Platform.HopBAPI:
                                continue;
                            case Platform.NRS:
                                // This request goes through the entity manager instead of the
                                // generic HTTP client. A null reply is logged with empty text
                                // after the dash.
                                response = await _iEntityManager.TriggerAssessmentPaymentNormalizationToPlatFormOwner(oPaymentRequest);
                                if (response == null)
                                {
                                    _messageClass.StatusId = -1;
                                    _messageClass.StatusMessage = $"Service return this error - {response}";
                                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                    continue;
                                }
                                else if (response != null && !response.Succeeded)
                                {
                                    _messageClass.StatusId = -1;
                                    _messageClass.StatusMessage = "Service return this message - " + response.Message;
                                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                    continue;
                                }
                                else
                                {
                                    // The row is flagged by its payment reference only after a
                                    // successful reply. The update's message is kept, but StatusId
                                    // is set to 1 whatever the update reported, and this success
                                    // is not logged.
                                    var resultUpdate = await _iEntityManager.UpdatePushedPaymentAssessmentDetailsToPlatFormOwner(paymentRecord.PaymentRefNumber);
                                    _messageClass.StatusId = 1;
                                    _messageClass.StatusMessage = resultUpdate.StatusMessage;
                                    continue;
                                }
                            // A parsed value with no case above gives -1 without a log entry.
                            default:
                                _messageClass.StatusMessage = $"Unknown platform code - {platform}";
                                _messageClass.StatusId = -1;
                                continue;
                        }
                    }
                    // Reached only when TryParse fails, because every case above ends in continue.
                    // A null or unrecognized PlatformCode sets -1 and the loop moves on.
                    _messageClass.StatusMessage = $"Invalid platform code - {paymentRecord.PlatformCode}";
                    _messageClass.StatusId = -1;
                }
            }
            catch (Exception ex)
            {
                // Unlike the other jobs, the error is neither logged nor stamped with a time; it
                // is only returned.
                string ErrorMessage = ex.Output();

                _messageClass.StatusId = -1;
                _messageClass.StatusMessage = ErrorMessage;
            }
            return _messageClass;
        }

        /// <summary>
        /// Forwards classified payments that have an assessment number to the repository's invoice
        /// payment endpoint. After each success it sets IsRepositoryUpdate on the matching
        /// collection row.
        /// </summary>
        public async Task<MessageClass> PushPaymentDetailsToRepository()
        {
            Log.Information($"Push Payment(s) With Payment/Invoice/Assessment Code/Ref. Details To Assessment Repository Job Started successfully As At  - {DateTime.UtcNow}");
            MessageClass _messageClass = new MessageClass();

            Response<string> response = new Response<string>();
            DateTime PdmsStartTime = Convert.ToDateTime(_appSettings.PDMSStartDate);
            DateTime pdmsStartDate = Convert.ToDateTime(PdmsStartTime.ToString("yyyy MM dd", DateTimeFormatInfo.InvariantInfo));
            try
            {
                // Uses the same newest-first, 100-row window as the unclassified job, but with !=
                // on the unclassified code. Rows stay eligible until IsRepositoryUpdate is set
                // further down.
                List<CollectionReport> validInvoicePayments = await _context.CollectionReports
                         .Where(x => x.IsRepositoryUpdate == false || x.IsRepositoryUpdate == null)
                         .Where(x => x.RevenueCode != _appSettings.UnclassifiedRevenueCode)
                         .Where(x => x.AssessmentNo != null)
                         .Where(x => x.PaymentDate >= pdmsStartDate)
                         .Where(x => x.Amount != 0 && !_context.RoadTaxesRevenues.Any(r => r.RevenueCode == x.RevenueCode))
                         .OrderByDescending(x => x.PaymentDate)
                         .Distinct()
                         .Take(100)
                         .ToListAsync()
                         .ConfigureAwait(false);

                if (validInvoicePayments.Count != 0)
                {
                    var PaymentRecordWithAssessmentNo = validInvoicePayments
                        .Where(x => !string.IsNullOrEmpty(x.AssessmentNo) && !string.IsNullOrWhiteSpace(x.AssessmentNo)).OrderByDescending(x => x.PaymentDate);
                    if (PaymentRecordWithAssessmentNo.Any())
                    {
                        #region ===================== Processing Invoice/Assessment Code Payments =========================
                        List<CollectionReport> FilteredPamentRecordWithAssessmentNo = new List<CollectionReport>();

                        // The road-tax codes are loaded again as a plain list for an in-memory
                        // Contains check. The ordering has no effect on that check, and an empty
                        // list leaves the batch as it is.
                        List<string> roadTaxesRevenue = await _context.RoadTaxesRevenues.Distinct().OrderByDescending(x => x.RevenueCode)
                             .Select(y => y.RevenueCode)
                             .ToListAsync()
                             .ConfigureAwait(false);

                        //ensure no payment record from road taxes system gets into assessment repository
                        if (roadTaxesRevenue.Count > 0)
                        {
                            FilteredPamentRecordWithAssessmentNo = PaymentRecordWithAssessmentNo.Where(t => !roadTaxesRevenue.Contains(t.RevenueCode)).ToList();
                        }
                        else
                        {
                            FilteredPamentRecordWithAssessmentNo = PaymentRecordWithAssessmentNo.ToList();
                        }

                        foreach (var paymentRecord in FilteredPamentRecordWithAssessmentNo)
                        {
                            // Zero-amount payments are neither forwarded nor marked; the query
                            // leaves them, and road-tax payments, out of the batch of 100.
                            if (paymentRecord.Amount != 0)
                            {
                                var multipleInvoicePaymentRequest = new NormalizedPaymentRequest()
                                {
                                    InvoiceNo = paymentRecord.AssessmentNo,
                                    AmountPaid = paymentRecord.Amount,
                                    RevenueCode = paymentRecord.RevenueCode,
                                    PaymentRefNumber = paymentRecord.PaymentRefNumber,
                                    PayerUtin = paymentRecord.PayerUtin,
                                    PaymentProvider = paymentRecord.ColProviderCode,
                                    PaymentChannel = paymentRecord.ChannelCode
                                };

                                #region ======================= Calling Assessment Repository multipleInvoicePayment Service =========================
                                // Each record's post is followed by its own database save before
                                // the next record is posted.
                                response = await _genericHttpClientHandlerService.PostAsync<NormalizedPaymentRequest, Response<string>>($"{_appSettings.AssessmentRepositoryServiceBaseUrl}{AppConstants.ProcessInvoicePaymentInAssessmentRepoMethod}", multipleInvoicePaymentRequest, "", null);

                                if (response == null)
                                {
                                    _messageClass.StatusId = -1;
                                    _messageClass.StatusMessage = $"Service Return this error - {response}";
                                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                    continue;
                                }
                                else if (response != null && !response.Succeeded)
                                {
                                    _messageClass.StatusId = -1;
                                    _messageClass.StatusMessage = "Service Return this message - " + response.Message;
                                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                    continue;
                                }
                                else
                                {
                                    _messageClass.StatusId = 1;
                                    _messageClass.StatusMessage = response.Message;
                                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");

                                    ////update to RepositoryUpdated true
                                    var searchPaymentRecords = await _context.CollectionReports.Where(x => x.IsRepositoryUpdate == false || x.IsRepositoryUpdate == null).Where(x => x.RevenueCode != _appSettings.UnclassifiedRevenueCode)
                                        .Where(x => x.PaymentRefNumber == paymentRecord.PaymentRefNumber)
                                        .DefaultIfEmpty()
                                        .FirstOrDefaultAsync();

                                    // The row is re-read by payment reference with the same
                                    // unprocessed and classified filters, and DefaultIfEmpty with
                                    // FirstOrDefaultAsync gives null when none remain. If several
                                    // rows share a reference, only one is flagged per success and
                                    // the others stay eligible.
                                    if (searchPaymentRecords != null)
                                    {
                                        searchPaymentRecords.IsRepositoryUpdate = true;
                                        // Marking happens only after the repository accepted the
                                        // payment. If this save writes nothing or throws, the row
                                        // stays unflagged and can be posted again on a later run.
                                        int record = await _context.SaveChangeAsync();

                                        if (record > 0)
                                        {
                                            _messageClass.StatusId = 1;
                                            _messageClass.StatusMessage = "Record updated in collections table successfully For Payment Code " + searchPaymentRecords.AssessmentNo + " for Payment Ref. No - " + searchPaymentRecords.PaymentRefNumber;
                                            Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                        }
                                        else
                                        {
                                            _messageClass.StatusId = -1;
                                            _messageClass.StatusMessage = "Unable to updated record in collections table successfully For Payment Code " + paymentRecord.AssessmentNo + " for Payment Ref. No - " + paymentRecord.PaymentRefNumber;
                                            Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                        }
                                    }
                                    else
                                    {
                                        _messageClass.StatusId = -1;
                                        _messageClass.StatusMessage = "Payment Ref. No Not Found " + paymentRecord.PaymentRefNumber + " Unable to updated record in collections table successfully For Payment Code " + paymentRecord.AssessmentNo;
                                        Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                                    }
                                }
                                #endregion
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // Status 1 here means every loaded row had an empty or whitespace-only
                        // assessment number.
                        _messageClass.StatusId = 1;
                        _messageClass.StatusMessage = $"No Valid Assessment No. Found in the Available Record To Process Specify Agency Payment In Assessment Repository Database - {DateTime.Now} ";
                        Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                    }
                }
                else
                {
                    _messageClass.StatusId = 1;
                    _messageClass.StatusMessage = $"No Record Found To Process Specify Agency Payment In Assessment Repository Database. - {DateTime.Now} ";
                    Log.Information(JsonConvert.SerializeObject(_messageClass) ?? "");
                }
            }
            catch (Exception ex)
            {
                // Stamped with the UTC time and logged as fatal. Rows flagged before the exception
                // keep their flag, because each one was saved on its own.
                string ErrorMessage = ex.Output();

                _messageClass.StatusId = -1;
                _messageClass.StatusMessage = $"{ErrorMessage} as at {DateTime.UtcNow}";
                Log.Fatal(JsonConvert.SerializeObject(_messageClass) ?? "");
                return _messageClass;
            }
            return _messageClass;
        }
        #endregion
    }
}
