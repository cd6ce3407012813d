/*
 * Turns the formats a device reports for the audio and playlist content types into sets of
 * ObjectFormat values and into file-extension sets. Each query reads the device's PROPVARIANT
 * collection for one content type and converts every entry to a GUID. It keeps only the GUIDs
 * found in the first table. The extension methods then expand the resulting formats through the
 * second table, so both tables must stay in step for a format to yield extensions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using DeviceManagement.Mtp.ComWrappers;
using DeviceManagement.Mtp.Music;
using DeviceManagement.Mtp.Util;

namespace DeviceManagement.Mtp.Extensions
{
  internal static class PortableDeviceCapabilitiesExtensions
  {
    /// <summary>
    /// Format GUIDs missing from this table are dropped without error. Both the M4A and MP4 GUIDs
    /// map to ObjectFormat.Mp4, so a device reporting either or both yields one Mp4 entry.
    /// </summary>
    private static readonly Dictionary<Guid, ObjectFormat> GuidToObjectFormatDict =
      new Dictionary<Guid, ObjectFormat>
      {
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_M3UPLAYLIST, ObjectFormat.M3uPlaylist },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_WPLPLAYLIST, ObjectFormat.WplPlaylist },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_MPLPLAYLIST, ObjectFormat.MplPlaylist },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_PLSPLAYLIST, ObjectFormat.PlsPlaylist },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_ASXPLAYLIST, ObjectFormat.AsxPlaylist },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_MP3, ObjectFormat.Mp3 },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_M4A, ObjectFormat.Mp4 },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_AAC, ObjectFormat.Aac },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_WMA, ObjectFormat.Wma },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_OGG, ObjectFormat.Ogg },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_FLAC, ObjectFormat.Flac },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_WAVE, ObjectFormat.Wav },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_MP4, ObjectFormat.Mp4 },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_MP2, ObjectFormat.Mp2 },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_AIFF, ObjectFormat.Aiff },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_ASF, ObjectFormat.Asf },
        { PortableDeviceGuids.WPD_OBJECT_FORMAT_AUDIBLE, ObjectFormat.Audible },
      };

    /// <summary>
    /// Extensions carry a leading dot. A format with no entry here contributes no extensions. Mp4
    /// lists both .mp4 and .m4a because two format GUIDs map to it.
    /// </summary>
    private static readonly Dictionary<ObjectFormat, string[]> ObjectFormatToExtensionDict =
      new Dictionary<ObjectFormat, string[]>
      {
        { ObjectFormat.M3uPlaylist, new[] { ".m3u", ".m3u8" } },
        { ObjectFormat.WplPlaylist, new[] { ".wpl" } },
        { ObjectFormat.MplPlaylist, new[] { ".mpl" } },
        { ObjectFormat.PlsPlaylist, new[] { ".pls" } },
        { ObjectFormat.AsxPlaylist, new[] { ".asx" } },
        { ObjectFormat.Mp3, new[] { ".mp3" } },
        { ObjectFormat.Mp4, new[] { ".mp4", ".m4a" } },
        { ObjectFormat.Aac, new[] { ".aac", ".adts" } },
        { ObjectFormat.Wma, new[] { ".wma" } },
        { ObjectFormat.Ogg, new[] { ".ogg" } },
        { ObjectFormat.Flac, new[] { ".flac" } },
        { ObjectFormat.Wav, new[] { ".wav" } },
        { ObjectFormat.Mp2, new[] { ".mp2" } },
        { ObjectFormat.Aiff, new[] { ".aiff" } },
        { ObjectFormat.Asf, new[] { ".asf" } },
        { ObjectFormat.Audible, new[] { ".aa" } },
      };

    public static ImmutableHashSet<ObjectFormat> GetSupportedAudioFormats(
      this PortableDeviceCapabilities capabilities)
    {
      return GetSupportedFormats(capabilities, PortableDeviceGuids.WPD_CONTENT_TYPE_AUDIO);
    }

    public static ImmutableHashSet<ObjectFormat> GetSupportedPlaylistFormats(
      this PortableDeviceCapabilities capabilities)
    {
      return GetSupportedFormats(capabilities, PortableDeviceGuids.WPD_CONTENT_TYPE_PLAYLIST);
    }

    /// <summary>
    /// Example: a device reporting the MP3 and M4A GUIDs gives the formats {Mp3, Mp4} and the
    /// extensions {.mp3, .mp4, .m4a}.
    /// </summary>
    public static HashSet<string> GetSupportedAudioFormatExtensions(
      this PortableDeviceCapabilities capabilities)
    {
      return capabilities.GetSupportedAudioFormats().GetObjectFormatFileExtensions();
    }

    public static HashSet<string> GetSupportedPlaylistExtensions(
      this PortableDeviceCapabilities capabilities)
    {
      return capabilities.GetSupportedPlaylistFormats().GetObjectFormatFileExtensions();
    }

    private static ImmutableHashSet<ObjectFormat> GetSupportedFormats(
      PortableDeviceCapabilities capabilities,
      Guid contentTypeGuid)
    {
      // The using block disposes the collection when the method returns, so every entry is read
      // and converted inside it.
      using (var propVariantCollection = capabilities.GetSupportedFormats(contentTypeGuid)) {
        var objectFormats = new HashSet<ObjectFormat>();

        uint count = propVariantCollection.GetCount();
        for (uint i = 0; i < count; i++) {
          var propVariant = propVariantCollection.GetAt(i);
          var propGuid = MtpUtil.PropVariantToGuid(propVariant);
          // Unknown GUIDs are skipped, and the hash set collapses formats reported more than once.
          if (GuidToObjectFormatDict.TryGetValue(propGuid, out var objectFormat)) {
            objectFormats.Add(objectFormat);
          }
        }

        return objectFormats.ToImmutableHashSet();
      }
    }

    private static HashSet<string> GetObjectFormatFileExtensions(
      this IEnumerable<ObjectFormat> objectFormats)
    {
      // The set uses the default case-sensitive string comparer, so lookups must use the same
      // lower-case spelling as the table to match.
      var set = new HashSet<string>();
      foreach (var objectFormat in objectFormats) {
        if (ObjectFormatToExtensionDict.TryGetValue(objectFormat, out var extensions)) {
          foreach (var extension in extensions) {
            set.Add(extension);
          }
        }
      }

      return set;
    }
  }
}
