/*
 * Windows variant of the mass-storage manager that measures space with GetDiskFreeSpaceEx and can
 * eject the device's volume. Ejecting opens the volume, then locks it with retries, dismounts it,
 * clears media-removal prevention and asks the storage driver to eject, in that order. A failed
 * step or any exception yields false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;

namespace DeviceManagement.Ums;

internal sealed class UmsDeviceManagerWin : UmsDeviceManager
{
    public UmsDeviceManagerWin(UmsDevice device) : base(device)
    {
    }

    public override unsafe Task<ulong> GetCapacityAsync(StorageLocation storageLocation)
    {
        ThrowIfDisposed();
        ulong capacity;
        // Only the total-bytes output is requested; a failed call reports 0 rather than throwing.
        if (PInvoke.GetDiskFreeSpaceEx(GetAbsolutePath(string.Empty, storageLocation), null, &capacity, null))
        {
            return Task.FromResult(capacity);
        }

        return Task.FromResult(0UL);
    }

    public override unsafe Task<ulong> GetFreeSpaceAsync(StorageLocation storageLocation)
    {
        ThrowIfDisposed();
        ulong availableForUser;
        // Requests only the bytes open to the calling user; a failed call reports 0.
        if (PInvoke.GetDiskFreeSpaceEx(GetAbsolutePath(string.Empty, storageLocation), &availableForUser, null, null))
        {
            return Task.FromResult(availableForUser);
        }

        return Task.FromResult(0UL);
    }

    internal async Task<bool> EjectAsync()
    {
        try
        {
            // The trailing separator is removed so CreateFile opens the volume device itself
            // rather than its root directory.
            var sanitizedVolume = Device.Volume.Replace('?', '.').TrimEnd(Path.DirectorySeparatorChar);
            // Read and write sharing lets the open succeed while other handles are open; the
            // handle closes when the method exits.
            using var handle = PInvoke.CreateFile(sanitizedVolume,
                (uint)(GENERIC_ACCESS_RIGHTS.GENERIC_READ | GENERIC_ACCESS_RIGHTS.GENERIC_WRITE),
                FILE_SHARE_MODE.FILE_SHARE_READ | FILE_SHARE_MODE.FILE_SHARE_WRITE,
                null,
                FILE_CREATION_DISPOSITION.OPEN_EXISTING,
                FILE_FLAGS_AND_ATTRIBUTES.SECURITY_ANONYMOUS,
                null);
            var success = false;

            // Lock and Dismount - Vista and later should automatically forcibly close all files on the drive
            if (await LockVolumeAsync(handle))
            {
                if (DismountVolume(handle))
                {
                    // The result of clearing removal prevention is not checked before ejecting.
                    PreventRemovalOfVolume(handle, false);
                    // This should eject the device on Vista and later
                    success = AutoEjectVolume(handle);
                }
            }

            return success;
        }
        catch (Exception)
        {
            // ignored
        }

        // Reached only when an exception was caught above.
        return false;
    }

    private static async Task<bool> LockVolumeAsync(SafeFileHandle handle)
    {
        const uint FSCTL_LOCK_VOLUME = 589848;
        // Waits 500 ms after every failed attempt, including the tenth, so giving up takes about 5
        // seconds.
        for (var tryCount = 0; tryCount < 10; tryCount++)
        {
            unsafe
            {
                if (PInvoke.DeviceIoControl(handle, FSCTL_LOCK_VOLUME, null, 0, null, 0, null, null))
                {
                    return true;
                }
            }

            await Task.Delay(500);
        }

        return false;
    }

    private static void PreventRemovalOfVolume(SafeFileHandle handle, bool prevent)
    {
        const uint IOCTL_STORAGE_MEDIA_REMOVAL = 2967556;
        unsafe
        {
            // A single byte: 1 asks to prevent removal and 0 allows it; EjectAsync passes false.
            var buffer = stackalloc byte[1] { Convert.ToByte(prevent) };
            PInvoke.DeviceIoControl(handle, IOCTL_STORAGE_MEDIA_REMOVAL, buffer, 1, null, 0, null, null);
        }
    }

    private static unsafe bool DismountVolume(SafeFileHandle handle)
    {
        const uint FSCTL_DISMOUNT_VOLUME = 589856;
        return PInvoke.DeviceIoControl(handle, FSCTL_DISMOUNT_VOLUME, null, 0, null, 0, null, null);
    }

    private static unsafe bool AutoEjectVolume(SafeFileHandle handle)
    {
        const uint IOCTL_STORAGE_EJECT_MEDIA = 2967560;
        return PInvoke.DeviceIoControl(handle, IOCTL_STORAGE_EJECT_MEDIA, null, 0, null, 0, null, null);
    }
}
