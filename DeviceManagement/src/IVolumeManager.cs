using System.IO;
using System.Threading.Tasks;

namespace DeviceManagement
{
    /// <summary>
    /// A storage volume that is not a device of its own: an SD card or a plain flash drive.
    /// </summary>
    public interface IVolumeManager
    {
        IDevice ParentDevice { get; }

        Task<ulong> GetCapacityAsync();

        Task<Stream> OpenReadAsync(string path);

        Task<Stream> OpenWriteAsync(string path, ulong size);

        Task DeleteAsync(string path);
    }
}
