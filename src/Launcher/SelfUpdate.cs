/*
 * Updates the launcher's own two files, Launcher.exe and its config, from a signed release
 * channel. Prepare holds an exclusive lock file under .launcher/self. It reads the channel head,
 * fetches and RSA-verifies a manifest, rejects sequences below the running or recorded installed
 * one, downloads and hash-checks the package zip, and extracts it into a per-sequence stage folder
 * alongside the manifest and signature. StartHelper runs the staged executable with --apply-self,
 * the root and the parent's id and start ticks; Apply then waits for that parent and commits under
 * the same lock. CommitLocked backs up the current files, writes pending.xml as a journal, swaps
 * the new files in and records installed.xml. RecoverLocked runs first in every locked operation
 * and uses that journal to finish or roll back an interrupted commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TelriZo.Launcher
{
    internal sealed class SelfUpdate
    {
        /// <summary>
        /// Every release must name exactly these two files and no others; parsing, extraction,
        /// commit and recovery all rely on this pair.
        /// </summary>
        internal static readonly string[] Names = { "Launcher.exe", "Launcher.exe.config" };
        private readonly string root, work, key;
        private readonly ITransport network;
        private readonly Uri channel;
        /// <summary>
        /// The root is normalised to a full path without a trailing separator, and that exact
        /// string is passed to the helper. The work folder holds the lock, journal, backups and
        /// stages. The default channel ends in "bootstrap/" so relative URIs resolve beneath it
        /// rather than replacing its last segment.
        /// </summary>
        internal SelfUpdate(string directory, string publicKey, ITransport transport, Uri endpoint = null)
        { root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar); work = Path.Combine(root, ".launcher", "self"); key = publicKey; network = transport; channel = endpoint ?? new Uri(UpdateEngine.Channel, "bootstrap/"); CheckPath(root); CheckPath(work); }
        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null, for
        /// example x.exe, then B, then A, then C:\ for C:\A\B\x.exe. Components that do not exist
        /// yet are skipped, and any existing one marked as a reparse point throws.
        /// </summary>
        internal static void CheckPath(string path)
        { for (string item = Path.GetFullPath(path); item != null; item = Path.GetDirectoryName(item)) { if (!(File.Exists(item) || Directory.Exists(item))) continue; if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("Thư mục Launcher không được là liên kết."); } }
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, the shape of a SHA-256 digest. Hashes are
        /// compared elsewhere with plain string equality, so case matters.
        /// </summary>
        private static bool HashValid(string s) { return s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        /// <summary>
        /// DTDs are prohibited, no resolver is set and input is capped at 65536 characters, so
        /// entity expansion and external references are refused.
        /// </summary>
        private static XElement Xml(byte[] bytes)
        { using (MemoryStream ms = new MemoryStream(bytes)) using (System.Xml.XmlReader r = System.Xml.XmlReader.Create(ms, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 })) return XElement.Load(r); }
        /// <summary>
        /// Verifies the SHA-256 RSA signature over the raw bytes before any XML is parsed, so
        /// unsigned content never reaches the parser. Casting a missing Sequence, PackageSize or
        /// Size attribute to long throws instead of yielding zero.
        /// </summary>
        internal LauncherRelease Parse(byte[] manifest, byte[] signature)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(key); if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Chữ ký bản Launcher không hợp lệ."); }
            XElement x = Xml(manifest);
            if (x.Name != "LauncherRelease" || (string)x.Attribute("Schema") != "1") throw new InvalidDataException("Sai định dạng bản Launcher.");
            LauncherRelease r = new LauncherRelease { Sequence = (long)x.Attribute("Sequence"), Version = (string)x.Attribute("Version"), PackageHash = (string)x.Attribute("PackageSHA256"), PackageSize = (long)x.Attribute("PackageSize") };
            Version version;
            if (r.Sequence < 1 || !Version.TryParse(r.Version, out version) || !HashValid(r.PackageHash) || r.PackageSize < 1 || r.PackageSize > 33554432) throw new InvalidDataException("Phiên bản Launcher không hợp lệ.");
            foreach (XElement rowXml in x.Elements("File"))
            {
                ReleaseFile f = new ReleaseFile { Path = (string)rowXml.Attribute("Name"), Hash = (string)rowXml.Attribute("SHA256"), Size = (long)rowXml.Attribute("Size") };
                // Rejects unknown names and repeats; together with the count check below, each of
                // the two names appears exactly once.
                if (!Names.Contains(f.Path) || r.Files.Any(a => a.Path == f.Path) || !HashValid(f.Hash) || f.Size < 1 || f.Size > 33554432) throw new InvalidDataException("Sai tệp bản Launcher.");
                r.Files.Add(f);
            }
            if (r.Files.Count != 2) throw new InvalidDataException("Bản Launcher thiếu tệp.");
            return r;
        }
        /// <summary>
        /// The signature is re-verified on every read, so staged files are trusted only through a
        /// freshly checked manifest.
        /// </summary>
        private LauncherRelease ReadRelease(string folder)
        { CheckPath(folder); return Parse(File.ReadAllBytes(Path.Combine(folder, "self.xml")), File.ReadAllBytes(Path.Combine(folder, "self.xml.sig"))); }
        /// <summary>
        /// Length is compared before the more expensive hash. Any mismatch throws
        /// InvalidDataException, which callers catch to mean "files do not match this release".
        /// </summary>
        internal static void VerifyFiles(string folder, LauncherRelease release)
        { foreach (ReleaseFile f in release.Files) { string p = Path.Combine(folder, f.Path); CheckPath(p); if (!File.Exists(p) || new FileInfo(p).Length != f.Size || UpdateEngine.Hash(p) != f.Hash) throw new InvalidDataException("Tệp Launcher bị thiếu hoặc hỏng: " + f.Path); } }
        /// <summary>
        /// FileShare.None makes a second opener fail with an IOException until this stream is
        /// disposed, which serialises every update, apply and recovery. The lock file itself is
        /// never deleted.
        /// </summary>
        private FileStream Lock()
        { CheckPath(work); Directory.CreateDirectory(work); return new FileStream(Path.Combine(work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        /// <summary>
        /// Writes to path.new and then replaces or moves it into place, so readers see either the
        /// old content or the complete new content. A leftover .new file is simply overwritten.
        /// </summary>
        private static void WriteAtomic(string path, byte[] bytes)
        { CheckPath(path); string next = path + ".new"; CheckPath(next); File.WriteAllBytes(next, bytes); if (File.Exists(path)) File.Replace(next, path, null); else File.Move(next, path); }
        private static void SaveXml(string path, XElement xml) { WriteAtomic(path, Encoding.UTF8.GetBytes(xml.ToString())); }
        /// <summary>
        /// Returns 0 when nothing has been recorded. The record is signature-checked, so a tampered
        /// file throws rather than lowering the downgrade floor.
        /// </summary>
        private long InstalledSequence()
        { string path = Path.Combine(work, "installed.xml"); if (!File.Exists(path)) return 0; return Parse(File.ReadAllBytes(path), File.ReadAllBytes(path + ".sig")).Sequence; }
        private void SaveInstalled(string folder)
        { WriteAtomic(Path.Combine(work, "installed.xml.sig"), File.ReadAllBytes(Path.Combine(folder, "self.xml.sig"))); WriteAtomic(Path.Combine(work, "installed.xml"), File.ReadAllBytes(Path.Combine(folder, "self.xml"))); }
        /// <summary>
        /// Returns null when the running sequence is current and the root files match it. Otherwise
        /// it returns the stage folder to hand to StartHelper.
        /// </summary>
        internal async Task<string> Prepare(long currentSequence, IProgress<ProgressInfo> progress, CancellationToken token)
        {
            using (FileStream gate = Lock())
            {
                // Recovery runs first so an interrupted commit is settled before installed
                // sequences are compared.
                RecoverLocked(); progress.Report(new ProgressInfo("Đang kiểm tra bản cập nhật Launcher…", 0, 0));
                // The tick-based query string changes the URL on every call, which keeps caches
                // from serving a stale head.
                XElement head = Xml(await network.Read(new Uri(channel, "latest.xml?check=" + DateTime.UtcNow.Ticks), 65536, token));
                string manifest = (string)head.Attribute("Manifest");
                // Only a path shaped like "releases/42/self.xml" is accepted;
                // "releases/../self.xml" fails because ".." is not digits.
                if (manifest == null || manifest.Split('/').Length != 3 || !manifest.StartsWith("releases/", StringComparison.Ordinal) || !manifest.EndsWith("/self.xml", StringComparison.Ordinal) || !manifest.Split('/')[1].All(char.IsDigit)) throw new InvalidDataException("Kênh Launcher không hợp lệ.");
                byte[] xmlBytes = await network.Read(new Uri(channel, manifest), 65536, token), signature = await network.Read(new Uri(channel, manifest + ".sig"), 8192, token);
                LauncherRelease r = Parse(xmlBytes, signature);
                // The floor is the larger of the running and installed sequences, and an equal
                // sequence is allowed. For example, with current 5 and installed 7, release 6 is
                // refused.
                if (r.Sequence < Math.Max(currentSequence, InstalledSequence())) throw new InvalidDataException("Từ chối hạ phiên bản Launcher.");
                // When the sequence matches but the root files differ, execution falls through and
                // reinstalls the same release as a repair.
                if (r.Sequence == currentSequence)
                    try { VerifyFiles(root, r); return null; }
                    catch (InvalidDataException) { }
                // Stages are keyed by sequence, so a retried Prepare reuses an already complete
                // download.
                string stage = Path.Combine(work, "stage-" + r.Sequence.ToString(CultureInfo.InvariantCulture));
                CheckPath(stage); Directory.CreateDirectory(stage);
                string zip = Path.Combine(stage, "package.zip");
                CheckPath(zip);
                // An existing zip is reused only if both its size and hash match.
                if (!File.Exists(zip) || new FileInfo(zip).Length != r.PackageSize || UpdateEngine.Hash(zip) != r.PackageHash)
                {
                    string part = zip + ".part";
                    CheckPath(part);
                    // The percentage is computed in long before the cast. For example, 1048576 of
                    // 4194304 bytes gives 25.
                    await network.Download(new Uri(channel, "packages/" + r.PackageHash + ".zip"), part, r.PackageSize, n => progress.Report(new ProgressInfo("Đang tải Launcher " + r.Version + "…", (int)(n * 100 / r.PackageSize), (int)(n * 100 / r.PackageSize))), token);
                    // The .part file is checked before it replaces the zip, so a bad download
                    // leaves the current installation and any earlier zip untouched.
                    if (UpdateEngine.Hash(part) != r.PackageHash) throw new InvalidDataException("Gói Launcher tải về bị hỏng; bản hiện tại được giữ nguyên.");
                    if (File.Exists(zip)) File.Delete(zip);
                    File.Move(part, zip);
                }
                Extract(zip, stage, r, token);
                // The manifest and signature are written after extraction, so later reads of the
                // stage re-verify exactly the bytes that passed Parse here.
                WriteAtomic(Path.Combine(stage, "self.xml"), xmlBytes);
                WriteAtomic(Path.Combine(stage, "self.xml.sig"), signature);
                return stage;
            }
        }
        /// <summary>
        /// File names are taken from the release, never from the entry, so an entry path cannot
        /// direct output outside the folder. Bytes are counted while copying rather than trusting
        /// the entry's declared length, and the final VerifyFiles checks the hashes.
        /// </summary>
        internal static void Extract(string zip, string folder, LauncherRelease release, CancellationToken token)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                if (archive.Entries.Count != 2) throw new InvalidDataException("Gói Launcher chứa tệp ngoài danh sách.");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Release paths are unique after Parse, so at most one file can match.
                    ReleaseFile f = release.Files.SingleOrDefault(x => x.Path == entry.FullName);
                    if (f == null || !names.Add(entry.FullName) || entry.Length != f.Size) throw new InvalidDataException("Nội dung gói Launcher không hợp lệ.");
                    string output = Path.Combine(folder, f.Path);
                    CheckPath(output);
                    using (Stream input = entry.Open())
                    using (FileStream stream = File.Create(output))
                    {
                        byte[] buffer = new byte[65536];
                        long total = 0;
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            // Cancellation is checked once per 64 KB chunk. A partial output file
                            // is left behind and is truncated by File.Create on the next attempt.
                            token.ThrowIfCancellationRequested();
                            total += count;
                            if (total > f.Size) throw new InvalidDataException("Tệp Launcher quá lớn.");
                            stream.Write(buffer, 0, count);
                        }
                        if (total != f.Size) throw new InvalidDataException("Tệp Launcher chưa đủ.");
                    }
                }
            }
            VerifyFiles(folder, release);
        }
        /// <summary>
        /// The staged manifest and files are re-verified before their executable is started. The
        /// parent's UTC start ticks let the helper tell the real parent apart from a reused process
        /// id.
        /// </summary>
        internal void StartHelper(string folder)
        {
            LauncherRelease release = ReadRelease(folder); VerifyFiles(folder, release);
            using (Process current = Process.GetCurrentProcess())
                Process.Start(new ProcessStartInfo(Path.Combine(folder, "Launcher.exe")) { WorkingDirectory = root, UseShellExecute = false, Arguments = "--apply-self \"" + root + "\" " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks });
        }
        /// <summary>
        /// A missing process or a different start time means the parent has already exited, so the
        /// method returns. A matching process must be running root's Launcher.exe, and it gets up
        /// to 60 seconds to close.
        /// </summary>
        private static void WaitForParent(int id, long ticks, string canonical)
        {
            Process parent; try { parent = Process.GetProcessById(id); }
            catch (ArgumentException) { return; }
            using (parent)
            {
                try
                {
                    if (parent.StartTime.ToUniversalTime().Ticks != ticks) return;
                    if (!String.Equals(parent.MainModule.FileName, canonical, StringComparison.OrdinalIgnoreCase)) throw new IOException("Sai tiến trình Launcher cần cập nhật.");
                }
                catch (System.ComponentModel.Win32Exception)
                { if (parent.WaitForExit(1000)) return; throw; }
                catch (InvalidOperationException)
                { if (parent.HasExited) return; throw; }
                if (!parent.WaitForExit(60000)) throw new IOException("Launcher cũ chưa đóng. Hãy đóng rồi mở lại Launcher.");
            }
        }
        /// <summary>
        /// With migrate set, no parent is awaited and no launcher is restarted afterwards. The
        /// stage is verified before waiting so a bad stage fails fast.
        /// </summary>
        internal void Apply(string folder, bool migrate, int parentId = 0, long parentTicks = 0)
        {
            LauncherRelease release = ReadRelease(folder); VerifyFiles(folder, release);
            if (!migrate) WaitForParent(parentId, parentTicks, Path.Combine(root, "Launcher.exe"));
            using (FileStream lockStream = Lock())
            {
                RecoverLocked();
                // A recorded newer install wins. Returning here also skips the restart below.
                if (release.Sequence < InstalledSequence())
                    return;
                string exe = Path.Combine(root, "Launcher.exe"); CheckPath(exe);
                // During migration, an installed executable with a newer file version is kept, and
                // root files that already match the release need no work.
                if (migrate && File.Exists(exe))
                {
                    FileVersionInfo current = FileVersionInfo.GetVersionInfo(exe);
                    Version installed = new Version(Math.Max(0, current.FileMajorPart), Math.Max(0, current.FileMinorPart), Math.Max(0, current.FileBuildPart), Math.Max(0, current.FilePrivatePart));
                    Version wanted = new Version(release.Version), canonical = new Version(wanted.Major, wanted.Minor, Math.Max(0, wanted.Build), Math.Max(0, wanted.Revision));
                    if (installed.CompareTo(canonical) > 0) return;
                    try { VerifyFiles(root, release); return; }
                    catch (InvalidDataException) { }
                }
                CommitLocked(folder, release);
            }
            // The new launcher starts after the lock is released so it can take the lock itself.
            if (!migrate) Process.Start(new ProcessStartInfo(Path.Combine(root, "Launcher.exe")) { WorkingDirectory = root, UseShellExecute = false });
        }
        internal void CommitForTest(string folder)
        { using (FileStream gate = Lock()) { RecoverLocked(); LauncherRelease release = ReadRelease(folder); VerifyFiles(folder, release); CommitLocked(folder, release); } }
        /// <summary>
        /// Copies the release files and manifest into stage-&lt;sequence&gt; unless the source
        /// already is that stage, so recovery can read them later. It backs up each current file,
        /// checks the copy's hash and records it, then places the new file in the commit folder.
        /// pending.xml is written only after that, before any root file changes. Any failure during
        /// the swap triggers a rollback and the error is rethrown.
        /// </summary>
        private void CommitLocked(string folder, LauncherRelease r)
        {
            string backup = Path.Combine(work, "backup"), next = Path.Combine(work, "commit");
            CheckPath(backup); CheckPath(next); Directory.CreateDirectory(backup); Directory.CreateDirectory(next);
            XElement pending = new XElement("SelfTransaction", new XAttribute("Sequence", r.Sequence), new XAttribute("Stage", "stage-" + r.Sequence));
            string stage = Path.Combine(work, "stage-" + r.Sequence); CheckPath(stage); Directory.CreateDirectory(stage);
            foreach (string name in Names.Concat(new[] { "self.xml", "self.xml.sig" }))
            {
                string rollback = Path.Combine(stage, name); CheckPath(rollback);
                if (!String.Equals(Path.GetFullPath(folder), stage, StringComparison.OrdinalIgnoreCase)) File.Copy(Path.Combine(folder, name), rollback, true);
            }
            foreach (string name in Names)
            {
                string target = Path.Combine(root, name), save = Path.Combine(backup, name), moved = Path.Combine(next, name);
                CheckPath(target); CheckPath(save); CheckPath(moved);
                bool existed = File.Exists(target);
                // The hash is empty when the file is absent; recovery checks hashes only for rows
                // marked Existed.
                string old = existed ? UpdateEngine.Hash(target) : "";
                if (existed) { File.Copy(target, save, true); if (UpdateEngine.Hash(save) != old) throw new IOException("Không tạo được bản dự phòng Launcher."); }
                pending.Add(new XElement("File", new XAttribute("Name", name), new XAttribute("Existed", existed), new XAttribute("SHA256", old)));
                File.Copy(Path.Combine(folder, name), moved, true);
            }
            string log = Path.Combine(work, "pending.xml");
            SaveXml(log, pending);
            try
            {
                // After the swap, a completed commit is recognised by the root files matching the
                // release. The journal is deleted last.
                foreach (string name in Names) Replace(Path.Combine(next, name), Path.Combine(root, name));
                VerifyFiles(root, r); SaveInstalled(stage); File.Delete(log);
            }
            catch { RecoverLocked(); throw; }
        }
        /// <summary>
        /// Moves the file into place when the target is missing. When File.Replace fails with an IO
        /// or access error, it falls back to renaming the target aside.
        /// </summary>
        private static void Replace(string next, string target)
        {
            if (!File.Exists(target)) { File.Move(next, target); return; }
            try { File.Replace(next, target, null); }
            catch (IOException) { RenameReplace(next, target); }
            catch (UnauthorizedAccessException) { RenameReplace(next, target); }
        }
        private static void RenameReplace(string next, string target)
        {
            // The old file is moved to a unique .retired name. If moving the new file in then
            // fails, the old one is put back before rethrowing.
            string retired = target + ".retired-" + Guid.NewGuid().ToString("N"); CheckPath(retired);
            File.Move(target, retired);
            try { File.Move(next, target); }
            catch { File.Move(retired, target); throw; }
            // Removing the retired copy is best effort, and it may remain on disk.
            try { File.Delete(retired); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        internal void Recover()
        { using (Lock()) RecoverLocked(); }
        /// <summary>
        /// With no journal there is nothing to do. If the root files already match the staged
        /// release, the commit is rolled forward by recording it and deleting the journal.
        /// Otherwise the files are rolled back from backups.
        /// </summary>
        private void RecoverLocked()
        {
            string log = Path.Combine(work, "pending.xml"); CheckPath(log);
            if (!File.Exists(log)) return;
            XElement tx = Xml(File.ReadAllBytes(log));
            long sequence = (long)tx.Attribute("Sequence");
            if (sequence < 1 || (string)tx.Attribute("Stage") != "stage-" + sequence) throw new InvalidDataException("Sai nhật ký cập nhật Launcher.");
            XElement[] rows = tx.Elements("File").ToArray();
            // Requires exactly one row for each name in Names.
            if (rows.Length != 2 || !Names.All(n => rows.Count(f => (string)f.Attribute("Name") == n) == 1)) throw new InvalidDataException("Sai danh sách phục hồi Launcher.");
            string stage = Path.Combine(work, "stage-" + sequence);
            LauncherRelease installed = ReadRelease(stage);
            if (installed.Sequence != sequence) throw new InvalidDataException("Sai phiên bản phục hồi Launcher.");
            try { VerifyFiles(root, installed); SaveInstalled(stage); File.Delete(log); return; } catch (InvalidDataException) { }
            foreach (XElement f in rows)
            {
                string n = (string)f.Attribute("Name"), save = Path.Combine(work, "backup", n);
                CheckPath(save);
                // Every backup is validated before any file is restored, so a bad backup throws
                // and leaves the journal in place instead of producing a half-restored root.
                if ((bool)f.Attribute("Existed") && (!HashValid((string)f.Attribute("SHA256")) || !File.Exists(save) || UpdateEngine.Hash(save) != (string)f.Attribute("SHA256"))) throw new IOException("Bản dự phòng Launcher không hợp lệ. Giữ thư mục .launcher để phục hồi.");
            }
            foreach (XElement f in rows)
            {
                string n = (string)f.Attribute("Name"), target = Path.Combine(root, n);
                CheckPath(target);
                // The backup is copied rather than moved, so it survives an interruption and
                // recovery can simply run again. Files that did not exist before the commit are
                // deleted.
                if ((bool)f.Attribute("Existed"))
                { if (!File.Exists(target) || UpdateEngine.Hash(target) != (string)f.Attribute("SHA256")) { string temp = Path.Combine(work, "backup", n + ".restore"); CheckPath(temp); File.Copy(Path.Combine(work, "backup", n), temp, true); Replace(temp, target); } }
                else if (File.Exists(target))
                    File.Delete(target);
            }
            // Removing the journal last means any earlier interruption repeats the whole recovery.
            File.Delete(log);
        }
    }
}
