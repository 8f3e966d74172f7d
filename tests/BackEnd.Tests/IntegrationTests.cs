/*
 * Tests IEntityManager payment verification and bad-balance listing against a started BackEndHost.
 * Verification is expected to send the guid to the stubbed integration at
 * /integration/verify-payment and return the seeded payment lines for that guid, or fail with no
 * data when the integration refuses it. The bad-balance query lists CollectionReport rows whose
 * Balance is not Amount minus AmountUsed, optionally narrowed to one reference.
 */
using Application.Interfaces;
using Application.Models;
using Application.Queries;
using Domain.Entities;

namespace BackEnd.Tests;

public class IntegrationTests
{
    /// <summary>
    /// Only this guid is listed as verified when the host starts, and two of the three seeded
    /// payment lines carry it.
    /// </summary>
    private const string KnownGuid = "7d0f6c1e-4a53-4e0b-9b1c-3f5e8a1d2c4b";

    private static async Task<(BackEndHost Host, IEntityManager EntityManager)> StartAsync()
    {
        // The anonymous object tells the host's stub which guids to answer as verified;
        // "other-guid" is not in the list, and the refusal test relies on that.
        var host = await BackEndHost.StartAsync(new { VerifiedPaymentGuids = new[] { KnownGuid } });
        host.Seed(new PaymentDetails { Guid = KnownGuid, PaymentRefNumber = "P-1", Amount = 10m },
            new PaymentDetails { Guid = KnownGuid, PaymentRefNumber = "P-2", Amount = 20m },
            new PaymentDetails { Guid = "other-guid", PaymentRefNumber = "P-3", Amount = 30m });
        return (host, host.Get<IEntityManager>());
    }

    [Fact]
    public async Task A_verified_guid_returns_its_payment_lines()
    {
        var (host, entityManager) = await StartAsync();
        // The host is bound to a discard with await using so it is disposed after the assertions
        // run.
        await using var _ = host;

        var result = await entityManager.UpdateCollectionReceitasPaymentDebtByFailrity(new VerifyPaymentQuery { guid = KnownGuid }, CancellationToken.None);

        Assert.True(result.Succeeded);
        // P-3 has a different guid, so only P-1 and P-2 come back; sorting keeps the check
        // independent of query order.
        Assert.Equal(new[] { "P-1", "P-2" }, result.Data.Select(x => x.PaymentRefNumber).OrderBy(x => x));
        // Confirms that the guid was actually posted to the integration rather than only read from
        // the database.
        Assert.Contains(host.Stub.Received, r => r.Path == "/integration/verify-payment" && r.Body.Contains(KnownGuid));
    }

    [Fact]
    public async Task A_guid_the_integration_refuses_returns_the_failed_response()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;

        var result = await entityManager.UpdateCollectionReceitasPaymentDebtByFailrity(new VerifyPaymentQuery { guid = "other-guid" }, CancellationToken.None);

        Assert.False(result.Succeeded);
        // A refused guid yields no data at all, even though P-3 exists for it locally.
        Assert.Null(result.Data);
    }

    [Fact]
    public async Task GetBadBalancesOnAccountCollectionAsync_lists_records_whose_balance_does_not_add_up()
    {
        await using var host = await BackEndHost.StartAsync();
        // Balance is expected to equal Amount - AmountUsed: GOOD-1 gives 100 - 40 = 60 and
        // matches; BAD-1 also gives 60 but stores 75; BAD-2 gives 50 but stores 0.
        host.Seed(new CollectionReport { PaymentRefNumber = "GOOD-1", Amount = 100m, AmountUsed = 40m, Balance = 60m },
            new CollectionReport { PaymentRefNumber = "BAD-1", Amount = 100m, AmountUsed = 40m, Balance = 75m },
            new CollectionReport { PaymentRefNumber = "BAD-2", Amount = 50m, AmountUsed = 0m, Balance = 0m });
        var entityManager = host.Get<IEntityManager>();

        // With no PaymentRefNumber every record is checked; setting one narrows the result to that
        // reference, and a consistent reference yields an empty list.
        var all = await entityManager.GetBadBalancesOnAccountCollectionAsync(new VerifyPaymentQuery());
        var narrowed = await entityManager.GetBadBalancesOnAccountCollectionAsync(new VerifyPaymentQuery { PaymentRefNumber = "BAD-2" });
        var consistent = await entityManager.GetBadBalancesOnAccountCollectionAsync(new VerifyPaymentQuery { PaymentRefNumber = "GOOD-1" });

        Assert.Equal(new[] { "BAD-1", "BAD-2" }, all.Select(x => x.PaymentRefNumber).OrderBy(x => x));
        // The stored, inconsistent balance is returned as is, not recomputed.
        Assert.Equal(75m, all.Single(x => x.PaymentRefNumber == "BAD-1").Balance);
        Assert.Equal("BAD-2", Assert.Single(narrowed).PaymentRefNumber);
        Assert.Empty(consistent);
    }
}
