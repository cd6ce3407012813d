using System;

namespace DeviceManagement
{
    public class DeviceFileInfo
    {
        public DeviceFileInfo(string path)
        {
            Path = path;
        }

        public DeviceFileInfo(string path, DateTime lastWriteTimeUtc, long size)
        {
            Path = path;
            LastWriteTimeUtc = lastWriteTimeUtc;
            Size = size;
        }

        public string Path { get; }

        public DateTime LastWriteTimeUtc { get; }

        public long Size { get; }
    }
}
