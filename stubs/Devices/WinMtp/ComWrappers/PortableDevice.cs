// Stand-in for the Windows Portable Devices COM layer (a type library, served by no package
// registry): no portable device can be opened, so the constructor throws and
// MtpDeviceManager.TryCreateInstance reports its Generic error; the device list is empty.
using System;
using System.Collections.Generic;
using DeviceManagement.Mtp;
using DeviceManagement.WinMtp.Util;

namespace DeviceManagement.WinMtp.ComWrappers
{
    internal static class PortableDeviceManager
    {
        public static string[] GetDeviceIds() => Array.Empty<string>();
    }

    internal sealed class PortableDevice : IDisposable
    {
        public PortableDevice(WinDevice device) => throw new PlatformNotSupportedException("Portable devices are not available in this build.");

        public PortableDeviceProperties Properties => throw new PlatformNotSupportedException();

        public PortableDeviceContent Content => throw new PlatformNotSupportedException();

        public PortableDeviceCapabilities Capabilities() => throw new PlatformNotSupportedException();

        public byte[] ExecuteWithDataPhase(OpCode opCode, params object[] parameters) => throw new PlatformNotSupportedException();

        public PortableDeviceValues ExecuteWithoutDataPhase(OpCode opCode, params object[] parameters) => throw new PlatformNotSupportedException();

        public PortableDeviceValues SendCommand(PortableDeviceValues values) => throw new PlatformNotSupportedException();

        public string Advise(IPortableDeviceEventCallback callback) => throw new PlatformNotSupportedException();

        public void Unadvise(string cookie) => throw new PlatformNotSupportedException();

        public void Dispose()
        {
        }
    }

    internal sealed class PortableDeviceProperties
    {
        public static readonly PropertyKey[] NodeCreationPropKeys = Array.Empty<PropertyKey>();
        public static readonly PropertyKey[] TrackPropKeys = Array.Empty<PropertyKey>();
        public static readonly PropertyKey[] PlaylistPropKeys = Array.Empty<PropertyKey>();

        public PortableDeviceValues GetValues(uint objectId, PropertyKey[] keys) => throw new PlatformNotSupportedException();

        public PortableDeviceValues GetValues(MtpNode node, PropertyKey[] keys) => throw new PlatformNotSupportedException();

        public PortableDeviceValues SetValues(string objectId, IPortableDeviceValues values) => throw new PlatformNotSupportedException();
    }

    internal sealed class PortableDeviceContent
    {
        public PortableDeviceResources Transfer() => throw new PlatformNotSupportedException();

        public ComStream OpenWrite(PortableDeviceValues values) => throw new PlatformNotSupportedException();

        public uint CreateObjectWithPropertiesOnly(PortableDeviceValues values) => throw new PlatformNotSupportedException();

        public WpdErrorCode Delete(MtpNode node) => throw new PlatformNotSupportedException();

        public WpdErrorCode Delete(uint objectId) => throw new PlatformNotSupportedException();

        public HashSet<uint> EnumObjects(MtpFolder folder) => throw new PlatformNotSupportedException();
    }

    internal sealed class PortableDeviceResources : IDisposable
    {
        public ComStream OpenRead(uint objectId) => throw new PlatformNotSupportedException();

        public ComStream OpenRead(MtpFile file) => throw new PlatformNotSupportedException();

        public ComStream OpenReadThumbnail(uint objectId) => throw new PlatformNotSupportedException();

        public void Dispose()
        {
        }
    }

    internal sealed class PortableDeviceCapabilities : IDisposable
    {
        public IEnumerable<ObjectFormat> GetSupportedFormats(Guid contentType) => throw new PlatformNotSupportedException();

        public IEnumerable<string> GetSupportedFormatExtensions(Guid contentType) => throw new PlatformNotSupportedException();

        public void Dispose()
        {
        }
    }

    internal sealed class PortableDevicePropVariantCollection : IDisposable
    {
        public uint GetCount() => throw new PlatformNotSupportedException();

        public T Get<T>(uint index) => throw new PlatformNotSupportedException();

        public void Dispose()
        {
        }
    }

    internal sealed class PortableDeviceValues : IDisposable
    {
        public PortableDeviceValues()
        {
        }

        public PortableDeviceValues(IPortableDeviceValues values)
        {
        }

        public IPortableDeviceValues Values => throw new PlatformNotSupportedException();

        public Guid GetEventId() => throw new PlatformNotSupportedException();
        public uint GetObjectId() => throw new PlatformNotSupportedException();
        public uint GetStorageId() => throw new PlatformNotSupportedException();
        public string GetName() => throw new PlatformNotSupportedException();
        public string GetOriginalFileName() => throw new PlatformNotSupportedException();
        public Guid GetContentType() => throw new PlatformNotSupportedException();
        public ulong GetObjectSize() => throw new PlatformNotSupportedException();
        public TimeSpan? GetDuration() => throw new PlatformNotSupportedException();
        public string GetAlbum() => throw new PlatformNotSupportedException();
        public uint? GetTrackNumber() => throw new PlatformNotSupportedException();
        public string GetArtist() => throw new PlatformNotSupportedException();
        public string GetGenre() => throw new PlatformNotSupportedException();
        public ResponseCode GetResponseCode() => throw new PlatformNotSupportedException();
        public uint GetUnsignedIntegerValue(PropertyKey key) => throw new PlatformNotSupportedException();
        public ulong GetUnsignedLargeIntegerValue(PropertyKey key) => throw new PlatformNotSupportedException();
        public PortableDevicePropVariantCollection GetIPortableDevicePropVariantCollectionValue(PropertyKey key) => throw new PlatformNotSupportedException();
        public void SetStringValue(PropertyKey key, string value) => throw new PlatformNotSupportedException();
        public void SetIPortableDeviceValuesValue(PropertyKey key, PortableDeviceValues value) => throw new PlatformNotSupportedException();
        public void SetCommand(PropertyKey command) => throw new PlatformNotSupportedException();
        public void SetName(string name) => throw new PlatformNotSupportedException();
        public void SetOriginalFileName(string name) => throw new PlatformNotSupportedException();
        public void SetParent(MtpFolder parent) => throw new PlatformNotSupportedException();
        public void SetSize(ulong size) => throw new PlatformNotSupportedException();
        public void SetContentType(Guid contentType) => throw new PlatformNotSupportedException();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Empty here; the COM IPortableDeviceValues declares getters and setters for each value type.
    /// </summary>
    internal interface IPortableDeviceValues
    {
    }

    internal interface IPortableDeviceEventCallback
    {
        void OnEvent(IPortableDeviceValues eventParameters);
    }

    internal interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint requested, out string objectId, out uint fetched);
    }
}
