namespace Application.Models
{
    /// <summary>
    /// A debt payment line of an integration request, stored under the request's guid.
    /// </summary>
    public class PaymentDetails
    {
        public int Id { get; set; }
        public string Guid { get; set; }
        public string PaymentRefNumber { get; set; }
        public decimal Amount { get; set; }
        public DateTime PaymentDate { get; set; }
    }
}
