/*
 * Owns a single WPD device COM object, which the constructor creates. It forwards open, command,
 * content, capability, cancel and event-subscription calls to that object and wraps the COM
 * interfaces it returns in their managed counterparts. Dispose closes the device and then releases
 * the COM object, so the wrapper cannot be used after disposal.
 */
using PortableDeviceApiLib;
using System;
using System.Runtime.InteropServices;

namespace DeviceManagement.Mtp.ComWrappers
{
  internal class PortableDevice : IDisposable
  {
    private readonly IPortableDevice _device;

    public PortableDevice()
    {
      _device = new PortableDeviceClass();
    }

    #region IDispose

    public void Dispose()
    {
      Close();
      Marshal.ReleaseComObject(_device);
    }

    #endregion

    #region IPortableDevice Wrappers

    public void Open(string pszPnPDeviceId, PortableDeviceValues pClientInfo)
    {
      _device.Open(pszPnPDeviceId, pClientInfo.Values);
    }

    public PortableDeviceValues SendCommand(PortableDeviceValues pParameters)
    {
      // The leading 0 is the flags argument. The returned COM values object is wrapped so callers
      // read the response through the managed type.
      _device.SendCommand(0, pParameters.Values, out IPortableDeviceValues values);
      return new PortableDeviceValues(values);
    }

    public PortableDeviceContent Content()
    {
      _device.Content(out IPortableDeviceContent content);
      return new PortableDeviceContent(content);
    }

    public PortableDeviceCapabilities Capabilities()
    {
      _device.Capabilities(out IPortableDeviceCapabilities capabilities);
      return new PortableDeviceCapabilities(capabilities);
    }

    public void Cancel()
    {
      _device.Cancel();
    }

    public void Close()
    {
      _device.Close();
    }

    public string Advise(uint dwFlags, IPortableDeviceEventCallback pCallback)
    {
      // Null is passed for the extra parameters. The returned cookie is the handle Unadvise needs,
      // so callers must keep it to stop receiving events.
      _device.Advise(dwFlags, pCallback, null, out string ppszCookie);
      return ppszCookie;
    }

    public void Unadvise(string pszCookie)
    {
      _device.Unadvise(pszCookie);
    }

    public void GetPnPDeviceID(out string ppszPnPDeviceID)
    {
      _device.GetPnPDeviceID(out ppszPnPDeviceID);
    }

    #endregion
  }
}
