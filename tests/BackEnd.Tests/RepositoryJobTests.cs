/*
 * Runs ServiceScheduler's repository, platform-owner and log-cleanup jobs against a host whose
 * stub serves two invoices. Unclassified payments are split into one collection per invoice item.
 * Classified payments are posted to /repository/invoice-payment and marked as updated.
 * NRS-platform payments go to /payvalue/normalization and are flagged once accepted. The two
 * delete jobs remove old restriction-validation logs and expired log events. Each test seeds rows,
 * runs one job through host.Create, then reads the results back through a fresh context and the
 * stub's received requests.
 */
using Domain.Entities;
using Infrastructure.Persistence.Services;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using WebApi.Services;

namespace BackEnd.Tests;

public class RepositoryJobTests
{
    /// <summary>
    /// Shapes an invoice item as the stub serves it; ItemPaymentCode becomes the split record's
    /// AssessmentNo.
    /// </summary>
    private static object Item(string agencyCode, string revenueCode, decimal amount, string paymentCode) =>
        new { AgencyCode = agencyCode, AgencyName = "Board of Revenue", RevenueCode = revenueCode, RevenueName = revenueCode, ItemAmount = amount, ItemPaymentCode = paymentCode, AssessedYear = "2026", PlatFormCode = "NRS" };

    /// <summary>
    /// INV1001 splits into RV01 for 15000 and RV02 for 10000, totalling its 25000; INV2001 includes
    /// an item under agency code NOPE.
    /// </summary>
    private static readonly object Invoices = new
    {
        Invoices = new object[]
        {
            new { InvoiceNo = "INV1001", Amount = 25000m, PayerName = "Ada Obi", PayerId = "UTIN1001", PayerAddress = "1 Market Road", Items = new[] { Item("AG01", "RV01", 15000m, "INV1001-1"), Item("AG01", "RV02", 10000m, "INV1001-2") } },
            new { InvoiceNo = "INV2001", Amount = 500m, PayerName = "Bola Ade", Items = new[] { Item("AG01", "RV01", 300m, "INV2001-1"), Item("NOPE", "RV01", 200m, "INV2001-2") } }
        }
    };

    private static async Task<BackEndHost> StartAsync()
    {
        var host = await BackEndHost.StartAsync(Invoices);
        host.SeedReferenceData();
        return host;
    }

    /// <summary>
    /// Defaults give an NRS payment of 25000 dated 2 March 2026; the receipt is "RCP-" plus the
    /// reference, so split receipts can be traced to their parent.
    /// </summary>
    private static CollectionReport Payment(string reference, string revenueCode, string assessmentNo, decimal amount = 25000m, string platformCode = "NRS", int day = 2) => new()
    {
        PaymentRefNumber = reference,
        RevenueCode = revenueCode,
        AssessmentNo = assessmentNo,
        Amount = amount,
        PlatformCode = platformCode,
        BankCode = "058",
        BranchCode = "058001",
        ReceiptNo = "RCP-" + reference,
        PaymentDate = new DateTime(2026, 3, day),
        CreatedDate = new DateTime(2026, 3, 2)
    };

    [Fact]
    public async Task PushUnSpecifyAgencyPaymentDetailsToRepository_splits_a_payment_into_one_collection_per_item()
    {
        await using var host = await StartAsync();
        host.Seed(Payment("U-1", "UNCLASSIFIED", "INV1001"));

        await host.Create<ServiceScheduler>().PushUnSpecifyAgencyPaymentDetailsToRepository();

        using var context = host.NewContext();
        var records = context.CollectionReports.OrderBy(x => x.Id).ToList();
        // The parent keeps its reference and each item appends "|<n>M" in item order, so INV1001's
        // two items give U-1|1M and U-1|2M.
        Assert.Equal(new[] { "U-1", "U-1|1M", "U-1|2M" }, records.Select(x => x.PaymentRefNumber));
        // The parent is flagged as split and repository-updated. The first child takes the item's
        // revenue code, amount and payment code, the parent's receipt with the same |1M suffix,
        // and the invoice's PayerId as UTIN.
        Assert.Equal((true, (bool?)true), (records[0].IsSplitted == true, records[0].IsRepositoryUpdate));
        Assert.Equal(("RV01", 15000m, "INV1001-1", "RCP-U-1|1M", "UTIN1001"), (records[1].RevenueCode, records[1].Amount, records[1].AssessmentNo, records[1].ReceiptNo, records[1].PayerUtin));
        Assert.Equal(("RV02", 10000m), (records[2].RevenueCode, records[2].Amount));
    }

    [Fact]
    public async Task A_split_with_an_unknown_agency_code_or_an_unknown_invoice_stores_nothing()
    {
        await using var host = await StartAsync();
        // U-2's invoice has an item with an unknown agency, U-3's invoice does not exist, and U-4
        // has an empty assessment number.
        host.Seed(Payment("U-2", "UNCLASSIFIED", "INV2001"), Payment("U-3", "UNCLASSIFIED", "INV9999"), Payment("U-4", "UNCLASSIFIED", ""));

        await host.Create<ServiceScheduler>().PushUnSpecifyAgencyPaymentDetailsToRepository();

        using var context = host.NewContext();
        Assert.Equal(new[] { "U-2", "U-3", "U-4" }, context.CollectionReports.Select(x => x.PaymentRefNumber).OrderBy(x => x));
        Assert.All(context.CollectionReports, x => Assert.Null(x.IsRepositoryUpdate));
        // Only U-2 and U-3 are looked up at /repository/normalization; U-4 is never sent because
        // it has no AssessmentNo.
        Assert.Equal(2, host.Stub.Received.Count(x => x.Path == "/repository/normalization"));
        Assert.DoesNotContain(host.Stub.Received, x => x.Body.Contains("U-4"));
    }

    [Fact]
    public async Task PushPaymentDetailsToRepository_sends_classified_payments_and_marks_them()
    {
        await using var host = await StartAsync();
        // None of these hundred RW01 rows reaches the repository; the path check below allows
        // exactly two requests.
        host.Seed(Enumerable.Range(0, 100).Select(i => (object)Payment($"RT-{i}", "RW01", "INV1001", day: 3)).ToArray());
        host.Seed(Payment("C-1", "RV01", "INV1001"), Payment("C-2", "RV01", "INV1001", amount: 0m), Payment("C-3", "RW01", "INV1001"),
            Payment("C-4", "RV01", "INV9999"), Payment("C-5", "UNCLASSIFIED", "INV1001"));

        await host.Create<ServiceScheduler>().PushPaymentDetailsToRepository();

        using var context = host.NewContext();
        // Only C-1 is marked. C-2 has a zero amount, C-3 is RW01 and C-5 is unclassified, so none
        // of them is sent. C-4 is sent, but its invoice is unknown, so it stays unmarked.
        Assert.Equal(new[] { "C-1" }, context.CollectionReports.Where(x => x.IsRepositoryUpdate == true).Select(x => x.PaymentRefNumber));
        Assert.Equal(new[] { "/repository/invoice-payment", "/repository/invoice-payment" }, host.Stub.Received.Select(x => x.Path));
        Assert.Contains(host.Stub.Received, x => x.Body.Contains("C-4"));
    }

    [Fact]
    public async Task PushPaymentDetailsToPlatformOwner_sends_NRS_payments_once_and_skips_the_other_platforms()
    {
        await using var host = await StartAsync();
        var splitItem = Payment("N-6|1M", "RV01", "INV1001-1");
        // A split child that is already repository-updated is still eligible for the platform
        // owner.
        splitItem.IsRepositoryUpdate = true;
        host.Seed(Payment("N-1", "RV01", "INV1001"), Payment("N-2", "RV01", "INV1001", platformCode: "FRSC"),
            Payment("N-3", "RV01", "INV1001", platformCode: "HopBAPI"), Payment("N-4", "RV01", "INV9999"), splitItem);
        var scheduler = host.Create<ServiceScheduler>();

        await scheduler.PushPaymentDetailsToPlatformOwner();
        // After the first run, accepted payments are flagged and not sent again. N-4's invoice is
        // unknown, so it stays unflagged and is sent on both runs.
        await scheduler.PushPaymentDetailsToPlatformOwner();

        using var context = host.NewContext();
        Assert.Equal(new[] { "N-1", "N-6|1M" }, context.CollectionReports.Where(x => x.IsPushedToPlatformOwner).Select(x => x.PaymentRefNumber).OrderBy(x => x));
        // FRSC and HopBAPI payments produce no request at all.
        Assert.Equal(new[] { "N-1", "N-4", "N-4", "N-6|1M" }, host.Stub.Received.Where(x => x.Path == "/payvalue/normalization")
            .Select(x => (string)JObject.Parse(x.Body)["PaymentRefNumber"]).Order());
    }

    [Fact]
    public async Task PushPaymentDetailsToPlatformOwner_reports_an_unknown_platform_code()
    {
        await using var host = await StartAsync();
        host.Seed(Payment("N-5", "RV01", "INV1001", platformCode: "ICMA"));

        var result = await host.Create<ServiceScheduler>().PushPaymentDetailsToPlatformOwner();

        // ICMA is not a platform this job handles, so it returns -1 naming the code and sends
        // nothing.
        Assert.Equal((-1, "Invalid platform code - ICMA"), (result.StatusId, result.StatusMessage));
        Assert.Empty(host.Stub.Received);
    }

    [Fact]
    public async Task DeleteCollectionRestrictionValidationLogsAsync_deletes_old_logs_never_used_for_a_notification()
    {
        await using var host = await StartAsync();
        // Only OLD is both older than today and unused for a notification; USED is kept for its
        // flag and TODAY for its date.
        host.Seed(new CollectionRestrictionValidationLog { PaymentRefNumber = "OLD", CreatedDate = DateTime.Today.AddDays(-2) },
            new CollectionRestrictionValidationLog { PaymentRefNumber = "USED", UseForNotification = true, CreatedDate = DateTime.Today.AddDays(-2) },
            new CollectionRestrictionValidationLog { PaymentRefNumber = "TODAY", CreatedDate = DateTime.Now });

        var result = await host.Create<ServiceScheduler>().DeleteCollectionRestrictionValidationLogsAsync();

        Assert.Equal((1, "1 collection restriction validation log row(s) deleted"), (result.StatusId, result.StatusMessage));
        using var context = host.NewContext();
        Assert.Equal(new[] { "TODAY", "USED" }, context.CollectionRestrictionValidationLogs.Select(x => x.PaymentRefNumber).OrderBy(x => x));
    }

    [Fact]
    public async Task DeletePreviousLogsAsync_deletes_log_events_past_the_retention()
    {
        await using var host = await StartAsync();
        // The log-events table is in the database named by AppSettings:DMPSLOGEVENTSConnection, so
        // the test creates and fills it with raw SQL.
        using (var connection = new SqliteConnection(host.Configuration["AppSettings:DMPSLOGEVENTSConnection"]))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = CleanEventLogs.LogEventsTableSchema + "; INSERT INTO LogEvents (TimeStamp, Message) VALUES (@old, 'old'), (@recent, 'recent')";
            // One row is a day past CleanEventLogs.LogEventsRetentionDays and the other is a day
            // old, so exactly one falls outside retention.
            command.Parameters.AddWithValue("@old", DateTime.Now.AddDays(-CleanEventLogs.LogEventsRetentionDays - 1));
            command.Parameters.AddWithValue("@recent", DateTime.Now.AddDays(-1));
            command.ExecuteNonQuery();
        }

        var result = await host.Create<ServiceScheduler>().DeletePreviousLogsAsync();

        Assert.Equal((1, "1 log event row(s) deleted"), (result.StatusId, result.StatusMessage));
    }
}
