/*
 * Maps the rating and winners tables for EF Core. DbSets expose the entities, and conventions
 * store every DateTime as UTC. The model adds the keys, relations and table names that naming
 * alone can't give.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Storage;

/// <summary>
/// The module's tables; names are snake case, as the raw SQL of the handlers expects.
/// </summary>
public class PublisherBackendDbContext(DbContextOptions<PublisherBackendDbContext> options) : DbContext(options)
{
    public DbSet<DbRating> Ratings => Set<DbRating>();

    public DbSet<DbRatingAccept> RatingAccepts => Set<DbRatingAccept>();

    public DbSet<DbRatingCampaign> RatingCampaigns => Set<DbRatingCampaign>();

    public DbSet<DbRatingAcceptCustomer> RatingAcceptCustomers => Set<DbRatingAcceptCustomer>();

    public DbSet<Campaign> Campaigns => Set<Campaign>();

    public DbSet<DbDocumentPromo> DocumentsPromo => Set<DbDocumentPromo>();

    public DbSet<DbWinnersList> WinnersLists => Set<DbWinnersList>();

    public DbSet<DbWinner> Winners => Set<DbWinner>();

    /// <summary>
    /// Times are stored as UTC whatever Kind the caller gives: local times are converted and
    /// unspecified ones are taken as UTC.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcConverter>();
        // Nullable times need their own rule; the same converter serves them, and nulls are not
        // passed to it.
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Accepts link to their rating by convention through RatingId and Rating; campaign links
        // have no back-navigation, so their key is named here.
        modelBuilder.Entity<DbRating>().HasMany(x => x.RatingCampaigns).WithOne().HasForeignKey(x => x.RatingId);
        modelBuilder.Entity<DbRatingAcceptCustomer>().HasOne(x => x.Accept).WithMany().HasForeignKey(x => x.RatingAcceptId);
        // Optional, so an accept customer without a registration row still loads, with
        // CustomerRegistration null.
        modelBuilder.Entity<DbRatingAcceptCustomer>().HasOne(x => x.CustomerRegistration).WithMany()
            .HasForeignKey(x => x.CustomerId).IsRequired(false);
        // Without a DbSet, the table name would come from the type; the key is CustomerId, as the
        // type has no Id.
        modelBuilder.Entity<CustomerRegistration>().ToTable("customer_registrations").HasKey(x => x.CustomerId);
        modelBuilder.Entity<DbScan>().ToTable("scans");
        modelBuilder.Entity<Campaign>().Property(x => x.SortOrder).HasConversion<long>();
    }

    /// <summary>
    /// Writing a local 14:00 at UTC+3 stores 11:00, while an unspecified 14:00 stores 14:00 marked
    /// UTC. Reads come back marked UTC.
    /// </summary>
    private sealed class UtcConverter() : ValueConverter<DateTime, DateTime>(
        x => x.Kind == DateTimeKind.Local ? x.ToUniversalTime() : DateTime.SpecifyKind(x, DateTimeKind.Utc),
        x => DateTime.SpecifyKind(x, DateTimeKind.Utc));
}
