/*
 * Wraps a COM enumerator of object IDs so callers can pull one ID at a time. Dispose releases the
 * COM object, so the wrapper must not be used afterwards.
 */
using System;
using System.Runtime.InteropServices;
using PortableDeviceApiLib;

namespace DeviceManagement.Mtp.ComWrappers
{
  internal class EnumPortableDeviceObjectIDs : IDisposable
  {
    private readonly IEnumPortableDeviceObjectIDs _ids;

    public EnumPortableDeviceObjectIDs(IEnumPortableDeviceObjectIDs ids)
    {
      _ids = ids;
    }

    public void Dispose()
    {
      Marshal.ReleaseComObject(_ids);
    }

    public string Next()
    {
      uint fetched = 0;
      // Each call asks for exactly one ID. Any result other than one fetched returns null, which
      // callers treat as the end of the sequence.
      _ids.Next(1, out string pObjectIDArray, ref fetched);

      if (fetched == 1) {
        return pObjectIDArray;
      }

      return null;
    }

    public void Skip(uint cObjects)
    {
      _ids.Skip(cObjects);
    }

    public void Reset()
    {
      _ids.Reset();
    }

    public void Clone(out IEnumPortableDeviceObjectIDs ppenum)
    {
      _ids.Clone(out ppenum);
    }


    public void Cancel()
    {
      _ids.Cancel();
    }
  }
}
