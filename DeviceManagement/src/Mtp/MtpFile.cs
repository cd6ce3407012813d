/*
 * MTP node for a file that adds the file's byte size to the id, name, path and storage fields it
 * inherits.
 */
namespace DeviceManagement.Mtp
{
    internal class MtpFile : MtpNode
    {
        public MtpFile(uint id, string name, string path, ulong size, uint storageId)
            : base(id, name, path, storageId)
        {
            Size = size;
        }

        public ulong Size { get; }
    }
}
