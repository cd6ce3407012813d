// Stand-in for the generated Windows.Win32 types that UmsDeviceManagerWin names (their generator
// package is not served); values as the Win32 headers define them.
using System;

namespace Windows.Win32.Foundation
{
    internal readonly struct BOOL
    {
        private readonly int _value;

        public BOOL(int value) => _value = value;

        public static implicit operator bool(BOOL value) => value._value != 0;
    }

    [Flags]
    internal enum GENERIC_ACCESS_RIGHTS : uint
    {
        GENERIC_READ = 0x80000000,
        GENERIC_WRITE = 0x40000000
    }
}

namespace Windows.Win32.Storage.FileSystem
{
    [Flags]
    internal enum FILE_SHARE_MODE : uint
    {
        FILE_SHARE_READ = 1,
        FILE_SHARE_WRITE = 2
    }

    internal enum FILE_CREATION_DISPOSITION : uint
    {
        OPEN_EXISTING = 3
    }

    [Flags]
    internal enum FILE_FLAGS_AND_ATTRIBUTES : uint
    {
        SECURITY_ANONYMOUS = 0
    }
}

namespace Windows.Win32.Security
{
    internal struct SECURITY_ATTRIBUTES
    {
    }
}
