using System;
using Services.Analytics;

namespace AnalyticsApi
{
    /// <summary>
    /// Static access to the provider the app initialises; calls before Initialize do nothing.
    /// </summary>
    public static class Analytics
    {
        private static IAnalyticsProvider _provider;

        public static void Initialize(IAnalyticsProvider provider) => _provider = provider;

        public static void TrackEvent(string name, object data) => _provider?.TrackEvent(name, data);

        public static void TrackException(Exception exception) => _provider?.TrackException(exception, false);
    }
}
