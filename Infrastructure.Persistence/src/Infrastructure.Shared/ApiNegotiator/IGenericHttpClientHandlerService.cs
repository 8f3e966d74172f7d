/*
 * Declares a generic HTTP helper: post a typed body and read a typed reply, or get a typed reply.
 */
namespace Infrastructure.Shared.ApiNegotiator
{
    public interface IGenericHttpClientHandlerService
    {
        Task<TRes> PostAsync<TReq, TRes>(string url, TReq body, string token = "", Dictionary<string, string> headers = null);
        Task<TRes> GetAsync<TRes>(string url);
    }
}
