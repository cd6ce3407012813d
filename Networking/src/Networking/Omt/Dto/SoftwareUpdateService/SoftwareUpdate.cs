/*
 * One update the service offers for one part of a unit; SoftwareUpdateOperation downloads it from
 * Url into a file named by Md5.
 */
namespace Networking.Omt.Dto.SoftwareUpdateService;

public class SoftwareUpdate
{
    public string PartNumber { get; set; }
    public string DisplayName { get; set; }
    public string SoftwareVersion { get; set; }
    public string Locale { get; set; }
    public bool IsReinstall { get; set; }
    public ChangeSeverity ChangeSeverity { get; set; }
    public long Size { get; set; }
    public string Url { get; set; }
    public string Md5 { get; set; }
    public uint UnitId { get; set; }
}
