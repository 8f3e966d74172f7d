/*
 * Sends JSON requests through the one injected HttpClient and turns each answer into TRes.
 * PostAsync serializes the body to UTF-8 JSON and adds an optional Bearer token and extra headers,
 * while GetAsync sends a bare request. Both hand the message to SendAsync, which sends it, reads
 * the body and deserializes it. No exception reaches the caller: every failure is logged and comes
 * back as default(TRes), which looks the same to the caller as a JSON null body.
 */
using System.Net.Http.Headers;
using System.Text;
using Infrastructure.Shared.ApiNegotiator;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Infrastructure.Shared.Service.GenericHttpClientHandlerService
{
    /// <summary>
    /// JSON over HTTP: returns the body deserialized, or default when the call fails or the body
    /// is empty.
    /// </summary>
    public class GenericHttpClientHandlerService : IGenericHttpClientHandlerService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<GenericHttpClientHandlerService> _logger;

        public GenericHttpClientHandlerService(HttpClient httpClient, ILogger<GenericHttpClientHandlerService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// A null or empty token adds no Authorization header, and null headers count as none.
        /// TryAddWithoutValidation returns false instead of throwing on a header these request
        /// headers can't hold, such as Content-Type, so such a header is dropped without notice.
        /// </summary>
        public async Task<TRes> PostAsync<TReq, TRes>(string url, TReq body, string token = "", Dictionary<string, string> headers = null)
        {
            // The using disposes the request and its content only after SendAsync has awaited the
            // whole response.
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return await SendAsync<TRes>(request);
        }

        public async Task<TRes> GetAsync<TRes>(string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            return await SendAsync<TRes>(request);
        }

        private async Task<TRes> SendAsync<TRes>(HttpRequestMessage request)
        {
            try
            {
                using var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                // The body is read before the status is checked so that a failed call's body can
                // go into the warning.
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(content))
                {
                    _logger.LogWarning("{Method} {Url} answered {StatusCode}: {Body}", request.Method, request.RequestUri, (int)response.StatusCode, content);
                    return default;
                }
                // A body that doesn't fit TRes throws here, and the catch below turns that into
                // default as well.
                return JsonConvert.DeserializeObject<TRes>(content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Method} {Url} failed", request.Method, request.RequestUri);
                return default;
            }
        }
    }
}
