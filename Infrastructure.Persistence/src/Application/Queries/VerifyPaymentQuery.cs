/*
 * Names a payment by guid and reference; IntegrationsManager posts it as JSON.
 */
namespace Application.Queries
{
    public class VerifyPaymentQuery
    {
        public string guid { get; set; }
        public string PaymentRefNumber { get; set; }
    }
}
