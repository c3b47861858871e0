/*
 * Hosts the PC HUD canvas in a window that is either a normal 1280×720 preview or a borderless,
 * topmost overlay that clicks pass through and that never takes focus. In overlay mode,
 * SyncWithGameWindow is meant to be called repeatedly. Each call looks for the game process,
 * passes it to the HUD suppressor and to the canvas, and then shows the overlay over the game's
 * whole monitor or hides it. The overlay is hidden whenever the game is missing, the player is not
 * logged in, the game window is not in front or is minimised, or the phone is open. When the game
 * is missing or logged out, the suppressor's Restore is called.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalreTo {
    internal sealed class PcHudOverlayForm : Form {
        /// <summary>
        /// Extended window styles applied in overlay mode: mouse input passes through the window,
        /// it stays out of Alt+Tab, and clicking it does not activate it.
        /// </summary>
        private const int WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExNoActivate = 0x08000000;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        private readonly bool previewOnly;
        private readonly PcMobileHudCanvas canvas;
        private readonly NativeGtaHudSuppressor hudSuppressor = new NativeGtaHudSuppressor();

        public PcHudOverlayForm(bool previewOnly) {
            this.previewOnly = previewOnly;
            Text = "ZalveVan - HUD PC";
            Icon appIcon = EmeraldAppIcon.Load();
            if (appIcon != null) Icon = appIcon;
            // The back colour matches TransparencyKey below, so in overlay mode any area the
            // canvas leaves in this colour is see-through.
            BackColor = Color.FromArgb(1, 1, 1);
            canvas = new PcMobileHudCanvas();
            canvas.Dock = DockStyle.Fill;
            Controls.Add(canvas);
            // In preview mode the form keeps its border, taskbar button and normal focus
            // behaviour, and none of the overlay settings below apply.
            if (previewOnly) {
                ClientSize = new Size(1280, 720);
                StartPosition = FormStartPosition.CenterScreen;
                return;
            }
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            TransparencyKey = Color.FromArgb(1, 1, 1);
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // The overlay styles are added only outside preview, so a preview window can be
                // clicked and focused normally.
                if (!previewOnly) cp.ExStyle |= WsExTransparent | WsExToolWindow | WsExNoActivate;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation { get { return !previewOnly; } }

        public void UpdateFromPayload(string payload) {
            canvas.UpdateFromPayload(payload);
        }

        public void SyncWithGameWindow(bool phoneOpen, bool loggedIn) {
            // Preview windows are never moved or hidden by the game's state.
            if (previewOnly) return;
            Process gta = PhoneOverlayForm.FindGtaProcess();
            if (gta == null || !loggedIn) {
                hudSuppressor.Restore();
                if (Visible) Hide();
                return;
            }

            hudSuppressor.Suppress(gta);
            canvas.TryUpdateFromGameProcess(gta);
            IntPtr gameWindow = gta.MainWindowHandle;
            // The overlay counts as over the game only when the game's main window exists, is not
            // minimised and is the foreground window.
            bool gameInFront = gameWindow != IntPtr.Zero && !IsIconic(gameWindow) && GetForegroundWindow() == gameWindow;
            if (!gameInFront || phoneOpen) {
                if (Visible) Hide();
                return;
            }

            // The overlay covers the full bounds of the monitor holding the game window, not the
            // window itself. Bounds is set only when it differs, which avoids moving the window on
            // every call.
            Rectangle screen = Screen.FromHandle(gameWindow).Bounds;
            if (Bounds != screen) Bounds = screen;
            if (!Visible) Show();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) hudSuppressor.Dispose();
            base.Dispose(disposing);
        }
    }
}
