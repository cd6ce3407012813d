/*
 * Reads a fixed set of object, media, music and storage properties for one device object in a
 * single request. The static constructor builds the key collection once. Both GetValues overloads
 * convert their argument to the device's string ID and pass that shared collection to the
 * properties query.
 */
using DeviceManagement.Mtp.ComWrappers;
using DeviceManagement.Mtp.Util;

namespace DeviceManagement.Mtp.Extensions
{
  internal static class PortableDevicePropertiesExtensions
  {
    /// <summary>
    /// Shared by every call. Keys are added only in the static constructor, and nothing else in
    /// this class changes the collection.
    /// </summary>
    private static readonly PortableDeviceKeyCollection MediaPropKeys;

    static PortableDevicePropertiesExtensions()
    {
      MediaPropKeys = new PortableDeviceKeyCollection();
      // Keys are passed by ref because Add takes them by reference. One collection mixes file,
      // media, music, storage and reference keys, so a single request fetches all of them.
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_OBJECT_ORIGINAL_FILE_NAME);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_OBJECT_SIZE);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_OBJECT_DATE_MODIFIED);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_OBJECT_NAME);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_MEDIA_ARTIST);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_MEDIA_GENRE);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_MEDIA_DURATION);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_MUSIC_ALBUM);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_MUSIC_TRACK);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_OBJECT_CONTENT_TYPE);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_STORAGE_TYPE);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_OBJECT_DATE_CREATED);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_STORAGE_FREE_SPACE_IN_BYTES);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_STORAGE_CAPACITY);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_MEDIA_TITLE);
      MediaPropKeys.Add(ref PortableDevicePKeys.WPD_OBJECT_REFERENCES);
    }

    public static PortableDeviceValues GetValues(
      this PortableDeviceProperties properties,
      uint objectId)
    {
      var stringId = MtpUtil.GetStringId(objectId);
      return properties.GetValues(stringId, MediaPropKeys.Collection);
    }

    public static PortableDeviceValues GetValues(
      this PortableDeviceProperties properties,
      MtpFolder folder)
    {
      var stringId = MtpUtil.GetStringId(folder);
      return properties.GetValues(stringId, MediaPropKeys.Collection);
    }
  }
}
