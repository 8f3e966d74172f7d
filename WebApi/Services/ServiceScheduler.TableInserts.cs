/*
 * Stores incoming payment data through the shared _context in two ways. One method splits a single
 * collection payment into one collection row per normalized payment item and flags the original
 * unclassified row as split. The other records a road tax payment, with its transaction detail
 * lines, from a vehicle registration verification response. Both methods report through a
 * MessageClass, setting StatusId to 1 on success and -1 on the failures they check for. The split
 * method checks agency, revenue and branch codes against lookup tables before building each row,
 * and it saves only once, after finding the original record. The road tax method saves the header
 * record, the detail lines and the collection flag in separate save calls, and it skips the header
 * and details when the transaction reference is already stored.
 */
using Application;
using Application.Dtos;
using Application.Models.RoadTaxesRequests;
using AutoMapper;
using Domain.Entities;
using Infrastructure.Shared.Helpers;
using Infrastructure.Persistence.Contexts;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;

namespace WebApi.Services
{
    public partial class ServiceScheduler
    {
        /// <summary>
        /// Builds one CollectionReport per entry in normalizedPaymentDetailsResponse, copying the
        /// shared payment fields from collectionReport and the per-item fields from the entry. It
        /// then marks the matching original unclassified row as split and saves. With an empty
        /// detail list no rows are added, but the original row can still be flagged and saved.
        /// </summary>
        private async Task<MessageClass> InsertMultipleIntoCollectionsTable(CollectionReport collectionReport, NormalizedPaymentResponse normalizedPaymentResponse)
        {
            MessageClass message = new MessageClass();

            // Counts items from 1 and is used as the numeric part of the "|{j}M" suffix that keeps
            // each split row's references distinct.
            int j = 0;

            foreach (var item in normalizedPaymentResponse.normalizedPaymentDetailsResponse)
            {
                j = j + 1;
                // ToList loads every row with this agency code, and FirstOrDefault then takes the
                // first. The ?. yields null when the code is absent, which the next check turns
                // into a failure.
                var getItemAgency = _context.CollectionAgencys.Where(x => x.AgencyCode == item.AgencyCode).ToList().FirstOrDefault()?.AgencyId;
                // Returns at the first unknown code. Rows added on earlier iterations are only
                // tracked, because the save call comes after the loop.
                if (getItemAgency == null)
                {
                    message.StatusId = -1;
                    message.StatusMessage = "Unknown Agency Code Detected for Agency Code : " + item.AgencyCode;
                    return message;
                }
                var getItemRevenueId = _context.CollectionRevenues.Where(x => x.RevenueCode == item.RevenueCode).ToList().FirstOrDefault()?.RevenueId;
                if (getItemRevenueId == null)
                {
                    message.StatusId = -1;
                    message.StatusMessage = "Unknown Revenue Code Detected for Revenue Code : " + item.RevenueCode;
                    return message;
                }

                // The branch code comes from collectionReport rather than from the item, so the
                // lookup has the same result on every iteration. An unknown branch still fails on
                // the first item.
                var getCollectionBranchId = _context.CollectionBankBranchs.Where(x => x.BranchCode == collectionReport.BranchCode).ToList().FirstOrDefault()?.BranchId;

                if (getCollectionBranchId == null)
                {
                    message.StatusId = -1;
                    message.StatusMessage = "Unknown Branch Code Detected for Branch Code : " + collectionReport.BranchCode;
                    return message;
                }

                // For PaymentRefNumber "ABC" and the second item (j = 2), the row gets "ABC|2M",
                // and DepositSlipNumber and ReceiptNo get the same suffix when they are non-empty.
                // Amount uses ItemAmount.Value, so every item must carry an amount. PaymentPeriod
                // is item.AssessedYear when the report's period is empty; otherwise it is
                // item.AssessedPeriod when AssessedYear is empty; otherwise it is the report's
                // period. IsRepositoryUpdate is true, so the query below never picks up these new
                // rows.
                var collectionData = new CollectionReport
                {
                    MerchantCode = collectionReport.MerchantCode,
                    ColProviderCode = collectionReport.ColProviderCode,
                    ChannelCode = collectionReport.ChannelCode,
                    PaymentRefNumber = $"{collectionReport.PaymentRefNumber}|{j}M",
                    PaymentDate = collectionReport.PaymentDate,
                    Amount = item.ItemAmount.Value,
                    PayerName = normalizedPaymentResponse.PayerName,
                    PayerID = normalizedPaymentResponse.PayerId,
                    PayerAddress = normalizedPaymentResponse.Address,
                    DepositSlipNumber = string.IsNullOrEmpty(collectionReport.DepositSlipNumber) ? null : $"{collectionReport.DepositSlipNumber}|{j}M",
                    TelephoneNumber = collectionReport.TelephoneNumber,
                    PaymentMethodCode = collectionReport.PaymentMethodCode,
                    PaymentValueStatusCode = "00",
                    ValueStatus = "CLEARED",
                    ValueDate = DateTime.Now,
                    ReceiptNo = string.IsNullOrEmpty(collectionReport.ReceiptNo) ? null : $"{collectionReport.ReceiptNo}|{j}M",
                    ReceiptDate = collectionReport.ReceiptDate,
                    IcmaReceipt = string.IsNullOrEmpty(collectionReport.ReceiptNo) ? null : $"{collectionReport.ReceiptNo}|{j}M",
                    IcmaReceiptDate = collectionReport.IcmaReceiptDate,
                    RevenueId = getItemRevenueId.Value,
                    RevenueCode = item.RevenueCode,
                    RevenueName = item.RevenueName,
                    AgencyId = getItemAgency.Value,
                    AgencyCode = item.AgencyCode,
                    AgencyName = item.AgencyName,
                    BankCode = collectionReport.BankCode,
                    BankName = collectionReport.BankName,
                    BranchId = getCollectionBranchId,
                    BranchCode = collectionReport.BranchCode,
                    BranchName = collectionReport.BranchName,
                    ChequeNumber = collectionReport.ChequeNumber,
                    ChequeBankCode = collectionReport.ChequeBankCode,
                    ChequeBankName = collectionReport.ChequeBankName,
                    PostedBy = collectionReport.PostedBy + " Thru Payment Collections Service",
                    CreatedDate = collectionReport.CreatedDate,
                    IsReversed = false,
                    ReversedDate = null,
                    ReversalId = null,
                    TransactionReference = null,
                    AssessmentNo = item.ItemPaymentCode,
                    ControlNumber = null,
                    PaymentPeriod = string.IsNullOrEmpty(collectionReport.PaymentPeriod) ? item.AssessedYear : string.IsNullOrEmpty(item.AssessedYear) ? item.AssessedPeriod : collectionReport.PaymentPeriod,
                    Exception = null,
                    IsModified = false,
                    IsUsed = null,
                    IsSplitted = null,
                    PayerUtin = normalizedPaymentResponse.PayerId,
                    NormalisedBy = null,
                    NormalisedDate = null,
                    UserId = null,
                    PlatformCode = item.PlatFormCode,
                    Balance = item.ItemAmount,
                    StateCode = collectionReport.StateCode,
                    IsPaymentPeriodSplitted = false,
                    IsPushedToPlatformOwner = false,
                    FinalUTIN = null,
                    CurrencyCode = "NGN",
                    IsRepositoryUpdate = true,
                    IsReconciliationDownloadable = false
                };

                // Passing a single entity to AddRangeAsync only begins tracking it; nothing is
                // written until the save call further down.
                await _context.CollectionReports.AddRangeAsync(collectionData);
            }


            //Start Update All Payment that is To Be Split NOT Split Already Whose IsRepositoryUpdate is Still NULL
            var collectionReports = await _context.CollectionReports.Where(x => (x.IsRepositoryUpdate == false || x.IsRepositoryUpdate == null) && x.RevenueCode == _appSettings.UnclassifiedRevenueCode
            && x.PaymentRefNumber == collectionReport.PaymentRefNumber).Distinct().ToListAsync().ConfigureAwait(false);

            // The query only matches the original row, because the split rows carry a suffixed
            // PaymentRefNumber and IsRepositoryUpdate = true.
            if (collectionReports.Count > 0)
            {
                // Count is above zero here, so this returns the first matched row; any further
                // matches are left unchanged.
                var searchPaymentRecordFirst = collectionReports.DefaultIfEmpty().FirstOrDefault();
                searchPaymentRecordFirst.IsSplitted = true;
                searchPaymentRecordFirst.IsRepositoryUpdate = true;
                // This is the only save call in the method, so the split rows added in the loop
                // reach it together with the flag change on the original row.
                var saveChange = await _context.SaveChangeAsync();
                // Success depends on the save reporting at least one affected row. The message
                // then names the original row's AssessmentNo and unsuffixed PaymentRefNumber.
                if (saveChange > 0)
                {
                    message.StatusId = 1;
                    message.StatusMessage = "Record inserted into collections table successfully For Item Payment Code "
                        + searchPaymentRecordFirst.AssessmentNo + " for Payment Ref. No - "
                        + searchPaymentRecordFirst.PaymentRefNumber;
                    return message;
                }

                // The failure text takes AssessmentNo and PaymentRefNumber from the incoming
                // collectionReport rather than from the matched row.
                message.StatusId = -1;
                message.StatusMessage = "Unable to inserted record into collections table successfully For Item Payment Code "
                    + collectionReport.AssessmentNo + " for Payment Ref. No - "
                    + collectionReport.PaymentRefNumber;
                return message;
            }

            // Reached when no unsplit unclassified record exists. In that case the records added
            // above are left unsaved.
            message.StatusId = -1;
            message.StatusMessage = "Payment Ref. No Not Found " + collectionReport.PaymentRefNumber + " Unable to inserted record into collections table successfully For Item Payment Code "
                + collectionReport.AssessmentNo;
            return message;
        }

        /// <summary>
        /// Stores a road tax record for one collection item, using the vehicle and amount data in
        /// serviceResponse.customerVerification. It inserts the record and its transaction detail
        /// lines only when no record with the same transaction reference exists. In both cases it
        /// flags the first collection row with the same PaymentRefNumber as sent to the road taxes
        /// table. Any exception is caught and returned as a -1 message.
        /// </summary>
        private async Task<MessageClass> InsertIntoRoadTaxesTblOnly(CollectionRoadTaxesReportsDto item, ValidatedAutoRegServiceResponse serviceResponse)
        {
            Log.Information($"Trying to insert into road taxes table because AutoReg already been notify of payment details. {System.DateTime.UtcNow}");

            MessageClass message = new MessageClass();
            RoadTaxesDto? result = new RoadTaxesDto();
            string roadTaxesRecord = string.Empty;
            try
            {
                // The item's AssessmentNo serves as the road tax transaction reference, both on
                // the new record and in the duplicate check below.
                var transactionRefNo = item.AssessmentNo;

                if (serviceResponse == null)
                {
                    message.StatusId = -1;
                    message.StatusMessage = "AutoReg Validation Service Returns Null Value for Transaction Ref. No. : " + transactionRefNo + " and Payment Ref. No - " + item.PaymentRefNumber;
                    Log.Error(JsonConvert.SerializeObject(message) ?? "");
                    return message;
                }


                // Only a response whose customerVerification.Status is false is processed. When
                // Status is true, execution falls through to the final return with a message that
                // has no status or text set.
                if (serviceResponse != null && !serviceResponse.customerVerification.Status)
                {
                    // Rejects a zero or negative amount before anything is written, because this
                    // amount, not the item's, becomes the record's Amount.
                    if (serviceResponse.customerVerification.Amount <= 0)
                    {
                        message.StatusId = -1;
                        message.StatusMessage = "Amount must be greater than zero for Transaction Ref. No. : " + item.AssessmentNo + " and Payment Ref. No - " + item.PaymentRefNumber;
                        Log.Error(JsonConvert.SerializeObject(message) ?? "");
                        Log.Error(JsonConvert.SerializeObject(serviceResponse) ?? "");
                        return message;
                    }


                    // The declared detail count must equal the number of detail entries actually
                    // received. For example, a count of 3 with only 2 entries is rejected and
                    // nothing is written.
                    if (serviceResponse.customerVerification.TransactionDetailsCount !=
                                serviceResponse.customerVerification.TransactionDetails.Count)
                    {
                        message.StatusId = -1;
                        message.StatusMessage = "Inconsistence Transaction Details Count for Transaction Ref. No. : " + item.AssessmentNo + " and Payment Ref. No - " + item.PaymentRefNumber;
                        Log.Error(JsonConvert.SerializeObject(message.StatusMessage) ?? "");
                        Log.Error(JsonConvert.SerializeObject(serviceResponse) ?? "");
                        return message;
                    }


                    var vehicleType = serviceResponse.customerVerification.VehicleType;
                    var vehicleMake = serviceResponse.customerVerification.VehicleMake;
                    var vehicleModel = serviceResponse.customerVerification.VehicleModel;
                    var vehicleColor = serviceResponse.customerVerification.VehicleColor;
                    var vehicleNo = serviceResponse.customerVerification.VehicleNo;
                    var vehicleEngineNo = serviceResponse.customerVerification.VehicleEngineNo;
                    var vehicleChasisNo = serviceResponse.customerVerification.VehicleChasisNo;
                    var stateRegistered = serviceResponse.customerVerification.StateRegistered;
                    var ownersStateofResidence = serviceResponse.customerVerification.OwnersStateofResidence;
                    var engineCapacity = serviceResponse.customerVerification.EngineCapacity;
                    var issueDate = serviceResponse.customerVerification.IssueDate;
                    var expiryDate = serviceResponse.customerVerification.ExpiryDate;
                    var transDate = serviceResponse.customerVerification.TransDate;
                    var processingPoint = serviceResponse.customerVerification.ProcessingPoint;

                    // Name is filled from item.PayerName, or from the service's PayerName when
                    // item.PayerName is empty. The phone number comes from the service, while the
                    // address comes from the collection item. Amount is taken from the service
                    // response, not from the collection item.
                    result = new RoadTaxesDto
                    {
                        Name = string.IsNullOrEmpty(item.PayerName) ? serviceResponse.customerVerification.PayerName : item.PayerName,
                        Phone = serviceResponse.customerVerification.PayerPhoneNo,
                        PayerAddress = item.PayerAddress,
                        PaymentRefNumber = item.PaymentRefNumber,
                        TransactionRefNo = transactionRefNo,
                        Amount = serviceResponse.customerVerification.Amount,
                        RevenueCode = item.RevenueCode,
                        RevenueName = item.RevenueName,
                        AgencyCode = item.AgencyCode,
                        AgencyName = item.AgencyName,
                        DateCreated = DateTime.Now,
                        TransactionTypeCode = null,
                        TransactionTypeName = null,
                        VehicleType = vehicleType,
                        VehicleMake = vehicleMake,
                        VehicleModel = vehicleModel,
                        VehicleColor = vehicleColor,
                        VehicleNo = vehicleNo,
                        VehicleEngineNo = vehicleEngineNo,
                        VehicleChasisNo = vehicleChasisNo,
                        StateRegistered = stateRegistered,
                        OwnersStateofResidence = ownersStateofResidence,
                        EngineCapacity = engineCapacity,
                        IssueDate = issueDate,
                        ExpiryDate = expiryDate,
                        TransDate = transDate,
                        ProcessingPoint = processingPoint,
                        UniqueReference = SessionNullChecker.ObjectToString(Guid.NewGuid()).Replace("-", "").ToLowerInvariant().Trim(),
                    };



                    // Matches on the item's AssessmentNo, the same value the new record stores as
                    // TransactionRefNo. An existing row sends execution to the else branch, which
                    // only updates the collection flag.
                    var searchIfTransactionRefNoAlreadyExist = await _context.RoadTaxesRecords.Where(r => r.TransactionRefNo == item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);



                    var checkIfTransactionRefNoAlreadyExist = searchIfTransactionRefNoAlreadyExist.Any(r => r.TransactionRefNo == item.AssessmentNo);
                    if (!checkIfTransactionRefNoAlreadyExist)
                    {
                        //Insert Road Taxes Record
                        var insertRoadTaxesRecord = _mapper.Map<RoadTaxesRecord>(result);
                        // The header record is saved on its own before any detail lines are added.
                        // If a later save fails, the header stays stored, and a rerun will take
                        // the else branch.
                        _context.RoadTaxesRecords.Add(insertRoadTaxesRecord);
                        await _context.SaveChangeAsync();

                        //Insert Road Taxes Transaction Details
                        foreach (var roadTransactionDetail in serviceResponse.customerVerification.TransactionDetails)
                        {
                            // Each detail line takes TransactionRefNo from the service response,
                            // not from item.AssessmentNo. Details link to the header by reference
                            // only when those two values match.
                            var listItem = new RoadTaxesTransactionDetailsDto()
                            {
                                TransactionRefNo = serviceResponse.customerVerification.TransactionRefNo,
                                ProductCode = roadTransactionDetail.ProductCode,
                                ProductName = roadTransactionDetail.ProductName,
                                Amount = roadTransactionDetail.ProductAmount,
                                CreationTime = DateTime.Now
                            };

                            var insertRoadTransactionDetails = _mapper.Map<RoadTaxesTransactionDetails>(listItem);
                            // One mapped entity per loop pass; all detail lines are written by the
                            // single save after the loop.
                            _context.RoadTaxesTransactionDetail.AddRange(insertRoadTransactionDetails);
                        }
                        await _context.SaveChangeAsync();

                        // Matches every collection row sharing the payment reference, but only the
                        // first one returned is flagged. SentToRoadTaxesTblOn is stored in UTC,
                        // while DateCreated and CreationTime use local time.
                        var searchCollectionPaymentReport = await _context.CollectionReports.Where(x => x.PaymentRefNumber == item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);

                        if (searchCollectionPaymentReport.Any())
                        {
                            searchCollectionPaymentReport.FirstOrDefault().SentToRoadTaxesTbl = true;
                            searchCollectionPaymentReport.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;
                            await _context.SaveChangeAsync();
                        }

                        // Success is reported even when no collection row matched, because the
                        // flag update above is optional.
                        message.StatusId = 1;
                        message.StatusMessage = "Backlog Transaction Successfully Save in Road Taxes Table for Transaction Id : " + item.AssessmentNo + " and Payment Ref. No - " + item.PaymentRefNumber;
                        Log.Information(JsonConvert.SerializeObject(message) ?? "");

                        // Overwrites the text just logged, so the returned message carries the
                        // collections-table wording.
                        message.StatusMessage = "Backlog Transaction Successfully Updated in Collections Table for Transaction Id : " + item.AssessmentNo + " and Payment Ref. No - " + item.PaymentRefNumber;
                        Log.Information(JsonConvert.SerializeObject(message) ?? "");

                        // Logs the full DTO, including the generated UniqueReference, which is a
                        // new GUID string with its hyphens removed and lowercased.
                        roadTaxesRecord = JsonConvert.SerializeObject(result);
                        Log.Information(roadTaxesRecord ?? "");
                        return message;
                    }
                    else
                    {
                        // Duplicate path: the road tax record already exists, so only the
                        // collection row is flagged and saved.
                        var searchCollectionPaymentReport = await _context.CollectionReports.Where(x => x.PaymentRefNumber == item.PaymentRefNumber).ToListAsync().ConfigureAwait(false);

                        // When no collection row matches, this branch sets no status and execution
                        // reaches the final return with an empty message.
                        if (searchCollectionPaymentReport.Any())
                        {
                            searchCollectionPaymentReport.FirstOrDefault().SentToRoadTaxesTbl = true;
                            searchCollectionPaymentReport.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;
                            await _context.SaveChangeAsync();

                            message.StatusId = 1;
                            message.StatusMessage = "Backlog Transaction Successfully Updated in Collections Table for Transaction Id : " + item.AssessmentNo + " and Payment Ref. No - " + item.PaymentRefNumber;
                            Log.Information(JsonConvert.SerializeObject(message) ?? "");
                            return message;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The message text comes from the exception's Output() text plus the UTC time, and
                // it is logged at Fatal level. Saves that completed before the exception are not
                // undone here.
                string errorMessage = exception.Output();
                message.StatusId = -1;
                message.StatusMessage = $"{errorMessage} as at {DateTime.UtcNow}";
                Log.Fatal(JsonConvert.SerializeObject(message) ?? "");
                return message;
            }
            // Reached when Status is true, or when the record already exists but no collection row
            // matched. In both cases the message is returned as constructed, without a status or
            // text.
            return message;
        }
    }
}
