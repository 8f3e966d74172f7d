/*
 * Sends up to 100 unsent road worthiness records to the VIS service one by one, and marks them
 * sent in the database when VIS accepts them or reports them already posted. Records come from the
 * database context, filtered by the configured revenue code, then projected and deduplicated. Each
 * one is mapped to an AutoRegVehicleDetails payload and posted with a SHA-512 hash of the
 * configured bearer as the auth header. After each response, the updates for that transaction are
 * saved before the next record is posted. Rows not marked sent keep IsSentToVIS false, so the next
 * call selects them again.
 */
using Application.Models.RoadTaxesRequests;
using AutoMapper;
using Hangfire;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;
using System.Xml.Serialization;

namespace WebApi.Services
{
    public partial class ServiceScheduler
    {
        public async Task PushAutoRegRoadWorthinessBackLogToVIS()
        {

            string requestJson = string.Empty;
            // The StartedAt log value is only the date part, at midnight, while started keeps the
            // full time for the duration logged at the end.
            var started = DateTime.Now;
            var syncDate = started.Date;
            var source = nameof(PushAutoRegRoadWorthinessBackLogToVIS);
            Log.Information("VIS AutoReg Road Worthiness Backlog scheduler started. Source: {Source}, StartedAt: {StartedAt}", source, syncDate);
            // This check runs before the try block, so if the setting fails to convert, the catch
            // below does not handle it.
            if (Convert.ToBoolean(_appSettings.VISNotificationRequire) == false)
            {
                Log.Warning("VIS AutoReg Road Worthiness Backlog scheduler is disabled for this merchant. Source: {Source}", source);
                return;
            }
            try
            {
                Log.Information("Searching for unsent AutoReg Road Worthiness backlog records. Source: {Source}, RevenueCode: {RevenueCode}", source, _appSettings.RoadWorthenessRevenueCode);
                // Results are newest first, and Distinct merges rows that match in every projected
                // field. Take(100) caps the batch: with 250 unsent rows, the newest 100 are posted
                // and the other 150 wait for later calls.
                var res = await _context.RoadTaxesRecords.Where(a => a.IsSentToVIS == false
                                     && a.RevenueCode == _appSettings.RoadWorthenessRevenueCode)
                               .OrderByDescending(a => a.DateCreated)
                               .Select(a => new
                               {
                                   a.VehicleMake,
                                   a.VehicleModel,
                                   a.VehicleEngineNo,
                                   a.VehicleChasisNo,
                                   a.Name,
                                   a.Address,
                                   a.VehicleColor,
                                   a.ExpiryDate,
                                   a.IssueDate,
                                   a.PaymentRefNumber,
                                   a.TransactionRefNo,
                                   a.VehicleNo,
                                   a.Phone,
                                   a.VehicleType,
                                   a.TransactionTypeName,
                                   a.Amount,
                                   a.EngineCapacity,
                                   a.DateCreated
                               })
                               .Distinct()
                               .OrderByDescending(x => x.DateCreated)
                               .Take(100)
                               .ToListAsync()
                               .ConfigureAwait(false);
                // An empty batch ends the run early, and nothing is hashed or posted.
                if (!res.Any())
                {
                    Log.Information("No AutoReg Road Worthiness backlog records found for VIS upload. Source: {Source}", source);
                    return;
                }
                Log.Information("AutoReg Road Worthiness backlog records retrieved for VIS upload. Source: {Source}, RecordCount: {RecordCount}", source, res.Count);
                // The header is computed once per run and reused for every post; the bearer is
                // trimmed before hashing.
                string authHeader = HashValuesExtention.CreateSHA512(_appSettings.VISBearer.Trim());
                // The base URL and method constant are joined with no separator added between
                // them.
                string visURL = $"{_appSettings.VISServiceUrl}{AppConstants.VISServiceMethod}";
                Log.Information("VIS connection prepared for backlog processing. Source: {Source}, RequestUrl: {RequestUrl}", source, visURL);

                foreach (var item in res)
                {
                    // StateOfRegistration, Registration_Center and PaymentStatus are the same for
                    // every record; the other fields come from the projected row.
                    var data = new AutoRegVehicleDetails
                    {
                        VehicleMake = item.VehicleMake,
                        VehicleModel = item.VehicleModel,
                        EngineNumber = item.VehicleEngineNo,
                        ChassisNumber = item.VehicleChasisNo,
                        OwnerName = item.Name,
                        OwnerAddress = item.Address,
                        VehicleColor = item.VehicleColor,
                        StateOfRegistration = _appSettings.StateName,
                        ExpiryDate = item.ExpiryDate,
                        IssueDate = item.IssueDate,
                        PaymentReference = item.PaymentRefNumber,
                        ReferenceNumber = item.TransactionRefNo,
                        Registration_Number = item.VehicleNo,
                        Owner_Phone_number = item.Phone,
                        Vehicle_Type = item.VehicleType,
                        Registration_Center = "Main Registration Centre, Sample Town.",
                        ServiceType = item.TransactionTypeName,
                        PaymentStatus = "1",
                        PaymentAmount = Convert.ToString(item.Amount),
                        EngineCapacity = item.EngineCapacity
                    };
                    requestJson = JsonConvert.SerializeObject(data);
                    Log.Information("Sending AutoReg Road Worthiness backlog record to VIS. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, PaymentReference: {PaymentReference}", item.TransactionRefNo, data.Registration_Number, data.PaymentReference);
                    // A null response skips the record without touching the database, so it stays
                    // unsent and is retried on a later call.
                    var response = await _genericHttpClientHandlerService.PostAsync<AutoRegVehicleDetails, Application.Models.RoadTaxesRequests.VISResponse>(visURL, data, authHeader);
                    if (response == null)
                    {
                        Log.Error("VIS service returned a null response while processing backlog record. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}", item.TransactionRefNo, data.Registration_Number);
                        continue;
                    }

                    Log.Information("VIS response received for backlog record. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, Status: {Status}, Message: {Message}", item.TransactionRefNo, data.Registration_Number, response.status, response.message);

                    //we should update to mark transaction posted
                    var record = await _context.RoadTaxesRecords.Where(x => x.TransactionRefNo == item.TransactionRefNo).ToListAsync();
                    // The rows loaded by TransactionRefNo cover every stored row with that
                    // reference, not only the projected one. This load also runs when VIS rejects
                    // the record, though the rows are then left unchanged.
                    if (response.status)
                    {
                        // One timestamp is shared by all rows of the transaction, so they record
                        // the same SentToVISOn.
                        var dateSent = DateTime.Now;
                        foreach (var t in record)
                        {
                            t.IsSentToVIS = true;
                            t.SentToVISOn = dateSent;
                            t.VISResponseMsg = response.message;
                        }
                        // Saving after each item keeps earlier successes marked even if a later
                        // post throws and ends the loop.
                        await _context.SaveChangeAsync();
                        Log.Information("AutoReg Road Worthiness backlog record successfully pushed to VIS. Database updated. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, VISMessage: {VISMessage}", item.TransactionRefNo, data.Registration_Number, response.message);
                    }
                    else if (string.Equals(response.message, "Transaction already Posted", StringComparison.OrdinalIgnoreCase))
                    {
                        //we should update to prevent resend
                        var dateSent = DateTime.Now;
                        // This branch runs only when the message equals the text exactly, ignoring
                        // case. It marks the rows just like a success, so VIS's duplicate report
                        // stops the record from being sent again.
                        foreach (var t in record)
                        {
                            t.IsSentToVIS = true;
                            t.SentToVISOn = dateSent;
                            t.VISResponseMsg = response.message;
                        }
                        await _context.SaveChangeAsync();
                        Log.Warning("VIS reported that the backlog transaction was already posted. Transaction marked as sent. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, VISMessage: {VISMessage}", item.TransactionRefNo, data.Registration_Number, response.message);
                    }
                    else
                    {
                        // Rejected records keep IsSentToVIS false and are selected again on every
                        // later call until VIS accepts them or reports them posted.
                        Log.Error("VIS rejected AutoReg Road Worthiness backlog transaction. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, VISMessage: {VISMessage}", item.TransactionRefNo, data.Registration_Number, response.message);
                    }
                }

                // RecordCount is the size of the batch that was fetched, not how many records VIS
                // accepted.
                Log.Information("VIS AutoReg Road Worthiness Backlog scheduler completed successfully. Source: {Source}, RecordCount: {RecordCount}, DurationMs: {DurationMs}", source, res.Count, (DateTime.Now - started).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                var error = ex.Output();
                // Any exception stops the remaining items in the batch. Items already saved stay
                // marked, and the rest are picked up by a later call.
                Log.Error(ex, "Error occurred while pushing AutoReg Road Worthiness backlog records to VIS. Source: {Source}, Error: {ErrorMessage}", source, error);
            }

        }




    }
}
