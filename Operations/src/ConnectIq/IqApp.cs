/*
 * Holds one Connect IQ app's raw id, type and flags, and turns the id into a Guid used to spot
 * preloaded apps.
 */
using System;
using System.Buffers.Binary;

namespace Operations.ConnectIq
{
    public class IqApp
    {
        public required byte[] AppId { get; init; }
        public required AppType AppType { get; init; }
        public bool Disabled { get; init; }
        public bool? Favorite { get; init; }
        /// <summary>
        /// AppId must be exactly 16 bytes for this Guid constructor. The first three fields are
        /// read big-endian, so ToString prints the bytes in array order.
        /// </summary>
        public Guid AppIdGuid
        {
            get
            {
                Span<byte> bytes = AppId.AsSpan();
                int i32_a = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(0, 4));
                short i16_b = BinaryPrimitives.ReadInt16BigEndian(bytes.Slice(4, 2));
                short i16_c = BinaryPrimitives.ReadInt16BigEndian(bytes.Slice(6, 2));
                return new Guid(i32_a, i16_b, i16_c, bytes.Slice(8).ToArray());
            }
        }

        /// <summary>
        /// Compares case-insensitively against a fixed Guid prefix.
        /// </summary>
        public bool IsPreloaded => AppIdGuid.ToString().StartsWith("C0FFEE15-600D", StringComparison.OrdinalIgnoreCase);
    }
}
