/*
 * Entity Framework Core context for the collection, road-tax, webhook and payment-detail tables,
 * with one DbSet per table. It is injected into EntityManagerAsync, the validation services and
 * WebhookDispatcher, and is shared by them within one dependency-injection scope. Changes are
 * committed through SaveChanges or through the SaveChangeAsync wrapper.
 */
using Application.Models;
using Domain.Entities;
using Domain.Entities.Webhook;
using Microsoft.EntityFrameworkCore;

namespace Infrastructure.Persistence.Contexts
{
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public DbSet<CollectionReport> CollectionReports { get; set; }
        public DbSet<CollectionAgency> CollectionAgencys { get; set; }
        public DbSet<CollectionRevenue> CollectionRevenues { get; set; }
        public DbSet<CollectionBank> CollectionBanks { get; set; }
        public DbSet<CollectionBankBranch> CollectionBankBranchs { get; set; }
        public DbSet<CollectionMerchant> CollectionMerchants { get; set; }
        public DbSet<CollectionProvider> CollectionProviders { get; set; }
        public DbSet<CollectionValidationError> CollectionValidationErrors { get; set; }
        public DbSet<CollectionReportNormalisation> CollectionReportNormalisations { get; set; }
        public DbSet<CollectionRestrictionValidationLog> CollectionRestrictionValidationLogs { get; set; }
        public DbSet<RoadTaxesRevenue> RoadTaxesRevenues { get; set; }
        public DbSet<RoadTaxesRecord> RoadTaxesRecords { get; set; }
        public DbSet<RoadTaxesTransactionDetails> RoadTaxesTransactionDetail { get; set; }
        public DbSet<RoadTaxesInvoiceWithIssues> RoadTaxesInvoiceWithIssues { get; set; }
        public DbSet<WebhookSubscription> WebhookSubscriptions { get; set; }
        public DbSet<WebhookOutbox> WebhookOutboxes { get; set; }
        public DbSet<PaymentDetails> PaymentDetails { get; set; }

        /// <summary>
        /// Passes straight through to SaveChangesAsync with the same token; EntityManagerAsync and
        /// WebhookDispatcher save through this name.
        /// </summary>
        public Task<int> SaveChangeAsync(CancellationToken cancellationToken = default)
        {
            return SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// EF Core only finds a key by convention when it is named Id or &lt;type name&gt;Id. These
        /// four entities use shorter names (AgencyId, not CollectionAgencyId), so their keys are
        /// declared here. Without this, building the model fails for them.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<CollectionAgency>().HasKey(x => x.AgencyId);
            modelBuilder.Entity<CollectionRevenue>().HasKey(x => x.RevenueId);
            modelBuilder.Entity<CollectionBank>().HasKey(x => x.BankId);
            modelBuilder.Entity<CollectionBankBranch>().HasKey(x => x.BranchId);
        }
    }
}
