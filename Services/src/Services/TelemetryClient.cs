// Stands in for the telemetry service client: no telemetry host is reachable from here and the
// instrumentation key is a placeholder, so every event and exception goes to Logging.Log and
// nothing is sent.
using System;
using Logging;
using Services.Analytics;

namespace Services
{
    public class TelemetryClient : IAnalyticsProvider
    {
        private readonly string _context;

        public TelemetryClient(Guid installationId, Guid launchId, string appVersion, string instrumentationKey)
        {
            _context = $"installation {installationId}, launch {launchId}, version {appVersion}";
        }

        public void TrackEvent(string eventName, params object[] additionalInfo)
        {
            Log.Information($"Event {eventName} ({_context}): {string.Join(", ", additionalInfo)}");
        }

        public void TrackException(Exception exception, bool handled = true, params object[] additionalInfo)
        {
            Log.Error(exception, $"{(handled ? "Handled" : "Unhandled")} exception ({_context}): {string.Join(", ", additionalInfo)}");
        }
    }
}
