/*
 * Builds a back end for each test, wired as the WebApi wires it. StartAsync writes the given
 * invoices to a temporary JSON file and starts StubServer on a free loopback port with the
 * WebApi's AutoReg passkey and VIS bearer. It then points every outside-service URL setting at
 * that server, moves both connection strings to SQLite files in the same folder, registers
 * AddPersistenceInfrastructure and creates the schema. Tests then seed rows, resolve services
 * through Get or Create, and call RunEnqueuedJobsAsync to run what Hangfire's process-wide storage
 * holds. Every Get, NewContext and Create opens a new scope, so results have to be read back from
 * the database.
 */
using Domain.Entities;
using ExternalServices;
using Hangfire;
using Hangfire.AspNetCore;
using Infrastructure.Persistence;
using Infrastructure.Persistence.Contexts;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

// Each host sets Hangfire's static job storage to one of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests;

/// <summary>
/// The library's services as the WebApi registers them, on a SQLite file of their own, with the
/// stand-in services started on a free loopback port and answering from the given invoices.
/// </summary>
public sealed class BackEndHost : IAsyncDisposable
{
    /// <summary>
    /// Each host gets a new temporary folder for its invoice file and both databases, so no two
    /// hosts share data.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("backend-tests").FullName;
    private WebApplication _stub;

    public ServiceProvider Services { get; private set; }
    public IConfiguration Configuration { get; private set; }
    public StubState Stub => _stub.Services.GetRequiredService<StubState>();
    public string StubUrl => _stub.Urls.First();

    /// <summary>
    /// invoices is serialized as the stub's StubState JSON, for example new { Invoices = new[] {
    /// ... } }, and null gives an empty object, so the stub has no invoices. The entries in
    /// settings are applied last, so they can override any key, including the stub URLs and
    /// connection strings.
    /// </summary>
    public static async Task<BackEndHost> StartAsync(object invoices = null, Dictionary<string, string> settings = null)
    {
        var host = new BackEndHost();
        // Replaces the process-wide JobStorage.Current with new in-memory storage, so one host
        // doesn't run jobs left by an earlier one. This shared global is why test parallelization
        // is turned off.
        GlobalConfiguration.Configuration.UseInMemoryStorage();
        var dataFile = Path.Combine(host._directory, "invoices.json");
        File.WriteAllText(dataFile, JsonConvert.SerializeObject(invoices ?? new { }));
        var webApiSettings = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "webapi.appsettings.json")).Build();
        // Port 0 lets the OS pick a free port. The stub receives the same passkey and bearer the
        // back end reads, so the hashes and tokens both sides compute agree.
        host._stub = StubServer.Build(new[]
        {
            "--urls", "http://127.0.0.1:0", "--InvoiceDataFile", dataFile,
            "--AutoRegPasskey", webApiSettings["AppSettings:AutoRegPasskey"], "--VISBearer", webApiSettings["AppSettings:VISBearer"]
        });
        await host._stub.StartAsync();
        // The bound address is known only after StartAsync, once the port has been assigned.
        var stubUrl = host._stub.Urls.First();

        var overrides = new Dictionary<string, string>
        {
            ["AppSettings:DefaultConnection"] = $"Data Source={Path.Combine(host._directory, "collections.db")}",
            ["AppSettings:DMPSLOGEVENTSConnection"] = $"Data Source={Path.Combine(host._directory, "logevents.db")}"
        };
        // All six base URL settings point at the same stub server.
        foreach (var key in new[] { "PayValueServiceBaseUrl", "PaymentNormalizationBaseUrl", "AssessmentRepositoryServiceBaseUrl", "IntegrationServiceBaseUrl", "VISServiceUrl", "AutoRegServiceBaseUrl" })
        {
            overrides[$"AppSettings:{key}"] = stubUrl;
        }
        foreach (var setting in settings ?? new())
        {
            overrides[setting.Key] = setting.Value;
        }
        // In ConfigurationBuilder a later source wins, so the in-memory overrides replace the
        // values from the WebApi's file.
        host.Configuration = new ConfigurationBuilder().AddConfiguration(webApiSettings).AddInMemoryCollection(overrides).Build();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(host.Configuration);
        services.AddPersistenceInfrastructure(host.Configuration);
        host.Services = services.BuildServiceProvider();
        // The schema is created once through a context of its own, before any test uses the host.
        using var context = host.NewContext();
        context.Database.EnsureCreated();
        return host;
    }

    /// <summary>A registered service, resolved in a scope of its own.</summary>
    public T Get<T>()
    {
        // Each call opens a new scope, so two calls for a scoped service such as the DbContext
        // return two separate instances.
        return Services.CreateScope().ServiceProvider.GetRequiredService<T>();
    }

    /// <summary>A context of its own scope, so it reads what the code under test saved.</summary>
    public ApplicationDbContext NewContext()
    {
        return Get<ApplicationDbContext>();
    }

    /// <summary>Creates T as Hangfire's activator does, in a scope of its own.</summary>
    public T Create<T>()
    {
        // ActivatorUtilities builds T even when T isn't registered, filling its constructor from
        // the scope's services, the way AspNetCoreJobActivator builds job types.
        return ActivatorUtilities.CreateInstance<T>(Services.CreateScope().ServiceProvider);
    }

    /// <summary>
    /// All the entities are saved together in one SaveChanges on a fresh context.
    /// </summary>
    public void Seed(params object[] entities)
    {
        using var context = NewContext();
        context.AddRange(entities);
        context.SaveChanges();
    }

    /// <summary>The merchant, providers and code tables the sample payments refer to.</summary>
    public void SeedReferenceData()
    {
        // These codes match the tests' records. XYZ is active and OLD inactive. BANK01 is plain,
        // BANK02 requires restriction checks and BANK03 is inactive. AG01, RV01, 058 and 058001
        // are the codes every sample record uses.
        Seed(new CollectionMerchant { MerchantCode = "XYZ", MerchantName = "Sample Merchant", IsActive = true },
            new CollectionMerchant { MerchantCode = "OLD", MerchantName = "Retired Merchant", IsActive = false },
            new CollectionProvider { ProviderCode = "BANK01", ProviderName = "Open Provider", IsActive = true },
            new CollectionProvider { ProviderCode = "BANK02", ProviderName = "Restricted Provider", IsActive = true, IsRestrictionRequired = true },
            new CollectionProvider { ProviderCode = "BANK03", ProviderName = "Suspended Provider", IsActive = false },
            new CollectionAgency { AgencyCode = "AG01", AgencyName = "Board of Revenue" },
            new CollectionRevenue { RevenueCode = "RV01", RevenueName = "Development Levy" },
            new CollectionRevenue { RevenueCode = "RV02", RevenueName = "Business Premises" },
            new CollectionRevenue { RevenueCode = "PAYE01", RevenueName = "Pay As You Earn" },
            new CollectionRevenue { RevenueCode = "UNCLASSIFIED", RevenueName = "Unclassified Revenue" },
            new CollectionRevenue { RevenueCode = "RW01", RevenueName = "Road Worthiness" },
            new CollectionBank { BankCode = "058", BankName = "Sample Bank" },
            new CollectionBankBranch { BranchCode = "058001", BranchName = "Head Office" },
            new RoadTaxesRevenue { RevenueCode = "RW01", IsActive = true });
    }

    /// <summary>Runs the jobs the code enqueued on a Hangfire server, as the WebApi does.</summary>
    public async Task RunEnqueuedJobsAsync()
    {
        // Jobs are activated from the host's own provider, so they see the same settings, stub and
        // databases as the code that enqueued them.
        var options = new BackgroundJobServerOptions { Activator = new AspNetCoreJobActivator(Services.GetRequiredService<IServiceScopeFactory>()) };
        using var server = new BackgroundJobServer(options, JobStorage.Current);
        var monitoring = JobStorage.Current.GetMonitoringApi();
        // Waits at most 100 times 100 ms, about ten seconds, for the default queue and the running
        // jobs to empty. On timeout it goes on to the assertion anyway.
        for (var i = 0; i < 100 && monitoring.EnqueuedCount("default") + monitoring.ProcessingCount() > 0; i++)
        {
            await Task.Delay(100);
        }
        // A failed job, or one moved to Scheduled (as Hangfire does with a retry), fails the test.
        Assert.Equal(0, monitoring.FailedCount() + monitoring.ScheduledCount());
    }

    public async ValueTask DisposeAsync()
    {
        await _stub.DisposeAsync();
        await Services.DisposeAsync();
    }
}
