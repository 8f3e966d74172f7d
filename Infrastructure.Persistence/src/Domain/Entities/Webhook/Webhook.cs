/*
 * Holds the webhook entities. A subscription ties an event type to a destination URL and an
 * endpoint name. An outbox row records one queued delivery, with its payload, the reply and the
 * outcome. WebhookDispatcher loads the Pending rows of an event type and posts to each row's
 * DestinationUrl. It then sets Status, Success, the reply fields and RetryCount on the row.
 */
namespace Domain.Entities.Webhook
{
    /// <summary>
    /// The dispatcher selects only Pending rows, so rows it has set to Delivered or Failed are not
    /// posted again by it.
    /// </summary>
    public enum OutboxStatus
    {
        Pending,
        Delivered,
        Failed
    }

    public enum OutboxAction
    {
        FirstTimePost
    }

    public class WebhookSubscription
    {
        public Guid Id { get; set; }
        public string EventType { get; set; }
        public string DestinationUrl { get; set; }
        public string EndPointName { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class WebhookOutbox
    {
        public Guid Id { get; set; }
        public Guid WebhookSubscriptionId { get; set; }
        public string EventType { get; set; }
        public string EntityIdentifier { get; set; }
        public string DestinationUrl { get; set; }
        public string Payload { get; set; }
        public int RetryCount { get; set; }
        /// <summary>
        /// Stays null when the post throws before any reply arrives.
        /// </summary>
        public int? ResponseStatusCode { get; set; }
        public string ResponseJson { get; set; }
        public OutboxStatus Status { get; set; }
        public OutboxAction Action { get; set; }
        /// <summary>
        /// Null until a delivery attempt has been made; it is true only for a success status code.
        /// </summary>
        public bool? Success { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? NextAttemptTime { get; set; }
        public string ErrorMessage { get; set; }
    }
}
