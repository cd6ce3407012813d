// Stand-in for Squirrel's update check result (the library is not served).
namespace Squirrel
{
    public class UpdateInfo
    {
        public ReleaseEntry LatestLocalReleaseEntry { get; set; }

        public ReleaseEntry FutureReleaseEntry { get; set; }
    }
}
