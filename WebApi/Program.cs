/*
 * Starts the WebApi with console Serilog, keeping ASP.NET Core and EF Core at Warning and above.
 * It registers the persistence services and runs Hangfire with in-memory storage and a server in
 * this process.
 */
using Hangfire;
using Infrastructure.Persistence;
using Infrastructure.Persistence.Contexts;
using Serilog;
using Serilog.Events;
using WebApi.Services;

Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", LogEventLevel.Warning)
    .WriteTo.Console()
    .CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseSerilog();
builder.Services.AddPersistenceInfrastructure(builder.Configuration);
builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
builder.Services.AddHangfireServer();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Creates the schema from the model before serving if the database has none; EnsureCreated
    // applies no migrations.
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
}

app.UseHangfireDashboard();
HangFireService.InitialiseService();

app.Run();
