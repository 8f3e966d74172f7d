/*
 * Holds the service's configuration, all as strings: connection strings, merchant and revenue
 * codes, and the base URLs and access values for the outside services it calls.
 * IntegrationsManager binds it with GetSection("AppSettings").Get<AppSettings>(), so a key missing
 * from configuration leaves its property null.
 */
namespace Application
{
    /// <summary>
    /// Settings bound from the "AppSettings" section of the configuration.
    /// </summary>
    public class AppSettings
    {
        public string DefaultConnection { get; set; }
        public string DMPSLOGEVENTSConnection { get; set; }
        public string MerchantCode { get; set; }
        public string ReceiptPrefixValue { get; set; }
        public string PAYERevenueCode { get; set; }
        public string UnclassifiedRevenueCode { get; set; }
        public string RoadWorthenessRevenueCode { get; set; }
        /// <summary>
        /// Kept as a string, so binding never checks that it is a date. The same holds for the
        /// flags ending in Require, which accept any text.
        /// </summary>
        public string PDMSStartDate { get; set; }
        public string StateName { get; set; }
        public string PayValueServiceBaseUrl { get; set; }
        public string PaymentNormalizationBaseUrl { get; set; }
        public string AssessmentRepositoryServiceBaseUrl { get; set; }
        public string IntegrationServiceBaseUrl { get; set; }
        public string VISServiceUrl { get; set; }
        public string VISBearer { get; set; }
        public string VISNotificationRequire { get; set; }
        public string AutoRegServiceBaseUrl { get; set; }
        public string AutoRegStateCode { get; set; }
        public string AutoRegPasskey { get; set; }
        public string AutoRegSourceName { get; set; }
        public string AutoRegMerchantCode { get; set; }
        public string AutoRegPaymentNotificationRequire { get; set; }
    }
}
