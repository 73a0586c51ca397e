using Microsoft.EntityFrameworkCore;
using GALREVAN.Metadata.Entities;

namespace GALREVAN.Metadata.DbPostgresql
{
    public class MetadataPostgresqlDbContext : DbContext
    {
        public MetadataPostgresqlDbContext(DbContextOptions<MetadataPostgresqlDbContext> options)
            : base(options)
        {
        }

        public DbSet<MetaClass> MetaClasses { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MetaClass>(b =>
            {
                // New ids come from the code alone, so two applications may hold the same id.
                b.HasKey(x => new { x.ApplicationId, x.Id });
                b.ComplexCollection(x => x.MetaFields, f => f.ToJson());
            });
        }
    }
}
