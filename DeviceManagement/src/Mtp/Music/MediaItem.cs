/*
 * Base media entry stored with LiteDB and keyed by its lowercased path. It is filled either from
 * an item's metadata together with its MTP file and parent folder, or from a cached MTP object, in
 * which case only path, handles and file name are set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using LiteDB;

namespace DeviceManagement.Mtp.Music;

internal class MediaItem : IMediaItem
{
    public MediaItem()
    {
        Path = string.Empty;
        FileName = string.Empty;
    }

    protected MediaItem(IMediaItem item, MtpFile file, MtpFolder parentFolder)
    {
        // Path and file name are lowercased, so "Music/A.mp3" and "music/a.mp3" produce the same
        // key.
        Path = file.Path.ToLowerInvariant();
        Handle = file.Id;
        ParentHandle = parentFolder.Id;
        Size = file.Size;
        FileName = file.Name.ToLowerInvariant();
        Duration = item.Duration;
        Title = item.Title;
        IsPartOfCompilation = item.IsPartOfCompilation;
        FileDate = item.FileDate;
    }

    /// <summary>
    /// Size and metadata stay null on this route; only the cache object's handles and name are
    /// copied.
    /// </summary>
    protected MediaItem(MtpDeviceCacheObject cacheObject, string path)
    {
        Path = path.ToLowerInvariant();
        Handle = cacheObject.Handle;
        ParentHandle = cacheObject.ParentHandle;
        FileName = cacheObject.Name.ToLowerInvariant();
    }

    /// <summary>
    /// Path is the LiteDB document id, so items whose lowercased paths match share one key.
    /// </summary>
    [BsonId]
    public string Path { get; set; }

    public uint Handle { get; set; }

    public uint ParentHandle { get; set; }

    [SuppressMessage("ReSharper", "MemberCanBePrivate.Global", Justification = "Required for Mapping.")]
    public ulong? Size { get; set; }

    public string FileName { get; set; }
    public TimeSpan? Duration { get; set; }
    public string? Title { get; set; }
    public bool? IsPartOfCompilation { get; set; }
    public DateTime? FileDate { get; set; }
}
