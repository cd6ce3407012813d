/*
 * Entity Framework Core context exposing map tile entities, mapped by OnModelCreating to the
 * "map_tiles" table instead of the default table name.
 */
using Microsoft.EntityFrameworkCore;

namespace Operations.Marine;

public class MarineChartManifestDbContext : DbContext
{
    public MarineChartManifestDbContext(DbContextOptionsBuilder<MarineChartManifestDbContext> dbBuilder) : base(dbBuilder.Options)
    { }

    public DbSet<MapTile> MapTiles { get; set; }
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MapTile>().ToTable("map_tiles");
    }
}
