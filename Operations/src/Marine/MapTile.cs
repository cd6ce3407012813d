/*
 * Holds the attributes of one map file, with MapId marked as the entity key; every property is
 * required and init-only, so each value must be set at creation and cannot change afterward.
 */
using System.ComponentModel.DataAnnotations;

namespace Operations.Marine;

public class MapTile
{
    [Key]
    public required long MapId { get; init; }
    public required string FileName { get; init; }
    public required long CreationDay { get; init; }
    public required long FileSize { get; init; }
    public required string Md5 { get; init; }
    public required string DownloadedFilePath { get; init; }
    public required bool Expires { get; init; }
    public required long FileFlags { get; init; }
    public required long ProductIdentifier { get; init; }
    public required bool RemoveFile { get; init; }
}
