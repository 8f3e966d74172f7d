/*
 * Checks that HangFireService.InitialiseService registers exactly nine recurring Hangfire jobs in
 * in-memory storage, each calling a ServiceScheduler method under a fixed job id.
 */
using Hangfire;
using Hangfire.Storage;
using WebApi.Services;

namespace BackEnd.Tests;

public class HangFireServiceTests
{
    [Fact]
    public void InitialiseService_schedules_the_nine_ServiceScheduler_jobs()
    {
        // InitialiseService writes to JobStorage.Current, so storage has to be configured before
        // the call; Hangfire throws if no current storage is set.
        GlobalConfiguration.Configuration.UseInMemoryStorage();

        HangFireService.InitialiseService();

        using var connection = JobStorage.Current.GetConnection();
        var jobs = connection.GetRecurringJobs();
        // Every recurring job must target ServiceScheduler; the dictionary below then pins each id
        // to its method.
        Assert.All(jobs, x => Assert.Equal(typeof(ServiceScheduler), x.Job.Type));
        // Comparing whole dictionaries fails on a missing, extra or renamed job and on an id moved
        // to another method, so any change to the schedule ids must be mirrored here.
        Assert.Equal(new Dictionary<string, string>
        {
            ["483dbab9d666-523abfe6c2c6b781216G"] = nameof(ServiceScheduler.PushAutoRegRoadWorthinessToVIS),
            ["883dcau9d626-923azfe6c2c6b781215k"] = nameof(ServiceScheduler.PushAutoRegTransactionsToRoadTaxesTbl),
            ["993dcau9d626-923alfe6c2c6b781216h"] = nameof(ServiceScheduler.PushAutoRegTransactionsBackLogToRoadTaxesTbl),
            ["783dcab9d626-923abfe6c2c6b781216H"] = nameof(ServiceScheduler.PushAutoRegRoadWorthinessBackLogToVIS),
            ["103dcau9d626-983alfe6c2c6b78121zy"] = nameof(ServiceScheduler.PushUnSpecifyAgencyPaymentDetailsToRepository),
            ["553dcau9d626-523alfe6c2c6478121kl"] = nameof(ServiceScheduler.PushPaymentDetailsToRepository),
            ["773dcau9d636-523alfe6c2c6479121zl"] = nameof(ServiceScheduler.PushPaymentDetailsToPlatformOwner),
            ["983dcab9K626-103abfe6c2c6b781216A"] = nameof(ServiceScheduler.DeleteCollectionRestrictionValidationLogsAsync),
            ["92dcab9K626-403abfe6c2c6y781216H"] = nameof(ServiceScheduler.DeletePreviousLogsAsync)
        }, jobs.ToDictionary(x => x.Id, x => x.Job.Method.Name));
    }
}
