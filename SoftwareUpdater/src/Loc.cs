namespace SoftwareUpdater
{
    /// <summary>
    /// Localised settings; the update URL is empty, and the app then uses its default.
    /// </summary>
    internal static class Loc
    {
        public static string UpdateUrl => AppVersion.AppUpdateUrl;
    }
}
