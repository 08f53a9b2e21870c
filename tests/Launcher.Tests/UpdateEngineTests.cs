/*
 * Tests UpdateEngine against the in-memory Channel. Update follows latest.xml to a signed release,
 * downloads only the packages it needs and extracts them. It commits through .launcher/pending.xml
 * and records .launcher/installed.xml, which Ready, Latest and Launch then rely on. The last tests
 * call Parse, Allowed, SafePath and Extract directly to pin the manifest, path and archive rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace TelriZo.Launcher.Tests
{
    public sealed class UpdateEngineTests : InFolder
    {
        private readonly Channel channel = new Channel();
        private readonly UpdateEngine engine;

        public UpdateEngineTests() { engine = new UpdateEngine(Root, Channel.PublicKey, channel, Channel.Root); }

        /// <summary>
        /// The repair flag asks Update to recheck installed files fully instead of trusting earlier
        /// records.
        /// </summary>
        private Task<Release> Update(bool repair = false) { return engine.Update(repair, Quiet, CancellationToken.None); }

        /// <summary>
        /// Returns the exact serialized bytes together with their signature, so Parse sees the same
        /// bytes that were signed.
        /// </summary>
        private byte[] Signed(XElement release, out byte[] signature)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(release.ToString());
            signature = Channel.Sign(bytes);
            return bytes;
        }

        [Fact]
        public async Task UpdateInstallsTheReleaseAndASecondRunDownloadsNothing()
        {
            Dictionary<string, byte[]> files = Channel.Game("1");
            channel.PublishGame(1, files);
            Release release = await Update();
            Assert.True(engine.Ready);
            Assert.Equal(1, engine.Latest.Sequence);
            Assert.Equal("Bản 1", release.Title);
            foreach (KeyValuePair<string, byte[]> f in files) Assert.Equal(f.Value, File.ReadAllBytes(At(f.Key)));
            XElement installed = XElement.Load(At(".launcher/installed.xml"));
            Assert.Equal("1", (string)installed.Attribute("Sequence"));
            Assert.Equal(files.Keys.OrderBy(k => k), installed.Elements("File").Select(f => (string)f.Attribute("Path")).OrderBy(k => k));
            // Game makes three packages, so a first install downloads three times.
            Assert.Equal(3, channel.Downloads.Count);

            await Update();
            // A second run with the files unchanged downloads nothing.
            Assert.Equal(3, channel.Downloads.Count);
            Assert.True(engine.Ready);
        }

        [Fact]
        public async Task UpperCaseHashesInTheManifestInstallAndAreTrustedOnTheNextRun()
        {
            Dictionary<string, byte[]> files = Channel.Game("1");
            string text = channel.PublishGame(1, files).ToString();
            // Every quoted 64-character value is a hash. Replace also upper-cases the hash inside
            // each Package attribute, so the zips are copied under upper-case names to match.
            foreach (string hash in text.Split('"').Where(s => s.Length == 64).Distinct())
            {
                text = text.Replace(hash, hash.ToUpperInvariant());
                if (channel.Files.TryGetValue("packages/" + hash + ".zip", out byte[] zip)) channel.Files["packages/" + hash.ToUpperInvariant() + ".zip"] = zip;
            }
            // The edited manifest is signed again, so the upper-case hashes pass the signature
            // check.
            channel.Publish("", "releases/1/release.xml", XElement.Parse(text));
            await Update();
            foreach (KeyValuePair<string, byte[]> f in files) Assert.Equal(f.Value, File.ReadAllBytes(At(f.Key)));
            await Update(true);
            // Even a repair run fetches nothing more, so upper-case hashes compare equal to the
            // computed ones.
            Assert.Equal(3, channel.Downloads.Count);
            Assert.True(engine.Ready);
        }

        [Fact]
        public async Task RepairFindsSameSizeDamageOnlyWhenForced()
        {
            Dictionary<string, byte[]> files = Channel.Game("1");
            channel.PublishGame(1, files);
            await Update();
            string player = At("UnityPlayer.dll");
            // A fixed timestamp is set before and after tampering, so a check on size and time
            // alone sees no change.
            DateTime written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(player, written);
            // An update after only the timestamp changed keeps the file, since its content still
            // matches.
            await Update();
            // The new content has the same length as the original, so size cannot reveal the
            // change either.
            File.WriteAllBytes(player, Encoding.UTF8.GetBytes("PLAYER 1"));
            File.SetLastWriteTimeUtc(player, written);

            await Update();
            Assert.Equal("PLAYER 1", File.ReadAllText(player));
            // Only a forced repair rehashes the file and restores the published bytes.
            await Update(true);
            Assert.Equal(files["UnityPlayer.dll"], File.ReadAllBytes(player));
        }

        [Fact]
        public async Task LaunchStartsOnlyTheUpdatedUnchangedExecutable()
        {
            List<string> started = new List<string>();
            // StartGame is replaced so no process starts; it records the exe path and working
            // folder it is given.
            engine.StartGame = (exe, folder) => started.Add(exe + "|" + folder);
            // Launch before any successful update throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => engine.Launch());
            channel.PublishGame(1, Channel.Game("1"));
            await Update();
            engine.Launch();
            Assert.Equal(new[] { At(UpdateEngine.GameExe) + "|" + Root }, started);
            File.WriteAllText(At(UpdateEngine.GameExe), "changed");
            // Launch checks the exe again and throws IOException if it changed after install, and
            // nothing is started.
            Assert.Throws<IOException>(() => engine.Launch());
            Assert.Single(started);
        }

        [Fact]
        public async Task AnInterruptedCommitIsRolledBackByTheNextUpdate()
        {
            Dictionary<string, byte[]> files = Channel.Game("1");
            channel.PublishGame(1, files);
            await Update();
            // These steps rebuild a commit that crashed midway: a backup of a replaced file, a new
            // file that did not exist before, and pending.xml with Committed false.
            Directory.CreateDirectory(At(".launcher/backup"));
            File.Copy(At("UnityPlayer.dll"), At(".launcher/backup/UnityPlayer.dll"));
            File.WriteAllText(At("UnityPlayer.dll"), "half written");
            File.WriteAllText(At("TelriZoTranhHung_Data/New.dll"), "new");
            new XElement("Transaction", new XAttribute("Committed", false), new XElement("File", new XAttribute("Path", "UnityPlayer.dll"), new XAttribute("Existed", true)), new XElement("File", new XAttribute("Path", "TelriZoTranhHung_Data/New.dll"), new XAttribute("Existed", false))).Save(At(".launcher/pending.xml"));
            // The channel is emptied so Update fails at its first request, which proves the
            // rollback runs before anything is fetched.
            channel.Files.Clear();

            await Assert.ThrowsAsync<IOException>(() => Update());
            Assert.Equal(files["UnityPlayer.dll"], File.ReadAllBytes(At("UnityPlayer.dll")));
            // A file logged with Existed false is deleted on rollback, and a file with a backup is
            // restored.
            Assert.False(File.Exists(At("TelriZoTranhHung_Data/New.dll")));
            Assert.False(File.Exists(At(".launcher/pending.xml")));
        }

        [Fact]
        public async Task NewerInstallsAndARunningGameAreNotOverwritten()
        {
            channel.PublishGame(2, Channel.Game("2"));
            await Update();
            channel.PublishGame(1, Channel.Game("1"));
            // Offering release 1 after 2 is installed throws, and the newer files stay.
            await Assert.ThrowsAsync<IOException>(() => Update());
            Assert.Equal("exe 2", File.ReadAllText(At(UpdateEngine.GameExe)));

            // While the game reports running, the installed release still counts as ready because
            // nothing needs writing, but a newer release throws and clears Ready.
            engine.GameRunning = () => true;
            channel.PublishGame(2, Channel.Game("2"));
            await Update();
            Assert.True(engine.Ready);
            channel.PublishGame(3, Channel.Game("3"));
            await Assert.ThrowsAsync<IOException>(() => Update());
            Assert.False(engine.Ready);
            Assert.Equal("exe 2", File.ReadAllText(At(UpdateEngine.GameExe)));
        }

        [Theory]
        [InlineData("releases/x/release.xml")]
        [InlineData("releases/1/../release.xml")]
        [InlineData("other/1/release.xml")]
        [InlineData("releases/1/self.xml")]
        public async Task TheChannelPointerMustNameAReleaseFolder(string manifest)
        {
            channel.PublishGame(1, Channel.Game("1"));
            channel.Files["latest.xml"] = Encoding.UTF8.GetBytes(new XElement("Latest", new XAttribute("Manifest", manifest)).ToString());
            await Assert.ThrowsAsync<InvalidDataException>(() => Update());
        }

        [Fact]
        public void ParseChecksTheSignatureAndTheManifestRules()
        {
            XElement release = channel.PublishGame(1, Channel.Game("1"));
            byte[] signature, bytes = Signed(release, out signature);
            Assert.Equal(3, engine.Parse(bytes, signature).Files.Count);
            byte[] changed = (byte[])bytes.Clone();
            changed[changed.Length - 3] ^= 1;
            Assert.Throws<InvalidDataException>(() => engine.Parse(changed, signature));
            using (System.Security.Cryptography.RSACryptoServiceProvider other = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
                Assert.Throws<InvalidDataException>(() => engine.Parse(bytes, other.SignData(bytes, "SHA256")));

            // Each rule is broken on a fresh copy that is then re-signed: an unknown schema,
            // sequence 0, a changed package hash, a duplicate path that differs only in case, a
            // file naming an unlisted package, and a file moved into another folder while keeping
            // its package.
            Action<XElement>[] breaks =
            {
                x => x.SetAttributeValue("Schema", 2),
                x => x.SetAttributeValue("Sequence", 0),
                x => x.Element("Packages").Element("Package").SetAttributeValue("SHA256", new string('0', 64)),
                x => x.Element("Files").Add(new XElement("File", x.Element("Files").Element("File").Attributes().Select(a => a.Name == "Path" ? new XAttribute(a.Name, a.Value.ToUpperInvariant()) : a))),
                x => x.Element("Files").Element("File").SetAttributeValue("Package", new string('0', 64) + ".zip"),
                x => x.Element("Files").Elements().Single(f => (string)f.Attribute("Path") == "UnityPlayer.dll").SetAttributeValue("Path", "TelriZoTranhHung_Data/UnityPlayer.dll"),
            };
            foreach (Action<XElement> change in breaks)
            {
                XElement broken = new XElement(release);
                change(broken);
                bytes = Signed(broken, out signature);
                Assert.Throws<InvalidDataException>(() => engine.Parse(bytes, signature));
            }
        }

        [Fact]
        public void OnlyGameFilesInsideTheFolderAreAllowed()
        {
            Assert.True(UpdateEngine.Allowed("TelriZoTranhHung_Data/Managed/Assembly-CSharp.dll"));
            Assert.True(UpdateEngine.Allowed("MonoBleedingEdge/etc/config"));
            // The rejected paths cover empty input, parent segments, rooted and drive paths,
            // backslashes, a colon stream, a trailing dot or space, an empty segment, the launcher
            // itself, and a folder that only shares a prefix with an allowed one.
            foreach (string path in new[] { "", "../Launcher.exe", "TelriZoTranhHung_Data/../Launcher.exe", "/TelriZoTranhHung.exe", "TelriZoTranhHung_Data\\a.dll", "C:/TelriZoTranhHung.exe", "TelriZoTranhHung_Data/a.dll:stream", "TelriZoTranhHung_Data/a.", "TelriZoTranhHung_Data/a ", "TelriZoTranhHung_Data//a", "Launcher.exe", "TelriZoTranhHung_Data2/a.dll" })
            {
                Assert.False(UpdateEngine.Allowed(path), path);
                // SafePath throws InvalidDataException for every path that Allowed rejects.
                Assert.Throws<InvalidDataException>(() => UpdateEngine.SafePath(Root, path));
            }
            // An allowed path resolves to the full path under the root.
            Assert.Equal(At("TelriZoTranhHung_Data/a.dll"), UpdateEngine.SafePath(Root, "TelriZoTranhHung_Data/a.dll"));
        }

        [Fact]
        public void ExtractTakesOnlyTheListedFilesAtTheirSizes()
        {
            byte[] data = Encoding.UTF8.GetBytes("player");
            // The single listed file carries the hash and length of the six bytes "player".
            List<ReleaseFile> listed = new List<ReleaseFile> { new ReleaseFile { Path = "UnityPlayer.dll", Hash = UpdateEngine.HashBytes(data), Size = data.Length } };
            Func<string, KeyValuePair<string, byte[]>[], string> zip = (name, entries) => { string path = At(name); File.WriteAllBytes(path, Channel.Zip(entries)); return path; };
            string good = zip("good.zip", new[] { new KeyValuePair<string, byte[]>("UnityPlayer.dll", data) });
            UpdateEngine.Extract(good, At("out"), listed, CancellationToken.None);
            Assert.Equal(data, File.ReadAllBytes(At("out/UnityPlayer.dll")));

            string extra = zip("extra.zip", new[] { new KeyValuePair<string, byte[]>("UnityPlayer.dll", data), new KeyValuePair<string, byte[]>(UpdateEngine.GameExe, data) });
            string size = zip("size.zip", new[] { new KeyValuePair<string, byte[]>("UnityPlayer.dll", Encoding.UTF8.GetBytes("player!")) });
            string missing = zip("missing.zip", new KeyValuePair<string, byte[]>[0]);
            // Extract rejects an unlisted extra entry, a listed entry of the wrong size (7 bytes
            // against 6) and a missing entry.
            foreach (string bad in new[] { extra, size, missing })
                Assert.Throws<InvalidDataException>(() => UpdateEngine.Extract(bad, At("bad"), listed, CancellationToken.None));
        }
    }
}
