namespace DeviceXmlUtil
{
    /// <summary>
    /// Declares no members, so any content under its element is skipped when deserializing.
    /// </summary>
    public class LocationV1
    {
    }
}
