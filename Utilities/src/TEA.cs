using System;
using System.Buffers.Binary;

namespace Utilities;

/// <summary>
/// The Tiny Encryption Algorithm (32 rounds, little-endian 32-bit words) with all four key words
/// set to the given key. The ciphertext carries the plaintext length in a 4-byte little-endian
/// prefix and is zero-padded to whole 8-byte blocks; Decrypt returns exactly the plaintext.
/// </summary>
public static class TEA
{
    private const uint Delta = 0x9E3779B9;

    public static byte[] Encrypt(byte[] data, uint key)
    {
        var buffer = new byte[(data.Length + 4 + 7) / 8 * 8];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, data.Length);
        data.CopyTo(buffer, 4);

        for (var offset = 0; offset < buffer.Length; offset += 8)
        {
            var v0 = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
            var v1 = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset + 4));
            uint sum = 0;
            for (var round = 0; round < 32; round++)
            {
                sum += Delta;
                v0 += ((v1 << 4) + key) ^ (v1 + sum) ^ ((v1 >> 5) + key);
                v1 += ((v0 << 4) + key) ^ (v0 + sum) ^ ((v0 >> 5) + key);
            }

            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), v0);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 4), v1);
        }

        return buffer;
    }

    public static byte[] Decrypt(byte[] data, uint key)
    {
        var buffer = new byte[data.Length];
        for (var offset = 0; offset + 8 <= data.Length; offset += 8)
        {
            var v0 = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));
            var v1 = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 4));
            var sum = unchecked(Delta * 32);
            for (var round = 0; round < 32; round++)
            {
                v1 -= ((v0 << 4) + key) ^ (v0 + sum) ^ ((v0 >> 5) + key);
                v0 -= ((v1 << 4) + key) ^ (v1 + sum) ^ ((v1 >> 5) + key);
                sum -= Delta;
            }

            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), v0);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 4), v1);
        }

        return buffer.AsSpan(4, BinaryPrimitives.ReadInt32LittleEndian(buffer)).ToArray();
    }
}
