/*
 * Registers the persistence services in the dependency-injection container. The
 * ApplicationDbContext uses SQLite with the DefaultConnection string from the AppSettings section.
 * AutoMapper is configured with GeneralProfile. HTTP-using services are registered as typed
 * clients, and the rest as scoped services. With the default scoped context, EntityManagerAsync
 * and the validators it receives share one context per scope.
 */
using Application;
using Application.Interfaces;
using Application.Interfaces.Services.ETL;
using Application.Interfaces.Webhook;
using Application.LogsCleanUp;
using Application.Mappings;
using Application.Services.ETL;
using Infrastructure.Persistence.Contexts;
using Infrastructure.Persistence.Repositories;
using Infrastructure.Persistence.Services;
using Infrastructure.Shared.ApiNegotiator;
using Infrastructure.Shared.DapperHelper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using HttpClientHandlerService = Infrastructure.Shared.Service.GenericHttpClientHandlerService.GenericHttpClientHandlerService;

namespace Infrastructure.Persistence
{
    public static class ServiceRegistration
    {
        /// <summary>
        /// Registers the database context, the mapper and every service of the library.
        /// </summary>
        public static IServiceCollection AddPersistenceInfrastructure(this IServiceCollection services, IConfiguration configuration)
        {
            // The section is bound again here. A missing AppSettings section leaves appSettings
            // null, and reading DefaultConnection then throws.
            var appSettings = configuration.GetSection("AppSettings").Get<AppSettings>();
            services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(appSettings.DefaultConnection));
            services.AddAutoMapper(cfg => cfg.AddProfile<GeneralProfile>());
            // Typed clients are created transient by IHttpClientFactory, each with its own
            // HttpClient from the factory, but they still receive the scoped context.
            services.AddHttpClient<IGenericHttpClientHandlerService, HttpClientHandlerService>();
            services.AddHttpClient<IIntegrationsManager, IntegrationsManager>();
            services.AddHttpClient<IWebhookDispatcher, WebhookDispatcher>();
            services.AddScoped<IPaymentRestrictionValidationService, PaymentRestrictionValidationService>();
            services.AddScoped<ICollectionValidationExecutor, CollectionValidationExecutor>();
            // Scoped, so within a request EntityManagerAsync and the validation services it
            // depends on get the same ApplicationDbContext.
            services.AddScoped<IEntityManager, EntityManagerAsync>();
            services.AddScoped<IDapper, SqliteDapper>();
            services.AddScoped<ICleanEventLogs, CleanEventLogs>();
            return services;
        }
    }
}
