/*
 * Records named events and exceptions with optional extra values; exceptions default to handled.
 */
using System;

namespace Services.Analytics
{
    public interface IAnalyticsProvider
    {
        void TrackEvent(string eventName, params object[] additionalInfo);

        void TrackException(Exception exception, bool handled = true, params object[] additionalInfo);
    }
}
