/*
 * EF Core context base that declares the tables for clients, sessions, the three measurement
 * kinds, settings and blobs. OnModelCreating configures their indexes and soft-delete filters. The
 * class is abstract with a protected constructor, so only derived contexts are created.
 */
using Microsoft.EntityFrameworkCore;

namespace JalneLor
{
    internal abstract class BTModelBase : DbContext
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Definice indexů pro entity
            modelBuilder.Entity<Client>().HasIndex(t => t.Id);
            modelBuilder.Entity<Session>().HasIndex(t => t.Date);
            modelBuilder.Entity<Session>().HasIndex(t => t.Id);
            modelBuilder.Entity<Session>().HasIndex(t => t.ClientId);
            modelBuilder.Entity<BIAMeasurement>().HasIndex(t => t.Id);
            modelBuilder.Entity<HRPMeasurement>().HasIndex(t => t.Id);
            modelBuilder.Entity<DYNMeasurement>().HasIndex(t => t.Id);
            modelBuilder.Entity<BIAMeasurement>().HasIndex(t => t.Time);
            modelBuilder.Entity<HRPMeasurement>().HasIndex(t => t.Time);
            modelBuilder.Entity<DYNMeasurement>().HasIndex(t => t.Time);
            modelBuilder.Entity<BIAMeasurement>().HasIndex(t => t.SessionId);
            modelBuilder.Entity<HRPMeasurement>().HasIndex(t => t.SessionId);
            modelBuilder.Entity<DYNMeasurement>().HasIndex(t => t.SessionId);
            // Only DYNMeasurement gets its Fingerprint index here; BIAMeasurement, HRPMeasurement,
            // Session and Client declare theirs with the Index attribute on the class.
            modelBuilder.Entity<DYNMeasurement>().HasIndex(t => t.Fingerprint);
            modelBuilder.Entity<Settings>().HasIndex(t => t.Key);
            modelBuilder.Entity<Blob>().HasIndex(t => t.Key);

            // Global query filter - vyloučí všechny entity, u kterých je zapnutý Smazano
            modelBuilder.Entity<Client>().HasQueryFilter(e => !e.Smazano);
            // These filters apply to every query and Include load through the five entity types,
            // such as Session.BIAs, unless the query calls IgnoreQueryFilters; Settings and Blob
            // rows are never filtered.
            modelBuilder.Entity<Session>().HasQueryFilter(e => !e.Smazano);
            modelBuilder.Entity<BIAMeasurement>().HasQueryFilter(e => !e.Smazano);
            modelBuilder.Entity<HRPMeasurement>().HasQueryFilter(e => !e.Smazano);
            modelBuilder.Entity<DYNMeasurement>().HasQueryFilter(e => !e.Smazano);
        }
        public DbSet<Client> Clients { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<BIAMeasurement> BIAMeasurements { get; set; }
        public DbSet<HRPMeasurement> HRPMeasurements { get; set; }
        public DbSet<DYNMeasurement> DYNMeasurements { get; set; }

        public DbSet<Settings> Settings { get; set; }

        public DbSet<Blob> Blobs { get; set; }

        protected BTModelBase() { }
    }
}
