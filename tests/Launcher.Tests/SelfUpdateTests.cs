/*
 * Tests SelfUpdate, which replaces Launcher.exe and its config from a signed bootstrap release.
 * Each test starts with the old pair written in its folder and a SelfUpdate that reads the
 * Channel's bootstrap prefix. Prepare checks the channel and stages a release folder, and
 * CommitForTest or Apply moves it into place. Recover resolves a commit left half done in
 * .launcher/self/pending.xml, and Parse checks signatures and manifest rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace TelriZo.Launcher.Tests
{
    public sealed class SelfUpdateTests : InFolder
    {
        /// <summary>
        /// The old and new files differ in both content and length, so both a size check and a hash
        /// check can tell them apart.
        /// </summary>
        private static readonly byte[] OldExe = Encoding.UTF8.GetBytes("old exe"), OldConfig = Encoding.UTF8.GetBytes("<old/>"), NewExe = Encoding.UTF8.GetBytes("new exe!"), NewConfig = Encoding.UTF8.GetBytes("<new/>");
        private readonly Channel channel = new Channel();
        private readonly SelfUpdate self;

        public SelfUpdateTests()
        {
            File.WriteAllBytes(At("Launcher.exe"), OldExe);
            File.WriteAllBytes(At("Launcher.exe.config"), OldConfig);
            self = new SelfUpdate(Root, Channel.PublicKey, channel, Channel.Bootstrap);
        }

        private Task<string> Prepare(long current) { return self.Prepare(current, Quiet, CancellationToken.None); }

        [Fact]
        public async Task PrepareStagesOnlyANewerOrDamagedReleaseAndCommitReplacesTheLauncher()
        {
            channel.PublishLauncher(5, OldExe, OldConfig);
            // With the same sequence and matching files, Prepare returns null and stages nothing.
            Assert.Null(await Prepare(5));
            File.WriteAllText(At("Launcher.exe"), "damaged");
            // The same sequence with a damaged exe is staged again, so Prepare compares the files
            // on disk and not just sequence numbers.
            Assert.NotNull(await Prepare(5));
            File.WriteAllBytes(At("Launcher.exe"), OldExe);

            channel.PublishLauncher(6, NewExe, NewConfig);
            // A current sequence of 7 above the channel's 6 is an error and not a quiet no-op.
            await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(7));
            string stage = await Prepare(5);
            Assert.Equal(NewExe, File.ReadAllBytes(Path.Combine(stage, "Launcher.exe")));
            // The staged folder keeps the release's signature beside its files.
            Assert.Equal(channel.Files["bootstrap/releases/6/self.xml.sig"], File.ReadAllBytes(Path.Combine(stage, "self.xml.sig")));
            // Preparing never touches the running launcher; only the commit replaces it.
            Assert.Equal(OldExe, File.ReadAllBytes(At("Launcher.exe")));

            self.CommitForTest(stage);
            Assert.Equal(NewExe, File.ReadAllBytes(At("Launcher.exe")));
            Assert.Equal(NewConfig, File.ReadAllBytes(At("Launcher.exe.config")));
            // installed.xml holds the exact signed manifest bytes of the committed release.
            Assert.Equal(channel.Files["bootstrap/releases/6/self.xml"], File.ReadAllBytes(At(".launcher/self/installed.xml")));
            channel.PublishLauncher(5, OldExe, OldConfig);
            // Once 6 is installed, republishing 5 is refused even though the caller still passes 5
            // as current.
            await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(5));
        }

        [Fact]
        public async Task RecoverRollsBackOrFinishesAnInterruptedCommit()
        {
            channel.PublishLauncher(6, NewExe, NewConfig);
            await Prepare(5);
            string work = At(".launcher/self");
            // Rebuilds what a commit leaves after backing up both files and logging their old
            // hashes in pending.xml, with only the exe replaced so far.
            Action interrupt = () =>
            {
                Directory.CreateDirectory(Path.Combine(work, "backup"));
                XElement log = new XElement("SelfTransaction", new XAttribute("Sequence", 6), new XAttribute("Stage", "stage-6"));
                foreach (string name in SelfUpdate.Names)
                {
                    File.Copy(At(name), Path.Combine(work, "backup", name), true);
                    log.Add(new XElement("File", new XAttribute("Name", name), new XAttribute("Existed", true), new XAttribute("SHA256", UpdateEngine.Hash(At(name)))));
                }
                log.Save(Path.Combine(work, "pending.xml"));
                File.WriteAllBytes(At("Launcher.exe"), NewExe);
            };
            interrupt();
            // Here the config is still the old one, and Recover restores the backups and writes no
            // installed record.
            self.Recover();
            Assert.Equal(OldExe, File.ReadAllBytes(At("Launcher.exe")));
            Assert.False(File.Exists(Path.Combine(work, "pending.xml")));
            Assert.False(File.Exists(Path.Combine(work, "installed.xml")));

            interrupt();
            File.WriteAllBytes(At("Launcher.exe.config"), NewConfig);
            // With both files now new, Recover completes the commit instead and writes
            // installed.xml.
            self.Recover();
            Assert.Equal(NewExe, File.ReadAllBytes(At("Launcher.exe")));
            Assert.False(File.Exists(Path.Combine(work, "pending.xml")));
            Assert.True(File.Exists(Path.Combine(work, "installed.xml")));
        }

        [Fact]
        public void MigrateInstallsAReleaseUnlessTheRootLauncherHasAHigherFileVersion()
        {
            string release = At("release");
            Directory.CreateDirectory(release);
            File.WriteAllBytes(Path.Combine(release, "Launcher.exe"), NewExe);
            File.WriteAllBytes(Path.Combine(release, "Launcher.exe.config"), NewConfig);
            // Publishes the given sequence and copies its manifest and signature into the release
            // folder beside the new files, shaped like a staged folder.
            Action<long> lay = sequence =>
            {
                channel.PublishLauncher(sequence, NewExe, NewConfig);
                foreach (string name in new[] { "self.xml", "self.xml.sig" }) File.WriteAllBytes(Path.Combine(release, name), channel.Files["bootstrap/releases/" + sequence + "/" + name]);
            };
            // The built launcher carries file version 1.2.3; the channel names release N "1.2.N".
            File.Copy(typeof(SelfUpdate).Assembly.Location, At("Launcher.exe"), true);
            byte[] built = File.ReadAllBytes(At("Launcher.exe"));
            lay(2);
            // Release 2 is named 1.2.2, below the built file version, so Apply with true leaves
            // both root files untouched.
            self.Apply(release, true);
            Assert.Equal(built, File.ReadAllBytes(At("Launcher.exe")));
            Assert.Equal(OldConfig, File.ReadAllBytes(At("Launcher.exe.config")));

            lay(4);
            // Release 4 is named 1.2.4, above the built version, so both files are installed.
            self.Apply(release, true);
            Assert.Equal(NewExe, File.ReadAllBytes(At("Launcher.exe")));
            Assert.Equal(NewConfig, File.ReadAllBytes(At("Launcher.exe.config")));
        }

        [Theory]
        [InlineData("releases/6/release.xml")]
        [InlineData("releases/x/self.xml")]
        [InlineData("releases/6/../self.xml")]
        public async Task TheChannelPointerMustNameALauncherRelease(string manifest)
        {
            channel.PublishLauncher(6, NewExe, NewConfig);
            // The signed release still exists, so the failure comes only from the bad pointer.
            channel.Files["bootstrap/latest.xml"] = Encoding.UTF8.GetBytes(new XElement("Latest", new XAttribute("Manifest", manifest)).ToString());
            await Assert.ThrowsAsync<InvalidDataException>(() => Prepare(5));
        }

        [Fact]
        public void ParseChecksTheSignatureAndTheManifestRules()
        {
            XElement release = channel.PublishLauncher(6, NewExe, NewConfig);
            byte[] bytes = Encoding.UTF8.GetBytes(release.ToString()), changed = (byte[])bytes.Clone();
            // The launcher manifest lists exactly two files, the exe and its config.
            Assert.Equal(2, self.Parse(bytes, Channel.Sign(bytes)).Files.Count);
            // Flipping one bit near the end of the XML keeps it well formed while the signature no
            // longer matches.
            changed[changed.Length - 3] ^= 1;
            Assert.Throws<InvalidDataException>(() => self.Parse(changed, Channel.Sign(bytes)));
            using (System.Security.Cryptography.RSACryptoServiceProvider other = new System.Security.Cryptography.RSACryptoServiceProvider(2048))
                Assert.Throws<InvalidDataException>(() => self.Parse(bytes, other.SignData(bytes, "SHA256")));

            // Each break is applied to a fresh copy and re-signed with the channel key, so only a
            // manifest rule can fail: wrong root name, a non-numeric version, an upper-case
            // package hash, an oversized package, a missing, renamed or duplicated file.
            Action<XElement>[] breaks =
            {
                x => x.Name = "Release",
                x => x.SetAttributeValue("Version", "mới"),
                x => x.SetAttributeValue("PackageSHA256", ((string)x.Attribute("PackageSHA256")).ToUpperInvariant()),
                x => x.SetAttributeValue("PackageSize", 33554433),
                x => x.Element("File").Remove(),
                x => x.Element("File").SetAttributeValue("Name", "Other.exe"),
                x => x.Add(new XElement(x.Element("File"))),
            };
            foreach (Action<XElement> change in breaks)
            {
                XElement broken = new XElement(release);
                change(broken);
                bytes = Encoding.UTF8.GetBytes(broken.ToString());
                Assert.Throws<InvalidDataException>(() => self.Parse(bytes, Channel.Sign(bytes)));
            }
        }
    }
}
