using System.Drawing;

namespace Quaratra.Properties
{
    /// <summary>
    /// The program's embedded resources, which the first commit does not hold: blank placeholders
    /// for the Updater program and the start/stop call icons.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Updater => new byte[0];
        internal static Bitmap startCall => new Bitmap(1, 1);
        internal static Bitmap stopCall => new Bitmap(1, 1);
    }
}
