// Stand-in for the maker's release tooling: writes a channel folder in the layout that
// UpdateEngine and SelfUpdate read, each manifest signed (RSA PKCS#1 v1.5, SHA-256) with the
// development private key in development-key.xml, whose public half is the launcher's PublicKey.xml.
//   publish game CHANNEL FOLDER SEQUENCE VERSION TITLE NOTES
//   publish launcher CHANNEL FOLDER SEQUENCE VERSION
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

internal static class Publisher
{
    private static int Main(string[] args)
    {
        if (!(args.Length == 7 && args[0] == "game" || args.Length == 5 && args[0] == "launcher"))
        {
            Console.Error.WriteLine("usage: publish game CHANNEL FOLDER SEQUENCE VERSION TITLE NOTES | publish launcher CHANNEL FOLDER SEQUENCE VERSION");
            return 2;
        }
        string key = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "development-key.xml"));
        string channel = Path.GetFullPath(args[1]), source = Path.GetFullPath(args[2]), sequence = long.Parse(args[3]).ToString();
        XElement release;
        if (args[0] == "game")
        {
            // One package per top-level entry, so a changed file downloads only its own package.
            XElement packages = new XElement("Packages"), files = new XElement("Files");
            IEnumerable<string> paths = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => f.Substring(source.Length + 1).Replace('\\', '/')).OrderBy(p => p, StringComparer.Ordinal);
            foreach (IGrouping<string, string> group in paths.GroupBy(p => p.Split('/')[0]))
            {
                string name = Pack(channel, source, group);
                packages.Add(new XElement("Package", new XAttribute("Name", name), new XAttribute("SHA256", name.Substring(0, 64)), new XAttribute("Size", new FileInfo(Path.Combine(channel, "packages", name)).Length)));
                foreach (string path in group)
                {
                    files.Add(new XElement("File", new XAttribute("Path", path), new XAttribute("SHA256", Hash(Path.Combine(source, path))), new XAttribute("Package", name), new XAttribute("Size", new FileInfo(Path.Combine(source, path)).Length)));
                }
            }
            release = new XElement("Release", new XAttribute("Schema", 1), new XAttribute("Sequence", sequence), new XAttribute("Version", args[4]), new XElement("Title", args[5]), new XElement("Notes", args[6]), packages, files);
            Sign(key, channel, "releases/" + sequence + "/release.xml", release);
        }
        else
        {
            string[] names = { "Launcher.exe", "Launcher.exe.config" };
            channel = Path.Combine(channel, "bootstrap");
            string package = Pack(channel, source, names);
            release = new XElement("LauncherRelease", new XAttribute("Schema", 1), new XAttribute("Sequence", sequence), new XAttribute("Version", args[4]), new XAttribute("PackageSHA256", package.Substring(0, 64)), new XAttribute("PackageSize", new FileInfo(Path.Combine(channel, "packages", package)).Length),
                names.Select(n => new XElement("File", new XAttribute("Name", n), new XAttribute("SHA256", Hash(Path.Combine(source, n))), new XAttribute("Size", new FileInfo(Path.Combine(source, n)).Length))));
            Sign(key, channel, "releases/" + sequence + "/self.xml", release);
        }
        return 0;
    }

    private static string Hash(string file)
    {
        using (SHA256 sha = SHA256.Create())
        using (Stream stream = File.OpenRead(file))
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Zips the paths into packages/ under the channel and returns the package's name, its hash
    /// plus ".zip".
    /// </summary>
    private static string Pack(string channel, string source, IEnumerable<string> paths)
    {
        string folder = Path.Combine(channel, "packages"), zip = Path.Combine(folder, "package.tmp");
        Directory.CreateDirectory(folder);
        File.Delete(zip);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (string path in paths)
            {
                archive.CreateEntryFromFile(Path.Combine(source, path), path);
            }
        }
        string name = Hash(zip) + ".zip";
        File.Delete(Path.Combine(folder, name));
        File.Move(zip, Path.Combine(folder, name));
        return name;
    }

    /// <summary>
    /// Writes the manifest and its signature, then points latest.xml at it.
    /// </summary>
    private static void Sign(string key, string channel, string manifest, XElement release)
    {
        string file = Path.Combine(channel, manifest);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        byte[] bytes = Encoding.UTF8.GetBytes(release.ToString());
        File.WriteAllBytes(file, bytes);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(key);
            File.WriteAllBytes(file + ".sig", rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
        }
        new XElement("Latest", new XAttribute("Manifest", manifest)).Save(Path.Combine(channel, "latest.xml"));
    }
}
