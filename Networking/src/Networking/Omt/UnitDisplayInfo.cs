namespace Networking.Omt;

public class UnitDisplayInfo
{
    /// <summary>
    /// The device's picture; null when the service has none.
    /// </summary>
    public string GraphicUrl { get; set; }
}
