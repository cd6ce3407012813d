/*
 * Opens a device with retries. RetryAsync runs the action up to ten times by default and waits one
 * second after each failure. After the last failure it logs the number of attempts and rethrows
 * that exception.
 */
using System;
using System.Threading.Tasks;
using DeviceManagement.Mtp.ComWrappers;

namespace DeviceManagement.Mtp.Extensions
{
  internal static class PortableDeviceExtensions
  {
    public static async Task OpenAsync(
      this PortableDevice device,
      string pszPnPDeviceId,
      PortableDeviceValues pClientInfo)
    {
      await RetryAsync(() => device.Open(pszPnPDeviceId, pClientInfo));
    }

    private static async Task RetryAsync(Action action,
      uint attempts = 10)
    {
      int attempt = 0;
      while (true) {
        attempt++;
        try {
          action();
          break;
        }
        catch (Exception ex) {
          // attempts counts down while attempt counts up. With the default of 10, nine failures
          // are retried, and the tenth is logged as "Failed after 10 attempts." and rethrown.
          if (--attempts == 0) {
            Logging.Log.Error(ex, $"Failed after {attempt} attempts.");
            throw;
          }

          await Task.Delay(TimeSpan.FromSeconds(1));
        }
      }
    }
  }
}
