/*
 * Tests IEntityManager.ProcessPaymentNotification and SendPaymentToNormalizationDatabase. A
 * CollectionReportsRequest is checked against the host's seeded reference data, then stored as one
 * CollectionReport plus a matching CollectionReportNormalisation, with a receipt number and, when
 * none is supplied, a generated reference. An unknown code returns status -1 and a repeated
 * reference returns -2, and neither adds a record. A CollectionReportsDto passed as the second
 * argument is stored with its own values. A payment with a payer UTIN is forwarded to the bridge
 * at /payment-normalization, and the bridge's reply, or its silence, decides the status.
 */
using Application.Dtos;
using Application.Interfaces;
using Application.Models.Collections;
using Domain.Entities;

namespace BackEnd.Tests;

public class PaymentNotificationTests
{
    /// <summary>
    /// Builds a request whose codes match the seeded reference data; a null reference leaves
    /// ProcessPaymentNotification to generate one.
    /// </summary>
    private static CollectionReportsRequest Payment(string reference = null) => new()
    {
        AgencyCode = "AG01",
        RevenueCode = "RV01",
        BankCode = "058",
        BranchCode = "058001",
        ProviderCode = "BANK01",
        ChannelCode = "BRANCH",
        PaymentRefNumber = reference,
        PaymentDate = new DateTime(2026, 3, 2),
        AmountPaid = 1500m,
        PayerName = "Ada Obi"
    };

    private static async Task<(BackEndHost Host, IEntityManager EntityManager)> StartAsync()
    {
        var host = await BackEndHost.StartAsync();
        // Reference data supplies the agency, revenue, bank and branch codes the request must
        // match, and the revenue name copied onto the stored record.
        host.SeedReferenceData();
        return (host, host.Get<IEntityManager>());
    }

    [Fact]
    public async Task ProcessPaymentNotification_stores_a_payment_with_a_generated_reference_and_receipt()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var payment = Payment();
        payment.PayerUtin = "UTIN1";

        var result = await entityManager.ProcessPaymentNotification(payment);

        Assert.Equal(1, result.StatusId);
        using var context = host.NewContext();
        var stored = Assert.Single(context.CollectionReports);
        // The generated reference starts with the bank code, the ZYXIC segment and the payment
        // date as day-month-year: 2 March 2026 gives 02-03-2026.
        Assert.StartsWith("058|ZYXIC|02-03-2026|", stored.PaymentRefNumber);
        Assert.Equal(stored.PaymentRefNumber, Assert.Single(context.CollectionReportNormalisations).PaymentRefNumber);
        // Receipt numbers are RCP followed by exactly twelve digits.
        Assert.Matches("^RCP[0-9]{12}$", stored.ReceiptNo);
        Assert.Equal(1500m, stored.Amount);
        // The request carries no revenue name; this one comes from the seeded revenue RV01.
        Assert.Equal("Development Levy", stored.RevenueName);
    }

    [Theory]
    [InlineData("AgencyCode", "Unknown Agency Code")]
    [InlineData("RevenueCode", "Unknown Revenue Code")]
    [InlineData("BankCode", "Unknown Bank Code")]
    [InlineData("BranchCode", "Unknown Branch Code")]
    public async Task An_unknown_code_is_refused_and_nothing_is_stored(string property, string message)
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var payment = Payment("REF-1");
        // Reflection sets one code at a time to "NOPE", so each InlineData row tests a single
        // validation while the other codes stay valid.
        typeof(CollectionReportsRequest).GetProperty(property).SetValue(payment, "NOPE");

        var result = await entityManager.ProcessPaymentNotification(payment);

        Assert.Equal(-1, result.StatusId);
        // Contains rather than Equal, so the status message may hold more than the expected
        // phrase.
        Assert.Contains(message, result.StatusMessage);
        using var context = host.NewContext();
        Assert.Empty(context.CollectionReports);
    }

    [Fact]
    public async Task A_repeated_reference_is_reported_as_a_duplicate()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;

        var first = await entityManager.ProcessPaymentNotification(Payment("REF-1"));
        var second = await entityManager.ProcessPaymentNotification(Payment("REF-1"));

        Assert.Equal(1, first.StatusId);
        // Status -2 marks a duplicate reference, distinct from -1 for a validation failure.
        Assert.Equal(-2, second.StatusId);
        using var context = host.NewContext();
        Assert.Single(context.CollectionReports);
    }

    [Fact]
    public async Task The_dto_path_stores_the_record_as_given()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var dto = new CollectionReportsDto { PaymentRefNumber = "DTO-1", RevenueCode = "ANY", AgencyCode = "ANY", Amount = 90m, PaymentDate = new DateTime(2026, 1, 5) };

        // A null request with a DTO as the second argument takes the DTO path, which stores the
        // DTO's values unchanged, including its "ANY" codes.
        var result = await entityManager.ProcessPaymentNotification(null, dto);

        Assert.Equal(1, result.StatusId);
        using var context = host.NewContext();
        var stored = Assert.Single(context.CollectionReports);
        Assert.Equal(("DTO-1", "ANY", 90m), (stored.PaymentRefNumber, stored.RevenueCode, stored.Amount));
    }

    [Fact]
    public async Task A_paye_payment_with_a_utin_is_normalised_and_reaches_the_bridge_service()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var payment = Payment("PAYE-1");
        payment.RevenueCode = "PAYE01";
        payment.PayerUtin = "UTIN77";
        payment.ProviderCode = "ICMA";
        payment.ChannelCode = "WEB";

        var result = await entityManager.ProcessPaymentNotification(payment);

        Assert.Equal(1, result.StatusId);
        using var context = host.NewContext();
        Assert.Equal("UTIN77", Assert.Single(context.CollectionReportNormalisations).PayerUtin);
        // Both the payment reference and the UTIN must appear in the body sent to the bridge.
        Assert.Contains(host.Stub.Received, r => r.Path == "/payment-normalization" && r.Body.Contains("PAYE-1") && r.Body.Contains("UTIN77"));
    }

    [Fact]
    public async Task SendPaymentToNormalizationDatabase_reports_the_bridge_reply()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var payment = new CollectionReport { PaymentRefNumber = "PAYE-2", PayerUtin = "UTIN77", Amount = 100m, PaymentDate = DateTime.Today };

        var accepted = await entityManager.SendPaymentToNormalizationDatabase(payment);
        // Clearing the UTIN makes the second call fail with the UTIN-required message, and the new
        // reference keeps the two payments distinct.
        payment.PayerUtin = null;
        payment.PaymentRefNumber = "PAYE-3";
        var refused = await entityManager.SendPaymentToNormalizationDatabase(payment);

        Assert.Equal((1, "Record inserted into payment normalization request table successfully"), (accepted.StatusId, accepted.StatusMessage));
        Assert.Equal((-1, "Payer UTIN is required."), (refused.StatusId, refused.StatusMessage));
    }

    [Fact]
    public async Task SendPaymentToNormalizationDatabase_fails_when_the_bridge_gives_no_reply()
    {
        // The normalization base URL points at port 9 on the loopback address, so the HTTP call
        // gets no usable reply from the bridge.
        await using var host = await BackEndHost.StartAsync(settings: new() { ["AppSettings:PaymentNormalizationBaseUrl"] = "http://127.0.0.1:9" });
        var entityManager = host.Get<IEntityManager>();

        var result = await entityManager.SendPaymentToNormalizationDatabase(new CollectionReport { PaymentRefNumber = "PAYE-4", PayerUtin = "UTIN77", Amount = 100m });

        // With no reply from the bridge the status is -1, the same code returned for a missing
        // UTIN.
        Assert.Equal(-1, result.StatusId);
    }
}
