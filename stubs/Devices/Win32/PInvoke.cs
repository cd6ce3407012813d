// Stand-in for the generated Windows.Win32 interop layer of UmsDeviceManagerWin (its generator
// package is not served): kernel32 on Windows; off Windows free space comes from DriveInfo and
// CreateFile fails, so a volume cannot be ejected.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32
{
    internal static unsafe class PInvoke
    {
        public static BOOL GetDiskFreeSpaceEx(string path, ulong* freeToCaller, ulong* total, ulong* totalFree)
        {
            if (OperatingSystem.IsWindows())
            {
                return GetDiskFreeSpaceExW(path, freeToCaller, total, totalFree);
            }

            var drive = new DriveInfo(path);
            if (freeToCaller != null) *freeToCaller = (ulong)drive.AvailableFreeSpace;
            if (total != null) *total = (ulong)drive.TotalSize;
            if (totalFree != null) *totalFree = (ulong)drive.TotalFreeSpace;
            return new BOOL(1);
        }

        public static SafeFileHandle CreateFile(string fileName, uint desiredAccess, FILE_SHARE_MODE shareMode, SECURITY_ATTRIBUTES? securityAttributes,
            FILE_CREATION_DISPOSITION creationDisposition, FILE_FLAGS_AND_ATTRIBUTES flagsAndAttributes, SafeHandle templateFile)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }

            // securityAttributes and templateFile are ignored here and passed as null pointers,
            // while the generated CreateFile overload passes them on to kernel32.
            var handle = CreateFileW(fileName, desiredAccess, shareMode, IntPtr.Zero, creationDisposition, flagsAndAttributes, IntPtr.Zero);
            // An invalid handle makes this stub throw IOException, while the generated overload
            // returns the invalid handle for the caller to check.
            return handle.IsInvalid ? throw new IOException("CreateFile failed", Marshal.GetLastWin32Error()) : handle;
        }

        [DllImport("kernel32", EntryPoint = "DeviceIoControl", SetLastError = true)]
        public static extern BOOL DeviceIoControl(SafeHandle device, uint ioControlCode, void* inBuffer, uint inBufferSize, void* outBuffer,
            uint outBufferSize, uint* bytesReturned, NativeOverlapped* overlapped);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern BOOL GetDiskFreeSpaceExW(string path, ulong* freeToCaller, ulong* total, ulong* totalFree);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, FILE_SHARE_MODE shareMode, IntPtr securityAttributes,
            FILE_CREATION_DISPOSITION creationDisposition, FILE_FLAGS_AND_ATTRIBUTES flagsAndAttributes, IntPtr templateFile);
    }
}
