/*
 * Moves recent collection payments for active road-tax revenue codes into road-tax records and
 * notifies the AutoReg service of each payment. One scheduler method reads up to fifty unsent
 * collection rows and checks each assessment number against the AutoReg invoice endpoint. When no
 * road-tax record exists for the assessment it stores one with its transaction details, then flags
 * the collection row as sent and posts a hashed payment notification whose reply is written back
 * onto the record. All database work goes through the shared _context, and the SentToRoadTaxesTbl
 * flag keeps a collection row out of later runs. The returned MessageClass describes only the last
 * step reached.
 */
using Application;
using Application.Dtos;
using Application.Models.RoadTaxesRequests;
using AutoMapper;
using Domain.Entities;
using Infrastructure.Shared.Helpers;
using Infrastructure.Shared.Service.GenericHttpClientHandlerService;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;
using System.Net.Http.Headers;

namespace WebApi.Services
{
    public partial class ServiceScheduler 
    {

        /// <summary>
        /// Items are processed one at a time, each awaited before the next starts. A failure on one
        /// item is logged and the loop moves to the next item. Only an exception ends the batch
        /// early, through the catch at the end. StatusId and StatusMessage are overwritten at many
        /// steps of every item, so the value returned after the loop reflects the last item
        /// processed, not the batch as a whole.
        /// </summary>
        public async Task<MessageClass> PushAutoRegTransactionsToRoadTaxesTbl()
        {
            // The start time is logged in UTC, while the date window below is built from local
            // time.
            Log.Information($"Push AutoReg Transactions To RoadTaxes Tbl Into Collections Database Service started successfully. {DateTime.UtcNow}");
            // This one instance is reused across all items, and each branch assigns its fields.
            // The exception is the InsertIntoRoadTaxesTblOnly branch, which replaces it with the
            // instance that call returns.
            MessageClass _apiResponse = new MessageClass();
            RoadTaxesDto roadTaxesDto = new RoadTaxesDto();
            var jsonpayload = string.Empty;
            // This client serves every invoice lookup in the loop and is disposed when the method
            // returns. Payment notifications go through _genericHttpClientHandlerService instead.
            using var httpClient = new HttpClient();
            try
            {
                // The feature switch is a setting read through Convert.ToBoolean. When it is off,
                // the method returns Success without touching the database or AutoReg, so a
                // merchant without the feature is not reported as failing.
                if (!Convert.ToBoolean(_appSettings.AutoRegPaymentNotificationRequire))
                {
                    // Success rather than Error is returned here, so callers that only check
                    // StatusId see a disabled merchant as a normal run.
                    _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                    _apiResponse.StatusMessage = $"Push AutoReg Transactions ToRoadTaxes Tbl In Collections Database Service is not activated for this Merchant. {DateTime.UtcNow}";
                    Log.Information(JsonConvert.SerializeObject(_apiResponse));
                    return _apiResponse;
                }
                // Formatting DateTime.Now as a date and parsing it back drops the time of day,
                // leaving local midnight at the start of today; Convert.ToDateTime parses that
                // text with the current culture. Subtracting 40 days and 40 ticks gives the lower
                // bound. For a run at any hour of day D, payments from 40 ticks before the
                // midnight that starts day D-40 onward qualify, so the window is about forty days,
                // not a calendar month.
                DateTime monthAgo = Convert.ToDateTime(DateTime.Now.ToString("yyyy MM dd", System.Globalization.DateTimeFormatInfo.InvariantInfo)).AddDays(-40).AddTicks(-40);
                // The upper bound is the midnight that starts day D+1, plus one tick. With the
                // strict less-than in the query, every payment dated on day D qualifies, and so
                // does one stamped exactly at that midnight.
                DateTime tomorrow = Convert.ToDateTime(DateTime.Now.ToString("yyyy MM dd", System.Globalization.DateTimeFormatInfo.InvariantInfo)).AddDays(1).AddTicks(1);
                // The join on RevenueCode keeps only payments whose revenue code has an active
                // RoadTaxesRevenues row. Only rows not yet flagged as sent and with a non-null
                // assessment number are taken. Distinct drops identical projected rows, such as
                // those the join yields when a revenue code appears in several active rows.
                // Ordering newest first and taking 50 caps each run at fifty payments.
                var list = await (from a in _context.CollectionReports
                                  join b in _context.RoadTaxesRevenues on a.RevenueCode equals b.RevenueCode
                                  where a.SentToRoadTaxesTbl == false && a.PaymentDate >= monthAgo && a.PaymentDate < tomorrow &&
                                  b.IsActive == true && a.AssessmentNo != null
                                  select new CollectionRoadTaxesReportsDto
                                  {
                                      // Only these ten columns are carried forward. Later steps
                                      // read the payment from this untracked projection, and look
                                      // the collection row up again by PaymentRefNumber whenever
                                      // it must be flagged.
                                      PaymentRefNumber = a.PaymentRefNumber,
                                      AssessmentNo = a.AssessmentNo,
                                      Amount = a.Amount,
                                      PayerName = a.PayerName,
                                      PayerAddress = a.PayerAddress,
                                      RevenueCode = a.RevenueCode,
                                      RevenueName = a.RevenueName,
                                      AgencyCode = a.AgencyCode,
                                      AgencyName = a.AgencyName,
                                      PaymentDate = a.PaymentDate
                                  }).Distinct().OrderByDescending(x => x.PaymentDate).Take(50)
                                   .ToListAsync().ConfigureAwait(false);

                Log.Information($"Querry to select record ran successfully, will proceed to check record(s) with valid assessment numbers.");
                // An empty result goes to the final else branch, which returns Success with a "no
                // transactions" message.
                if (list.Any())
                {
                    // The query already excludes null assessment numbers. This also drops empty
                    // and whitespace-only ones, so a batch made only of blanks takes the "no valid
                    // assessment" branch below.
                    List<CollectionRoadTaxesReportsDto> filteredlist = list.Where(x => !string.IsNullOrEmpty(x.AssessmentNo) && !string.IsNullOrWhiteSpace(x.AssessmentNo)).Select(a => new CollectionRoadTaxesReportsDto()
                    {
                        PaymentRefNumber = a.PaymentRefNumber,
                        AssessmentNo = a.AssessmentNo,
                        Amount = a.Amount,
                        PayerName = a.PayerName,
                        PayerAddress = a.PayerAddress,
                        RevenueCode = a.RevenueCode,
                        RevenueName = a.RevenueName,
                        AgencyCode = a.AgencyCode,
                        AgencyName = a.AgencyName,
                        PaymentDate = a.PaymentDate
                    }).ToList();

                    // When every selected row had a blank assessment number, the else branch
                    // returns Success and logs the whole unfiltered list.
                    if (filteredlist.Any())
                    {
                        // Each item ends in one of four ways: skipped with an error logged,
                        // flagged as sent after an "Invoice does not exist." reply, flagged and
                        // followed by a payment notification, or handed to
                        // InsertIntoRoadTaxesTblOnly. A skipped item keeps SentToRoadTaxesTbl
                        // false. The next run selects it again while it stays within the date
                        // window and among the fifty newest unsent rows.
                        foreach (var item in filteredlist)
                        {
                            // Each item logs its assessment and payment reference first, so later
                            // log lines can be matched to the item being processed.
                            Log.Information($"Service will try to validate Assessment Ref. No - {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}");
                            // The URL joins the base URL and the invoice method constant with no
                            // separator. The trimmed assessment number and the state code follow,
                            // each after a slash. Any slash between the base URL and the method
                            // must come from the settings or the constant.
                            string invoiceUrl = $"{_appSettings.AutoRegServiceBaseUrl}{AppConstants.AutoRegInvoiceMethod}/{item.AssessmentNo.Trim()}/{_appSettings.AutoRegStateCode}";
                            // The Accept header is cleared before it is added, so repeated
                            // iterations on the shared client keep a single application/json
                            // entry.
                            httpClient.DefaultRequestHeaders.Accept.Clear();
                            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded; charset=utf-8");
                            // A non-success status does not throw; the branch below handles it. A
                            // transport failure would throw and end the batch in the catch.
                            HttpResponseMessage invoiceResponse = await httpClient.GetAsync(invoiceUrl);
                            if (!invoiceResponse.IsSuccessStatusCode)
                            {
                                // The error body is read and parsed as a CustomerVerification. A
                                // body that is not valid JSON for that type raises a
                                // JsonException, which is swallowed and leaves
                                // customerVerification null. That case falls through to the
                                // generic error message below.
                                var responseMessage = invoiceResponse.Content.ReadAsStringAsync().Result;
                                CustomerVerification customerVerification = null;
                                try { customerVerification = JsonConvert.DeserializeObject<CustomerVerification>(responseMessage); } catch (JsonException) { }
                                if (customerVerification != null)
                                {

                                    _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                    // The message reports the assessment number under the label
                                    // "Transaction Ref. No.", which is the same value stored as
                                    // TransactionRefNo in the records below.
                                    _apiResponse.StatusMessage = $"AutoReg Validation Service Returns {customerVerification.StatusMessage} for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                    Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                    Log.Error(JsonConvert.SerializeObject($"{customerVerification.StatusMessage} for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}"));

                                    // Only this exact message text completes a payment without an
                                    // invoice. Any other text leaves the collection row unflagged,
                                    // so it is selected again in the next run.
                                    if (customerVerification.StatusMessage == "Invoice does not exist.")
                                    {
                                        // The issue row copies the collection payment, uses the
                                        // assessment number as TransactionRefNo and stores the
                                        // service's message as Issue. CreatedDate uses local time.
                                        RoadTaxesInvoiceWithIssues invoice = new RoadTaxesInvoiceWithIssues()
                                        {
                                            TransactionRefNo = item.AssessmentNo,
                                            Amount = item.Amount,
                                            Name = item.PayerName,
                                            PayerAddress = item.PayerAddress,
                                            PaymentRefNumber = item.PaymentRefNumber,
                                            PaymentDate = item.PaymentDate,
                                            RevenueCode = item.RevenueCode,
                                            RevenueName = item.RevenueName,
                                            AgencyCode = item.AgencyCode,
                                            AgencyName = item.AgencyName,
                                            CreatedDate = DateTime.Now,
                                            Issue = customerVerification.StatusMessage
                                        };
                                        // An existing issue row with the same TransactionRefNo
                                        // stops the insert. A second payment against the same
                                        // missing invoice therefore adds no second issue row,
                                        // although its own collection row is still flagged below.
                                        bool issueExist = _context.RoadTaxesInvoiceWithIssues.Any(r => r.TransactionRefNo == item.AssessmentNo);
                                        if (!issueExist)
                                        {
                                            _context.RoadTaxesInvoiceWithIssues.Add(invoice);
                                        }


                                        // The collection row is fetched again by PaymentRefNumber,
                                        // because the loop item is a projection that the context
                                        // does not track. If several rows share the reference,
                                        // only the first one returned is flagged.
                                        var reportlist = await _context.CollectionReports.Where(x => x.PaymentRefNumber == item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);
                                        if (reportlist.Any())
                                        {
                                            reportlist.FirstOrDefault().SentToRoadTaxesTbl = true;
                                            reportlist.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;
                                            // This call runs on the same context the issue row was
                                            // just added to, after the flag is set. When no
                                            // collection row matches, the call is not reached for
                                            // this item.
                                            await _context.SaveChangeAsync();

                                            _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                            _apiResponse.StatusMessage = $"Invoice does not exist for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber} But Transaction Successfully Updated to True Status in Collections Table";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }

                                        continue;
                                    }

                                    // A parsed error body with any other message has already been
                                    // logged above. The item is left unflagged for the next run.
                                    continue;
                                }

                                // This point is reached only when the error body could not be
                                // parsed into a CustomerVerification.
                                _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                _apiResponse.StatusMessage = $"AutoReg Validation Service Returns for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}. Either Assessment Not found or Invoice has been paid for.";
                                Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                continue;
                            }

                            // Newtonsoft throws on malformed JSON here; unlike the error branch
                            // above, that exception is not caught. A malformed success body
                            // therefore ends the whole batch through the outer catch.
                            string responseBody = invoiceResponse.Content.ReadAsStringAsync().Result;
                            ValidatedAutoRegServiceResponse? result = JsonConvert.DeserializeObject<ValidatedAutoRegServiceResponse>(responseBody);

                            // A body that deserialises to null is logged and the item is left for
                            // the next run.
                            if (result == null)
                            {

                                _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                _apiResponse.StatusMessage = $"AutoReg Validation Service Returns Null Value for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                continue;

                            }

                            // A success HTTP status can still carry Status false inside
                            // customerVerification. "Invoice does not exist." is handled as in the
                            // error branch above. Any other message goes to
                            // InsertIntoRoadTaxesTblOnly instead of being skipped.
                            if (!result.customerVerification.Status)
                            {

                                _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                _apiResponse.StatusMessage = $"AutoReg Validation Service Returns {result.customerVerification.StatusMessage} for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                // This is the same exact-text comparison as in the error branch.
                                // Any difference in wording or case sends the item to
                                // InsertIntoRoadTaxesTblOnly instead.
                                if (result.customerVerification.StatusMessage == "Invoice does not exist.")
                                {
                                    // This builds the same issue row as the error branch, here
                                    // taking Issue from the message inside the successful
                                    // response.
                                    RoadTaxesInvoiceWithIssues invoice = new RoadTaxesInvoiceWithIssues()
                                    {
                                        TransactionRefNo = item.AssessmentNo,
                                        Amount = item.Amount,
                                        Name = item.PayerName,
                                        PayerAddress = item.PayerAddress,
                                        PaymentRefNumber = item.PaymentRefNumber,
                                        PaymentDate = item.PaymentDate,
                                        RevenueCode = item.RevenueCode,
                                        RevenueName = item.RevenueName,
                                        AgencyCode = item.AgencyCode,
                                        AgencyName = item.AgencyName,
                                        CreatedDate = DateTime.Now,
                                        Issue = result.customerVerification.StatusMessage
                                    };
                                    // The duplicate check matches on the assessment number only,
                                    // as in the error branch, so one issue row is kept per
                                    // assessment.
                                    bool issueExist = _context.RoadTaxesInvoiceWithIssues.Any(r => r.TransactionRefNo == item.AssessmentNo);
                                    if (!issueExist)
                                    {
                                        _context.RoadTaxesInvoiceWithIssues.Add(invoice);
                                    }


                                    // The first collection row with this PaymentRefNumber is
                                    // flagged and saved with the issue row, as in the error
                                    // branch.
                                    var reportlist = await _context.CollectionReports.Where(x => x.PaymentRefNumber == item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);
                                    if (reportlist != null)
                                    {
                                        reportlist.FirstOrDefault().SentToRoadTaxesTbl = true;
                                        reportlist.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;
                                        await _context.SaveChangeAsync();

                                        _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                        _apiResponse.StatusMessage = $"Invoice does not exist for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber} But Transaction Successfully Updated to True Status in Collections Table";
                                        Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                    }

                                    continue;

                                }

                                // The item and the parsed response are passed to
                                // InsertIntoRoadTaxesTblOnly. The MessageClass it returns becomes
                                // the current response object, and what it stores is decided in
                                // that method.
                                _apiResponse = await InsertIntoRoadTaxesTblOnly(item, result);
                                Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                continue;
                            }

                            // Both checks above end the iteration with continue, so this block is
                            // entered only with a non-null result whose Status is true.
                            if (result != null && result.customerVerification.Status)
                            {
                                // A zero or negative amount from AutoReg skips the item before
                                // anything is stored, leaving the row for the next run. The full
                                // response is logged for inspection.
                                if (result.customerVerification.Amount <= 0)
                                {
                                    _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                    _apiResponse.StatusMessage = $"Amount must be greater than zero for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                    Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                    Log.Error(JsonConvert.SerializeObject(result));
                                    continue;
                                }
                                // The declared TransactionDetailsCount must equal the number of
                                // entries actually returned. For example, a count of 3 with two
                                // entries skips the item, so no record is stored here with fewer
                                // details than declared.
                                if (result.customerVerification.TransactionDetailsCount != result.customerVerification.TransactionDetails.Count)
                                {
                                    _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                    _apiResponse.StatusMessage = $"Inconsistence Transaction Details Count for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                    Log.Error(JsonConvert.SerializeObject(_apiResponse.StatusMessage));
                                    Log.Error(JsonConvert.SerializeObject(result));
                                    continue;
                                }

                                // Name takes the locally recorded payer name, or the service's
                                // when the local one is empty. The amount comes from
                                // AutoReg, while the address and references come from the
                                // collection row.
                                roadTaxesDto = new RoadTaxesDto
                                {
                                    Name = string.IsNullOrEmpty(item.PayerName) ? result.customerVerification.PayerName : item.PayerName,
                                    Phone = result.customerVerification.PayerPhoneNo,
                                    PayerAddress = item.PayerAddress,
                                    PaymentRefNumber = item.PaymentRefNumber,
                                    TransactionRefNo = item.AssessmentNo,
                                    Amount = result.customerVerification.Amount,
                                    RevenueCode = item.RevenueCode,
                                    RevenueName = item.RevenueName,
                                    AgencyCode = item.AgencyCode,
                                    AgencyName = item.AgencyName,
                                    DateCreated = DateTime.Now,
                                    TransactionTypeCode = null,
                                    TransactionTypeName = null,
                                    VehicleType = result.customerVerification.VehicleType,
                                    VehicleMake = result.customerVerification.VehicleMake,
                                    VehicleModel = result.customerVerification.VehicleModel,
                                    VehicleColor = result.customerVerification.VehicleColor,
                                    VehicleNo = result.customerVerification.VehicleNo,
                                    VehicleEngineNo = result.customerVerification.VehicleEngineNo,
                                    VehicleChasisNo = result.customerVerification.VehicleChasisNo,
                                    StateRegistered = result.customerVerification.StateRegistered,
                                    OwnersStateofResidence = result.customerVerification.OwnersStateofResidence,
                                    EngineCapacity = result.customerVerification.EngineCapacity,
                                    IssueDate = result.customerVerification.IssueDate,
                                    ExpiryDate = result.customerVerification.ExpiryDate,
                                    TransDate = result.customerVerification.TransDate,
                                    ProcessingPoint = result.customerVerification.ProcessingPoint,
                                    UniqueReference = SessionNullChecker.ObjectToString(Guid.NewGuid()).Replace("-", "").ToLowerInvariant().Trim()
                                };


                                // This finds road-tax records already stored for this assessment
                                // number. recordExist then sends the flow either to
                                // re-notification of an existing record or to insertion of a new
                                // one. On the existing-record path, the DTO built above is used
                                // only for logging.
                                var isRoadRecordExist = await _context.RoadTaxesRecords.Where(r => r.TransactionRefNo == item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);
                                bool recordExist = isRoadRecordExist.Any(x => x.TransactionRefNo == item.AssessmentNo);
                                if (recordExist)
                                {
                                    // If any existing record is already marked NotifyAutoReg true,
                                    // AutoReg has accepted a notification for this assessment.
                                    // Only the collection row is flagged, and no new notification
                                    // is sent.
                                    if (isRoadRecordExist.Any(c => c.NotifyAutoReg == true))
                                    {
                                        var reportlist = await _context.CollectionReports.Where(x => x.PaymentRefNumber == item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);
                                        if (reportlist.Any())
                                        {
                                            reportlist.FirstOrDefault().SentToRoadTaxesTbl = true;
                                            reportlist.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;
                                            await _context.SaveChangeAsync();

                                            _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                            _apiResponse.StatusMessage = $"Transaction Successfully Updated in Collections Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));

                                            continue;
                                        }


                                        // When no collection row matches, the item is logged as
                                        // previously notified and stays unflagged. The second
                                        // assignment replaces the first message.
                                        _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                        _apiResponse.StatusMessage = $"Transaction Reference Number previously exist with us for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                        _apiResponse.StatusMessage = $"AutoReg Was Notified Previously For Transaction Ref. No. : {item.AssessmentNo} with Payment Ref. No : {item.PaymentRefNumber}";
                                        // The DTO is serialised here only so it appears in the
                                        // log.
                                        jsonpayload = JsonConvert.SerializeObject(roadTaxesDto);
                                        Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        Log.Information(jsonpayload);
                                        Log.Information(JsonConvert.SerializeObject(result));
                                        continue;
                                    }

                                    // An existing record not yet marked notified has its
                                    // collection row flagged first, and the notification is then
                                    // retried below. The flag is saved before the notification is
                                    // sent, so this collection row is not selected again even if
                                    // the notification fails.
                                    var reportlist1 = await _context.CollectionReports.Where(x => x.PaymentRefNumber == item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);
                                    if (reportlist1.Any())
                                    {
                                        reportlist1.FirstOrDefault().SentToRoadTaxesTbl = true;
                                        reportlist1.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;
                                        await _context.SaveChangeAsync();

                                        _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                        _apiResponse.StatusMessage = $"Transaction Successfully Updated in Collections Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                        Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                    }


                                    // The notified total is the collected amount, not the amount
                                    // AutoReg assessed.
                                    // N2 formats with two decimals and group separators, and the
                                    // commas are then removed. For example, 1234.5 becomes
                                    // "1,234.50" and then "1234.50". The result follows the
                                    // current culture, which must use "." for decimals for this
                                    // example to hold.
                                    var amountconvert = String.Concat(item.Amount.ToString("N2").Split(','));
                                    // The hashed string is the assessment number, the trimmed
                                    // passkey and the formatted total, joined with no separators.
                                    // With assessment "A1", passkey "k" and total "1234.50" it is
                                    // "A1k1234.50". The result of CreateSHA512 goes into Hash
                                    // unchanged.
                                    var StrHash = String.Concat(item.AssessmentNo, _appSettings.AutoRegPasskey.Trim(), amountconvert);
                                    var hashValue = HashValuesExtention.CreateSHA512(StrHash);
                                    // This serialised form is used only in the log line below.
                                    var hashValueSHA512 = JsonConvert.SerializeObject(hashValue);
                                    Log.Information($"Service will now process to notify AutoReg with Payment Details for Assessment Ref. No - {item.AssessmentNo} with Payment Ref. No - {item.PaymentRefNumber}");
                                    Log.Information($"This is the BaseUrl - {_appSettings.AutoRegServiceBaseUrl} & hashValueSHA512 generated is this - {hashValueSHA512}");

                                    // The payment date is sent as year-month-day with invariant
                                    // formatting, and its time of day is dropped.
                                    string dt = item.PaymentDate.ToString("yyyy-MM-dd", System.Globalization.DateTimeFormatInfo.InvariantInfo);

                                    // PassKey carries the setting as stored, while the hash above
                                    // was built from its trimmed form. ServicesDetails is sent as
                                    // null.
                                    RoadTaxesPaymentNotification roadTaxesPayment = new RoadTaxesPaymentNotification
                                    {
                                        Total = amountconvert,
                                        Date = dt,
                                        Source = _appSettings.AutoRegSourceName,
                                        Customer_id = item.AssessmentNo,
                                        PassKey = _appSettings.AutoRegPasskey,
                                        Hash = hashValue,
                                        ServicesDetails = null
                                    };
                                    // The logged object lists every notification field except
                                    // PassKey.
                                    Log.Information($"This is the Json sent to AutoReg Notification Service - {JsonConvert.SerializeObject(new { roadTaxesPayment.Total, roadTaxesPayment.Date, roadTaxesPayment.Source, roadTaxesPayment.Customer_id, roadTaxesPayment.Hash, roadTaxesPayment.ServicesDetails })}");
                                    // The notification URL joins the base URL, the notification
                                    // method constant and the merchant code with no separators.
                                    // The reply is checked below for null and for the status codes
                                    // "1" and "0".
                                    var res = await _genericHttpClientHandlerService.PostAsync<RoadTaxesPaymentNotification, RoadTaxesPaymentNotificationResponse>($"{_appSettings.AutoRegServiceBaseUrl}{AppConstants.AutoRegPaymentNotificationMethod}{_appSettings.AutoRegMerchantCode}", roadTaxesPayment);

                                    // A null reply is treated as the notification service being
                                    // unavailable. The collection row stays flagged, as saved
                                    // above, and the record's NotifyAutoReg is left unchanged.
                                    if (res == null)
                                    {
                                        _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                        _apiResponse.StatusMessage = "Sorry, your request can not be process this time. AutoReg Payment Notification Service is down. Kindly try later.";
                                        Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                        continue;
                                    }

                                    // On status code "1", the stored record is marked
                                    // NotifyAutoReg false with the reply message and a UTC time.
                                    // StatusId starts as Error and switches to Success with a
                                    // "Notification Successful" message once the save reports at
                                    // least one changed row.
                                    if (res != null && res.statusCode == "1")
                                    {
                                        _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                        _apiResponse.StatusMessage = $"Transaction Unsuccessful For Transaction Ref. No. {roadTaxesPayment.Customer_id}. AutoReg Payment Notification Service Message is :- {res.message} and StatusCode is {res.statusCode}";
                                        Log.Error(JsonConvert.SerializeObject(_apiResponse));

                                        var notifyAutoReg = await _context.RoadTaxesRecords.Where(r => r.TransactionRefNo == item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);
                                        // The records are read again by assessment number and only
                                        // the first is updated. With several records for one
                                        // assessment, the others keep their previous notification
                                        // fields.
                                        var record = notifyAutoReg.Distinct().ToList().FirstOrDefault();
                                        record.NotifyAutoReg = false;
                                        record.NotifyAutoRegOn = DateTime.UtcNow;
                                        record.NotifyAutoRegMsg = res.message;
                                        // The count returned by SaveChangeAsync is the only test
                                        // of whether the record update was written.
                                        int save = await _context.SaveChangeAsync();
                                        if (save > 0)
                                        {
                                            _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                            _apiResponse.StatusMessage = $"Notification Successful For Transaction Ref. No. {roadTaxesPayment.Customer_id}. AutoReg Payment Notification Service Message is :- {res.message} and StatusCode is {res.statusCode}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }

                                        continue;
                                    }
                                    else if (res != null && res.statusCode == "0")
                                    {
                                        // On status code "0", the first stored record is marked
                                        // NotifyAutoReg true. A later payment for the same
                                        // assessment then takes the check above and is only
                                        // flagged, not notified again.
                                        var notifyAutoReg = await _context.RoadTaxesRecords.Where(r => r.TransactionRefNo == item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);
                                        var record = notifyAutoReg.Distinct().ToList().FirstOrDefault();
                                        record.NotifyAutoReg = true;
                                        record.NotifyAutoRegOn = DateTime.UtcNow;
                                        record.NotifyAutoRegMsg = res.message;
                                        int save = await _context.SaveChangeAsync();

                                        if (save > 0)
                                        {
                                            _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                            _apiResponse.StatusMessage = $"Notification Successful For Transaction Ref. No. {roadTaxesPayment.Customer_id}. AutoReg Payment Notification Service Message is :- {res.message} and StatusCode is {res.statusCode}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }
                                        else
                                        {
                                            // When the save reports no changes, the reply is still
                                            // logged, at Information level with an Error status.
                                            _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                            _apiResponse.StatusMessage = $"Process Cycle is UnSuccessful For Transaction Ref. No. {roadTaxesPayment.Customer_id}. AutoReg Payment Notification Service Message is :- {res.message} and StatusCode is {res.statusCode}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }

                                        continue;
                                    }
                                    else
                                    {
                                        // Any other status code updates nothing. Since recordExist
                                        // is true, control skips the insert path below and ends
                                        // the iteration.
                                        roadTaxesPayment = null;
                                        res = null;

                                    }
                                }

                                // On the new-record path, the DTO is mapped with AutoMapper and
                                // added to the context. One detail row is then added for each
                                // TransactionDetails entry.
                                if (!recordExist)
                                {
                                    var roadTaxesRecord = _mapper.Map<RoadTaxesRecord>(roadTaxesDto);
                                    _context.RoadTaxesRecords.Add(roadTaxesRecord);

                                    foreach (var detail in result.customerVerification.TransactionDetails)
                                    {

                                        // Each detail takes TransactionRefNo from the AutoReg
                                        // response rather than from the collection row's
                                        // assessment number. The product code, name and amount
                                        // come from the individual entry.
                                        RoadTaxesTransactionDetailsDto transactionDetailsDto = new RoadTaxesTransactionDetailsDto
                                        {

                                            TransactionRefNo = result.customerVerification.TransactionRefNo,
                                            ProductCode = detail.ProductCode,
                                            ProductName = detail.ProductName,
                                            Amount = detail.ProductAmount,
                                            CreationTime = DateTime.Now
                                        };

                                        var transactionDetails = _mapper.Map<RoadTaxesTransactionDetails>(transactionDetailsDto);
                                        // AddRange receives one mapped entity, so each pass of the
                                        // loop adds exactly one detail row.
                                        _context.RoadTaxesTransactionDetail.AddRange(transactionDetails);
                                    }

                                    jsonpayload = JsonConvert.SerializeObject(roadTaxesDto);
                                    // The success message is set and logged before any save call
                                    // for this item.
                                    _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                    _apiResponse.StatusMessage = $"Transaction Successfully Save in Road Taxes Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                    Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                    Log.Information(jsonpayload);


                                    // The flag update here is the first SaveChangeAsync call after
                                    // the new record and its details were added to the context.
                                    // The notification reply handling below reads that record back
                                    // by TransactionRefNo.
                                    var reportlist3 = await _context.CollectionReports.Where(x => x.PaymentRefNumber == item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);
                                    if (reportlist3.Any())
                                    {
                                        reportlist3.FirstOrDefault().SentToRoadTaxesTbl = true;
                                        reportlist3.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;
                                        await _context.SaveChangeAsync();

                                        _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                        _apiResponse.StatusMessage = $"Transaction Successfully Updated in Collections Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                        Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                    }

                                    // The total, hash and date are derived exactly as in the
                                    // re-notification path above. For example, an amount of 1234.5
                                    // is sent as "1234.50", subject to the culture noted there.
                                    var amountconvert1 = String.Concat(item.Amount.ToString("N2").Split(','));
                                    var StrHash1 = String.Concat(item.AssessmentNo, _appSettings.AutoRegPasskey.Trim(), amountconvert1);
                                    var hashValue1 = HashValuesExtention.CreateSHA512(StrHash1);
                                    var hashValueSHA512 = JsonConvert.SerializeObject(hashValue1);
                                    Log.Information($"Service will now process to notify AutoReg with Payment Details for Assessment Ref. No - {item.AssessmentNo} with Payment Ref. No - {item.PaymentRefNumber}");
                                    Log.Information($"This is the BaseUrl - {_appSettings.AutoRegServiceBaseUrl} & hashValueSHA512 generated is this - {hashValueSHA512}");

                                    // As above, the payment date is sent as year-month-day with
                                    // invariant formatting.
                                    string dt1 = item.PaymentDate.ToString("yyyy-MM-dd", System.Globalization.DateTimeFormatInfo.InvariantInfo);

                                    RoadTaxesPaymentNotification roadTaxesPayment1 = new RoadTaxesPaymentNotification
                                    {
                                        Total = amountconvert1,
                                        Date = dt1,
                                        Source = _appSettings.AutoRegSourceName,
                                        Customer_id = item.AssessmentNo,
                                        PassKey = _appSettings.AutoRegPasskey,
                                        Hash = hashValue1,
                                        ServicesDetails = null
                                    };
                                    Log.Information($"This is the Json sent to AutoReg Notification Service - {JsonConvert.SerializeObject(new { roadTaxesPayment1.Total, roadTaxesPayment1.Date, roadTaxesPayment1.Source, roadTaxesPayment1.Customer_id, roadTaxesPayment1.Hash, roadTaxesPayment1.ServicesDetails })}");
                                    // The endpoint and payload match the re-notification path. The
                                    // reply is handled the same way: null means the service is
                                    // down, "1" sets NotifyAutoReg false and "0" sets it true.
                                    var res1 = await _genericHttpClientHandlerService.PostAsync<RoadTaxesPaymentNotification, RoadTaxesPaymentNotificationResponse>($"{_appSettings.AutoRegServiceBaseUrl}{AppConstants.AutoRegPaymentNotificationMethod}{_appSettings.AutoRegMerchantCode}", roadTaxesPayment1);

                                    // A null reply leaves the new record stored and the collection
                                    // row flagged, with NotifyAutoReg not set.
                                    if (res1 == null)
                                    {
                                        _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                        _apiResponse.StatusMessage = "Sorry, your request can not be process at this time. AutoReg Payment Notification Service is down. Kindly try later.";
                                        Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                        continue;
                                    }

                                    if (res1 != null && res1.statusCode == "1")
                                    {
                                        _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                        _apiResponse.StatusMessage = $"Transaction Unsuccessful For Transaction Ref. No. {roadTaxesPayment1.Customer_id}. AutoReg Payment Notification Service Message is :- {res1.message} and StatusCode is {res1.statusCode}";
                                        Log.Error(JsonConvert.SerializeObject(_apiResponse));

                                        // The record is read back by assessment number, so it must
                                        // already have been written by the save call above for
                                        // this lookup to return it.
                                        var notifyAutoReg = await _context.RoadTaxesRecords.Where(r => r.TransactionRefNo == item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);
                                        var record = notifyAutoReg.Distinct().ToList().FirstOrDefault();
                                        record.NotifyAutoReg = false;
                                        record.NotifyAutoRegOn = DateTime.UtcNow;
                                        record.NotifyAutoRegMsg = res1.message;
                                        int save = await _context.SaveChangeAsync();
                                        if (save > 0)
                                        {
                                            _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                            _apiResponse.StatusMessage = $"Notification Successful For Transaction Ref. No. {roadTaxesPayment1.Customer_id}. AutoReg Payment Notification Service Message is :- {res1.message} and StatusCode is {res1.statusCode}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }
                                        else
                                        {
                                            // A failed save on the "1" path reports Error with the
                                            // reply's message and status code.
                                            _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                            _apiResponse.StatusMessage = $"Process Cycle is Uncompleted For Transaction Ref. No. {roadTaxesPayment1.Customer_id}. AutoReg Payment Notification Service Message is :- {res1.message} and StatusCode is {res1.statusCode}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }
                                        continue;
                                    }
                                    else if (res1 != null && res1.statusCode == "0")
                                    {
                                        // On status code "0", the new record is marked notified. A
                                        // later payment for the same assessment is then only
                                        // flagged, through the NotifyAutoReg check on the
                                        // existing-record path.
                                        var notifyAutoReg = await _context.RoadTaxesRecords.Where(r => r.TransactionRefNo == item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);
                                        var record = notifyAutoReg.Distinct().ToList().FirstOrDefault();
                                        record.NotifyAutoReg = true;
                                        record.NotifyAutoRegOn = DateTime.UtcNow;
                                        record.NotifyAutoRegMsg = res1.message;
                                        int save = await _context.SaveChangeAsync();


                                        // The save count decides between the Success and Error
                                        // messages. The reply is logged either way.
                                        if (save > 0)
                                        {
                                            _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                                            _apiResponse.StatusMessage = $"Notification Successful For Transaction Ref. No. {roadTaxesPayment1.Customer_id}. AutoReg Payment Notification Service Message is :- {res1.message} and StatusCode is {res1.statusCode}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }
                                        else
                                        {
                                            _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                            _apiResponse.StatusMessage = $"Process Cycle is Uncompleted For Transaction Ref. No. {roadTaxesPayment1.Customer_id}. AutoReg Payment Notification Service Message is :- {res1.message} and StatusCode is {res1.statusCode}";
                                            Log.Information(JsonConvert.SerializeObject(_apiResponse));
                                        }

                                        continue;
                                    }
                                    else
                                    {
                                        // Other status codes change nothing for this item. The
                                        // iteration ends without a further update.
                                        roadTaxesPayment1 = null;
                                        res1 = null;

                                    }
                                }

                                if (!result.customerVerification.Status)
                                {
                                    _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                                    _apiResponse.StatusMessage = $"Transaction Ref. No. : {item.AssessmentNo} not found from AutoReg thru. AutoReg Service. with this Json:- {JsonConvert.SerializeObject(result)}";
                                    Log.Error(JsonConvert.SerializeObject(_apiResponse));
                                }
                                else
                                {
                                    result = null;
                                }
                            }
                        }
                    }
                    else
                    {
                        _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                        _apiResponse.StatusMessage = $"AutoReg Transaction(s) Found in CollectionReport Tbl contains No Valid/Empty Assessment No {JsonConvert.SerializeObject(list)}";
                        Log.Information(JsonConvert.SerializeObject(_apiResponse));
                        return _apiResponse;

                    }
                }
                else
                {
                    _apiResponse.StatusId = (int)ApiResponseStatus.Success;
                    _apiResponse.StatusMessage = $"No AutoReg Transaction(s) Found to Push to Road Taxes Table. {DateTime.UtcNow}";
                    Log.Information(JsonConvert.SerializeObject(_apiResponse));
                    return _apiResponse;
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from HTTP, JSON parsing or the database, stops the batch.
                // Items finished before it keep the changes their save calls wrote. The returned
                // message is the text that ex.Output() produces, with a UTC time appended, and it
                // is logged at Information level.
                string message = ex.Output();
                _apiResponse.StatusId = (int)ApiResponseStatus.Error;
                _apiResponse.StatusMessage = $"{message} as at {DateTime.UtcNow}";
                Log.Information(JsonConvert.SerializeObject(_apiResponse));
                return _apiResponse;
            }
            // This is reached after the loop completes. The response carries whatever the last
            // processed item set.
            return _apiResponse;
        }

    }
}
