/*
 * Keeps a local game folder in step with a signed release on an update channel, and starts the
 * game once the folder matches it. Update reads a pointer file, then fetches and checks the signed
 * manifest through Parse. It compares each listed file with disk and with the installed.xml
 * record, then downloads and hash-checks only the zip packages that hold changed files and
 * extracts them into a staging folder. Commit swaps the changed files in under a pending.xml
 * journal, which Recover rolls back if a run stopped midway. All state lives under .launcher, and
 * Launch refuses to run until Update has set Ready.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace TelriZo.Launcher {
public sealed class UpdateEngine {
    public const string GameExe = "TelriZoTranhHung.exe";
    /// <summary>
    /// Read from the UpdateChannel app setting, with a built-in fallback. The base needs a trailing
    /// slash so that new Uri(channel, relative) resolves beneath it instead of replacing its last
    /// segment.
    /// </summary>
    public static readonly Uri Channel = new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateChannel"] ?? "https://update.example/windows/launcher/");
    /// <summary>
    /// root is the full game folder with no trailing separator, and work is root/.launcher.
    /// publicKey is RSA key XML that Parse loads.
    /// </summary>
    private readonly string root, work, publicKey;
    private readonly ITransport transport;
    private readonly Uri channel;
    public bool Ready { get; private set; }
    public Release Latest { get; private set; }
    /// <summary>
    /// Both delegates can be replaced from outside. GameRunning is set in the constructor because a
    /// field initializer cannot refer to an instance method.
    /// </summary>
    public Action<string, string> StartGame = GameWindowStartup.Start;
    public Func<bool> GameRunning;
    public UpdateEngine(string directory, string key, ITransport network, Uri endpoint = null) {
        root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        work = Path.Combine(root, ".launcher");
        publicKey = key; transport = network; channel = endpoint ?? Channel;
        GameRunning = IsGameRunning;
    }
    /// <summary>
    /// Gives lowercase hex with no dashes (64 characters), matching the form Parse stores after
    /// lowercasing manifest hashes, so plain string equality works.
    /// </summary>
    public static string Hash(string file) { using (var s = File.OpenRead(file)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    public static string HashBytes(byte[] bytes) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Accepts either letter case; callers lowercase the value afterwards.
    /// </summary>
    static bool IsHash(string s) { return s != null && s.Length == 64 && s.All(Uri.IsHexDigit); }
    /// <summary>
    /// DTDs are prohibited and no resolver is set, and loading fails past 16,777,216 characters.
    /// Every XML read in this class, whether signed or local, goes through here.
    /// </summary>
    static XElement Xml(byte[] bytes) { using (var m = new MemoryStream(bytes)) using (var r = XmlReader.Create(m, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16777216 })) return XElement.Load(r); }
    /// <summary>
    /// Accepts only relative paths with forward slashes inside a fixed set of names. For example,
    /// "a//b" fails on an empty segment and "x/../y" fails on "..". Segments ending in "." or " "
    /// are refused because Windows drops trailing dots and spaces, which would let two manifest
    /// names point to one file.
    /// </summary>
    public static bool Allowed(string p) {
        if (string.IsNullOrEmpty(p) || p.StartsWith("/") || p.Contains("\\") || p.Contains(":") || p.Contains("%") || p.Any(char.IsControl)) return false;
        string[] part = p.Split('/'); if (part.Any(s => s.Length == 0 || s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" "))) return false;
        // These prefix and name checks are ordinal, so case matters here, while the path sets
        // elsewhere ignore case.
        return p == GameExe || p == "UnityPlayer.dll" || p == "UnityCrashHandler64.exe" ||
            p.StartsWith("TelriZoTranhHung_Data/", StringComparison.Ordinal) || p.StartsWith("MonoBleedingEdge/", StringComparison.Ordinal);
    }
    /// <summary>
    /// Adds a second check after Allowed: the resolved path must start with the directory plus a
    /// separator. Without the separator, "C:\Game2\x" would pass as lying under "C:\Game".
    /// </summary>
    public static string SafePath(string directory, string relative) {
        if (!Allowed(relative)) throw new InvalidDataException("Đường dẫn cập nhật không hợp lệ: " + relative);
        string dir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string p = Path.GetFullPath(Path.Combine(dir, relative));
        if (!p.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Đường dẫn ngoài thư mục game.");
        RejectLinks(directory, p); return p;
    }
    /// <summary>
    /// Walks from the target up through each parent, including root itself, and throws on any
    /// existing entry marked as a reparse point. Parts that don't exist yet are skipped, so it also
    /// works for files about to be created.
    /// </summary>
    static void RejectLinks(string directory, string target) {
        string current = target, rootPath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        while (current != null) {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Hãy đặt bộ game trong thư mục thường, không dùng liên kết thư mục.");
            if (string.Equals(current, rootPath, StringComparison.OrdinalIgnoreCase)) break;
            current = Path.GetDirectoryName(current);
        }
    }
    /// <summary>
    /// The signature is checked over the raw bytes before any XML parsing, so no unsigned content
    /// reaches the parser.
    /// </summary>
    public Release Parse(byte[] data, byte[] signature) {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(publicKey); if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Chữ ký bản cập nhật không hợp lệ."); }
        XElement x = Xml(data);
        if (x.Name != "Release" || (string)x.Attribute("Schema") != "1") throw new InvalidDataException("Không hỗ trợ định dạng cập nhật.");
        // A missing Sequence attribute or one that isn't a number makes the (long) cast throw its
        // own exception, not InvalidDataException.
        Release r = new Release { Version = (string)x.Attribute("Version"), Sequence = (long)x.Attribute("Sequence"), Title = (string)x.Element("Title"), Notes = (string)x.Element("Notes") };
        if (r.Sequence < 1 || string.IsNullOrWhiteSpace(r.Version)) throw new InvalidDataException("Phiên bản cập nhật không hợp lệ.");
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (XElement e in x.Element("Packages").Elements("Package")) {
            ReleasePackage p = new ReleasePackage { Name = (string)e.Attribute("Name"), Hash = (string)e.Attribute("SHA256"), Size = (long)e.Attribute("Size") };
            // A package name must be its own hash plus ".zip", so each package file is named by
            // its content. The comparison is case-sensitive, so Name must match the case of the
            // SHA256 attribute. Size is capped at int.MaxValue and names must be unique regardless
            // of case.
            if (!IsHash(p.Hash) || p.Name != p.Hash + ".zip" || p.Size <= 0 || p.Size > int.MaxValue || !names.Add(p.Name)) throw new InvalidDataException("Gói cập nhật không hợp lệ.");
            p.Hash = p.Hash.ToLowerInvariant(); r.Packages.Add(p);
        }
        // The set is reused to hold file paths, so uniqueness of paths ignores case.
        names.Clear();
        foreach (XElement e in x.Element("Files").Elements("File")) {
            ReleaseFile f = new ReleaseFile { Path = (string)e.Attribute("Path"), Hash = (string)e.Attribute("SHA256"), Package = (string)e.Attribute("Package"), Size = (long)e.Attribute("Size") };
            // Each file must point to a package declared above; a size of zero is accepted.
            if (!Allowed(f.Path) || !IsHash(f.Hash) || f.Size < 0 || !names.Add(f.Path) || !r.Packages.Any(p => p.Name == f.Package)) throw new InvalidDataException("Tệp cập nhật không hợp lệ.");
            f.Hash = f.Hash.ToLowerInvariant(); r.Files.Add(f);
        }
        // Without these three paths the release is refused, which also ensures Launch's Single
        // lookup finds exactly one game exe.
        if (!names.Contains(GameExe) || !names.Contains("UnityPlayer.dll") || !names.Contains("TelriZoTranhHung_Data/Managed/Assembly-CSharp.dll")) throw new InvalidDataException("Bản cập nhật thiếu tệp chạy game.");
        return r;
    }
    /// <summary>
    /// Matches processes by exe name, then by full path inside root. If MainModule can't be read,
    /// the process counts as running, so an unreadable process blocks installing instead of being
    /// ignored.
    /// </summary>
    public bool IsGameRunning() { foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe))) using (p) { try { if (string.Equals(p.MainModule.FileName, Path.Combine(root, GameExe), StringComparison.OrdinalIgnoreCase)) return true; } catch { return true; } } return false; }
    /// <summary>
    /// Writes to a .tmp file and then replaces or moves it into place, so a crash leaves either the
    /// old document or the new one, not a partial write.
    /// </summary>
    static void SaveXml(XElement xml, string file) { Directory.CreateDirectory(Path.GetDirectoryName(file)); string tmp = file + ".tmp"; xml.Save(tmp); if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file); }
    /// <summary>
    /// If the journal isn't marked committed, restores the backup of every file that existed before
    /// and deletes files the update added. Either way the journal is then removed. It throws while
    /// the game runs because game files may be locked.
    /// </summary>
    void Recover() {
        string p = Path.Combine(work, "pending.xml"); if (!File.Exists(p)) return;
        if (GameRunning()) throw new IOException("Hãy đóng game để hoàn tất phục hồi bản cập nhật.");
        XElement x = Xml(File.ReadAllBytes(p));
        if ((string)x.Attribute("Committed") != "true") {
            foreach (XElement e in x.Elements("File")) {
                string rel = (string)e.Attribute("Path"), target = SafePath(root, rel);
                if ((bool)e.Attribute("Existed")) { string backup = SafePath(Path.Combine(work, "backup"), rel); if (!File.Exists(backup)) throw new IOException("Thiếu bản dự phòng phục hồi. Hãy giữ thư mục .launcher và liên hệ hỗ trợ."); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(backup, target, true); } else if (File.Exists(target)) File.Delete(target);
            }
        }
        File.Delete(p);
    }
    public async Task<Release> Update(bool repair, IProgress<ProgressInfo> progress, CancellationToken token) {
        // Ready is cleared first so that Launch fails during an update or after a failed one. Work
        // is checked for links before it is created or used.
        Ready = false; Directory.CreateDirectory(root); RejectLinks(root, work);
        Directory.CreateDirectory(work);
        // The exclusive share mode makes a second launcher fail to open the lock, so recovery and
        // installing never run twice at once.
        using (var guard = new FileStream(Path.Combine(work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            Recover();
            progress.Report(new ProgressInfo("Đang kiểm tra phiên bản trên máy chủ…", 0, 0));
            // The tick-based query makes each URL unique, so no cache can serve an older pointer.
            byte[] data = await transport.Read(new Uri(channel, "latest.xml?check=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)), 1048576, token);
            XElement pointer = Xml(data);
            string manifestPath = (string)pointer.Attribute("Manifest");
            // Only "releases/<digits>/release.xml" is accepted; for example
            // "releases/42/release.xml" passes and "releases/a/release.xml" fails.
            if (manifestPath == null || !manifestPath.StartsWith("releases/", StringComparison.Ordinal) || !manifestPath.EndsWith("/release.xml", StringComparison.Ordinal)
                || manifestPath.Split('/').Length != 3 || !manifestPath.Split('/')[1].All(char.IsDigit)) throw new InvalidDataException("Kênh cập nhật không hợp lệ.");
            byte[] manifest = await transport.Read(new Uri(channel, manifestPath), 16777216, token);
            byte[] sig = await transport.Read(new Uri(channel, manifestPath + ".sig"), 8192, token);
            Release r = Parse(manifest, sig); Latest = r;
            string statePath = Path.Combine(work, "installed.xml"); XElement state = null;
            // An unreadable installed.xml forces repair, so every file is fully hashed.
            if (File.Exists(statePath)) { try { state = Xml(File.ReadAllBytes(statePath)); } catch { repair = true; } }
            // Refuses a server release older than the installed one, for example installed 12
            // against server 11. An equal sequence is allowed.
            if (state != null && (long?)state.Attribute("Sequence") is long installed && installed > r.Sequence) throw new IOException("Máy chủ đang trả về bản cũ. Vui lòng thử lại sau.");
            Dictionary<string, XElement> records = state == null ? new Dictionary<string, XElement>() : state.Elements("File").ToDictionary(f => (string)f.Attribute("Path"), StringComparer.OrdinalIgnoreCase);
            List<ReleaseFile> changed = new List<ReleaseFile>();
            int done = 0;
            foreach (ReleaseFile f in r.Files) {
                token.ThrowIfCancellationRequested(); string path = SafePath(root, f.Path); FileInfo info = new FileInfo(path);
                bool same = info.Exists && info.Length == f.Size;
                // Hashing is skipped only when the size matches, repair is off, and installed.xml
                // holds the same hash and the exact last-write ticks this file has now.
                bool recorded = same && !repair && records.TryGetValue(f.Path, out XElement old) && (string)old.Attribute("SHA256") == f.Hash && (long?)old.Attribute("Ticks") == info.LastWriteTimeUtc.Ticks;
                if (same && !recorded) same = await Task.Run(() => Hash(path) == f.Hash, token);
                if (!same) changed.Add(f);
                // Reports every 50 files; for example 100 of 400 files gives 25.
                if (++done % 50 == 0) progress.Report(new ProgressInfo("Đang kiểm tra tệp game…", done * 100 / r.Files.Count, 0));
            }
            if (changed.Count > 0 && GameRunning()) throw new IOException("Có bản cập nhật mới. Hãy đóng game rồi bấm Thử lại.");
            // Only packages holding at least one changed file are fetched.
            List<ReleasePackage> needed = r.Packages.Where(p => changed.Any(f => f.Package == p.Name)).ToList();
            long total = needed.Sum(p => p.Size), finished = 0;
            string packages = Path.Combine(work, "packages"), staging = Path.Combine(work, "staging");
            Directory.CreateDirectory(packages); Directory.CreateDirectory(staging); RejectLinks(root, packages); RejectLinks(root, staging);
            foreach (ReleasePackage pack in needed) {
                token.ThrowIfCancellationRequested();
                string zip = Path.Combine(packages, pack.Name); RejectLinks(root, zip);
                // A package left over from an earlier run is reused if its size and hash still
                // match, so an interrupted run doesn't download finished packages again.
                bool ok = File.Exists(zip) && new FileInfo(zip).Length == pack.Size && Hash(zip) == pack.Hash;
                // Tries up to three times, downloading into a .part file, hash-checking it, and
                // only then moving it to the final name. Cancellation or a failure on the third
                // attempt is rethrown, and other failures wait one second before retrying.
                for (int attempt = 0; !ok && attempt < 3; attempt++) {
                    string download = zip + ".part"; RejectLinks(root, download);
                    // The overall percent is (finished + b) * 100 / total; for example 50 MiB
                    // finished plus 10 MiB of a package out of 200 MiB gives 30. The MB figures
                    // use integer division by 1048576.
                    try { await transport.Download(new Uri(channel, "packages/" + pack.Name), download, pack.Size, b => progress.Report(new ProgressInfo("Đang tải bản PC · " + (finished + b) / 1048576 + " / " + total / 1048576 + " MB", (int)(b * 100 / pack.Size), (int)((finished + b) * 100 / Math.Max(1, total)))), token);
                        if (Hash(download) != pack.Hash) throw new InvalidDataException("Gói tải về bị lỗi kiểm tra. Đang tải lại.");
                        if (File.Exists(zip)) File.Delete(zip); File.Move(download, zip); ok = true;
                    } catch { if (token.IsCancellationRequested || attempt == 2) throw; }
                    if (!ok) await Task.Delay(1000, token);
                }
                progress.Report(new ProgressInfo("Đang giải nén và kiểm tra gói " + (needed.IndexOf(pack) + 1) + " / " + needed.Count, 100, (int)(finished * 100 / Math.Max(1, total))));
                // Extracts every file of the package into staging, but only the changed files are
                // later moved into the game folder.
                await Task.Run(() => Extract(zip, staging, r.Files.Where(f => f.Package == pack.Name).ToList(), token), token);
                finished += pack.Size;
            }
            token.ThrowIfCancellationRequested();
            if (changed.Count > 0) {
                if (GameRunning()) throw new IOException("Hãy đóng game trước khi cài bản cập nhật.");
                progress.Report(new ProgressInfo("Đang cài đặt bản PC. Vui lòng chờ…", 100, 99));
                // No token is passed, so once installing starts it cannot be cancelled.
                await Task.Run(() => Commit(changed, r, statePath, staging));
            } else SaveState(r, statePath);
            Ready = true; progress.Report(new ProgressInfo("Cập nhật hoàn tất. Bấm Vào game để bắt đầu!", 100, 100));
            return r;
        }
    }
    /// <summary>
    /// Each entry must be an expected path, appear once and declare the expected length. Bytes are
    /// counted in 128 KiB chunks, so the output never grows past the manifest size even if the
    /// entry header disagrees with its data. Each written file is then hashed, and the final count
    /// check catches files the package left out.
    /// </summary>
    public static void Extract(string zip, string destination, List<ReleaseFile> files, CancellationToken token) {
        var expected = files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (ZipArchive archive = ZipFile.OpenRead(zip)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                if (!expected.TryGetValue(entry.FullName, out ReleaseFile expectedFile) || !seen.Add(entry.FullName) || entry.Length != expectedFile.Size) throw new InvalidDataException("Nội dung gói cập nhật không đúng danh sách.");
                string target = SafePath(destination, entry.FullName); Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream input = entry.Open(), output = File.Create(target)) {
                    byte[] chunk = new byte[131072]; long copied = 0; int n;
                    while ((n = input.Read(chunk, 0, chunk.Length)) > 0) { token.ThrowIfCancellationRequested(); copied += n; if (copied > expectedFile.Size) throw new InvalidDataException("Kích thước giải nén sai."); output.Write(chunk, 0, n); }
                    if (copied != expectedFile.Size) throw new InvalidDataException("Tệp giải nén chưa đủ.");
                }
                if (Hash(target) != expectedFile.Hash) throw new InvalidDataException("Tệp giải nén bị lỗi kiểm tra.");
            }
        }
        if (seen.Count != expected.Count) throw new InvalidDataException("Gói cập nhật thiếu tệp.");
    }
    /// <summary>
    /// Backs up each target that exists and saves the journal with its Existed flag before touching
    /// any game file, so Recover can undo a partial swap. Files are then moved from staging into
    /// place and installed.xml is rewritten. Any failure rolls back through Recover and rethrows.
    /// </summary>
    void Commit(List<ReleaseFile> files, Release r, string statePath, string staging) {
        string backup = Path.Combine(work, "backup"), pending = Path.Combine(work, "pending.xml");
        XElement tx = new XElement("Transaction", new XAttribute("Committed", false));
        foreach (ReleaseFile f in files) { string target = SafePath(root, f.Path), backupPath = SafePath(backup, f.Path); bool existed = File.Exists(target); if (existed) { Directory.CreateDirectory(Path.GetDirectoryName(backupPath)); File.Copy(target, backupPath, true); } tx.Add(new XElement("File", new XAttribute("Path", f.Path), new XAttribute("Existed", existed))); }
        SaveXml(tx, pending);
        try {
            foreach (ReleaseFile f in files) { string temp = SafePath(staging, f.Path), target = SafePath(root, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)); if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
            SaveState(r, statePath);
            // If the process stops between marking the journal committed and deleting it, the next
            // Recover sees Committed and only removes the journal.
            tx.SetAttributeValue("Committed", true); SaveXml(tx, pending); File.Delete(pending);
        } catch { Recover(); throw; }
    }
    /// <summary>
    /// Records each file's manifest hash and its current last-write ticks, which the fast check in
    /// Update compares on the next run.
    /// </summary>
    void SaveState(Release r, string path) {
        XElement x = new XElement("Installed", new XAttribute("Sequence", r.Sequence), new XAttribute("Version", r.Version));
        foreach (ReleaseFile f in r.Files) x.Add(new XElement("File", new XAttribute("Path", f.Path), new XAttribute("SHA256", f.Hash), new XAttribute("Ticks", File.GetLastWriteTimeUtc(SafePath(root, f.Path)).Ticks)));
        SaveXml(x, path);
    }
    /// <summary>
    /// Checks the exe hash against Latest again just before starting, so a file changed after
    /// Update finished is caught.
    /// </summary>
    public void Launch() {
        if (!Ready) throw new InvalidOperationException("Hãy cập nhật hoàn tất trước khi vào game.");
        string exe = SafePath(root, GameExe); ReleaseFile expected = Latest.Files.Single(x => x.Path == GameExe);
        if (Hash(exe) != expected.Hash) throw new IOException("Tệp chạy game thay đổi. Hãy bấm Kiểm tra.");
        StartGame(exe, root);
    }
}
}
