/*
 * Two queries over collection data: one lists collection records whose stored balance disagrees
 * with amount minus amount used, and the other runs an external integration and, when the reply
 * counts as success, returns the payment details found by the request's guid.
 */
using Application;
using Application.Dtos;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Queries;
using Microsoft.Extensions.Logging;
using Infrastructure.Shared;
using Application.Models;
using Application.Interfaces;
using Application.Interfaces.Services.ETL;
using Application.Services.ETL;

namespace Infrastructure.Persistence.Repositories
{
    public partial class EntityManagerAsync : IEntityManager
    {
        #region Other Asynchronous Methods
        /// <summary>
        /// Returns the collection records whose Balance is not Amount less AmountUsed, narrowed to
        /// the request's payment reference when it names one.
        /// </summary>
        public async Task<List<CollectionSearchResponseDto>> GetBadBalancesOnAccountCollectionAsync(VerifyPaymentQuery request)
        {
            // Both filters and the projection form one query, so only the five projected fields
            // are read. Example: with Amount 100 and AmountUsed 30 the expected Balance is 70, so
            // a row with Balance 60 is returned.
            return await _context.CollectionReports
                .Where(x => string.IsNullOrEmpty(request.PaymentRefNumber) || x.PaymentRefNumber == request.PaymentRefNumber)
                .Where(x => x.Balance != x.Amount - x.AmountUsed)
                .Select(x => new CollectionSearchResponseDto
                {
                    PaymentRefNumber = x.PaymentRefNumber,
                    PayerName = x.PayerName,
                    Amount = x.Amount,
                    AmountUsed = x.AmountUsed,
                    Balance = x.Balance
                })
                .ToListAsync();
        }

        public async Task<Response<List<PaymentDetails>>> UpdateCollectionReceitasPaymentDebtByFailrity(VerifyPaymentQuery request,
            CancellationToken cancellationToken)
        {
            try
            {
                string integrationReply = await _integrationsManager.ExecuteAsync(request);
                // Success means the reply contains the text 200 anywhere; no status code is
                // parsed.
                if (integrationReply.Contains("200"))
                {
                    return await GetReceitasDebtsPaymentByGuidAsync(request.guid);
                }
                else
                {
                    // On failure the payload is null and the success flag is false, with no
                    // exception thrown.
                    return new Response<List<PaymentDetails>>(null, false, "An error has occurred in oeration. Verify on SoftExpert");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
