/*
 * Runs ServiceScheduler's road-tax and VIS jobs against a host whose stub serves three invoices.
 * The AutoReg jobs read RW01 collections and fetch each invoice. They store a RoadTaxesRecord with
 * its transaction detail lines, notify AutoReg unless the invoice is already paid, and mark the
 * collection SentToRoadTaxesTbl; the backlog job handles a payment 90 days old the same way. The
 * VIS jobs post stored records and flag them IsSentToVIS. Each pair returns early when its
 * AppSettings switch is "false", and Theory rows run each job of a pair by name through
 * reflection.
 */
using Application.Dtos;
using Domain.Entities;
using WebApi.Services;

namespace BackEnd.Tests;

public class RoadTaxesJobTests
{
    /// <summary>
    /// Builds one detail line per amount, coded P0, P1 and so on; Details(15000m, 10000m) sums to
    /// INV1001's 25000.
    /// </summary>
    private static object Details(params decimal[] amounts) => amounts.Select((amount, i) => new { ProductCode = $"P{i}", ProductName = $"Product {i}", ProductAmount = amount }).ToArray();

    /// <summary>
    /// INV1001 is unpaid and has a vehicle and two details; INV1002 is already paid; INV1003
    /// declares three details but lists two.
    /// </summary>
    private static readonly object Invoices = new
    {
        Invoices = new object[]
        {
            new { InvoiceNo = "INV1001", Amount = 25000m, PayerName = "Ada Obi", PayerPhoneNo = "0803", Vehicle = new { VehicleNo = "ABC123XY", VehicleMake = "Toyota" }, TransactionDetails = Details(15000m, 10000m) },
            new { InvoiceNo = "INV1002", Amount = 12000m, Paid = true, PayerName = "Bola Ade", TransactionDetails = Details(12000m) },
            new { InvoiceNo = "INV1003", Amount = 9000m, PayerName = "Chi Eze", TransactionDetailsCount = 3, TransactionDetails = Details(4000m, 5000m) }
        }
    };

    private static async Task<BackEndHost> StartAsync(Dictionary<string, string> settings = null)
    {
        var host = await BackEndHost.StartAsync(Invoices, settings);
        host.SeedReferenceData();
        return host;
    }

    /// <summary>
    /// Builds an RW01 collection of 25000 paid daysAgo days back; the default of 1 suits the
    /// regular job, and the backlog test passes 90.
    /// </summary>
    private static CollectionReport Collection(string reference, string assessmentNo, int daysAgo = 1) => new()
    {
        PaymentRefNumber = reference,
        AssessmentNo = assessmentNo,
        RevenueCode = "RW01",
        RevenueName = "Road Worthiness",
        AgencyCode = "AG01",
        Amount = 25000m,
        PayerName = "Ada Obi",
        PayerAddress = "1 Market Road",
        PaymentDate = DateTime.Now.AddDays(-daysAgo)
    };

    /// <summary>
    /// Builds a stored road-tax record created at the given time; a null vehicleNo gives the record
    /// VIS leaves unsent in the backlog test.
    /// </summary>
    private static RoadTaxesRecord RoadWorthiness(string transactionRefNo, DateTime created, string vehicleNo = "ABC123XY") => new()
    {
        TransactionRefNo = transactionRefNo,
        PaymentRefNumber = "PAY-" + transactionRefNo,
        RevenueCode = "RW01",
        VehicleNo = vehicleNo,
        Name = "Ada Obi",
        Amount = 25000m,
        DateCreated = created
    };

    /// <summary>
    /// Calls a parameterless ServiceScheduler method by name and casts the result to
    /// Task&lt;MessageClass&gt;, so one Theory body can serve both jobs of a pair.
    /// </summary>
    private static Task<MessageClass> Run(BackEndHost host, string job) =>
        (Task<MessageClass>)typeof(ServiceScheduler).GetMethod(job).Invoke(host.Create<ServiceScheduler>(), null);

    [Fact]
    public async Task PushAutoRegTransactionsToRoadTaxesTbl_stores_the_road_tax_record_and_notifies_AutoReg()
    {
        await using var host = await StartAsync();
        host.Seed(Collection("PAY-1", "INV1001"));

        var result = await host.Create<ServiceScheduler>().PushAutoRegTransactionsToRoadTaxesTbl();

        Assert.Equal(1, result.StatusId);
        using var context = host.NewContext();
        var record = Assert.Single(context.RoadTaxesRecords);
        // The address comes from the collection's PayerAddress and the vehicle number from the
        // invoice; NotifyAutoReg true records AutoReg's acceptance.
        Assert.Equal(("INV1001", "1 Market Road", "ABC123XY", 25000m, true), (record.TransactionRefNo, record.Address, record.VehicleNo, record.Amount, record.NotifyAutoReg));
        Assert.Equal(new[] { 10000m, 15000m }, context.RoadTaxesTransactionDetail.Select(x => x.Amount).OrderBy(x => x));
        Assert.True(context.CollectionReports.Single().SentToRoadTaxesTbl);
        // The stub marks the invoice paid once AutoReg accepts the notification.
        Assert.True(host.Stub.Find("INV1001").Paid);
    }

    [Fact]
    public async Task PushAutoRegTransactionsBackLogToRoadTaxesTbl_stores_an_old_payment_with_its_detail_lines()
    {
        await using var host = await StartAsync();
        host.Seed(Collection("PAY-1", "INV1001", daysAgo: 90));

        var result = await host.Create<ServiceScheduler>().PushAutoRegTransactionsBackLogToRoadTaxesTbl();

        Assert.Equal(1, result.StatusId);
        using var context = host.NewContext();
        Assert.Equal("INV1001", Assert.Single(context.RoadTaxesRecords).TransactionRefNo);
        Assert.Equal(2, context.RoadTaxesTransactionDetail.Count());
        Assert.True(context.CollectionReports.Single().SentToRoadTaxesTbl);
    }

    [Theory]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsToRoadTaxesTbl))]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsBackLogToRoadTaxesTbl))]
    public async Task An_unknown_invoice_goes_to_the_issue_table_and_the_payment_is_marked_sent(string job)
    {
        await using var host = await StartAsync();
        host.Seed(Collection("PAY-9", "INV9999"));

        await Run(host, job);

        using var context = host.NewContext();
        var issue = Assert.Single(context.RoadTaxesInvoiceWithIssues);
        // A missing invoice is logged with both references and the reason, and the payment is
        // still marked sent.
        Assert.Equal(("INV9999", "PAY-9", "Invoice does not exist."), (issue.TransactionRefNo, issue.PaymentRefNumber, issue.Issue));
        Assert.Empty(context.RoadTaxesRecords);
        Assert.True(context.CollectionReports.Single().SentToRoadTaxesTbl);
    }

    [Theory]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsToRoadTaxesTbl))]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsBackLogToRoadTaxesTbl))]
    public async Task An_invoice_AutoReg_already_has_paid_is_only_stored(string job)
    {
        await using var host = await StartAsync();
        host.Seed(Collection("PAY-2", "INV1002"));

        var result = await Run(host, job);

        Assert.Equal(1, result.StatusId);
        using var context = host.NewContext();
        var record = Assert.Single(context.RoadTaxesRecords);
        // NotifyAutoReg stays null because no notification is made for a paid invoice.
        Assert.Equal(("INV1002", (bool?)null), (record.TransactionRefNo, record.NotifyAutoReg));
        Assert.Single(context.RoadTaxesTransactionDetail);
        Assert.True(context.CollectionReports.Single().SentToRoadTaxesTbl);
        Assert.DoesNotContain(host.Stub.Received, r => r.Path.StartsWith("/autoreg/payment-notification"));
    }

    [Theory]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsToRoadTaxesTbl))]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsBackLogToRoadTaxesTbl))]
    public async Task A_detail_count_mismatch_stores_nothing_and_leaves_the_payment_for_later(string job)
    {
        await using var host = await StartAsync();
        host.Seed(Collection("PAY-3", "INV1003"));

        var result = await Run(host, job);

        Assert.Equal(-1, result.StatusId);
        // The mismatch returns -1, and the collection stays unsent so a later run can pick it up
        // again.
        Assert.StartsWith("Inconsistence Transaction Details Count", result.StatusMessage);
        using var context = host.NewContext();
        Assert.Empty(context.RoadTaxesRecords);
        Assert.False(context.CollectionReports.Single().SentToRoadTaxesTbl);
    }

    [Fact]
    public async Task A_refused_AutoReg_notification_is_stored_on_the_record()
    {
        // A passkey AutoReg does not recognise makes it reject the hash; the record is still
        // stored, with NotifyAutoReg false and AutoReg's reply text.
        await using var host = await StartAsync(new() { ["AppSettings:AutoRegPasskey"] = "not-the-passkey-AutoReg-knows" });
        host.Seed(Collection("PAY-1", "INV1001"));

        await host.Create<ServiceScheduler>().PushAutoRegTransactionsToRoadTaxesTbl();

        using var context = host.NewContext();
        var record = Assert.Single(context.RoadTaxesRecords);
        Assert.Equal((false, "Invalid hash."), (record.NotifyAutoReg, record.NotifyAutoRegMsg));
        Assert.False(host.Stub.Find("INV1001").Paid);
    }

    [Theory]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsToRoadTaxesTbl))]
    [InlineData(nameof(ServiceScheduler.PushAutoRegTransactionsBackLogToRoadTaxesTbl))]
    public async Task The_road_tax_jobs_do_nothing_when_switched_off(string job)
    {
        // With the switch set to "false" the job returns status 1 with a "not activated" message
        // and makes no outbound request.
        await using var host = await StartAsync(new() { ["AppSettings:AutoRegPaymentNotificationRequire"] = "false" });
        host.Seed(Collection("PAY-1", "INV1001"));

        var result = await Run(host, job);

        Assert.Equal(1, result.StatusId);
        Assert.Contains("not activated", result.StatusMessage);
        Assert.Empty(host.Stub.Received);
    }

    [Fact]
    public async Task PushAutoRegRoadWorthinessToVIS_posts_todays_records_and_marks_them_sent()
    {
        await using var host = await StartAsync();
        // Only the record created today is posted by this job; the three-day-old one is left
        // unsent.
        host.Seed(RoadWorthiness("INV1001", DateTime.Now), RoadWorthiness("INV0001", DateTime.Now.AddDays(-3)));

        await host.Create<ServiceScheduler>().PushAutoRegRoadWorthinessToVIS();

        using var context = host.NewContext();
        Assert.Equal(new[] { "INV1001" }, context.RoadTaxesRecords.Where(x => x.IsSentToVIS).Select(x => x.TransactionRefNo));
        Assert.Equal("Transaction Posted Successfully", context.RoadTaxesRecords.Single(x => x.IsSentToVIS).VISResponseMsg);
    }

    [Fact]
    public async Task PushAutoRegRoadWorthinessBackLogToVIS_marks_repeats_sent_and_leaves_rejected_records_unsent()
    {
        await using var host = await StartAsync();
        host.Seed(RoadWorthiness("INV0001", DateTime.Now.AddDays(-30)), RoadWorthiness("INV0002", DateTime.Now.AddDays(-20), vehicleNo: null));
        // The first run posts INV0001 and tries INV0002, which has no vehicle number and stays
        // unsent; a second INV0001 record is then seeded for the rerun.
        await host.Create<ServiceScheduler>().PushAutoRegRoadWorthinessBackLogToVIS();
        host.Seed(RoadWorthiness("INV0001", DateTime.Now.AddDays(-10)));

        await host.Create<ServiceScheduler>().PushAutoRegRoadWorthinessBackLogToVIS();

        using var context = host.NewContext();
        var records = context.RoadTaxesRecords.OrderBy(x => x.Id).ToList();
        // The repeat of INV0001 is flagged sent with VIS's "already Posted" reply, while the
        // rejected record stays false.
        Assert.Equal(new[] { true, false, true }, records.Select(x => x.IsSentToVIS));
        Assert.Equal("Transaction already Posted", records[2].VISResponseMsg);
    }

    [Theory]
    [InlineData(nameof(ServiceScheduler.PushAutoRegRoadWorthinessToVIS))]
    [InlineData(nameof(ServiceScheduler.PushAutoRegRoadWorthinessBackLogToVIS))]
    public async Task The_VIS_jobs_do_nothing_when_switched_off(string job)
    {
        await using var host = await StartAsync(new() { ["AppSettings:VISNotificationRequire"] = "false" });
        host.Seed(RoadWorthiness("INV1001", DateTime.Now));

        // The result is cast only to Task, so this check does not depend on the VIS jobs' result
        // type.
        await (Task)typeof(ServiceScheduler).GetMethod(job).Invoke(host.Create<ServiceScheduler>(), null);

        using var context = host.NewContext();
        Assert.False(context.RoadTaxesRecords.Single().IsSentToVIS);
        Assert.Empty(host.Stub.Received);
    }
}
