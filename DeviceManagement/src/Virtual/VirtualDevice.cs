namespace DeviceManagement.Virtual
{
    /// <summary>
    /// An emulated device: a zip archive whose file name is the device id.
    /// </summary>
    public class VirtualDevice : Device
    {
        public VirtualDevice(string path) : base(System.IO.Path.GetFileName(path), DeviceType.Virtual)
        {
            Path = path;
        }

        /// <summary>
        /// The archive's full path.
        /// </summary>
        public string Path { get; }
    }
}
