/*
 * Gives read access to an application version string.
 */
namespace SoftwareUpdater.ViewModel
{
    public interface IApplicationMetadata
    {
        string Version { get; }
    }
}
