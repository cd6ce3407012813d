using System.IO;
using System.Threading.Tasks;

namespace DeviceManagement
{
    public static class DeviceManagerExtensions
    {
        public static async Task<byte[]> ReadBytes(this IDeviceManager manager, string path, StorageLocation storageLocation = StorageLocation.Internal)
        {
            using var stream = await manager.OpenReadAsync(path, storageLocation);
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            return memoryStream.ToArray();
        }

        /// <summary>
        /// The write is committed when the device stream is disposed, before this returns.
        /// </summary>
        public static async Task WriteBytes(this IDeviceManager manager, string path, byte[] data, StorageLocation storageLocation = StorageLocation.Internal)
        {
            using var stream = await manager.OpenWriteAsync(path, (ulong)data.Length, storageLocation);
            await stream.WriteAsync(data);
        }
    }
}
