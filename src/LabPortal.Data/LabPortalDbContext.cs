/*
 * Maps the LabPortal entity classes to database tables through Entity Framework Core and exposes
 * one queryable set per entity. OnModelCreating adds unique indexes, length limits, relationships,
 * non-default keys and a seed row.
 */
using LabPortal.Core;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Data;

/// <summary>EF Core context for LabPortal.</summary>
public sealed class LabPortalDbContext : DbContext
{
    public LabPortalDbContext(DbContextOptions<LabPortalDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access, so it always returns the set this
    /// context instance tracks.
    /// </summary>
    public DbSet<Host> Hosts => Set<Host>();
    public DbSet<GoldenImage> GoldenImages => Set<GoldenImage>();
    public DbSet<Preset> Presets => Set<Preset>();
    public DbSet<NameSequence> NameSequence => Set<NameSequence>();
    public DbSet<Request> Requests => Set<Request>();
    public DbSet<VirtualMachine> VirtualMachines => Set<VirtualMachine>();
    public DbSet<Job> Jobs => Set<Job>();
    public DbSet<JobLog> JobLogs => Set<JobLog>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<UserLimit> UserLimits => Set<UserLimit>();
    public DbSet<PortalUser> PortalUsers => Set<PortalUser>();
    public DbSet<PortalSettings> PortalSettings => Set<PortalSettings>();

    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<Host>(e =>
        {
            // Hostnames must be unique across all hosts, so a duplicate insert fails at the
            // database.
            e.HasIndex(x => x.Hostname).IsUnique();
            e.Property(x => x.Hostname).HasMaxLength(64);
            // Volumes and HasDiskAlert get no columns, so their values are neither saved nor
            // loaded.
            e.Ignore(x => x.Volumes);
            e.Ignore(x => x.HasDiskAlert);
        });

        model.Entity<GoldenImage>(e => { e.HasIndex(x => x.Code).IsUnique(); });

        model.Entity<Request>(e =>
        {
            e.HasIndex(x => x.PublicId).IsUnique();
            e.Property(x => x.VmLabel).HasMaxLength(8);
            e.HasOne(x => x.Preset).WithMany().HasForeignKey(x => x.PresetId);
            // One-to-one link with the foreign key on VirtualMachine; the optional setting lets a
            // machine exist without a request.
            e.HasOne(x => x.VirtualMachine).WithOne(x => x.Request).HasForeignKey<VirtualMachine>(x => x.RequestId)
                .IsRequired(false);
        });

        model.Entity<VirtualMachine>(e =>
        {
            // VmName must be unique within one host, but two hosts may each have a machine with
            // the same name.
            e.HasIndex(x => new { x.HostId, x.VmName }).IsUnique();
            e.HasOne(x => x.Host).WithMany().HasForeignKey(x => x.HostId);
            e.Property(x => x.VmName).HasMaxLength(100);
            e.Property(x => x.ComputerName).HasMaxLength(64);
        });

        model.Entity<Job>(e =>
        {
            e.HasOne(x => x.Host).WithMany().HasForeignKey(x => x.HostId);
            e.HasOne(x => x.Request).WithMany(x => x.Jobs).HasForeignKey(x => x.RequestId);
            e.HasOne(x => x.VirtualMachine).WithMany(x => x.Jobs).HasForeignKey(x => x.VirtualMachineId);
        });

        model.Entity<JobLog>().HasOne(x => x.Job).WithMany(x => x.Logs).HasForeignKey(x => x.JobId);

        // Maps to the table AuditLog rather than the default name taken from the AuditLogs
        // property.
        model.Entity<AuditLog>().ToTable("AuditLog");

        // Keyed by account name, so each account has at most one limit row.
        model.Entity<UserLimit>().HasKey(x => x.SamAccountName);

        model.Entity<PortalUser>(e =>
        {
            e.HasKey(x => x.SamAccountName);
            e.Property(x => x.SamAccountName).HasMaxLength(64);
        });

        model.Entity<PortalSettings>(e =>
        {
            e.HasKey(x => x.Id);
            // Callers must supply Id themselves because the database never generates it.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.Payload).IsRequired();
        });

        model.Entity<NameSequence>(e =>
        {
            e.Property(x => x.Id).ValueGeneratedNever();
        });

        // Migrations insert this row with Id 1 and NextValue 148.
        model.Entity<NameSequence>().HasData(new NameSequence { Id = 1, NextValue = 148 });
    }
}
