/*
 * Handle types for Disk Arbitration. DADisk wraps a disk pointer without owning it, so its release
 * does nothing, while OwnedDASession releases its session through the shared CFRelease path.
 */
using Microsoft.Win32.SafeHandles;

namespace DeviceManagement.Mac
{
    internal class DADisk : SafeHandleZeroOrMinusOneIsInvalid
    {
        public DADisk(nint handle)
            : base(false)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return true;
        }
    }

    internal abstract class DASession : CFObject
    {
        protected DASession(bool ownsHandle)
            : base(ownsHandle)
        {
        }
    }

    internal class OwnedDASession : DASession
    {
        public OwnedDASession()
            : base(true)
        {
        }
    }
}
