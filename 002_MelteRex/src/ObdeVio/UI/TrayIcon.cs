using System.IO;
using System.Reflection;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace ObdeVio.UI
{
    public class TrayIcon
    {
        /// <summary>
        /// These names describe the three icon images. Tray updates themselves pick the icon from a
        /// status string, not from this enum.
        /// </summary>
        public enum StatusIcons
        {
            OFF,
            ON,
            DISCONNECTED
        }

        public TrayIcon()
        {
        }

        /// <summary>
        /// The three bitmaps load once, when the class is first used, from an Images\NotifyIcon
        /// folder beside the entry executable. If a file is missing, that first use throws instead
        /// of showing an icon.
        /// </summary>
        public static readonly Bitmap IconDisconnected = new Bitmap(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Images\\NotifyIcon\\icon-disconnected-32.png");

        // use this object if there is no connection present
        public static readonly Bitmap IconOff = new Bitmap(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Images\\NotifyIcon\\icon-off-32.png");

        // use this object if there is a connection present
        public static readonly Bitmap IconOn = new Bitmap(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Images\\NotifyIcon\\icon-on-32.png");

    }
}
