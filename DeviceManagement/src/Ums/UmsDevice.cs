namespace DeviceManagement.Ums
{
    /// <summary>
    /// A mass-storage volume. An SD card shares its Id with the device it sits in.
    /// </summary>
    public class UmsDevice : Device
    {
        public UmsDevice(string id, DeviceType deviceType, string volume, string name) : base(id, deviceType)
        {
            Volume = volume;
            Name = name;
        }

        /// <summary>
        /// The volume's root folder, ending with a separator.
        /// </summary>
        public string Volume { get; }

        /// <summary>
        /// The volume label.
        /// </summary>
        public string Name { get; }
    }
}
