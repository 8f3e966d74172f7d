using Application.Interfaces;
using Application.Models.Collections;
using Microsoft.Extensions.DependencyInjection;

namespace BackEnd.Tests;

public class PaymentNotificationTests
{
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

    [Fact]
    public async Task ProcessPaymentNotification_stores_a_payment_with_a_generated_reference_and_receipt()
    {
        await using var host = await BackEndHost.StartAsync();
        host.SeedReferenceData();
        var entityManager = host.Services.CreateScope().ServiceProvider.GetRequiredService<IEntityManager>();

        var result = await entityManager.ProcessPaymentNotification(Payment());

        Assert.Equal(1, result.StatusId);
        using var context = host.NewContext();
        var stored = Assert.Single(context.CollectionReports);
        Assert.StartsWith("058|ZYXIC|02-03-2026|", stored.PaymentRefNumber);
        Assert.Matches("^RCP[0-9]{12}$", stored.ReceiptNo);
        Assert.Equal(1500m, stored.Amount);
        Assert.Equal("Development Levy", stored.RevenueName);
    }
}
