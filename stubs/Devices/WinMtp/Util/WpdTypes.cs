// Stand-in for the Windows Portable Devices constants and helpers that WinMtp names (from a type
// library no package registry serves); nothing here reaches a device.
using System;

namespace DeviceManagement.WinMtp.Util
{
    /// <summary>
    /// Each key here holds only a pid. A Windows Portable Devices PROPERTYKEY pairs a format GUID
    /// with a pid, so these keys do not carry that identity.
    /// </summary>
    internal struct PropertyKey
    {
        public static readonly PropertyKey WPD_OBJECT_CONTAINER_FUNCTIONAL_OBJECT_ID = new(2);
        public static readonly PropertyKey WPD_OBJECT_NAME = new(3);
        public static readonly PropertyKey WPD_OBJECT_ORIGINAL_FILE_NAME = new(4);
        public static readonly PropertyKey WPD_OBJECT_REFERENCES = new(5);
        public static readonly PropertyKey WPD_STORAGE_TYPE = new(6);
        public static readonly PropertyKey WPD_STORAGE_CAPACITY = new(7);
        public static readonly PropertyKey WPD_STORAGE_FREE_SPACE_IN_BYTES = new(8);
        public static readonly PropertyKey WPD_DEVICE_DATETIME = new(9);
        public static readonly PropertyKey WPD_PROPERTY_RESPONSE_PARAMS = new(10);
        public static readonly PropertyKey WPD_COMMAND_OBJECT_PROPERTIES_SET = new(11);
        public static readonly PropertyKey WPD_PROPERTY_OBJECT_PROPERTIES_OBJECT_ID = new(12);
        public static readonly PropertyKey WPD_PROPERTY_OBJECT_PROPERTIES_PROPERTY_VALUES = new(13);

        public PropertyKey(uint pid) => Pid = pid;

        public uint Pid { get; }
    }

    internal static class PortableDeviceGuids
    {
        /// <summary>
        /// Guid.NewGuid gives a new random value on each run, unlike the fixed GUIDs that Windows
        /// Portable Devices defines for these content types and events.
        /// </summary>
        public static readonly Guid WPD_CONTENT_TYPE_AUDIO = Guid.NewGuid();
        public static readonly Guid WPD_CONTENT_TYPE_FOLDER = Guid.NewGuid();
        public static readonly Guid WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT = Guid.NewGuid();
        public static readonly Guid WPD_CONTENT_TYPE_PLAYLIST = Guid.NewGuid();
        public static readonly Guid WPD_EVENT_OBJECT_ADDED = Guid.NewGuid();
        public static readonly Guid WPD_EVENT_OBJECT_REMOVED = Guid.NewGuid();
    }

    internal enum OpCode
    {
        GetStorageIds,
        GetObjectIds,
        GetDorlerenDeviceXmlId,
        GetDorlerenExtensionVersion,
        DorlerenGetStorageIds,
        DorlerenPinLockedDevice,
        DorlerenGuidExchange,
        DorlerenDeleteObject,
        GetObjectCsvHandle,
        GetMtpObjectDb
    }

    internal enum ResponseCode
    {
        Ok,
        OperationNotSupported
    }

    internal enum StorageType
    {
        FixedRam,
        RemovableRam
    }

    internal enum WpdErrorCode
    {
        Ok
    }

    public enum GuidMatchStatus
    {
        Unsupported,
        Unset,
        Match,
        NoMatch,
        Error
    }

    public enum GuidExchangeOption
    {
        GetGuidMatchStatus
    }

    internal static class GuidExtensions
    {
        /// <summary>
        /// The GUID's 16 bytes as four 32-bit values.
        /// </summary>
        public static uint[] ConvertTo4ByteChunkArray(this Guid guid)
        {
            var chunks = new uint[4];
            Buffer.BlockCopy(guid.ToByteArray(), 0, chunks, 0, 16);
            return chunks;
        }
    }
}
