using System.Drawing;
using System.IO;
using System.Reflection;

namespace TelriZo.Launcher
{
    /// <summary>
    /// Reads the files embedded in Launcher.exe under their own names.
    /// </summary>
    internal static class Assets
    {
        private static Stream Open(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new FileNotFoundException("Thiếu tài nguyên Launcher: " + name);
        }

        public static string Text(string name)
        {
            using (StreamReader reader = new StreamReader(Open(name)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The picture is copied, so it stays valid after the resource stream is closed.
        /// </summary>
        public static Image Picture(string name)
        {
            using (Stream stream = Open(name))
            using (Image image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }
    }
}
