namespace Networking.Omt.Dto.SoftwareUpdateService;

/// <summary>
/// Values run from least to most severe.
/// </summary>
public enum ChangeSeverity
{
    None,
    Mandatory
}
