// Reads a payment-notification batch from a JSON file (the first argument, else sample-batch.json),
// runs it through IEntityManager.ProcessCollectionNotification and prints what it returns. It uses
// the WebApi's settings and registration, on its own SQLite file (collections.db in the working
// directory), after loading the reference data of reference-data.sql. As the library's caller, it
// then runs the jobs the batch enqueued on a Hangfire server of its own and prints how they ended.
using Application.Interfaces;
using Application.Models.Collections;
using Hangfire;
using Hangfire.AspNetCore;
using Infrastructure.Persistence;
using Infrastructure.Persistence.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

var batchFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-batch.json");
var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
GlobalConfiguration.Configuration.UseInMemoryStorage();

var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
services.AddPersistenceInfrastructure(configuration);
using var provider = services.BuildServiceProvider();
using var scope = provider.CreateScope();
var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
context.Database.EnsureCreated();
context.Database.ExecuteSqlRaw(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "reference-data.sql")));

var batch = JsonConvert.DeserializeObject<CollectionReportInput>(File.ReadAllText(batchFile));
var response = await scope.ServiceProvider.GetRequiredService<IEntityManager>().ProcessCollectionNotification(batch, CancellationToken.None);
Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));

var monitoring = JobStorage.Current.GetMonitoringApi();
using (new BackgroundJobServer(new BackgroundJobServerOptions { Activator = new AspNetCoreJobActivator(provider.GetRequiredService<IServiceScopeFactory>()) }))
{
    while (monitoring.EnqueuedCount("default") + monitoring.ProcessingCount() > 0)
    {
        await Task.Delay(100);
    }
}
Console.WriteLine($"Jobs: {monitoring.SucceededListCount()} succeeded, {monitoring.FailedCount()} failed");
