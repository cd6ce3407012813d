/*
 * Holds the application version string given at construction.
 */
namespace SoftwareUpdater.ViewModel
{
    public class ApplicationMetadata : IApplicationMetadata
    {
        public ApplicationMetadata(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }
}
