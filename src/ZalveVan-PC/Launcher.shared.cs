/*
 * Hides any attached console window, then chooses which form to run from the first command-line
 * argument: "--phone-preview" opens a PhoneOverlayForm over the assets folder beside the
 * executable, "--hud-preview" opens a PcHudOverlayForm, and anything else opens the LauncherForm.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalreTo
{
    internal static class Program
    {
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int command);

        [STAThread]
        static void Main(string[] args)
        {
            var console = GetConsoleWindow();
            // 0 is SW_HIDE, and the check skips the call when the process has no console.
            if (console != IntPtr.Zero) ShowWindow(console, 0);

            Application.EnableVisualStyles();
            // Both calls must run before the first form is created.
            Application.SetCompatibleTextRenderingDefault(false);

            // Matching ignores case and checks only the first argument, so any later arguments are
            // ignored.
            if (args != null && args.Length > 0 && string.Equals(args[0], "--phone-preview", StringComparison.OrdinalIgnoreCase))
            {
                var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
                var preview = new PhoneOverlayForm(root, true, "");
                Application.Run(preview);
                return;
            }

            if (args != null && args.Length > 0 && string.Equals(args[0], "--hud-preview", StringComparison.OrdinalIgnoreCase))
            {
                Application.Run(new PcHudOverlayForm(true));
                return;
            }

            var form = new LauncherForm();
            Application.Run(form);
        }
    }

    internal static class EmeraldAppIcon
    {
        public static Icon Load()
        {
            try
            {
                // Callers get null instead of an exception if extraction fails.
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return null;
            }
        }
    }
}
