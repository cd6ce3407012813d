/*
 * Converts a hex string to bytes, two characters per byte; a trailing odd character is ignored.
 */
using System;

namespace Utilities;

public class ByteUtils
{
    public static byte[] FromHexString(string hex)
    {
        var bytes = new byte[hex.Length / 2];

        for (var counter = 0; counter + 1 < hex.Length; counter += 2)
        {
            bytes[counter / 2] = Convert.ToByte(hex.Substring(counter, 2), 16);
        }

        return bytes;
    }
}
