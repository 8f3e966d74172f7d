/*
 * Tests IEntityManager's payment-notification handling end to end. Each test starts its own
 * BackEndHost with the reference data seeded, sends records built by Record and Batch, and checks
 * both the returned codes and what reached the database, read through a fresh context. Codes
 * reduces a response to one sorted, comma-joined list of status codes per payment reference. The
 * expected codes come from each scenario, for example 101 for a bad merchant, 102 for an inactive
 * provider and 103 for a count mismatch.
 */
using Application.Interfaces;
using Application.Models.Collections;
using Application.PaymentNotificationResponses;
using Domain.Entities.Webhook;
using Infrastructure.Shared.Helpers;

namespace BackEnd.Tests;

public class CollectionNotificationTests
{
    /// <summary>
    /// Each record is valid against SeedReferenceData and pays 500 against INV1001 unless
    /// assessmentNo is given. Tests change a single field to provoke a single error.
    /// </summary>
    private static CollectionReportsRequest Record(string reference, string receipt, string assessmentNo = "INV1001") => new()
    {
        AgencyCode = "AG01",
        RevenueCode = "RV01",
        BankCode = "058",
        BranchCode = "058001",
        PaymentRefNumber = reference,
        ReceiptNo = receipt,
        PaymentDate = new DateTime(2026, 3, 2),
        AmountPaid = 500m,
        PayerName = "Ada Obi",
        AssessmentNo = assessmentNo
    };

    /// <summary>
    /// CollectionReportCount is set to the real number of records, so the count check passes unless
    /// a test changes it afterwards.
    /// </summary>
    private static CollectionReportInput Batch(string provider, params CollectionReportsRequest[] records) => new()
    {
        MerchantCode = "XYZ",
        ColProviderCode = provider,
        CollectionReportCount = records.Length,
        CollectionReports = records.ToList()
    };

    /// <summary>
    /// The caller owns the returned host and disposes it with await using.
    /// </summary>
    private static async Task<(BackEndHost Host, IEntityManager EntityManager)> StartAsync(object invoices = null)
    {
        var host = await BackEndHost.StartAsync(invoices);
        host.SeedReferenceData();
        return (host, host.Get<IEntityManager>());
    }

    /// <summary>
    /// Groups by PaymentRefNumber because a reference can appear more than once. Sorting the codes
    /// makes the string independent of record order: two B-3 records refused with 104 each give
    /// "104,104".
    /// </summary>
    private static Dictionary<string, string> Codes(MiLibResponseStatusEntity<CollectionReportOutput> response) =>
        response.ResponseObject.CollectionReports.GroupBy(x => x.PaymentRefNumber).ToDictionary(g => g.Key, g => string.Join(",", g.Select(x => x.StatusCode).Order()));

    [Fact]
    public async Task ProcessCollectionNotification_stores_the_good_records_and_reports_the_others()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var unknownAgency = Record("B-4", "R-4");
        unknownAgency.AgencyCode = "NOPE";

        // B-3 appears twice with different receipts, so both copies are refused with 104. B-4's
        // unknown agency gives 105, and B-1 and B-2 pass. One bad record makes Status false, yet
        // the good records are still stored.
        var response = await entityManager.ProcessCollectionNotification(
            Batch("BANK01", Record("B-1", "R-1"), Record("B-2", "R-2"), Record("B-3", "R-3"), Record("B-3", "R-3b"), unknownAgency), CancellationToken.None);

        Assert.False(response.Status);
        Assert.Equal(new Dictionary<string, string> { ["B-1"] = "00", ["B-2"] = "00", ["B-3"] = "104,104", ["B-4"] = "105" }, Codes(response));
        // The response echoes each stored record, including the 500 that Record sets.
        Assert.Equal(500m, response.ResponseObject.CollectionReports.First(x => x.PaymentRefNumber == "B-1").CollectionReport.AmountPaid);
        using var context = host.NewContext();
        Assert.Equal(new[] { "B-1", "B-2" }, context.CollectionReports.Select(x => x.PaymentRefNumber).OrderBy(x => x));
        // The stored report carries the agency name looked up from AG01's seeded row, not only the
        // code.
        Assert.Equal("Board of Revenue", context.CollectionReports.First().AgencyName);
        Assert.Equal(5, context.CollectionValidationErrors.Count(x => x.Indicator == "REF"));
    }

    [Fact]
    public async Task The_enqueued_jobs_notify_the_webhook_subscribers_and_reconcile_the_restriction_log()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        // DestinationUrl plus EndPointName gives the stub path /webhook/collections, which the
        // stub answers with 200.
        host.Seed(new WebhookSubscription { Id = Guid.NewGuid(), EventType = AppConstants.CollectionNotificationEventType, DestinationUrl = host.StubUrl + "/webhook", EndPointName = "collections", IsActive = true, CreatedAt = DateTime.UtcNow });

        // BANK02 requires restriction checks, and both records carry INV1001, so the batch passes.
        // The assertions below test the effects of the enqueued jobs, so those jobs are run first.
        var response = await entityManager.ProcessCollectionNotification(Batch("BANK02", Record("W-1", "R-1"), Record("W-2", "R-2")), CancellationToken.None);
        await host.RunEnqueuedJobsAsync();

        Assert.True(response.Status);
        using var context = host.NewContext();
        Assert.Equal(new[] { "W-1", "W-2" }, context.WebhookOutboxes.Select(x => x.EntityIdentifier).OrderBy(x => x));
        // Each outbox row must be delivered with HTTP 200 and hold its own record's reference in
        // its JSON payload.
        Assert.All(context.WebhookOutboxes, x => Assert.Equal((OutboxStatus.Delivered, 200, true), (x.Status, x.ResponseStatusCode, x.Success)));
        Assert.All(context.WebhookOutboxes, x => Assert.Contains($"\"PaymentRefNumber\":\"{x.EntityIdentifier}\"", x.Payload));
        // One delivery per record reaches the stub, so two in all.
        Assert.Equal(2, host.Stub.Received.Count(r => r.Path == "/webhook/collections"));
        // Both restriction log rows must end up successful and flagged for notification.
        Assert.All(context.CollectionRestrictionValidationLogs, x => Assert.Equal((true, (bool?)true), (x.Success, x.UseForNotification)));
        Assert.Equal(2, context.CollectionRestrictionValidationLogs.Count());
    }

    /// <summary>
    /// NOPE is unknown and records one MERCHANT error, while OLD exists but is inactive and records
    /// none. Both cases answer 101.
    /// </summary>
    [Theory]
    [InlineData("NOPE", 1)]
    [InlineData("OLD", 0)]
    public async Task An_unknown_or_inactive_merchant_is_refused(string merchantCode, int recordedErrors)
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var batch = Batch("BANK01", Record("M-1", "R-1"));
        batch.MerchantCode = merchantCode;

        var response = await entityManager.ProcessCollectionNotification(batch, CancellationToken.None);

        Assert.Equal(("101", false), (response.StatusCode, response.Status));
        using var context = host.NewContext();
        Assert.Empty(context.CollectionReports);
        Assert.Equal(recordedErrors, context.CollectionValidationErrors.Count(x => x.Indicator == "MERCHANT"));
    }

    [Fact]
    public async Task An_inactive_provider_is_refused()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;

        // BANK03 is seeded inactive, so nothing in the batch is stored.
        var response = await entityManager.ProcessCollectionNotification(Batch("BANK03", Record("P-1", "R-1")), CancellationToken.None);

        Assert.Equal("102", response.StatusCode);
        using var context = host.NewContext();
        Assert.Empty(context.CollectionReports);
    }

    [Fact]
    public async Task A_count_mismatch_is_recorded_and_nothing_is_stored()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var batch = Batch("BANK01", Record("C-1", "R-1"));
        // Declares three records for a batch of one. The batch is refused with 103 before anything
        // is stored, and the recorded message names both counts.
        batch.CollectionReportCount = 3;

        var response = await entityManager.ProcessCollectionNotification(batch, CancellationToken.None);

        Assert.Equal(("103", "Inconsistent payment record(s) count"), (response.StatusCode, response.StatusMessage));
        using var context = host.NewContext();
        Assert.Empty(context.CollectionReports);
        Assert.Contains("count 3 to item count 1", Assert.Single(context.CollectionValidationErrors).ErrorMessage);
    }

    [Fact]
    public async Task CollectionCountError_records_the_error_and_returns_its_code()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        var batch = Batch("BANK01", Record("C-1", "R-1"));
        batch.CollectionReportCount = 2;

        // CollectionCountError is called directly here. It records a COUNT error and answers 111,
        // unlike the 103 that ProcessCollectionNotification returns for a mismatch.
        var response = entityManager.CollectionCountError(batch);

        Assert.Equal("111", response.StatusCode);
        Assert.Contains("recorded for merchant XYZ", response.StatusMessage);
        using var context = host.NewContext();
        Assert.Equal("COUNT", Assert.Single(context.CollectionValidationErrors).Indicator);
    }

    [Fact]
    public async Task Records_sharing_a_receipt_are_refused_as_duplicates()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;

        // D-1 and D-2 share receipt SAME, so both are refused, not only the second one, while D-3
        // passes. Three REC errors are recorded for the three records.
        var response = await entityManager.ProcessCollectionNotification(Batch("BANK01", Record("D-1", "SAME"), Record("D-2", "SAME"), Record("D-3", "R-3")), CancellationToken.None);

        Assert.Equal(new Dictionary<string, string> { ["D-1"] = "104", ["D-2"] = "104", ["D-3"] = "00" }, Codes(response));
        using var context = host.NewContext();
        Assert.Equal("D-3", Assert.Single(context.CollectionReports).PaymentRefNumber);
        Assert.Equal(3, context.CollectionValidationErrors.Count(x => x.Indicator == "REC"));
    }

    [Fact]
    public async Task A_restricted_provider_refuses_a_record_without_payment_code()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;

        // X-2 and X-3 have no assessment number, which BANK02 requires, so they get 106. X-3's two
        // copies also repeat a reference, so they yield three codes, two 104 and one 106: one
        // reference can be reported more than once.
        var response = await entityManager.ProcessCollectionNotification(Batch("BANK02", Record("X-1", "R-1"), Record("X-2", "R-2", assessmentNo: null),
            Record("X-3", "R-3", assessmentNo: null), Record("X-3", "R-4", assessmentNo: null)), CancellationToken.None);

        Assert.False(response.Status);
        Assert.Equal(new Dictionary<string, string> { ["X-1"] = "00", ["X-2"] = "106", ["X-3"] = "104,104,106" }, Codes(response));
        using var context = host.NewContext();
        Assert.Equal("X-1", Assert.Single(context.CollectionReports).PaymentRefNumber);
    }

    [Fact]
    public async Task An_invoice_amount_that_differs_from_the_assessment_is_refused()
    {
        // The stub knows INV1001 at 25000, while the batch claims 999.
        var (host, entityManager) = await StartAsync(new { Invoices = new[] { new { InvoiceNo = "INV1001", Amount = 25000m } } });
        await using var _ = host;
        var batch = Batch("BANK01", Record("I-1", "R-1"));
        // The amount compared is the batch's AmountPaid of 999, not the record's 500, as the
        // message shows.
        batch.AssessmentNo = "INV1001";
        batch.AmountPaid = 999m;

        var response = await entityManager.ProcessCollectionNotification(batch, CancellationToken.None);

        Assert.False(response.Status);
        // The pattern accepts 25000 with or without trailing decimal zeros, since a decimal prints
        // the scale it holds.
        Assert.Matches("^The assessment amount 25000(\\.0+)? is not equal to anount you are trying to pay 999$", response.StatusMessage);
        using var context = host.NewContext();
        Assert.Empty(context.CollectionReports);
    }

    [Fact]
    public async Task A_null_batch_is_recorded_and_answered_with_an_error()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;

        // A null batch doesn't throw: it records a NULL error and answers 104.
        var response = await entityManager.ProcessCollectionNotification(null, CancellationToken.None);

        Assert.Equal(("104", "Empty payment notification batch recorded"), (response.StatusCode, response.StatusMessage));
        using var context = host.NewContext();
        Assert.Equal("NULL", Assert.Single(context.CollectionValidationErrors).Indicator);
    }

    [Fact]
    public async Task ValidatePaymentNotificationRestriction_fails_the_batch_when_a_record_fails_and_logs_the_passed_ones()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        // On the restricted BANK02, V-1 carries a payment code and V-2 has none. V-2 fails with
        // 106, and that fails the whole response. After the jobs run, only V-1 has a log row, and
        // it has Success false.
        var request = new CollectionValidationRequest
        {
            MerchantCode = "XYZ",
            ColProviderCode = "BANK02",
            CollectionReportValidationCount = 2,
            CollectionReportValidationRequests = new()
            {
                new() { PaymentRefNumber = "V-1", PaymentCode = "INV1001", Amount = 100m },
                new() { PaymentRefNumber = "V-2", PaymentCode = null, Amount = 100m }
            }
        };

        var response = await entityManager.ValidatePaymentNotificationRestriction(request, CancellationToken.None);
        await host.RunEnqueuedJobsAsync();

        Assert.False(response.Status);
        Assert.Equal(new Dictionary<string, string> { ["V-1"] = "00", ["V-2"] = "106" }, Codes(response));
        using var context = host.NewContext();
        var log = Assert.Single(context.CollectionRestrictionValidationLogs);
        Assert.Equal(("V-1", false), (log.PaymentRefNumber, log.Success));
    }

    [Fact]
    public async Task ValidatePaymentNotificationRestriction_refuses_a_count_mismatch_and_duplicate_references()
    {
        var (host, entityManager) = await StartAsync();
        await using var _ = host;
        // No merchant code is set. The same request is sent twice: first with the matching count
        // of 2, where the repeated V-1 gets 109 on both copies, then with a count of 3, which
        // answers 111 with no per-record results.
        var request = new CollectionValidationRequest
        {
            ColProviderCode = "BANK01",
            CollectionReportValidationCount = 2,
            CollectionReportValidationRequests = new() { new() { PaymentRefNumber = "V-1" }, new() { PaymentRefNumber = "V-1" } }
        };

        var duplicates = await entityManager.ValidatePaymentNotificationRestriction(request, CancellationToken.None);
        request.CollectionReportValidationCount = 3;
        var mismatch = await entityManager.ValidatePaymentNotificationRestriction(request, CancellationToken.None);

        Assert.Equal(new Dictionary<string, string> { ["V-1"] = "109,109" }, Codes(duplicates));
        Assert.Equal("111", mismatch.StatusCode);
        Assert.Empty(mismatch.ResponseObject.CollectionReports);
    }
}
