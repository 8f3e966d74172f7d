/*
 * Carries one payment reference's normalised payer name and UTIN; NormalisedDate is nullable here,
 * but CollectionReportNormalisation requires one.
 */
namespace Application.Dtos.Collection
{
    public class CollectionReportNormalisationDto
    {
        public string PaymentRefNumber { get; set; }
        public string PayerName { get; set; }
        public string PayerUtin { get; set; }
        public string NormalisedBy { get; set; }
        public DateTime? NormalisedDate { get; set; }
        public string PlatformCode { get; set; }
    }
}
