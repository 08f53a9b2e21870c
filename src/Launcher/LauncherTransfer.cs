/*
 * Declares a URL read and download interface and the launcher version, which also sets the
 * assembly file version.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

[assembly: System.Reflection.AssemblyFileVersion(TelriZo.Launcher.LauncherVersion.Version)]

namespace TelriZo.Launcher
{
    public interface ITransport
    {
        Task<byte[]> Read(Uri url, int maximum, CancellationToken token);
        Task Download(Uri url, string output, long length, Action<long> progress, CancellationToken token);
    }

    internal static class LauncherVersion
    {
        public const long Sequence = 2026092502L;
        /// <summary>
        /// Stays const because attribute arguments must be compile-time constants.
        /// </summary>
        public const string Version = "1.2.3";
    }
}
