namespace DeviceXmlUtil
{
    /// <summary>
    /// An absent Major or Minor reads as 0, so a lone Major of 5 gives 5.0.
    /// </summary>
    public class UpdateFileVersion
    {
        public int Major { get; set; }

        public int Minor { get; set; }
    }
}
