/*
 * EF Core context over a SQLite file at a caller-given path, exposing one table, "mtp_objects", of
 * cached MTP objects. Each row records an object's handle as primary key, plus its name, format,
 * storage id and parent handle, under the column names set by attributes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace DeviceManagement.Mtp.Music;

internal class MtpDeviceCacheDbContext : DbContext
{
    private readonly string _path;

    public MtpDeviceCacheDbContext(string path) => _path = path;

    public DbSet<MtpDeviceCacheObject> MtpObjects { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MtpDeviceCacheObject>()
                    .ToTable("mtp_objects");
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The database file comes from the constructor, so each context instance opens the file it
        // was given.
        optionsBuilder.UseSqlite($"Data Source={_path};");
        base.OnConfiguring(optionsBuilder);
    }
}

/// <summary>
/// Setters are private, so values come only from the constructor or from EF Core when it loads a
/// row.
/// </summary>
internal class MtpDeviceCacheObject
{
    public MtpDeviceCacheObject(uint handle, string name, ObjectFormat format, uint storageId, uint parentHandle)
    {
        Handle = handle;
        Name = name;
        Format = format;
        StorageId = storageId;
        ParentHandle = parentHandle;
    }
    
    /// <summary>
    /// Handle is the key, stored in column "_hndl"; ParentHandle holds another object's handle in
    /// "parent_hndl".
    /// </summary>
    [Key]
    [Column("_hndl")]
    public uint Handle { get; private set; }
    public string Name { get; private set; }
    public ObjectFormat Format { get; private set; }
    [Column("storage_id")]
    public uint StorageId { get; private set; }
    [Column("parent_hndl")]
    public uint ParentHandle { get; private set; }
}
