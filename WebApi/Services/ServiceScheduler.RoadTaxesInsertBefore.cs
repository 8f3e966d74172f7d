/*
 * Records a road-tax payment whose details are fetched from the AutoReg invoice service by
 * transaction reference. The AutoReg response is merged with the collection item into a
 * RoadTaxesDto, and work continues only when the response is present and its Status flag is false.
 * A new RoadTaxesRecord and one detail row per transaction detail are staged, unless a record with
 * the item's AssessmentNo already exists. Either way, the matching collection report is marked as
 * sent. A MessageClass with StatusId -1 or 1 describes the outcome and is logged at each step.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application;
using Application.Dtos;
using Application.Models.RoadTaxesRequests;
using Domain.Entities;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;

namespace WebApi.Services;

public partial class ServiceScheduler
{
    #region private urlPatch/quickFix

    private async Task<MessageClass> InsertIntoRoadTaxesTblOnlyBefore(string transactionRefNo, CollectionRoadTaxesReportsDto item)
    {

        Log.Information($"Trying to insert into road taxes table because AutoReg already been notify of payment details. {DateTime.UtcNow}");

        // result stays empty and roadTaxesRecord unused unless the insert branch runs. In that
        // branch roadTaxesRecord holds the serialized DTO for logging only.
        var message = new MessageClass();
        RoadTaxesDto result = new();
        string roadTaxesRecord = string.Empty;

        // The reference is reduced to letters, digits and whitespace and then stripped of
        // whitespace, so only that cleaned form goes into the invoice URL path.
        var input = KeepLettersDigitsAndWhitespace(transactionRefNo);
        // An empty separator array makes Split break on whitespace, and RemoveEmptyEntries drops
        // the gaps. So "AB 12\tC" becomes "AB12C" before it is placed in the URL.
        input = string.Concat(input.Split(Array.Empty<string>(), StringSplitOptions.RemoveEmptyEntries));

        // The URL is base URL, invoice method, the cleaned reference and the state code, joined by
        // slashes.
        var serviceResponse = await _genericHttpClientHandlerService.GetAsync<ValidatedAutoRegServiceResponse>(
                   $"{_appSettings.AutoRegServiceBaseUrl}{AppConstants.AutoRegInvoiceMethod}/{input.Trim()}/{_appSettings.AutoRegStateCode}");

        if(serviceResponse is null)
        {
            // There is no return here; the guard below skips all later work, so this -1 message
            // reaches the final return.
            message.StatusId = -1;
            message.StatusMessage = $"AutoReg Validation Service Returns Null Value for Transaction Ref. No. : {transactionRefNo} and Payment Ref. No - {item.PaymentRefNumber}";

            Log.Error(JsonConvert.SerializeObject(message) ?? "");
        }

        // A non-null response whose Status is true skips this block and returns the message in its
        // default form, with nothing saved.
        if (serviceResponse is not null && !serviceResponse.customerVerification.Status)
        {
            // These two checks set StatusId to -1, log and return, so nothing is saved.
            if (serviceResponse.customerVerification.Amount <= 0)
            {
                message.StatusId = -1;
                message.StatusMessage = $"Amount must be greater than zero for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                Log.Error(JsonConvert.SerializeObject(message) ?? "");
                Log.Error(JsonConvert.SerializeObject(serviceResponse) ?? "");
                return message;
            }

            // Compares the declared detail count with the actual list length.
            if (serviceResponse.customerVerification.TransactionDetailsCount != serviceResponse.customerVerification.TransactionDetails.Count)
            {
                message.StatusId = -1;
                message.StatusMessage = $"Inconsistence Transaction Details Count for Transaction Ref. No. : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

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

            // Amount, phone, transaction reference and vehicle data come from AutoReg, while
            // payment, revenue and agency fields come from the collection item. The item's payer
            // name wins unless it is null or empty. DateCreated uses local time, but the
            // collection flag below uses UTC.
            result = new RoadTaxesDto
            {
                Name = string.IsNullOrEmpty(item.PayerName) ? serviceResponse.customerVerification.PayerName : item.PayerName,
                Phone = serviceResponse.customerVerification.PayerPhoneNo,
                PayerAddress = item.PayerAddress,
                PaymentRefNumber = item.PaymentRefNumber,
                TransactionRefNo = serviceResponse.customerVerification.TransactionRefNo,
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
                UniqueReference = SessionNullChecker.ObjectToString(Guid.NewGuid()).Replace("-", "").ToLowerInvariant().Trim()
            };

            // The duplicate check matches stored TransactionRefNo against item.AssessmentNo, not
            // against the reference returned by AutoReg that the new record stores.
            var storedRecords = await _context.RoadTaxesRecords.Where(r => r.TransactionRefNo == item.AssessmentNo).Distinct().ToListAsync().ConfigureAwait(false);

            // The query already filters on the same key, so this is true exactly when any row came
            // back.
            var found = storedRecords.Any(r => r.TransactionRefNo == item.AssessmentNo);

            if (!found)
            {
                // The record is only added to the context here. It is written by the
                // SaveChangeAsync call further down, together with the detail rows and the
                // collection flag.
                var requestValue = _mapper.Map<RoadTaxesRecord>(result);
                _context.RoadTaxesRecords.Add(requestValue);

                foreach (var detail in serviceResponse.customerVerification.TransactionDetails)
                {
                    // Each detail row is tied to the record through the AutoReg TransactionRefNo
                    // and takes its amount from ProductAmount.
                    var requestTransactionDetails = new RoadTaxesTransactionDetailsDto()
                    {
                        TransactionRefNo = serviceResponse.customerVerification.TransactionRefNo,
                        ProductCode = detail.ProductCode,
                        ProductName = detail.ProductName,
                        Amount = detail.ProductAmount,
                        CreationTime = DateTime.Now
                    };

                    var requestValueTransactionDetails = _mapper.Map<RoadTaxesTransactionDetails>(requestTransactionDetails);
                    _context.RoadTaxesTransactionDetail.AddRange(new[] { requestValueTransactionDetails });
                }

                // Rows are looked up by PaymentRefNumber. Only the first match is flagged, even if
                // several share that number.
                var collectionList = await _context.CollectionReports
                                  .Where(x => x.PaymentRefNumber == item.PaymentRefNumber)
                                  .ToListAsync(CancellationToken.None).ConfigureAwait(false);

                if (collectionList != null)
                {
                    collectionList.FirstOrDefault().SentToRoadTaxesTbl = true;
                    collectionList.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;

                    await _context.SaveChangeAsync(CancellationToken.None);
                }

                // StatusMessage is overwritten two lines below, so the returned message carries
                // the Collections text. The road-taxes text appears only in the log.
                message.StatusId = 1;
                message.StatusMessage = $"Backlog Transaction Successfully Save in Road Taxes Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                Log.Information(JsonConvert.SerializeObject(message) ?? "");

                message.StatusMessage = $"Backlog Transaction Successfully Updated in Collections Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                Log.Information(JsonConvert.SerializeObject(message) ?? "");

                roadTaxesRecord = JsonConvert.SerializeObject(result);

                Log.Information(roadTaxesRecord ?? "");
            }
            else
            {
                // When a record already exists, no record or detail rows are added. Only the
                // collection report flag and timestamp are updated.
                var collectionList = await _context.CollectionReports
                  .Where(x => x.PaymentRefNumber == item.PaymentRefNumber)
                  .ToListAsync(CancellationToken.None).ConfigureAwait(false);

                if (collectionList != null)
                {
                    collectionList.FirstOrDefault().SentToRoadTaxesTbl = true;
                    collectionList.FirstOrDefault().SentToRoadTaxesTblOn = DateTime.UtcNow;

                    await _context.SaveChangeAsync(CancellationToken.None);

                    // StatusId is set to 1 only inside this block, after the save call.
                    message.StatusId = 1;
                    message.StatusMessage = $"Backlog Transaction Successfully Updated in Collections Table for Transaction Id : {item.AssessmentNo} and Payment Ref. No - {item.PaymentRefNumber}";

                    Log.Information(JsonConvert.SerializeObject(message) ?? "");
                }
            }
        }

        // This is reached after a null response (-1), a true Status (untouched message), or either
        // success branch (1). The two validation failures return earlier.
        return message;
    }
    #endregion
}
