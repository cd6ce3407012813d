namespace DeviceManagement.WinMtp.ComWrappers
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

#if NET5_0_OR_GREATER
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
#endif
    internal class EnumPortableDeviceObjectIDs : IDisposable
    {
        private IEnumPortableDeviceObjectIDs _ids;

        public EnumPortableDeviceObjectIDs(IEnumPortableDeviceObjectIDs ids)
        {
            _ids = ids;
        }

        private IEnumPortableDeviceObjectIDs Ids => _ids ?? throw new ObjectDisposedException(nameof(_ids));

        public void Dispose()
        {
            if (_ids != null)
            {
                Marshal.ReleaseComObject(_ids);
            }
            _ids = null;
        }

        public IEnumerable<string> GetEnumerable()
        {
            while (true)
            {
                this.Ids.Next(1, out var data, out var count);
                if (data == null)
                {
                    yield break;
                }


                yield return data;
            }
        }
    }
}
