/*
 * Sends a payload of any type under a named event type; the call can be cancelled.
 */
namespace Application.Interfaces.Webhook
{
    public interface IWebhookDispatcher
    {
        Task ImmediateDispatchedAsync<T>(string eventType, T payload, CancellationToken cancellationToken = default);
    }
}
