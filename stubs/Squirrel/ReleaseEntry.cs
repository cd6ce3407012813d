// Stand-in for Squirrel's release entry (the library is not served): one line of a RELEASES file.
using System.Text.RegularExpressions;
using NuGet.Versioning;

namespace Squirrel
{
    public class ReleaseEntry
    {
        public string SHA1 { get; private set; }

        public string FileName { get; private set; }

        public long Size { get; private set; }

        public SemanticVersion Version { get; private set; }

        /// <summary>
        /// "SHA1 SoftwareUpdater-1.6.1-full.nupkg 123456": the version sits in the file name.
        /// </summary>
        public static ReleaseEntry Parse(string line)
        {
            var parts = line.Split(' ');
            var name = Regex.Replace(parts[1], @"(-full|-delta)?\.nupkg$", string.Empty);
            return new ReleaseEntry
            {
                SHA1 = parts[0],
                FileName = parts[1],
                Size = long.Parse(parts[2]),
                Version = SemanticVersion.Parse(Regex.Match(name, @"-(\d.*)$").Groups[1].Value),
            };
        }
    }
}
