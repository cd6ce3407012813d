using System;

namespace DeviceManagement.Detection
{
    /// <summary>
    /// The main window, raising DeviceChanged on each device-change notice it receives.
    /// </summary>
    public interface IWindowEventProvider
    {
        event Action DeviceChanged;
    }
}
