/*
 * Wraps CoreFoundation objects in SafeHandle types so that native references from P/Invoke are
 * either released or left alone. CFObject holds the one CFRelease path. Owned subclasses pass
 * true, so disposal calls CFRelease, while Unowned subclasses pass false for values borrowed under
 * CoreFoundation's Get rule. CFDictionary maps one native lookup to several typed wrappers. String
 * and boolean contents are read lazily on the first Value access.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Annotations;
using Microsoft.Win32.SafeHandles;

namespace DeviceManagement.Mac
{
    /// <summary>
    /// Boolean whose native value is fetched lazily, so the handle may be assigned after
    /// construction.
    /// </summary>
    internal class CFBoolean : OwnedCFObject
    {
        private readonly Lazy<bool> _value;

        /// <summary>
        /// U1 because a CoreFoundation Boolean is one byte, while the default bool marshalling
        /// expects four.
        /// </summary>
        [DllImport(Constants.CoreFoundationLibrary)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool CFBooleanGetValue(CFObject cfBool);

        /// <summary>
        /// Used when the marshaller or the nint constructor supplies the handle later. The handle
        /// must be set before Value is first read.
        /// </summary>
        public CFBoolean()
        {
            _value = new Lazy<bool>(() => CFBooleanGetValue(this));
        }

        /// <summary>
        /// Holds a managed value only: no native object exists and the handle stays invalid.
        /// </summary>
        public CFBoolean(bool value)
        {
            _value = new Lazy<bool>(() => value);
        }

        public CFBoolean(nint handle)
            : this()
        {
            SetHandle(handle);
        }

        public bool Value => _value.Value;
    }

    internal abstract class CFDictionary : CFObject
    {
        [DllImport(Constants.CoreFoundationLibrary, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool CFStringGetCString(CFString theString, StringBuilder buffer, long bufferSize, CFStringEncoding encoding);

        /// <summary>
        /// Get-rule lookup: the result is borrowed from the dictionary, so it is wrapped unowned
        /// and never released here.
        /// </summary>
        [DllImport(Constants.CoreFoundationLibrary)]
        private static extern UnownedCFObject CFDictionaryGetValue(CFDictionary theDict, CFString key);

        /// <summary>
        /// The same native lookup under another name, so the marshaller wraps the result directly
        /// as a string or URL handle.
        /// </summary>
        [DllImport(Constants.CoreFoundationLibrary, EntryPoint = "CFDictionaryGetValue")]
        private static extern UnownedCFString GetString(CFDictionary theDict, CFString key);

        [DllImport(Constants.CoreFoundationLibrary, EntryPoint = "CFDictionaryGetValue")]
        private static extern UnownedCFUrl GetUrl(CFDictionary theDict, CFString key);

        protected CFDictionary(bool ownsHandle)
            : base(ownsHandle)
        {
        }

        public CFUrl GetCFUrlValue(CFString key)
        {
            return GetUrl(this, key);
        }

        [CanBeNull]
        public bool? GetBoolValue(CFString key)
        {
            // A missing key yields a zero handle, which IsInvalid reports, so the method returns
            // null rather than false.
            UnownedCFObject value = CFDictionaryGetValue(this, key);
            if (value.IsInvalid)
            {
                return null;
            }

            return CoreFoundation.CFBooleanGetValue(value);
        }

        [CanBeNull]
        public string GetStringValue(CFString key)
        {
            // Reading Value triggers the lazy conversion of the borrowed string.
            UnownedCFString value = GetString(this, key);
            return value.Value;
        }
    }

    internal class OwnedCFDictionary : CFDictionary
    {
        public OwnedCFDictionary()
            : base(true)
        {
        }
    }

    internal abstract class CFMutableArray : CFObject
    {
        protected CFMutableArray(bool ownsHandle)
            : base(ownsHandle)
        {
        }
    }

    internal class OwnedCFMutableArray : CFMutableArray
    {
        public OwnedCFMutableArray()
            : base(true)
        {
        }
    }

    /// <summary>
    /// Base for every CoreFoundation handle. Zero and minus one count as invalid, so ReleaseHandle
    /// runs only for a valid handle created with ownsHandle true.
    /// </summary>
    internal abstract class CFObject : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport(Constants.CoreFoundationLibrary)]
        private static extern void CFRelease(nint cf);

        public CFObject(bool ownsHandle) : base(ownsHandle)
        {
        }

        protected override bool ReleaseHandle()
        {
            CFRelease(handle);
            return true;
        }
    }

    internal class OwnedCFObject : CFObject
    {
        public OwnedCFObject()
            : base(true)
        {
        }
    }

    internal class UnownedCFObject : CFObject
    {
        public UnownedCFObject()
            : base(false)
        {
        }
    }

    internal abstract partial class CFString : CFObject
    {
        /// <summary>
        /// The contents are converted on the first read of Value and cached after that.
        /// </summary>
        private readonly Lazy<string> _value;

        [DllImport(Constants.CoreFoundationLibrary)]
        private static extern nint CFStringGetLength(CFString theString);

        [DllImport(Constants.CoreFoundationLibrary)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static unsafe extern bool CFStringGetCString(CFString theString, byte* buffer, nint bufferSize, CFStringEncoding encoding);

        protected CFString(bool ownsHandle)
            : base(ownsHandle)
        {
            _value = new(GetString);
        }

        [CanBeNull]
        public virtual string Value => _value.Value;
    }

    internal class OwnedCFString : CFString
    {
        private readonly string _value;

        [DllImport(Constants.CoreFoundationLibrary)]
        private static extern nint __CFStringMakeConstantString(string str);

        public OwnedCFString()
            : base(true)
        {
        }

        /// <summary>
        /// Keeps the managed string, so Value needs no native conversion for keys built here.
        /// </summary>
        public OwnedCFString(string value)
            : this()
        {
            _value = value;
            SetHandle(__CFStringMakeConstantString(value));
        }

        /// <summary>
        /// Falls back to the lazy native read when no string was given, as when the marshaller
        /// creates the object.
        /// </summary>
        [CanBeNull]
        public override string Value => _value ?? base.Value;
    }

    internal class UnownedCFString : CFString
    {
        public UnownedCFString()
            : base(false)
        {
        }
    }

    internal abstract class CFUrl : CFObject
    {
        /// <summary>
        /// Create-rule call, so the result is wrapped as owned and released on dispose.
        /// </summary>
        [DllImport(Constants.CoreFoundationLibrary)]
        public static extern OwnedCFUrl CFURLCreateWithFileSystemPath(nint allocator, CFString filePath, int pathStyle, bool isDirectory);

        protected CFUrl(bool ownsHandle)
            : base(ownsHandle)
        {
        }
    }

    internal class OwnedCFUrl : CFUrl
    {
        public OwnedCFUrl()
            : base(true)
        {
        }
    }

    internal class UnownedCFUrl : CFUrl
    {
        public UnownedCFUrl()
            : base(false)
        {
        }
    }

    internal static class Constants
    {
        public const string CoreFoundationLibrary = "CoreFoundation.framework/CoreFoundation";

        /// <summary>
        /// Static keys shared by every dictionary lookup for the life of the process. The first
        /// three are USB property names and the rest are Disk Arbitration description keys.
        /// </summary>
        public static readonly CFString IdVendorKey = new OwnedCFString("idVendor");
        public static readonly CFString IdProductKey = new OwnedCFString("idProduct");
        public static readonly CFString SerialNumberKey = new OwnedCFString("USB Serial Number");

        public static readonly CFString VolumePathKey = new OwnedCFString("DAVolumePath");
        public static readonly CFString DeviceModelKey = new OwnedCFString("DADeviceModel");
        public static readonly CFString DevicePathKey = new OwnedCFString("DADevicePath");
        public static readonly CFString RemovableMediaKey = new OwnedCFString("DAMediaRemovable");
    }
}
