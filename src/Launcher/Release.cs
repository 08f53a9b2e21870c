/*
 * Plain data records describing a release: version, title, notes and a sequence number, plus lists
 * of files and packages, each with a hash and a size. A separate record carries a progress report.
 * Each file names a package through its Package string, and each package has a Name.
 */
using System.Collections.Generic;

namespace TelriZo.Launcher
{
    /// <summary>
    /// Progress report: a message, the current step's percent and the overall percent.
    /// </summary>
    public sealed class ProgressInfo
    {
        public string Message;
        public int Current;
        public int Overall;

        public ProgressInfo(string message, int current, int overall)
        {
            Message = message;
            Current = current;
            Overall = overall;
        }
    }

    public sealed class ReleaseFile
    {
        public string Path;
        public string Hash;
        public string Package;
        public long Size;
    }

    public sealed class ReleasePackage
    {
        public string Name;
        public string Hash;
        public long Size;
    }

    public sealed class Release
    {
        public string Version;
        public string Title;
        public string Notes;
        public long Sequence;
        /// <summary>
        /// Both lists start empty rather than null, so a new release can be iterated before
        /// anything is added.
        /// </summary>
        public List<ReleaseFile> Files = new List<ReleaseFile>();
        public List<ReleasePackage> Packages = new List<ReleasePackage>();
    }
}
