/*
 * Registers nine recurring Hangfire jobs, each of which calls one ServiceScheduler method on its
 * own cron schedule. Every job ID is first removed and then added again, so calling this
 * repeatedly leaves one registration per ID. Hangfire stores only the method expression and
 * creates a ServiceScheduler when each job fires.
 */
using Hangfire;

namespace WebApi.Services
{
    public class HangFireService
    {
        /// <summary>
        /// The static RecurringJob calls use Hangfire's current job storage, so that storage must
        /// be configured before this runs.
        /// </summary>
        public static void InitialiseService()
        {
            // Clear existing job registrations before scheduling them again
            RecurringJob.RemoveIfExists("483dbab9d666-523abfe6c2c6b781216G");
            RecurringJob.RemoveIfExists("783dcab9d626-923abfe6c2c6b781216H");
            RecurringJob.RemoveIfExists("883dcau9d626-923azfe6c2c6b781215k");
            RecurringJob.RemoveIfExists("993dcau9d626-923alfe6c2c6b781216h");
            RecurringJob.RemoveIfExists("103dcau9d626-983alfe6c2c6b78121zy");
            RecurringJob.RemoveIfExists("553dcau9d626-523alfe6c2c6478121kl");
            RecurringJob.RemoveIfExists("773dcau9d636-523alfe6c2c6479121zl");
            RecurringJob.RemoveIfExists("983dcab9K626-103abfe6c2c6b781216A");
            RecurringJob.RemoveIfExists("92dcab9K626-403abfe6c2c6y781216H");

            // Schedule tasks
            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "483dbab9d666-523abfe6c2c6b781216G",
                x => x.PushAutoRegRoadWorthinessToVIS(),
                "*/10 * * * *"
            );

            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "883dcau9d626-923azfe6c2c6b781215k",
                x => x.PushAutoRegTransactionsToRoadTaxesTbl(), "*/20 * * * *"
            );

            // Cron.Hourly(3) fires once an hour at minute 3, not every three hours.
            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "993dcau9d626-923alfe6c2c6b781216h",
                x => x.PushAutoRegTransactionsBackLogToRoadTaxesTbl(),
                Cron.Hourly(3)
            );

            // Cron.Hourly(5) fires once an hour at minute 5.
            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "783dcab9d626-923abfe6c2c6b781216H",
                x => x.PushAutoRegRoadWorthinessBackLogToVIS(),
                Cron.Hourly(5)
            );

            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "103dcau9d626-983alfe6c2c6b78121zy",
                x => x.PushUnSpecifyAgencyPaymentDetailsToRepository(), "*/25 * * * *"
            );

            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "553dcau9d626-523alfe6c2c6478121kl",
                x => x.PushPaymentDetailsToRepository(), "*/30 * * * *"
            );

            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "773dcau9d636-523alfe6c2c6479121zl",
                x => x.PushPaymentDetailsToPlatformOwner(), "*/35 * * * *"
            );
            // Cron.Daily(12) fires once a day at 12:00, so both cleanup jobs start at the same
            // moment.
            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "983dcab9K626-103abfe6c2c6b781216A",
                x => x.DeleteCollectionRestrictionValidationLogsAsync(), Cron.Daily(12)
            );
            RecurringJob.AddOrUpdate<ServiceScheduler>(
                "92dcab9K626-403abfe6c2c6y781216H",
                x => x.DeletePreviousLogsAsync(), Cron.Daily(12)
            );
        }
    }
}
