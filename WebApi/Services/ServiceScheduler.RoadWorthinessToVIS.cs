/*
 * Sends today's unsent road worthiness payment records to the VIS service and marks them as sent
 * when VIS accepts them. It reads a settings flag, then loads at most 100 distinct projected rows
 * created today under the configured revenue code. It posts each row as an AutoRegVehicleDetails
 * payload, one at a time, with a SHA-512 hash of the configured bearer value as the auth header.
 * After a success or an "already posted" reply, it updates and saves every row with that
 * transaction reference. The method shares _context, _logger, _appSettings and the HTTP handler
 * with the rest of ServiceScheduler, and logs any exception instead of rethrowing it.
 */
using Application.Models;
using Application.Models.RoadTaxesRequests;
using AutoMapper;
using Domain.Entities;
using Hangfire;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;


namespace WebApi.Services
{
    public partial class ServiceScheduler
    {
        public async Task PushAutoRegRoadWorthinessToVIS()
        {
            // Local time; the final log subtracts this to get the run's duration in milliseconds.
            var startTime = DateTime.Now;

            _logger.LogInformation(
                "VIS AutoReg Road Worthiness scheduler started. Source: {Source}, StartedAt: {StartedAt}",
                "PushAutoRegRoadWorthinessToVIS",
                startTime);

            // This check runs before the try block, so if the flag fails to convert, the exception
            // reaches the caller instead of being logged.
            if (!Convert.ToBoolean(_appSettings.VISNotificationRequire))
            {
                _logger.LogWarning(
                    "VIS AutoReg Road Worthiness scheduler is disabled for this merchant. Source: {Source}",
                    "PushAutoRegRoadWorthinessToVIS");

                return;
            }

            try
            {
                var today = DateTime.Today;
                // The window runs from local midnight to one tick past the next midnight. For a
                // run on day D, rows with DateCreated from D 00:00 up to and including exactly D+1
                // 00:00 match. Unsent rows from earlier days are never picked up again.
                var tomorrow = today.AddDays(1).AddTicks(1);

                _logger.LogInformation(
                    "Searching for today's unsent AutoReg Road Worthiness records. Source: {Source}, From: {From}, To: {To}, RevenueCode: {RevenueCode}",
                    "PushAutoRegRoadWorthinessToVIS",
                    today, tomorrow,
                    _appSettings.RoadWorthenessRevenueCode);

                // Distinct applies to the whole projection, so rows that are identical in every
                // selected field collapse into one send. Ordering by IssueDate descending before
                // Take(100) sends the newest first; the rest stay unsent for a later run that same
                // day.
                var records = await _context.RoadTaxesRecords
                .Where(a => a.IsSentToVIS == false &&
                            a.RevenueCode == _appSettings.RoadWorthenessRevenueCode &&
                            a.DateCreated >= today && a.DateCreated < tomorrow)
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
                    a.EngineCapacity
                })
                .Distinct()
                .OrderByDescending(x => x.IssueDate)
                .Take(100)
                .ToListAsync().ConfigureAwait(false);

                // With no rows, the method returns before building the auth header or URL, and no
                // completion log is written.
                if (!records.Any())
                {
                    _logger.LogInformation(
                        "No AutoReg Road Worthiness records found for VIS upload. Source: {Source}, Date: {Date}",
                        "PushAutoRegRoadWorthinessToVIS",
                        today);

                    return;
                }

                _logger.LogInformation(
                    "AutoReg Road Worthiness records retrieved for VIS upload. Source: {Source}, RecordCount: {RecordCount}",
                    "PushAutoRegRoadWorthinessToVIS",
                    records.Count);

                // Trimming first keeps stray whitespace in settings from changing the hash.
                string authHeader = HashValuesExtention.CreateSHA512(_appSettings.VISBearer.Trim());
                // Plain concatenation, so any separator between base URL and method must already
                // be in one of the two values.
                string visUrl = _appSettings.VISServiceUrl + AppConstants.VISServiceMethod;

                _logger.LogInformation(
                    "VIS connection prepared. Source: {Source}, RequestUrl: {RequestUrl}",
                    "PushAutoRegRoadWorthinessToVIS",
                    visUrl);

                // Records are posted one after another, each awaited, so a slow VIS response
                // delays every later record.
                foreach (var item in records)
                {
                    // StateOfRegistration comes from settings, while the registration centre and
                    // PaymentStatus "1" are the same for every record.
                    AutoRegVehicleDetails vehicleDetails = new()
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
                        Registration_Center = "Registration Office, Example Town.",
                        ServiceType = item.TransactionTypeName,
                        PaymentStatus = "1",
                        PaymentAmount = Convert.ToString(item.Amount),
                        EngineCapacity = item.EngineCapacity,
                    };

                    _logger.LogInformation(
                        "Sending AutoReg Road Worthiness record to VIS. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, PaymentReference: {PaymentReference}",
                        item.TransactionRefNo,
                        vehicleDetails.Registration_Number,
                        vehicleDetails.PaymentReference);

                    // A null response skips the record without touching the database, so it stays
                    // unsent and can be retried by a later run in the same window.
                    var response = await _genericHttpClientHandlerService.PostAsync<AutoRegVehicleDetails, VISResponse>(visUrl, vehicleDetails, authHeader);

                    if (response is null)
                    {
                        _logger.LogError(
                            "VIS service returned a null response. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}",
                            item.TransactionRefNo,
                            vehicleDetails.Registration_Number);

                        continue;
                    }

                    _logger.LogInformation(
                        "VIS response received. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, Status: {Status}, Message: {Message}",
                        item.TransactionRefNo,
                        vehicleDetails.Registration_Number,
                        response.status,
                        response.message);

                    // This reloads every row sharing the transaction reference, including rows
                    // outside today's window or ones merged by Distinct. All of them are marked
                    // together, so none is sent twice.
                    var rtRecords = await _context.RoadTaxesRecords
                        .Where(x => x.TransactionRefNo == item.TransactionRefNo)
                        .ToListAsync();

                    if (response.status)
                    {
                        // A single timestamp is taken so all rows of one transaction record the
                        // same SentToVISOn.
                        var sentOn = DateTime.Now;

                        foreach (var r in rtRecords)
                        {
                            r.IsSentToVIS = true;
                            r.SentToVISOn = sentOn;
                            r.VISResponseMsg = response.message;
                        }

                        // Saving after each record means earlier successes stay committed even if
                        // a later record throws and ends the loop.
                        await _context.SaveChangeAsync();

                        _logger.LogInformation(
                            "AutoReg Road Worthiness transaction successfully pushed to VIS. Database updated. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, VISMessage: {VISMessage}",
                            item.TransactionRefNo,
                            vehicleDetails.Registration_Number,
                            response.message);
                    }
                    else if (string.Equals(response.message, "Transaction already Posted", StringComparison.OrdinalIgnoreCase))
                    {
                        // A case-insensitive "Transaction already Posted" reply is stored as sent,
                        // just like success, so a duplicate is not retried.
                        var sentOn = DateTime.Now;

                        foreach (var r in rtRecords)
                        {
                            r.IsSentToVIS = true;
                            r.SentToVISOn = sentOn;
                            r.VISResponseMsg = response.message;
                        }

                        await _context.SaveChangeAsync();

                        _logger.LogWarning(
                            "VIS reported that the AutoReg Road Worthiness transaction was already posted. Transaction marked as sent. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, VISMessage: {VISMessage}",
                            item.TransactionRefNo,
                            vehicleDetails.Registration_Number,
                            response.message);
                    }
                    else
                    {
                        // A rejected transaction is left unsent and keeps VISResponseMsg
                        // unchanged, so the next run in the same window will post it again.
                        _logger.LogError(
                            "VIS rejected AutoReg Road Worthiness transaction. TransactionRefNo: {TransactionRefNo}, RegistrationNumber: {RegistrationNumber}, VISMessage: {VISMessage}",
                            item.TransactionRefNo,
                            vehicleDetails.Registration_Number,
                            response.message);
                    }
                }

                // RecordCount is the number fetched, not the number VIS accepted; the per-record
                // logs above show the outcome of each one.
                _logger.LogInformation(
                    "VIS AutoReg Road Worthiness scheduler completed successfully. Source: {Source}, RecordCount: {RecordCount}, DurationMs: {DurationMs}",
                    "PushAutoRegRoadWorthinessToVIS",
                    records.Count,
                    (DateTime.Now - startTime).TotalMilliseconds);
            }
            catch (Exception ex)
            {
                // Any failure in the query, the HTTP call or a save ends the rest of the batch. It
                // is only logged here, and rows already saved stay marked.
                var error = ex.Output();

                _logger.LogError(
                    ex,
                    "Error occurred while pushing AutoReg Road Worthiness records to VIS. Source: {Source}, Error: {ErrorMessage}",
                    "PushAutoRegRoadWorthinessToVIS",
                    error);
            }
        }
    }
}
