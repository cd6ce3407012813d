/*
 * Converts MTP object ids to and from their prefixed hexadecimal string form, turns .NET values
 * into PROPVARIANTs and back, and decodes raw byte buffers. Each PROPVARIANT conversion uses a
 * short-lived PortableDeviceValues as a scratch bag, with WPD_OBJECT_SIZE serving only as the slot
 * the value passes through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DeviceManagement.Mtp.ComWrappers;
using PortableDeviceApiLib;

namespace DeviceManagement.Mtp.Util
{
    /// <summary>
    /// Provides support utilities.
    /// </summary>
    internal static class MtpUtil
    {
        public static string GetStringId(MtpNode node)
        {
            // A folder whose Id equals its StorageId gets the "s" prefix, so Id 255 becomes "sFF";
            // every other node uses the "o" form.
            if (node is MtpFolder folder && folder.Id == folder.StorageId)
            {
                return "s" + node.Id.ToString("x", CultureInfo.InvariantCulture).ToUpper();
            }

            return GetStringId(node.Id);
        }

        public static string GetStringId(uint id)
        {
            // The id is written as uppercase hex, so 3054 becomes "oBEE".
            return "o" + id.ToString("x", CultureInfo.InvariantCulture).ToUpper();
        }

        public static uint ToIntegerId(string id)
        {
            // Drops the one-character prefix without checking it and parses the rest as hex, so
            // "oBEE" gives 3054 and "sFF" gives 255.
            return Convert.ToUInt32(id.Substring(1), 16);
        }

        public static tag_inner_PROPVARIANT ObjectToPropVariant(object value)
        {
            using (var values = new PortableDeviceValues())
            {
                // Only uint, int and string values are stored in the slot.
                switch (value)
                {
                    case uint unsigned:
                        values.SetUnsignedIntegerValue(PortableDevicePKeys.WPD_OBJECT_SIZE, unsigned);
                        break;
                    case int signed:
                        values.SetSignedIntegerValue(PortableDevicePKeys.WPD_OBJECT_SIZE, signed);
                        break;
                    case string str:
                        values.SetStringValue(PortableDevicePKeys.WPD_OBJECT_SIZE, str);
                        break;
                }

                return values.GetValue(PortableDevicePKeys.WPD_OBJECT_SIZE);
            }
        }

        public static List<uint> GetUnsignedIntegers(byte[] bytes)
        {
            // The first four bytes are skipped, so a 12-byte buffer yields two uints copied from
            // bytes 4 through 11.
            var unsignedValues = new uint[(bytes.Length / 4) - 1];
            Buffer.BlockCopy(bytes, 4, unsignedValues, 0, bytes.Length - 4);
            return unsignedValues.ToList();
        }

        public static string GetMtpString(byte[] bytes)
        {
            // Skips the first byte and the last two, so a 9-byte buffer decodes bytes 1 to 6 as
            // three UTF-16 characters.
            return Encoding.Unicode.GetString(bytes, 1, bytes.Length - 3);
        }

        public static WpdErrorCode PropVariantToErrorCode(tag_inner_PROPVARIANT param)
        {
            using (var values = new PortableDeviceValues())
            {
                values.SetValue(PortableDevicePKeys.WPD_OBJECT_SIZE, ref param);
                // The raw error value is cast through uint onto WpdErrorCode.
                return (WpdErrorCode)(uint)values.GetErrorValue(PortableDevicePKeys.WPD_OBJECT_SIZE);
            }
        }

        public static string PropVariantToString(tag_inner_PROPVARIANT param)
        {
            using (var values = new PortableDeviceValues())
            {
                values.SetValue(PortableDevicePKeys.WPD_OBJECT_SIZE, ref param);
                return values.GetStringValue(PortableDevicePKeys.WPD_OBJECT_SIZE);
            }
        }

        public static Guid PropVariantToGuid(tag_inner_PROPVARIANT param)
        {
            using (var values = new PortableDeviceValues())
            {
                values.SetValue(PortableDevicePKeys.WPD_OBJECT_SIZE, ref param);
                return values.GetGuidValue(PortableDevicePKeys.WPD_OBJECT_SIZE);
            }
        }
    }
}
