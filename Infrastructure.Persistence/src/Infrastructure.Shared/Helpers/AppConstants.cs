namespace Infrastructure.Shared.Helpers
{
    /// <summary>
    /// Method paths appended to the service base URLs of AppSettings.
    /// </summary>
    public static class AppConstants
    {
        public const string AutoRegInvoiceMethod = "/autoreg/invoice";
        public const string AutoRegPaymentNotificationMethod = "/autoreg/payment-notification/";
        public const string VISServiceMethod = "/vis/vehicle";
        public const string ValidateInvoiceNoMethod = "/vis/validate-invoice";
        public const string UnSpecifyAgencyPaymentAssNormalizationMethod = "/repository/normalization";
        public const string ProcessInvoicePaymentInAssessmentRepoMethod = "/repository/invoice-payment";
        public const string ProcessPaymentAssessmentNormalizationMethod = "/payvalue/normalization";
        public const string PostPaymentInPaymentNormalizationMethod = "/payment-normalization";
        public const string IntegrationVerifyPaymentMethod = "/integration/verify-payment";

        /// <summary>Webhook event raised for each stored payment of a notification batch.</summary>
        public const string CollectionNotificationEventType = "collection.notification";
    }
}
