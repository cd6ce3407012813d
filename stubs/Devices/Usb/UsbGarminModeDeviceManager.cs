// Stand-in for the USB GarminMode layer (a native USB library): no GarminMode device is ever
// reached, so every call throws PlatformNotSupportedException.
using System;
using Microsoft.Extensions.Logging;

namespace DeviceManagement.GarminMode
{
    internal sealed class UsbGarminModeDeviceManager : UnsupportedDeviceManager, IGarminModeDeviceManager
    {
        public UsbGarminModeDeviceManager(WinDevice device)
        {
        }

        public ProductData GetProductData(ILogger logger) => null;

        public void SendRemount() => throw new PlatformNotSupportedException();

        public uint GetUnitId() => throw new PlatformNotSupportedException();

        public void SetLocalTime() => throw new PlatformNotSupportedException();

        public bool GetDeviceLockedState() => throw new PlatformNotSupportedException();

        public bool SupportsRemount() => throw new PlatformNotSupportedException();

        public bool FactoryResetAsync() => throw new PlatformNotSupportedException();

        public bool EnterPairingMode() => throw new PlatformNotSupportedException();
    }

    internal sealed class ProductData
    {
        public string FirmwarePartNumber { get; set; }
    }
}
