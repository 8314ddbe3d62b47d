using Microsoft.EntityFrameworkCore;
using CardScanSeller.Services;

namespace CardScanSeller.Data;

/// <summary>The catalogue: SQLite file cards.db in the data folder.</summary>
public class AppDbContext : DbContext
{
    public DbSet<Card> Cards => Set<Card>();
    public DbSet<CardImage> CardImages => Set<CardImage>();
    public DbSet<Listing> Listings => Set<Listing>();
    public DbSet<ActivityLog> ActivityLogs => Set<ActivityLog>();
    public DbSet<ScanBatch> ScanBatches => Set<ScanBatch>();

    public static string DatabasePath => Path.Combine(AppPaths.DataDirectory, "cards.db");

    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseSqlite("Data Source=" + DatabasePath);

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Card>().Ignore(c => c.DisplayTitle);
        b.Entity<Card>().HasMany(c => c.Images).WithOne().HasForeignKey(i => i.CardId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<Card>().HasOne(c => c.Listing).WithOne().HasForeignKey<Listing>(l => l.CardId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<ScanBatch>().HasKey(s => s.BatchId);
    }
}
