/*
 * EF Core context for the portal. The model follows naming conventions apart from the two settings
 * in OnModelCreating.
 */
using MembershipPortal.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MembershipPortal.Infrastructure.Data;

public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<Member> Members => Set<Member>();
    public DbSet<MembershipType> MembershipTypes => Set<MembershipType>();
    public DbSet<MembershipRenewal> MembershipRenewals => Set<MembershipRenewal>();
    public DbSet<PaymentTransaction> PaymentTransactions => Set<PaymentTransaction>();
    public DbSet<Squad> Squads => Set<Squad>();
    public DbSet<UserSquad> UserSquads => Set<UserSquad>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserSquad>().HasKey(u => u.UserId);
        // MembershipRenewalId is nullable, so the relationship is optional and EF would not
        // cascade it by default. Cascade makes deleting a renewal delete its payment in the
        // database.
        modelBuilder.Entity<MembershipRenewal>().HasOne(r => r.Payment).WithOne()
            .HasForeignKey<PaymentTransaction>(p => p.MembershipRenewalId).OnDelete(DeleteBehavior.Cascade);
    }
}
