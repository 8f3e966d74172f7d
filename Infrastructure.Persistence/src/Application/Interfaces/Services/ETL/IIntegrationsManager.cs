/*
 * Contract for posting a VerifyPaymentQuery and getting back a reply string.
 */
using Application.Queries;

namespace Application.Interfaces.Services.ETL
{
    public interface IIntegrationsManager
    {
        Task<string> ExecuteAsync(VerifyPaymentQuery request);
    }
}
