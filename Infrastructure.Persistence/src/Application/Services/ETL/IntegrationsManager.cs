/*
 * Forwards a payment verification query to the integration service over HTTP and returns its raw
 * reply. The settings are read once, in the constructor.
 */
using System.Text;
using Application.Interfaces.Services.ETL;
using Application.Queries;
using Infrastructure.Shared.Helpers;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Application.Services.ETL
{
    public class IntegrationsManager : IIntegrationsManager
    {
        private readonly HttpClient _httpClient;
        private readonly AppSettings _appSettings;

        public IntegrationsManager(HttpClient httpClient, IConfiguration configuration)
        {
            _httpClient = httpClient;
            _appSettings = configuration.GetSection("AppSettings").Get<AppSettings>();
        }

        /// <summary>
        /// Posts the query to the integration service and returns its reply as the HTTP status
        /// code, a space and the body.
        /// </summary>
        public async Task<string> ExecuteAsync(VerifyPaymentQuery request)
        {
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            // The base URL and the method path are joined by plain concatenation, so any slash
            // between them must come from one of the two values.
            using var response = await _httpClient.PostAsync(_appSettings.IntegrationServiceBaseUrl + AppConstants.IntegrationVerifyPaymentMethod, content);
            // Error statuses are returned rather than thrown, e.g. a 404 with body "not found"
            // gives "404 not found".
            return $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}";
        }
    }
}
