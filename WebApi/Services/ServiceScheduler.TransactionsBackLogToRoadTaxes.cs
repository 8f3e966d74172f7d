/*
 * Moves a backlog of payment rows from CollectionReports into the road-taxes tables by checking
 * each one against the AutoReg invoice service. PushAutoRegTransactionsBackLogToRoadTaxesTbl
 * selects up to 100 unsent rows whose revenue code is active in RoadTaxesRevenues and calls the
 * service once per assessment number. For each item it then records an issue, inserts a
 * RoadTaxesRecord with its transaction details, or flags an existing record, and it sets the
 * collection row's SentToRoadTaxesTbl so that row is not picked again. It uses the class-wide
 * _context, _appSettings and _mapper, and passes some responses to InsertIntoRoadTaxesTblOnly. A
 * single MessageClass is overwritten for each item, so the caller gets the status of the last item
 * handled, of the early exit, or of the exception.
 */
using System.Net.Http.Headers;
using Application;
using Application.Dtos;
using Application.Models.RoadTaxesRequests;
using AutoMapper;
using Domain.Entities;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;

namespace WebApi.Services;

public partial class ServiceScheduler
{
    /// <summary>
    /// Runs one batch and returns a status message whose StatusId is 1 for a finished or skipped
    /// step and -1 for a failed one. Rows that end in a failure branch are not marked sent, so a
    /// later call selects them again. Any exception stops the whole batch at the catch block and
    /// leaves the remaining items for the next run.
    /// </summary>
    public async Task<MessageClass> PushAutoRegTransactionsBackLogToRoadTaxesTbl(){
        // Shared by every item in the loop and overwritten each time, so its final content
        // describes only the last item processed.
        var logMessage = new MessageClass();
        // Rebuilt for each item that passes validation before it is mapped into a RoadTaxesRecord;
        // this initial empty instance is never mapped.
        var mapingResult = new RoadTaxesDto();

        Log.Information($"Push AutoReg Transactions Back Log To RoadTaxes Tbl Into Collections Database Service started successfully. {DateTime.UtcNow}");
        // Holds the JSON of the last inserted mapping and is used only for logging.
        var result = string.Empty;

        using HttpClient client = new();

        try{

            // The setting is read through Convert.ToBoolean. When it yields false the method
            // returns StatusId 1 at once, without querying the database or calling the service.
            if(!Convert.ToBoolean(_appSettings.AutoRegPaymentNotificationRequire)){

                logMessage.StatusId = 1;
                logMessage.StatusMessage = $"Push AutoReg Transactions ToRoadTaxes Tbl In Collections Database Service is not activated for this Merchant. {DateTime.UtcNow}";

                Log.Information(
                                JsonConvert.SerializeObject(logMessage)!
                                );
                return logMessage;

            }

            //Pulling Out Pending State From Disk
            var selectedData = await _context.CollectionReports.Join(_context.RoadTaxesRevenues, a => a.RevenueCode,
                                b => b.RevenueCode, (a, b) => new{ a, b }).Where(x=>x.a.SentToRoadTaxesTbl==false && x.b.IsActive==true && x.a.AssessmentNo != null).Select(x => new CollectionRoadTaxesReportsDto{
                                    PaymentRefNumber = x.a.PaymentRefNumber,
                                    AssessmentNo = x.a.AssessmentNo,
                                    Amount=x.a.Amount,
                                    PayerName=x.a.PayerName,
                                    PayerAddress=x.a.PayerAddress,
                                    RevenueCode=x.a.RevenueCode,
                                    RevenueName=x.a.RevenueName,
                                    AgencyCode=x.a.AgencyCode,
                                    AgencyName=x.a.AgencyName,
                                    PaymentDate=x.a.PaymentDate
                                }).Distinct().OrderByDescending(x=>x.PaymentDate).Take(100).ToListAsync().ConfigureAwait(false);

                // The query above keeps only unsent rows with a non-null AssessmentNo whose
                // RevenueCode matches an active RoadTaxesRevenues entry. Distinct collapses rows
                // whose projected fields are all equal, such as copies that appear when several
                // revenue rows share one code. The newest 100 by PaymentDate are taken, so a
                // larger backlog is drained over several runs as processed rows get marked sent.
                Log.Information("Querry to select record ran successfully, will proceed to check record(s) with valid assessment numbers.");
                
                // An empty selection goes to the else branch, which returns StatusId 1 with a
                // no-data message.
                if(selectedData.Any()){

                    // Drops rows whose AssessmentNo is empty or only whitespace; null ones were
                    // already removed in the database. Dropped rows are never marked sent, so they
                    // are selected again on every run and still count toward the 100-row limit.
                    var processedSorted = selectedData.Where(x=> !string.IsNullOrEmpty(x.AssessmentNo) && !string.IsNullOrWhiteSpace(x.AssessmentNo)).Select(a=> new CollectionRoadTaxesReportsDto {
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
                                                                            }
                                                                            ).ToList().OrderByDescending(y=>y.PaymentDate);

                    // When every selected row was dropped, control goes to the else branch, which
                    // returns StatusId 1 and lists the selected rows in the message.
                    if(processedSorted.Any())
                    {
                            
                                // Items are handled one at a time in descending PaymentDate order,
                                // each with its own awaited HTTP call and saves. A continue ends
                                // the current item, and only an exception leaves the loop early.
                                foreach(var item in processedSorted)
                                {


                                        Log.Information($"Service will try to validate Assessment Ref. No - {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}");

                                        // Only the assessment number is trimmed, so " AB12 " is
                                        // sent as "AB12" in the path, followed by the configured
                                        // state code as the last segment.
                                        var url = $"{_appSettings.AutoRegServiceBaseUrl}{AppConstants.AutoRegInvoiceMethod}/{item.AssessmentNo.Trim()}/{_appSettings.AutoRegStateCode}";

                                        // The one client created for this call is reused by every
                                        // item, so Accept is cleared before application/json is
                                        // added; without the clear, the header would gain another
                                        // value on each iteration.
                                        client.DefaultRequestHeaders.Accept.Clear();
                                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                                        client.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded; charset=utf-8");

                                        // A transport failure or timeout throws here and reaches
                                        // the outer catch, which ends the batch for all remaining
                                        // items.
                                        HttpResponseMessage response =  await client.GetAsync(url);

                                        // A non-success status is handled entirely inside this
                                        // block, and every path through it ends with continue, so
                                        // the success-path parsing below never sees an error body.
                                        if(!response.IsSuccessStatusCode)
                                        {
                                            // .Result blocks the thread until the body is read. A
                                            // body that is not valid JSON is read as no body.
                                            var errorBody =  response.Content.ReadAsStringAsync().Result;


                                            CustomerVerification customerVerification = null;
                                            try { customerVerification = JsonConvert.DeserializeObject<CustomerVerification>(errorBody); } catch (JsonException) { }

                                            // With a readable error body the service's message is
                                            // logged, and only the exact text "Invoice does not
                                            // exist." leads to an issue row. Any other text leaves
                                            // the collection row unsent so it is retried.
                                            if(customerVerification != null)
                                            {

                                                    // StatusId -1 marks this item as failed, and the
                                                    // message carries the service's own text.
                                                    logMessage.StatusId = -1;
                                                    logMessage.StatusMessage = $"AutoReg Validation Service Returns {customerVerification.StatusMessage} for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );

                                                    // This second entry serializes a plain string, so it
                                                    // is logged as a quoted JSON string rather than as
                                                    // an object.
                                                    Log.Error(JsonConvert.SerializeObject($"{customerVerification.StatusMessage} for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}"));


                                                    //Save to Issue Table
                                                    if(customerVerification.StatusMessage=="Invoice does not exist."){
                                                                // The issue row copies the local payment fields and
                                                                // stores the service's message as Issue. CreatedDate
                                                                // uses local time, while the sent timestamps below
                                                                // use UTC.
                                                                var invoiceWithIssue = new RoadTaxesInvoiceWithIssues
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

                                                                // This check runs synchronously inside the async
                                                                // method. It queries the database by assessment
                                                                // number, so an issue row is added only when the
                                                                // table holds none for this TransactionRefNo.
                                                                var checkIfExist = _context.RoadTaxesInvoiceWithIssues.Any(r=>r.TransactionRefNo==item.AssessmentNo);

                                                                if(!checkIfExist){
                                                                    // Add only tracks the entity; nothing reaches the
                                                                    // database until a save call on the context, and the
                                                                    // next one in this item runs only if a matching
                                                                    // collection row is found.
                                                                    _context.RoadTaxesInvoiceWithIssues.Add(invoiceWithIssue);
                                                                }

                                                                // All rows with this payment reference are loaded,
                                                                // but only the first one returned is flagged. Any
                                                                // other row sharing the reference keeps
                                                                // SentToRoadTaxesTbl false.
                                                                var selectTxn = await _context.CollectionReports.Where(x=>x.PaymentRefNumber==item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);


                                                                if(selectTxn.Any())
                                                                {
                                                                    // The null-forgiving operator is backed by the Any
                                                                    // check just above.
                                                                    var update = selectTxn.FirstOrDefault();
                                                                    update!.SentToRoadTaxesTbl = true;
                                                                    update!.SentToRoadTaxesTblOn = DateTime.UtcNow;
                                                                    await _context.SaveChangeAsync();

                                                                    logMessage.StatusId = 1;
                                                                    // StatusId 1 reports that the payment was flagged as
                                                                    // sent, even though the invoice was not found.
                                                                    logMessage.StatusMessage = $"Invoice does not exist for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber} But Transaction Successfully Updated to True Status in Collections Table";

                                                                    Log.Information(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );
                                                                }

                                                            // The item ends here; if no collection row matched,
                                                            // the issue entity stays tracked and unsaved in the
                                                            // context.
                                                            continue;
                                                    }

                                                    // Any error message other than the missing-invoice
                                                    // text leaves the collection row unsent, so the same
                                                    // assessment is checked again on the next run.
                                                    continue;

                                            }else
                                            {
                                                    // An empty body, or one that cannot be read as
                                                    // CustomerVerification, is only logged; the row
                                                    // stays unsent and is retried on a later run.
                                                    logMessage.StatusId = -1;
                                                    logMessage.StatusMessage = $"AutoReg Validation Service Returns for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}. Either Assessment Not found or Invoice has been paid for.";
                                                    
                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );
                                                    continue;
                                            }
                                        }

                                        //Deserializing Json Object Here
                                        var responseBody = response.Content.ReadAsStringAsync().Result;

                                        // Unlike the error branch, a malformed success body is not
                                        // caught here, so the JSON exception reaches the outer
                                        // catch and stops the batch.
                                        var custRes = JsonConvert.DeserializeObject<ValidatedAutoRegServiceResponse>(responseBody);

                                        // An empty body or the JSON literal null deserializes to
                                        // null; only this item is skipped and its row stays
                                        // unsent.
                                        if(custRes==null){

                                                    logMessage.StatusId = -1;
                                                    logMessage.StatusMessage = $"AutoReg Validation Service Returns Null Value for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                                    
                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );

                                                    continue;
                                        }


                                        // customerVerification is read without a null check, so a
                                        // response that lacks it throws and ends the batch through
                                        // the catch block. A false Status sends the item to the
                                        // failure handling below.
                                        if(!custRes.customerVerification.Status){

                                                    logMessage.StatusId = -1;
                                                    logMessage.StatusMessage = $"AutoReg Validation Service Returns {custRes.customerVerification.StatusMessage} for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                                                        Log.Error(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );

                                                    //Save to Issue Table
                                                    if(custRes.customerVerification.StatusMessage=="Invoice does not exist."){
                                                                // Same handling as in the error-status branch: the
                                                                // exact "Invoice does not exist." message creates an
                                                                // issue row when none exists for the assessment
                                                                // number, and the first matching collection row is
                                                                // flagged as sent.
                                                                var invoiceWithIssue = new RoadTaxesInvoiceWithIssues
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
                                                                    Issue = custRes.customerVerification.StatusMessage
                                                                };

                                                                var checkIfExist = _context.RoadTaxesInvoiceWithIssues.Any(r=>r.TransactionRefNo==item.AssessmentNo);

                                                                if(!checkIfExist){
                                                                    _context.RoadTaxesInvoiceWithIssues.Add(invoiceWithIssue);
                                                                }

                                                                // As in the error-status branch, only the first row
                                                                // returned is flagged.
                                                                var selectTxn = await _context.CollectionReports.Where(x=>x.PaymentRefNumber==item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);


                                                                if(selectTxn.Any())
                                                                {
                                                                    var update = selectTxn.FirstOrDefault();
                                                                    update!.SentToRoadTaxesTbl = true;
                                                                    update!.SentToRoadTaxesTblOn = DateTime.UtcNow;
                                                                    await _context.SaveChangeAsync();

                                                                    logMessage.StatusId = 1;
                                                                    logMessage.StatusMessage = $"Invoice does not exist for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber} But Transaction Successfully Updated to True Status in Collections Table";

                                                                    Log.Information(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );
                                                                }

                                                            continue;
                                                    }

                                                    // Any other false-status message is passed, with the
                                                    // item, to InsertIntoRoadTaxesTblOnly, whose
                                                    // returned MessageClass replaces the shared one. The
                                                    // collection row is not flagged here.
                                                    logMessage = await InsertIntoRoadTaxesTblOnly(item, custRes);
                                                       Log.Information(
                                                                JsonConvert.SerializeObject(logMessage)!
                                                                );
                                                        
                                            continue;

                                        }else
                                        {

                                                // Reached only with a true Status, so this block
                                                // always runs and each of its paths ends with
                                                // continue.
                                                if(custRes!=null && custRes.customerVerification.Status)
                                                {


                                                            // The service's amount, not the local one, is the
                                                            // amount that gets stored, so it must be positive. A
                                                            // value of 0 or -50 skips the item, logs the full
                                                            // response and leaves the row unsent for the next
                                                            // run.
                                                            if(custRes.customerVerification.Amount <=0)
                                                            {
                                                                    logMessage.StatusId = -1;
                                                                    logMessage.StatusMessage = $"Amount must be greater than zero for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );

                                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(custRes)!
                                                                    );

                                                                continue;
                                                            }


                                                            // The declared count must match the list length: a
                                                            // response that declares 3 details but carries 2 is
                                                            // skipped and retried later. A null
                                                            // TransactionDetails list throws here and ends the
                                                            // batch.
                                                            if(custRes.customerVerification.TransactionDetailsCount!= custRes.customerVerification.TransactionDetails.Count)
                                                            {
                                                                    logMessage.StatusId = -1;
                                                                    logMessage.StatusMessage = $"Inconsistence Transaction Details Count for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";
                                                                    // Only the message text is logged here, as a JSON
                                                                    // string, followed by the whole response.
                                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(logMessage.StatusMessage)!
                                                                    );

                                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(custRes)!
                                                                    );

                                                                    continue;

                                                            }


                                                            // Name is taken from the local payer name, or from the
                                                            // service's payer name when the local one is empty.
                                                            // Address comes from the local record and phone from
                                                            // the service.
                                                            mapingResult = new RoadTaxesDto(){
                                                                                                Name = string.IsNullOrEmpty(item.PayerName) ? custRes.customerVerification.PayerName : item.PayerName,
                                                                                                Phone=custRes.customerVerification.PayerPhoneNo,
                                                                                                PayerAddress = item.PayerAddress,
                                                                                                PaymentRefNumber = item.PaymentRefNumber,
                                                                                                TransactionRefNo=item.AssessmentNo,
                                                                                                Amount = custRes.customerVerification.Amount,
                                                                                                RevenueCode = item.RevenueCode,
                                                                                                RevenueName = item.RevenueName,
                                                                                                AgencyCode = item.AgencyCode,
                                                                                                AgencyName = item.AgencyName,
                                                                                                DateCreated = DateTime.Now,
                                                                                                TransactionTypeCode = null,
                                                                                                TransactionTypeName = null,
                                                                                                VehicleType=custRes.customerVerification.VehicleType,
                                                                                                VehicleMake=custRes.customerVerification.VehicleMake,
                                                                                                VehicleModel = custRes.customerVerification.VehicleModel,
                                                                                                VehicleColor = custRes.customerVerification.VehicleColor,
                                                                                                VehicleNo = custRes.customerVerification.VehicleNo,
                                                                                                VehicleEngineNo = custRes.customerVerification.VehicleEngineNo,
                                                                                                VehicleChasisNo = custRes.customerVerification.VehicleChasisNo,
                                                                                                StateRegistered = custRes.customerVerification.StateRegistered,
                                                                                                OwnersStateofResidence = custRes.customerVerification.OwnersStateofResidence,
                                                                                                EngineCapacity = custRes.customerVerification.EngineCapacity,
                                                                                                IssueDate = custRes.customerVerification.IssueDate,
                                                                                                ExpiryDate = custRes.customerVerification.ExpiryDate,
                                                                                                TransDate = custRes.customerVerification.TransDate,
                                                                                                ProcessingPoint = custRes.customerVerification.ProcessingPoint,
                                                                                                UniqueReference = SessionNullChecker.ObjectToString(Guid.NewGuid()).Replace("-", "").ToLowerInvariant().Trim()
                                                                                                };



                                                        // Records are matched by assessment number. The
                                                        // in-memory Any below applies the same predicate, so
                                                        // recordExists is true exactly when this query
                                                        // returned a row.
                                                        var existingRecords = await _context.RoadTaxesRecords.Where(r=>r.TransactionRefNo==item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);

                                                        var recordExists = existingRecords.Any(r=>r.TransactionRefNo==item.AssessmentNo);

                                                        // An existing record means the payment was already
                                                        // pushed. Instead of inserting again, the collection
                                                        // row is flagged and the record is marked for
                                                        // AutoReg notification.
                                                        if(recordExists){ //Record Already Exists


                                                                        // As elsewhere, only the first row with this payment
                                                                        // reference is flagged.
                                                                        var collectionRows = await _context.CollectionReports.Where(x=>x.PaymentRefNumber==item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);

                                                                    if(collectionRows.Any())
                                                                    {
                                                                        collectionRows.FirstOrDefault()!.SentToRoadTaxesTbl = true ;
                                                                        collectionRows.FirstOrDefault()!.SentToRoadTaxesTblOn = DateTime.UtcNow;
                                                                        await _context.SaveChangeAsync();
                                                                    }

                                                            // The null-forgiving operator holds because
                                                            // recordExists guarantees at least one loaded row;
                                                            // only that first record is updated.
                                                            var existingRecord = existingRecords.Distinct().ToList().FirstOrDefault()!;
                                                            existingRecord.NotifyAutoReg = true;
                                                            existingRecord.NotifyAutoRegOn = DateTime.UtcNow;
                                                            // The message is reset to an empty string, together
                                                            // with the flag and the UTC timestamp.
                                                            existingRecord.NotifyAutoRegMsg = "";

                                                            // The returned count is the success test. A positive
                                                            // number gives StatusId 1, and zero gives -1 with an
                                                            // "uncompleted" message; in both cases the item
                                                            // ends.
                                                            var effectChange = await _context.SaveChangeAsync();

                                                            if(effectChange > 0)
                                                            {
                                                                logMessage.StatusId = 1;
                                                                logMessage.StatusMessage = $"Backlog Road Taxes Transaction Successful For Transaction Id - {item.AssessmentNo} with Payment Ref. No - {item.PaymentRefNumber}";

                                                                Log.Information(
                                                                JsonConvert.SerializeObject(logMessage)!
                                                                );
                                                            }else
                                                            {
                                                                logMessage.StatusId = -1;
                                                                // The two interpolated parts are joined with no
                                                                // space between the assessment number and "with".
                                                                logMessage.StatusMessage = $"Process Cycle is For Backlog Uncompleted For Transaction Ref. No. {item.AssessmentNo}" +
                                                                $"with Payment Ref. No - {item.PaymentRefNumber}";                                                                    

                                                                Log.Information(
                                                                JsonConvert.SerializeObject(logMessage)!
                                                                );
                                                            }


                                                            continue;

                                                        }
                                                        
                                                        if(!recordExists){


                                                            // AutoMapper turns the DTO into the entity, and the
                                                            // record is saved before its details are added. If a
                                                            // later step throws, the record already exists, so
                                                            // the next run takes the existing-record branch,
                                                            // which adds no details.
                                                            var roadTaxesRecord = _mapper.Map<RoadTaxesRecord>(mapingResult);

                                                            _context.RoadTaxesRecords.Add(roadTaxesRecord);

                                                            await _context.SaveChangeAsync();


                                                            // One detail row is built for each service entry.
                                                            // Each row is keyed by the service's
                                                            // TransactionRefNo rather than the local assessment
                                                            // number, and its CreationTime uses local time.
                                                            foreach(var detail in custRes.customerVerification.TransactionDetails)
                                                            {

                                                                var transactionDetailsDto =  new RoadTaxesTransactionDetailsDto{
                                                                    TransactionRefNo = custRes.customerVerification.TransactionRefNo,
                                                                    ProductCode = detail.ProductCode,
                                                                    ProductName = detail.ProductName,
                                                                    Amount = detail.ProductAmount,
                                                                    CreationTime=DateTime.Now
                                                                };

                                                                var transactionDetails = _mapper.Map<RoadTaxesTransactionDetails>(transactionDetailsDto);

                                                                // AddRange receives a single entity here. The
                                                                // details are only tracked and stay unsaved until
                                                                // the next save call on the context, which in this
                                                                // item runs only when a matching collection row is
                                                                // found.
                                                                _context.RoadTaxesTransactionDetail.AddRange(transactionDetails);

                                                            }

                                                                  logMessage.StatusId = 1;
                                                                  logMessage.StatusMessage = $"Backlog Transaction Successfully Save in Road Taxes Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                                                                  // result holds the serialized DTO only for the log
                                                                  // entry below; it is not returned.
                                                                  result = JsonConvert.SerializeObject(mapingResult);
                                                                  Log.Information(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );

                                                                    Log.Information(
                                                                    result!
                                                                    );

                                                                        // Flagging the first matching collection row is the
                                                                        // last step, so it happens only after the record has
                                                                        // been saved.
                                                                        var updateColVal = await _context.CollectionReports.Where(x=>x.PaymentRefNumber==item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);

                                                                        if(updateColVal.Any())
                                                                        {
                                                                            updateColVal.FirstOrDefault()!.SentToRoadTaxesTbl = true;
                                                                            updateColVal.FirstOrDefault()!.SentToRoadTaxesTblOn = DateTime.UtcNow;
                                                                            await _context.SaveChangeAsync();

                                                                            logMessage.StatusId = 1;
                                                                            logMessage.StatusMessage = $"Backlog Transaction Successfully Updated in Collections Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                                                                            Log.Information(
                                                                            JsonConvert.SerializeObject(logMessage)!
                                                                            );
                                                                        }

                                                                // Ends the item after the insertion.
                                                                continue;
                                                        }

                                            }

                                            if(!custRes.customerVerification.Status){

                                                                    logMessage.StatusId = -1;
                                                                    logMessage.StatusMessage = $"Transaction Ref. No. : {item.AssessmentNo} not found from AutoReg thru. AutoReg Service. with this Json:- {JsonConvert.SerializeObject(custRes)}";

                                                                    Log.Error(
                                                                    JsonConvert.SerializeObject(logMessage)!
                                                                    );
                                                                    continue;

                                            }
                                        }

                                }// Closing foreach

                    }
                    else
                    {
                                // Returns early with StatusId 1 and the serialized selection in
                                // the message, so no service call is made in this run.
                                logMessage.StatusId = 1;
                                logMessage.StatusMessage = $"AutoReg Transaction(s) Found in CollectionReport Tbl contains No Valid/Empty Assessment No {JsonConvert.SerializeObject(selectedData)}";

                                Log.Information(
                                    JsonConvert.SerializeObject(logMessage)!
                                    );
                                return logMessage;

                    }//Closing If Here that Checks If Contains No Valid/Empty Assessment No

                }
                else
                {
                    // No unsent row matched an active revenue code, so the method returns StatusId
                    // 1 without calling the service.
                    logMessage.StatusId = 1;
                    logMessage.StatusMessage = $"No AutoReg Transaction(s) Found to Push to Road Taxes Table. {DateTime.UtcNow}";

                    Log.Information(
                        JsonConvert.SerializeObject(logMessage)!
                        );
                    return logMessage;
                }
            }catch(Exception exception){
                // The text from exception.Output() and the UTC time form the -1 message, which is
                // logged at Information level. Changes already saved for earlier items stay saved,
                // and items after the failing one wait for the next run.
                var message = exception.Output();

                logMessage.StatusId = -1;
                logMessage.StatusMessage = $"{message} as at {DateTime.UtcNow}";

                Log.Information(
                        JsonConvert.SerializeObject(logMessage)!
                        );
                return logMessage;
            }

        // Reached after the loop finishes. The returned message is whatever the last item wrote,
        // so earlier failures in the batch appear only in the log.
        return logMessage;
    }
}
