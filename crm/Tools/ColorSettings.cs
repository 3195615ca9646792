using System.IO;
using System.Linq;

namespace ColorSettings
{
    /// <summary>
    /// The colours chosen in the Skin window, one a line in colors.cfg of the working directory:
    /// header colour, background colour, font mode, text mode (modes: 0 normal, 1 white, 2 black).
    /// </summary>
    public static class Colors
    {
        private const string File = "colors.cfg";

        private static string Get(int line)
        {
            var lines = System.IO.File.Exists(File) ? System.IO.File.ReadAllLines(File) : new string[0];
            return line < lines.Length ? lines[line] : "";
        }

        private static void Put(int line, string value)
        {
            var lines = (System.IO.File.Exists(File) ? System.IO.File.ReadAllLines(File) : new string[0]).Concat(new string[4]).Take(4).ToArray();
            lines[line] = value;
            System.IO.File.WriteAllLines(File, lines);
        }

        public static string MainColor() => Get(0);
        public static string BackColor() => Get(1);
        public static int FontColor() => int.TryParse(Get(2), out var v) ? v : 0;
        public static int TextColor() => int.TryParse(Get(3), out var v) ? v : 0;
        public static void SaveMainColor(string color) => Put(0, color);
        public static void SaveBackColor(string color) => Put(1, color);
        public static void SaveFontColor(int mode) => Put(2, mode.ToString());
        public static void SaveTextColor(int mode) => Put(3, mode.ToString());
    }
}
