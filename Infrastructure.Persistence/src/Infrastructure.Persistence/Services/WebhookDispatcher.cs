/*
 * Delivers one payload to every pending outbox row of an event type and records the outcome. The
 * payload is serialised to JSON once and stored on each row. It is posted to each row's
 * DestinationUrl in turn. The status code, reply body, success flag and error text are written
 * back to the row. The row becomes Delivered or Failed, and all rows are saved together after the
 * loop.
 */
using System.Text;
using Application.Interfaces.Webhook;
using Domain.Entities.Webhook;
using Infrastructure.Persistence.Contexts;
using Infrastructure.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Infrastructure.Persistence.Services
{
    /// <summary>
    /// Posts a payload to every pending outbox row of an event and records the reply on the row.
    /// </summary>
    public class WebhookDispatcher : IWebhookDispatcher
    {
        private readonly ApplicationDbContext _context;
        private readonly HttpClient _httpClient;

        public WebhookDispatcher(ApplicationDbContext context, HttpClient httpClient)
        {
            _context = context;
            _httpClient = httpClient;
        }

        public async Task ImmediateDispatchedAsync<T>(string eventType, T payload, CancellationToken cancellationToken = default)
        {
            // Serialised once with Newtonsoft.Json; every row of this call receives the same JSON
            // text, replacing any Payload it held.
            var payloadJson = JsonConvert.SerializeObject(payload);
            // Rows are matched only on event type and Pending status, not on subscription, entity
            // or NextAttemptTime.
            var outboxRows = await _context.WebhookOutboxes.Where(o => o.EventType == eventType && o.Status == OutboxStatus.Pending).ToListAsync(cancellationToken);
            foreach (var outbox in outboxRows)
            {
                outbox.Payload = payloadJson;
                try
                {
                    // Posts are awaited one after another. The response is disposed at the end of
                    // this block, after its body has been read.
                    using var response = await _httpClient.PostAsync(outbox.DestinationUrl, new StringContent(payloadJson, Encoding.UTF8, "application/json"), cancellationToken);
                    outbox.ResponseStatusCode = (int)response.StatusCode;
                    outbox.ResponseJson = await response.Content.ReadAsStringAsync(cancellationToken);
                    outbox.Success = response.IsSuccessStatusCode;
                    // A non-success reply keeps its status code and body and stores the reason
                    // phrase as the error.
                    outbox.ErrorMessage = response.IsSuccessStatusCode ? null : response.ReasonPhrase;
                }
                catch (Exception ex)
                {
                    // A thrown exception leaves ResponseStatusCode and ResponseJson as they were
                    // and stores the exception chain.
                    outbox.Success = false;
                    outbox.ErrorMessage = ex.Output();
                }
                // Success is set on both paths above, so the row always leaves Pending here and
                // will not be picked up by a later call.
                outbox.Status = outbox.Success == true ? OutboxStatus.Delivered : OutboxStatus.Failed;
                // Only a failed attempt increments the count: a row at 2 that fails again becomes
                // 3.
                outbox.RetryCount += outbox.Success == true ? 0 : 1;
            }
            await _context.SaveChangeAsync(cancellationToken);
        }
    }
}
