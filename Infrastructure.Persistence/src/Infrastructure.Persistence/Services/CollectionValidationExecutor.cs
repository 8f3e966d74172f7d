/*
 * Validates one collection record against the reference tables and, when it passes, builds the
 * CollectionReport to store. The four code lookups always run first. The first unknown code, or a
 * payment reference already stored, returns a failed result with no entity. Otherwise the request
 * is mapped through CollectionReportsDto. The merchant, provider, the looked-up ids and names,
 * Balance and CreatedDate are then filled in, and the entity is returned inside a success result.
 */
using Application.Dtos;
using Application.Enums;
using Application.Interfaces;
using Application.Models.Collections;
using Application.PaymentNotificationResponses;
using AutoMapper;
using Domain.Entities;
using Infrastructure.Persistence.Contexts;
using Infrastructure.Shared.Helpers;

namespace Infrastructure.Persistence.Services
{
    /// <summary>
    /// Checks one record of a batch the way ProcessPaymentNotification does (agency, revenue,
    /// bank and branch codes; reference not yet stored) and builds its collection entity.
    /// </summary>
    public class CollectionValidationExecutor : ICollectionValidationExecutor
    {
        private readonly ApplicationDbContext _context;
        private readonly IMapper _mapper;

        public CollectionValidationExecutor(ApplicationDbContext context, IMapper mapper)
        {
            _context = context;
            _mapper = mapper;
        }

        /// <remarks>
        /// The caller starts every record's validation at once (Task.WhenAll) over one scoped
        /// context, so the queries here are synchronous and the calls never overlap.
        /// </remarks>
        public Task<ResponseStatusEntity<CollectionReport>> PushToEndToEndValidation(CollectionReportsRequest report, string merchantCode, string providerCode, bool isInvoiceNoValid)
        {
            // All four lookups are made before any check, so every call issues four queries. A
            // code with no row gives null.
            var agency = _context.CollectionAgencys.FirstOrDefault(x => x.AgencyCode == report.AgencyCode);
            var revenue = _context.CollectionRevenues.FirstOrDefault(x => x.RevenueCode == report.RevenueCode);
            var bank = _context.CollectionBanks.FirstOrDefault(x => x.BankCode == report.BankCode);
            var bankBranch = _context.CollectionBankBranchs.FirstOrDefault(x => x.BranchCode == report.BranchCode);

            // The checks run in a fixed order and only the first missing code is reported. For
            // example, with a known agency but unknown revenue and bank codes, the message names
            // the revenue code.
            string error = agency == null ? $"Unknown Agency Code Detected for Agency Code : {report.AgencyCode}"
                : revenue == null ? $"Unknown Revenue Code Detected for Revenue Code : {report.RevenueCode}"
                : bank == null ? $"Unknown Bank Code Detected for Bank Code : {report.BankCode}"
                : bankBranch == null ? $"Unknown Branch Code Detected for Branch Code : {report.BranchCode}"
                : null;
            if (error != null)
            {
                return Task.FromResult(Failed(report, ErrorCodeEnum.UnknownCode, error));
            }
            // Only stored rows are checked, so two records of one batch with the same reference
            // both pass here.
            if (_context.CollectionReports.Any(x => x.PaymentRefNumber == report.PaymentRefNumber))
            {
                return Task.FromResult(Failed(report, ErrorCodeEnum.Duplicate, "Duplicated Payment Ref. No. Detected. : " + report.PaymentRefNumber));
            }

            // Mapped in two steps, request to CollectionReportsDto and then to CollectionReport,
            // using GeneralProfile's maps. The lines below then overwrite the fields that come
            // from the lookups.
            var collectionReport = _mapper.Map<CollectionReport>(_mapper.Map<CollectionReportsDto>(report));
            collectionReport.MerchantCode = merchantCode;
            collectionReport.ColProviderCode = providerCode;
            collectionReport.RevenueId = revenue.RevenueId;
            collectionReport.RevenueName = revenue.RevenueName;
            collectionReport.AgencyId = agency.AgencyId;
            collectionReport.AgencyName = agency.AgencyName;
            collectionReport.BankName = bank.BankName;
            collectionReport.BranchId = bankBranch.BranchId;
            collectionReport.BranchName = bankBranch.BranchName;
            // A new record starts fully unpaid: an Amount of 5000 gives a Balance of 5000.
            collectionReport.Balance = collectionReport.Amount;
            collectionReport.CreatedDate = DateTime.Now;

            var success = CollectionErrorCodes.GetErrorCode(ErrorCodeEnum.Success);
            return Task.FromResult(new ResponseStatusEntity<CollectionReport>
            {
                Status = true,
                StatusCode = success.StatusCode,
                StatusMessage = success.StatusDescription,
                ErrorCodeEnum = ErrorCodeEnum.Success,
                PaymentRefNumber = report.PaymentRefNumber,
                ResponseObject = collectionReport
            });
        }

        /// <summary>
        /// ResponseObject is left null on failure, so callers must check Status before reading it.
        /// </summary>
        private static ResponseStatusEntity<CollectionReport> Failed(CollectionReportsRequest report, ErrorCodeEnum errorCode, string message)
        {
            return new ResponseStatusEntity<CollectionReport>
            {
                Status = false,
                StatusCode = CollectionErrorCodes.GetErrorCode(errorCode).StatusCode,
                StatusMessage = message,
                ErrorCodeEnum = errorCode,
                PaymentRefNumber = report.PaymentRefNumber
            };
        }
    }
}
