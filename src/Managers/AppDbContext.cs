/*
 * Entity Framework model of the server's SQLite database. It exposes one set per entity and sets
 * the keys and relationships that EF conventions cannot find on their own: keys whose names are
 * neither Id nor the class name plus Id, and navigations that have no inverse. Every DateTime
 * property goes through a converter that marks values read back as UTC. Program creates the schema
 * with EnsureCreated, so changes made here shape only a new database file and leave an existing
 * one as it is.
 */
using F4P4SignalIRLib.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace StorySyncServer.Managers
{
    public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
    {
        public DbSet<UserEntity> Users => Set<UserEntity>();
        public DbSet<ProjectEntity> Projects => Set<ProjectEntity>();
        public DbSet<ProjectUserEntity> ProjectUsers => Set<ProjectUserEntity>();
        public DbSet<StoryAssetEntity> StoryAssets => Set<StoryAssetEntity>();
        public DbSet<ProjectMembershipRequestEntity> ProjectMembershipRequests => Set<ProjectMembershipRequestEntity>();
        public DbSet<GameClientTokenEntity> GameClientTokens => Set<GameClientTokenEntity>();
        public DbSet<ReleaseEntity> ProjectReleases => Set<ReleaseEntity>();

        /// <summary>
        /// Every DateTime is stored as UTC; SQLite hands it back unmarked, so it is marked UTC on the way out.
        /// </summary>
        private class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Applies the UTC converter to every DateTime property in the model. Writes pass
            // values through unchanged, so code that stores a date must already hold it in UTC, as
            // the tests do with DateTime.UtcNow.
            configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<UserEntity>().HasKey(u => u.UserId);
            modelBuilder.Entity<ProjectEntity>().HasKey(p => p.ProjectId);
            // Composite key, so a user has at most one membership row, and therefore one role, per
            // project.
            modelBuilder.Entity<ProjectUserEntity>().HasKey(pu => new { pu.ProjectId, pu.UserId });
            // WithOne() takes no argument because StoryAssetEntity has no Project navigation, only
            // the ProjectId foreign key.
            modelBuilder.Entity<ProjectEntity>().HasMany(p => p.StoryAssets).WithOne().HasForeignKey(a => a.ProjectId);
            modelBuilder.Entity<ProjectMembershipRequestEntity>().HasKey(r => r.RequestID);
            modelBuilder.Entity<ProjectEntity>().HasMany(p => p.MembershipRequests).WithOne().HasForeignKey(r => r.RequestProjectID);
            modelBuilder.Entity<ProjectMembershipRequestEntity>().HasOne(r => r.RequestedByUser).WithMany().HasForeignKey(r => r.RequestedByUserID);
            // The token string is itself the primary key, so no two tokens can share a value.
            modelBuilder.Entity<GameClientTokenEntity>().HasKey(t => t.Token);
            modelBuilder.Entity<ReleaseEntity>().HasOne(r => r.Project).WithMany().HasForeignKey(r => r.ProjectID);
        }
    }
}
