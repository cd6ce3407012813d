using System;
using System.IO;
using SoftwareUpdater.ViewModel.Command;

namespace SoftwareUpdater.ViewModel
{
    /// <summary>
    /// Dialog content for the about box; the licence text falls back to an empty string when the
    /// entry assembly or the embedded resource is missing.
    /// </summary>
    public class AboutViewModel : DialogViewModelBase
    {
        public string Copyright { get; }

        public string Version { get; }

        public string Eula { get; }

        public AboutViewModel(IApplicationMetadata metadata)
        {
            // The end year comes from the local clock at construction, so it follows the current
            // year.
            Copyright = string.Format("© 2019-{0} Dorleren Ltd. or its subsidiaries", DateTime.Now.Year);
            Version = "Version "+ metadata.Version;
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                Eula = string.Empty;
                return;
            }
            // The resource name must match the embedded file's manifest name exactly, or the
            // stream is null.
            using (var stream = assembly.GetManifestResourceStream("SoftwareUpdater.eula.txt"))
            {
                if (stream == null)
                {
                    Eula = string.Empty;
                    return;
                }
                using (var streamReader = new StreamReader(stream))
                {
                    Eula = streamReader.ReadToEnd();
                }
            }
        }
    }
}
