namespace DeviceManagement
{
    /// <summary>
    /// Compared by reference: a watcher disconnects with the instance it connected.
    /// </summary>
    public abstract class Device : IDevice
    {
        protected Device(string id, DeviceType deviceType)
        {
            Id = id;
            DeviceType = deviceType;
        }

        public string Id { get; }

        public DeviceType DeviceType { get; }
    }
}
