using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeviceManagement
{
    /// <summary>
    /// Loggers for classes the device service does not hand a factory to; DeviceService sets the
    /// factory.
    /// </summary>
    internal static class Log
    {
        public static ILoggerFactory Factory { get; set; } = NullLoggerFactory.Instance;

        public static ILogger<T> CreateLogger<T>() => Factory.CreateLogger<T>();
    }
}
