using System.IO;
using System.Threading.Tasks;

namespace DeviceManagement.Ums
{
    /// <summary>
    /// Plain files under a volume that is no device of its own.
    /// </summary>
    internal class VolumeManager : IVolumeManager
    {
        private readonly UmsDevice _device;

        public VolumeManager(UmsDevice device)
        {
            _device = device;
        }

        public IDevice ParentDevice => _device;

        public Task<ulong> GetCapacityAsync() => Task.FromResult((ulong)new DriveInfo(_device.Volume).TotalSize);

        public Task<Stream> OpenReadAsync(string path) => Task.FromResult<Stream>(File.OpenRead(GetAbsolutePath(path)));

        public Task<Stream> OpenWriteAsync(string path, ulong size)
        {
            var fullPath = GetAbsolutePath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            return Task.FromResult<Stream>(File.Create(fullPath));
        }

        public Task DeleteAsync(string path)
        {
            File.Delete(GetAbsolutePath(path));
            return Task.CompletedTask;
        }

        private string GetAbsolutePath(string path) =>
            Path.Combine(_device.Volume, path.Trim('/', '\\').Replace('\\', '/'));
    }
}
