using System;
using System.IO;
using System.Text.Json;

namespace SoftwareUpdater.Core.Settings
{
    /// <summary>
    /// The user's settings, kept as JSON under LocalApplicationData. Get reads the file afresh on
    /// each call, so it sees what any other instance saved; a missing file gives the defaults.
    /// </summary>
    public class AppSettings
    {
        private static readonly object FileLock = new();

        public Guid InstallationGuid { get; set; }

        public bool HasAcceptedEULA { get; set; }

        public bool AutoUpdate { get; set; }

        /// <summary>
        /// The program's folder under LocalApplicationData.
        /// </summary>
        internal static string DataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dorleren",
            Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName));

        private static string FilePath => Path.Combine(DataFolder, "settings.json");

        public static AppSettings Get()
        {
            lock (FileLock)
            {
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath))
                    : new AppSettings();
            }
        }

        public void Save()
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
            }
        }
    }
}
