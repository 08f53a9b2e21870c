/*
 * An in-memory update channel for tests. Files maps paths relative to Root to their bytes.
 * PublishGame and PublishLauncher zip files into packages named after their own hash and build the
 * release XML. Publish signs that XML with the shared key and points latest.xml at it. Read and
 * Download serve bytes looked up by URL path, and Download also records each path in Downloads.
 * InFolder gives each test a fresh temporary root that the code under test writes into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TelriZo.Launcher.Tests
{
    /// <summary>
    /// An update channel held in memory and served through ITransport, with releases signed by a
    /// key made for the test run.
    /// </summary>
    internal sealed class Channel : ITransport
    {
        /// <summary>
        /// Launcher releases are stored under the bootstrap/ prefix of Files, and game releases at
        /// the top level.
        /// </summary>
        public static readonly Uri Root = new Uri("http://channel.test/"), Bootstrap = new Uri(Root, "bootstrap/");
        /// <summary>
        /// The key is static, so every Channel and every test in one run shares the same freshly
        /// generated key pair.
        /// </summary>
        public static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// ToXmlString(false) exports only the public parameters, which is what the engines under
        /// test receive for verification.
        /// </summary>
        public static readonly string PublicKey = Key.ToXmlString(false);
        /// <summary>
        /// Keys have no leading slash and use forward slashes, for example
        /// "packages/&lt;hash&gt;.zip" or "bootstrap/latest.xml".
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Downloads = new List<string>();

        /// <summary>
        /// SignData hashes the exact bytes given, so a verifier must check the same byte sequence
        /// that Publish stores.
        /// </summary>
        public static byte[] Sign(byte[] data) { return Key.SignData(data, CryptoConfig.MapNameToOID("SHA256")); }

        public static Dictionary<string, byte[]> Game(string tag)
        {
            // The tag goes into every file's content, so releases with different tags differ in
            // both hashes and sizes.
            return new Dictionary<string, byte[]> { { UpdateEngine.GameExe, Encoding.UTF8.GetBytes("exe " + tag) }, { "UnityPlayer.dll", Encoding.UTF8.GetBytes("player " + tag) }, { "TelriZoTranhHung_Data/Managed/Assembly-CSharp.dll", Encoding.UTF8.GetBytes("code " + tag) } };
        }

        public static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives the archive's disposal; the
                // archive writes its central directory on Dispose, which is why ToArray runs only
                // after the inner using closes.
                using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (KeyValuePair<string, byte[]> entry in entries)
                    {
                        using (Stream stream = archive.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
                    }
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// One package per top-level entry, as the real channel has it.
        /// </summary>
        public XElement PublishGame(long sequence, Dictionary<string, byte[]> files)
        {
            XElement packages = new XElement("Packages"), list = new XElement("Files");
            // Files are grouped by their first path segment; Game's three files have three
            // different first segments, so they make three packages.
            foreach (IGrouping<string, KeyValuePair<string, byte[]>> group in files.GroupBy(f => f.Key.Split('/')[0]))
            {
                byte[] zip = Zip(group);
                // Naming a package after its hash makes identical zips share one key and be stored
                // once.
                string hash = UpdateEngine.HashBytes(zip), name = hash + ".zip";
                Files["packages/" + name] = zip;
                packages.Add(new XElement("Package", new XAttribute("Name", name), new XAttribute("SHA256", hash), new XAttribute("Size", zip.Length)));
                // Every file records its own hash and size and the name of the package that holds
                // it.
                foreach (KeyValuePair<string, byte[]> f in group) list.Add(new XElement("File", new XAttribute("Path", f.Key), new XAttribute("SHA256", UpdateEngine.HashBytes(f.Value)), new XAttribute("Package", name), new XAttribute("Size", f.Value.Length)));
            }
            // Version, Title and Notes are all built from the sequence, so a test can tell from
            // the title which release was installed.
            XElement release = new XElement("Release", new XAttribute("Schema", 1), new XAttribute("Sequence", sequence), new XAttribute("Version", "1.0." + sequence), new XElement("Title", "Bản " + sequence), new XElement("Notes", "Ghi chú " + sequence), packages, list);
            Publish("", "releases/" + sequence + "/release.xml", release);
            return release;
        }

        public XElement PublishLauncher(long sequence, byte[] exe, byte[] config)
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "Launcher.exe", exe }, { "Launcher.exe.config", config } };
            byte[] zip = Zip(files);
            string hash = UpdateEngine.HashBytes(zip);
            Files["bootstrap/packages/" + hash + ".zip"] = zip;
            XElement release = new XElement("LauncherRelease", new XAttribute("Schema", 1), new XAttribute("Sequence", sequence), new XAttribute("Version", "1.2." + sequence), new XAttribute("PackageSHA256", hash), new XAttribute("PackageSize", zip.Length),
                files.Select(f => new XElement("File", new XAttribute("Name", f.Key), new XAttribute("SHA256", UpdateEngine.HashBytes(f.Value)), new XAttribute("Size", f.Value.Length))));
            Publish("bootstrap/", "releases/" + sequence + "/self.xml", release);
            return release;
        }

        public void Publish(string folder, string manifest, XElement release)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(release.ToString());
            Files[folder + manifest] = bytes;
            Files[folder + manifest + ".sig"] = Sign(bytes);
            // latest.xml is overwritten on every publish, so the last publish wins even when its
            // sequence is lower; tests rely on this to offer an older release.
            Files[folder + "latest.xml"] = Encoding.UTF8.GetBytes(new XElement("Latest", new XAttribute("Manifest", manifest)).ToString());
        }

        private byte[] Get(Uri url)
        {
            byte[] bytes;
            // A missing key throws IOException, which stands for a failed request.
            if (!Files.TryGetValue(url.AbsolutePath.TrimStart('/'), out bytes)) throw new IOException("Không có " + url);
            return bytes;
        }

        /// <summary>
        /// maximum and the token are ignored, so size limits on reads are not exercised through
        /// this transport.
        /// </summary>
        public Task<byte[]> Read(Uri url, int maximum, CancellationToken token) { return Task.FromResult(Get(url)); }

        public Task Download(Uri url, string output, long length, Action<long> progress, CancellationToken token)
        {
            // Only Download is logged, with the leading slash kept, so Downloads counts package
            // fetches and not manifest reads.
            Downloads.Add(url.AbsolutePath);
            File.WriteAllBytes(output, Get(url));
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// A fresh folder for each test, deleted afterwards.
    /// </summary>
    public abstract class InFolder : IDisposable
    {
        /// <summary>
        /// A new GUID makes each instance's folder unique, and xUnit creates a new test-class
        /// instance for every test.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A Progress with no handler discards every report.
        /// </summary>
        internal static readonly IProgress<ProgressInfo> Quiet = new Progress<ProgressInfo>();

        protected InFolder() { Directory.CreateDirectory(Root); }

        internal string At(string relative) { return Path.Combine(Root, relative); }

        /// <summary>
        /// An IOException from the delete is swallowed, so a file still in use leaves the folder
        /// behind instead of failing the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
