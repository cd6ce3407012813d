/*
 * Typed getters and setters over a PortableDeviceValues bag, each bound to one WPD property key.
 * The getters read object, storage, media and event properties and the results of MTP transfers.
 * The setters build parameters both for creating objects and for raw MTP commands: the command
 * category and ID, the operation code and parameters, and the transfer context, data and byte
 * count.
 */
using System;
using System.Runtime.InteropServices;
using DeviceManagement.Mtp.ComWrappers;
using DeviceManagement.Mtp.Util;
using PortableDeviceApiLib;

namespace DeviceManagement.Mtp.Extensions
{
  internal static class PortableDeviceValuesExtensions
  {
    public static StorageType GetStorageType(this PortableDeviceValues values)
    {
      uint storageType = values.GetUnsignedIntegerValue(PortableDevicePKeys.WPD_STORAGE_TYPE);
      // An enum cast performs no range check, so a storage type the enum does not name is kept as
      // a raw number rather than rejected.
      return (StorageType) (int) storageType;
    }

    public static string GetTransferContext(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_PROPERTY_TRANSFER_CONTEXT);
    }

    public static uint GetTransferTotalDataSize(this PortableDeviceValues values)
    {
      return values.GetUnsignedIntegerValue(PortableDevicePKeys.WPD_PROPERTY_TRANSFER_TOTAL_DATA_SIZE);
    }

    public static ResponseCode GetResponseCode(this PortableDeviceValues values)
    {
      uint responseCode = values.GetUnsignedIntegerValue(PortableDevicePKeys.WPD_PROPERTY_RESPONSE_CODE);
      // Response codes the enum does not name still convert, because enum casts are unchecked.
      return (ResponseCode) responseCode;
    }

    /// <summary>
    /// GetBufferValue writes a pointer to a buffer it allocates with the COM task allocator into
    /// the 8-byte slot. That slot is zeroed first so that a failure leaves a null pointer rather
    /// than leftover memory. The returned buffer is copied out and then released; the slot is
    /// released on every path.
    /// </summary>
    public static byte[] GetTransferData(this PortableDeviceValues values)
    {
      const int BufferSize = 8;
      var slot = Marshal.AllocHGlobal(BufferSize);

      try {
        for (int i = 0; i < BufferSize; i++) {
          Marshal.WriteByte(slot, i, 0);
        }

        values.GetBufferValue(
          PortableDevicePKeys.WPD_PROPERTY_TRANSFER_DATA,
          slot,
          out uint bufferSize);

        var resultPtr = Marshal.ReadIntPtr(slot);
        var bytes = new byte[bufferSize];
        // The byte count reported by GetBufferValue sizes the array. For example, a count of 12
        // copies exactly 12 bytes from the device buffer.
        Marshal.Copy(resultPtr, bytes, 0, bytes.Length);
        // Freed only after the copy, because the managed array no longer depends on the COM
        // allocation.
        Marshal.FreeCoTaskMem(resultPtr);
        return bytes;
      }
      finally {
        Marshal.FreeHGlobal(slot);
      }
    }

    public static Guid GetContentType(this PortableDeviceValues values)
    {
      return values.GetGuidValue(PortableDevicePKeys.WPD_OBJECT_CONTENT_TYPE);
    }

    public static string GetName(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_OBJECT_NAME);
    }

    public static string GetOriginalFileName(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_OBJECT_ORIGINAL_FILE_NAME);
    }

    public static void SetCommand(
      this PortableDeviceValues values,
      _tagpropertykey command)
    {
      // A command key is split in two: its fmtid GUID becomes the command category and its pid
      // becomes the command ID, so the device receives the whole key as two properties.
      values.SetGuidValue(PortableDevicePKeys.WPD_PROPERTY_COMMON_COMMAND_CATEGORY, command.fmtid);
      values.SetUnsignedIntegerValue(PortableDevicePKeys.WPD_PROPERTY_COMMON_COMMAND_ID, command.pid);
    }

    public static void SetOperationCode(this PortableDeviceValues values, OpCode opCode)
    {
      // The operation code is stored as its unsigned numeric value.
      values.SetUnsignedIntegerValue(PortableDevicePKeys.WPD_PROPERTY_OPERATION_CODE, (uint) opCode);
    }

    public static void SetOperationParams(
      this PortableDeviceValues values,
      PortableDevicePropVariantCollection parameters)
    {
      // The wrapped COM collection, not the wrapper, is stored under the operation-params key.
      values.SetIPortableDevicePropVariantCollectionValue(
        PortableDevicePKeys.WPD_PROPERTY_OPERATION_PARAMS, parameters.Collection);
    }

    public static void SetTransferContext(this PortableDeviceValues values, string context)
    {
      values.SetStringValue(PortableDevicePKeys.WPD_PROPERTY_TRANSFER_CONTEXT, context);
    }

    public static void SetTransferData(this PortableDeviceValues values, byte[] data)
    {
      // The byte count is the full array length. An empty array throws IndexOutOfRangeException on
      // data[0] before the device is called.
      values.SetBufferValue(PortableDevicePKeys.WPD_PROPERTY_TRANSFER_DATA, data[0], (uint) data.Length);
    }

    public static void SetTransferNumBytesToRead(this PortableDeviceValues values, uint value)
    {
      values.SetUnsignedIntegerValue(PortableDevicePKeys.WPD_PROPERTY_TRANSFER_NUM_BYTES_TO_READ, value);
    }

    public static void SetParent(this PortableDeviceValues values, MtpFolder folder)
    {
      // The folder is converted to its device string ID so that the object being described is
      // created under that folder.
      string parentId = MtpUtil.GetStringId(folder);
      values.SetStringValue(PortableDevicePKeys.WPD_OBJECT_PARENT_ID, parentId);
    }

    public static void SetName(this PortableDeviceValues values, string name)
    {
      values.SetStringValue(PortableDevicePKeys.WPD_OBJECT_NAME, name);
    }

    public static void SetContentType(this PortableDeviceValues values, Guid contentType)
    {
      values.SetGuidValue(PortableDevicePKeys.WPD_OBJECT_CONTENT_TYPE, contentType);
    }

    public static void SetOriginalFileName(this PortableDeviceValues values, string value)
    {
      values.SetStringValue(PortableDevicePKeys.WPD_OBJECT_ORIGINAL_FILE_NAME, value);
    }

    public static void SetSize(this PortableDeviceValues values, ulong size)
    {
      // Stored as a 64-bit unsigned value, which GetObjectSize reads back the same way.
      values.SetUnsignedLargeIntegerValue(PortableDevicePKeys.WPD_OBJECT_SIZE, size);
    }

    public static string GetObjectId(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_OBJECT_ID);
    }

    public static string GetObjectParentId(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_OBJECT_PARENT_ID);
    }

    public static Guid GetEventId(this PortableDeviceValues values)
    {
      return values.GetGuidValue(PortableDevicePKeys.WPD_EVENT_PARAMETER_EVENT_ID);
    }

    public static ulong GetObjectSize(this PortableDeviceValues values)
    {
      return values.GetUnsignedLargeIntegerValue(PortableDevicePKeys.WPD_OBJECT_SIZE);
    }
    public static string GetStorageId(this PortableDeviceValues values)
    {
      // Reads the ID of the container functional object that holds the object, which is used here
      // as the storage ID.
      return values.GetStringValue(PortableDevicePKeys.WPD_OBJECT_CONTAINER_FUNCTIONAL_OBJECT_ID);
    }

    public static ulong GetFreeSpaceInBytes(this PortableDeviceValues values)
    {
      return values.GetUnsignedLargeIntegerValue(PortableDevicePKeys.WPD_STORAGE_FREE_SPACE_IN_BYTES);
    }

    public static string GetAlbum(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_MUSIC_ALBUM);
    }

    public static TimeSpan GetDuration(this PortableDeviceValues values)
    {
      // The value is read as signed milliseconds. For example, 215000 becomes a TimeSpan of 3
      // minutes 35 seconds.
      values.GetSignedLargeIntegerValue(PortableDevicePKeys.WPD_MEDIA_DURATION, out long msec);
      return TimeSpan.FromMilliseconds(msec);
    }

    public static uint GetTrackNumber(this PortableDeviceValues values)
    {
      return values.GetUnsignedIntegerValue(PortableDevicePKeys.WPD_MUSIC_TRACK);
    }

    public static string GetArtist(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_MEDIA_ARTIST);
    }

    public static string GetGenre(this PortableDeviceValues values)
    {
      return values.GetStringValue(PortableDevicePKeys.WPD_MEDIA_GENRE);
    }

    public static ulong GetCapacityInBytes(this PortableDeviceValues values)
    {
      // Like free space, capacity is an unsigned 64-bit byte count.
      return values.GetUnsignedLargeIntegerValue(PortableDevicePKeys.WPD_STORAGE_CAPACITY);
    }
  }
}
