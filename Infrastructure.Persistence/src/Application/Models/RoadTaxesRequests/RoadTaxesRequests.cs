/*
 * Shapes for the road-tax exchange with the AutoReg and VIS services: the invoice verification
 * reply with its product lines, vehicle details, the VIS reply, and a payment notification with
 * its reply. The property names keep their mixed spellings as they stand, from lower case to
 * underscores.
 */
namespace Application.Models.RoadTaxesRequests
{
    public class ValidatedAutoRegServiceResponse
    {
        /// <summary>
        /// A reply without this object leaves it null, so it must be checked before Status is read.
        /// </summary>
        public CustomerVerification customerVerification { get; set; }
    }

    /// <summary>
    /// The AutoReg invoice verification; Status is true while the invoice is still open.
    /// </summary>
    public class CustomerVerification
    {
        public bool Status { get; set; }
        public string StatusMessage { get; set; }
        public string TransactionRefNo { get; set; }
        /// <summary>
        /// The invoice total. Nothing here checks that the ProductAmount values in
        /// TransactionDetails add up to it, e.g. 5000 against lines of 3000 and 1500.
        /// </summary>
        public decimal Amount { get; set; }
        public string PayerName { get; set; }
        public string PayerPhoneNo { get; set; }
        public string PayerAddress { get; set; }
        public string VehicleType { get; set; }
        public string VehicleMake { get; set; }
        public string VehicleModel { get; set; }
        public string VehicleUse { get; set; }
        public string VehicleColor { get; set; }
        public string VehicleNo { get; set; }
        public string VehicleEngineNo { get; set; }
        public string VehicleChasisNo { get; set; }
        public string StateRegistered { get; set; }
        public string OwnersStateofResidence { get; set; }
        public string EngineCapacity { get; set; }
        /// <summary>
        /// Kept as strings, like the matching fields of RoadTaxesDto and RoadTaxesRecord, so no
        /// format is enforced.
        /// </summary>
        public string IssueDate { get; set; }
        public string ExpiryDate { get; set; }
        public string TransDate { get; set; }
        public string ProcessingPoint { get; set; }
        /// <summary>
        /// Carried as its own number and not derived from TransactionDetails, so it can differ from
        /// TransactionDetails.Count.
        /// </summary>
        public int TransactionDetailsCount { get; set; }
        /// <summary>
        /// Starts empty, so a reply that omits the field gives an empty list rather than null.
        /// </summary>
        public List<CustomerVerificationDetail> TransactionDetails { get; set; } = new();
    }

    public class CustomerVerificationDetail
    {
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public decimal ProductAmount { get; set; }
    }

    public class AutoRegVehicleDetails
    {
        public string VehicleMake { get; set; }
        public string VehicleModel { get; set; }
        public string EngineNumber { get; set; }
        public string ChassisNumber { get; set; }
        public string OwnerName { get; set; }
        public string OwnerAddress { get; set; }
        public string VehicleColor { get; set; }
        public string StateOfRegistration { get; set; }
        public string ExpiryDate { get; set; }
        public string IssueDate { get; set; }
        public string PaymentReference { get; set; }
        public string ReferenceNumber { get; set; }
        public string Registration_Number { get; set; }
        public string Owner_Phone_number { get; set; }
        public string Vehicle_Type { get; set; }
        public string Registration_Center { get; set; }
        public string ServiceType { get; set; }
        public string PaymentStatus { get; set; }
        /// <summary>
        /// Text, unlike CustomerVerification.Amount, so it must be parsed before any arithmetic.
        /// </summary>
        public string PaymentAmount { get; set; }
        public string EngineCapacity { get; set; }
    }

    public class VISResponse
    {
        /// <summary>
        /// A bool, so a reply without the field reads as false.
        /// </summary>
        public bool status { get; set; }
        public string message { get; set; }
    }

    public class RoadTaxesPaymentNotification
    {
        public string Total { get; set; }
        public string Date { get; set; }
        public string Source { get; set; }
        public string Customer_id { get; set; }
        public string PassKey { get; set; }
        public string Hash { get; set; }
        /// <summary>
        /// Every other field is a string, Total included, so amounts and dates arrive already
        /// formatted. This one is typed object, so a detail of any shape can be attached.
        /// </summary>
        public object ServicesDetails { get; set; }
    }

    public class RoadTaxesPaymentNotificationResponse
    {
        /// <summary>
        /// A string, unlike VISResponse.status, so success is judged by comparing text.
        /// </summary>
        public string statusCode { get; set; }
        public string message { get; set; }
    }
}
