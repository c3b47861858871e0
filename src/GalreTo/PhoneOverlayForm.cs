/*
 * Runs a borderless, always-on-top overlay at the right edge of the screen: a small toggle button
 * that expands into a phone panel, and collapses back to the button. Opening and closing come from
 * the global hotkey, the button, the panel's close request or a server marker in the game's chat
 * log; each goes through SetPhoneOpen, which starts the animation timer, and CompleteAnimation
 * finishes the switch. Phone commands from PhoneCanvas pass through HandlePhoneCommand and
 * SendBridgeActionFromCommand and end as HTTPS form posts made on the thread pool by
 * PostBridgeAction. A 500 ms timer reads new chat log lines from a saved byte offset, which sets
 * the shared gameLoggedIn flag, updates the canvas and raises HudPayloadReceived. An outside
 * caller drives SyncWithGameWindow, which shows or hides the overlay to match the game window, and
 * nothing in this class resets gameLoggedIn except InitializeChatLog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GalreTo
{
    internal sealed class PhoneOverlayForm : Form
    {
        /// <summary>
        /// WM_HOTKEY carries the registration id in wParam, so these two ids must differ for
        /// WndProc to tell the toggle key from Escape.
        /// </summary>
        private const int HotkeyId = 0x454D44;
        private const int EscapeHotkeyId = 0x454D45;
        private const int WmHotkey = 0x0312;
        private const bool EnableExperimentalPhoneHotkeys = true;
        /// <summary>
        /// Read once when the type initialises; if the app settings have no BridgeUrl key, the
        /// built-in default is used.
        /// </summary>
        private static readonly string BridgeUrl = System.Configuration.ConfigurationManager.AppSettings["BridgeUrl"] ?? "https://launcher.example/api/launcher-bridge.php";
        private const string BridgeToken = "YOUR_BRIDGE_TOKEN";
        /// <summary>
        /// These two flags are read-only, so the value they hold at type init gates the HUD
        /// handshake and the keystroke command path for the life of the process.
        /// </summary>
        private static readonly bool EnableExperimentalNativeHud;
        private static readonly bool EnableLegacySendKeysCommandFallback;
        private readonly bool previewOnly;
        private readonly string playerNick;
        private readonly RoundedButton toggleButton;
        private readonly PhoneCanvas phoneCanvas;
        private readonly System.Windows.Forms.Timer animationTimer;
        private readonly System.Windows.Forms.Timer commandTimer;
        private readonly System.Windows.Forms.Timer chatLogTimer;
        /// <summary>
        /// Commands wait here for SendPendingCommand, which removes and sends one per commandTimer
        /// tick.
        /// </summary>
        private readonly Queue<string> pendingCommands = new Queue<string>();
        private Image logoImage;
        /// <summary>
        /// animationStart and animationTarget are the bounds at the start and end of the running
        /// animation; animationStep counts timer ticks within it.
        /// </summary>
        private Rectangle animationStart;
        private Rectangle animationTarget;
        private int animationStep;
        private bool phoneOpen;
        private bool closingAnimation;
        /// <summary>
        /// Last accepted bridge command and when it was accepted, used by IsRepeatedBridgeCommand
        /// to drop repeats within 900 ms.
        /// </summary>
        private string lastBridgeCommand = "";
        private DateTime lastBridgeCommandAt = DateTime.MinValue;
        private string lastGameCommand = "";
        private DateTime lastGameCommandAt = DateTime.MinValue;
        private string chatLogPath;
        /// <summary>
        /// Byte offset in the chat log just past the last fully read data; PollChatLog continues
        /// from here.
        /// </summary>
        private long chatLogPosition;
        /// <summary>
        /// Handshake state: Sent blocks further requests, Pending asks PollChatLog to retry, and
        /// LastAttempt holds the 3.5 s throttle.
        /// </summary>
        private bool nativeHudHandshakeSent;
        private DateTime nativeHudHandshakeLastAttempt = DateTime.MinValue;
        private bool nativeHudHandshakePending;
        private bool escapeHotkeyRegistered;
        /// <summary>
        /// When set, and the keystroke fallback is on, closing the phone while the game has focus
        /// sends Escape to it; each open and close clears it.
        /// </summary>
        private bool selectTextDrawCursorRequested;
        private bool gameLoggedIn;
        /// <summary>
        /// Keeps InitializeChatLog and the timer start to one run, although both the constructor
        /// and the Shown handler ask for monitoring.
        /// </summary>
        private bool chatLogMonitoringStarted;
        /// <summary>
        /// HudPayloadReceived gets the line text from the HUD marker onward; GameLoginDetected
        /// fires once, when gameLoggedIn first turns true.
        /// </summary>
        public event Action<string> HudPayloadReceived;
        public event Action GameLoginDetected;

        /// <summary>
        /// In preview mode the form opens the phone at once when shown and never reads the chat
        /// log, so commands only show a notice.
        /// </summary>
        public PhoneOverlayForm(string assetsDirectory, bool previewOnly, string playerNick = "")
        {
            this.previewOnly = previewOnly;
            this.playerNick = playerNick ?? "";
            Text = "ZalveVan - Celular PC";
            var appIcon = EmeraldAppIcon.Load();
            if (appIcon != null) Icon = appIcon;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            // The background colour equals the transparency key, so every pixel not painted by a
            // child control is see-through and lets clicks pass to the game.
            BackColor = Color.FromArgb(1, 1, 1);
            TransparencyKey = Color.FromArgb(1, 1, 1);
            DoubleBuffered = true;

            var logoPath = Path.Combine(assetsDirectory, "emerald-logo.png");
            // Image.FromFile keeps the file open until the image is disposed, which Dispose does.
            if (File.Exists(logoPath))
                logoImage = Image.FromFile(logoPath);

            toggleButton = new RoundedButton("TEL\nF2", 16,
                Color.FromArgb(238, 3, 25, 13), Color.FromArgb(132, 255, 168));
            toggleButton.Location = new Point(4, 4);
            toggleButton.Size = new Size(66, 50);
            toggleButton.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            // The button always opens with the animation; closing is left to the hotkey, Escape or
            // the canvas.
            toggleButton.Click += delegate { SetPhoneOpen(true, false); };
            Controls.Add(toggleButton);

            phoneCanvas = new PhoneCanvas(logoImage);
            phoneCanvas.Dock = DockStyle.Fill;
            phoneCanvas.Visible = false;
            // Each canvas event is routed here: commands go to the bridge, URLs to the shell, and
            // a close request to an animated close.
            phoneCanvas.CommandRequested += HandlePhoneCommand;
            phoneCanvas.UrlRequested += OpenPhoneUrl;
            phoneCanvas.CloseRequested += delegate { SetPhoneOpen(false, false); };
            Controls.Add(phoneCanvas);

            animationTimer = new System.Windows.Forms.Timer();
            // At 15 ms per tick and 13 steps, an open or close lasts about 195 ms.
            animationTimer.Interval = 15;
            animationTimer.Tick += AnimateBounds;
            commandTimer = new System.Windows.Forms.Timer();
            // 330 ms is the gap between queued game commands.
            commandTimer.Interval = 330;
            commandTimer.Tick += SendPendingCommand;
            chatLogTimer = new System.Windows.Forms.Timer();
            chatLogTimer.Interval = 500;
            chatLogTimer.Tick += PollChatLog;

            // The form starts in the closed button bounds; the phone bounds are applied only
            // through SetPhoneOpen.
            Bounds = GetOverlayBounds(false);
            Shown += delegate
            {
                if (previewOnly)
                    SetPhoneOpen(true, true);
                else
                {
                    EnsureChatLogMonitoring();
                    ActivateTopmost();
                }
            };
            // Monitoring is asked for here and again on Shown; the started flag makes the second
            // call do nothing.
            if (!previewOnly)
                EnsureChatLogMonitoring();
        }

        protected override CreateParams CreateParams
        {
            // Adds the Win32 tool-window extended style, which keeps the overlay out of the
            // taskbar and the Alt+Tab list.
            get { var cp = base.CreateParams; cp.ExStyle |= 0x00000080; return cp; }
        }

        /// <summary>
        /// While the phone is closed, showing the form does not take focus away from the game.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return !phoneOpen; } }

        public bool IsPhoneOpen { get { return phoneOpen; } }
        public bool IsGameLoggedIn { get { return gameLoggedIn; } }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registers a global hotkey with no modifiers, tied to this handle, so it is
            // registered again each time the handle is recreated; the result is ignored, so if
            // registration fails only the button is left.
            RegisterHotKey(Handle, HotkeyId, 0, 0x71);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The hotkeys are released before the base class destroys the handle, because
            // unregistering needs the same handle.
            UnregisterHotKey(Handle, HotkeyId);
            UnregisterEscapeHotkey();
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmHotkey)
            {
                var id = message.WParam.ToInt32();
                if (id == HotkeyId)
                {
                    // Outside preview, the hotkey opens the phone only after login and only while
                    // the game window has focus; closing is always allowed.
                    if (!previewOnly && !phoneOpen && (!gameLoggedIn || !IsGtaForeground()))
                        return;
                    SetPhoneOpen(!phoneOpen, false);
                    return;
                }
                // The Escape hotkey is registered only while the phone is open, so this branch
                // runs only then.
                if (id == EscapeHotkeyId && phoneOpen)
                {
                    SetPhoneOpen(false, false);
                    return;
                }
            }

            // For WM_MOUSEACTIVATE while closed, the Win32 no-activate result lets a click reach
            // the button without taking focus from the game.
            if (message.Msg == 0x0021 && !phoneOpen)
            {
                message.Result = new IntPtr(3);
                return;
            }
            base.WndProc(ref message);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (animationTimer != null) animationTimer.Dispose();
                if (commandTimer != null) commandTimer.Dispose();
                if (chatLogTimer != null) chatLogTimer.Dispose();
                if (logoImage != null) logoImage.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Bounds are captured as the start, so reversing during an animation continues from the
        /// current size instead of jumping. phoneOpen is set first because ShowWithoutActivation
        /// and WndProc read it.
        /// </summary>
        private void SetPhoneOpen(bool open, bool immediate)
        {
            var wasOpen = phoneOpen;
            phoneOpen = open;
            animationTimer.Stop();
            animationStart = Bounds;
            animationTarget = GetOverlayBounds(open);
            animationStep = 0;
            closingAnimation = !open;

            // On open the canvas is shown before the window grows; on close it stays visible until
            // CompleteAnimation swaps it back for the button.
            if (open)
            {
                RegisterEscapeHotkey();
                phoneCanvas.ResetForOpen();
                toggleButton.Visible = false;
                phoneCanvas.Visible = true;
                phoneCanvas.BringToFront();
                ReleaseCapturedCursor(true);
                if (!previewOnly)
                    selectTextDrawCursorRequested = false;
            }
            else
            {
                UnregisterEscapeHotkey();
                if (EnableLegacySendKeysCommandFallback && !previewOnly &&
                    wasOpen && selectTextDrawCursorRequested && IsGtaForeground())
                {
                    SendKeys.SendWait("{ESC}");
                }
                selectTextDrawCursorRequested = false;
            }

            // The immediate path snaps to the target and finishes in the same call, which
            // SyncWithGameWindow relies on before it hides the form.
            if (immediate) { Bounds = animationTarget; CompleteAnimation(); }
            else animationTimer.Start();
            // Activation runs here and again when the open animation ends, so the panel gets focus
            // both at once and at full size.
            if (open)
                ActivateForInteraction(true);
        }

        /// <summary>
        /// Each tick moves the bounds along an ease-out cubic curve. Example: at step 1 amount is
        /// 1/13 ≈ 0.077 and eased is 1 − 0.923³ ≈ 0.213, so a width going from 74 to 330 becomes 74
        /// + round(256 × 0.213) = 129. Step 13 reaches 1 and stops the timer.
        /// </summary>
        private void AnimateBounds(object sender, EventArgs e)
        {
            animationStep++;
            var amount = Math.Min(1f, animationStep / 13f);
            var eased = 1f - (float)Math.Pow(1f - amount, 3f);
            Bounds = new Rectangle(
                Lerp(animationStart.X, animationTarget.X, eased),
                Lerp(animationStart.Y, animationTarget.Y, eased),
                Lerp(animationStart.Width, animationTarget.Width, eased),
                Lerp(animationStart.Height, animationTarget.Height, eased));
            // The true argument repaints the child controls as well, since the canvas fills the
            // resized form.
            Invalidate(true);
            if (amount < 1f) return;
            animationTimer.Stop();
            CompleteAnimation();
        }

        private void CompleteAnimation()
        {
            // The bounds are set to the exact target, so any rounding left by Lerp cannot remain.
            Bounds = animationTarget;
            if (closingAnimation)
            {
                phoneCanvas.Visible = false;
                toggleButton.Visible = true;
                toggleButton.BringToFront();
                // After a close, focus goes back to the game window so play goes on without a
                // click.
                FocusGtaWindow();
            }
            else
            {
                ActivateForInteraction(true);
            }
        }

        private Rectangle GetOverlayBounds(bool open)
        {
            // The screen is the one under the mouse pointer. Example for a 1920×1080 screen at the
            // origin: open gives x = 1920 − 330 − 18 = 1572 and y = (1080 − 650) / 2 = 215; closed
            // gives x = 1834 and y = 511.
            var screen = Screen.FromPoint(Cursor.Position).Bounds;
            var width = open ? 330 : 74;
            var height = open ? 650 : 58;
            var margin = open ? 18 : 12;
            return new Rectangle(screen.Right - width - margin, screen.Top + (screen.Height - height) / 2, width, height);
        }

        private static int Lerp(int start, int end, float amount)
        {
            // Rounds to the nearest pixel; amount 0 gives start and amount 1 gives end exactly.
            return start + (int)Math.Round((end - start) * amount);
        }

        private void ActivateTopmost()
        {
            // SetWindowPos with the topmost insert-after value and flags that keep size and
            // position, do not activate, and show the window.
            SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0053);
        }

        private void ActivateForInteraction(bool moveInsidePhone)
        {
            if (!Visible)
                Show();
            // Same as ActivateTopmost but without the no-activate bit, followed by a foreground
            // request and focus on the canvas so it receives keyboard input.
            SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0043);
            SetForegroundWindow(Handle);
            Activate();
            phoneCanvas.Focus();
            ReleaseCapturedCursor(moveInsidePhone);
        }

        private void RegisterEscapeHotkey()
        {
            // Skipped in preview, when already registered, or before a handle exists; the flag
            // records only a successful registration.
            if (previewOnly || escapeHotkeyRegistered || !IsHandleCreated)
                return;

            escapeHotkeyRegistered = RegisterHotKey(Handle, EscapeHotkeyId, 0, 0x1B);
        }

        private void UnregisterEscapeHotkey()
        {
            if (!escapeHotkeyRegistered || !IsHandleCreated)
                return;

            UnregisterHotKey(Handle, EscapeHotkeyId);
            escapeHotkeyRegistered = false;
        }

        private void ReleaseCapturedCursor(bool moveInsidePhone)
        {
            // Ends any mouse capture and removes any cursor clipping rectangle, so the pointer can
            // leave the game area.
            ReleaseCapture();
            ClipCursor(IntPtr.Zero);
            Cursor.Current = Cursors.Arrow;
            if (phoneCanvas != null)
                phoneCanvas.Cursor = Cursors.Arrow;
            // SA:MP can leave its unseen cursor counter below zero. Driving it
            // positive restores the native pointer without faking a user click.
            for (int i = 0, count = ShowCursor(true); count < 0 && i < 80; i++, count = ShowCursor(true)) { }
            // Centres the pointer on the client area, converted to screen coordinates, so the
            // first click lands on the phone.
            if (moveInsidePhone)
            {
                var bounds = RectangleToScreen(ClientRectangle);
                Cursor.Position = new Point(
                    bounds.Left + (bounds.Width / 2),
                    bounds.Top + (bounds.Height / 2));
            }
        }

        private bool IsGtaForeground()
        {
            var process = FindGtaProcess();
            // A missing process, a process without a main window, or a minimised window all count
            // as not in the foreground.
            if (process == null || process.MainWindowHandle == IntPtr.Zero || IsIconic(process.MainWindowHandle))
                return false;
            return GetForegroundWindow() == process.MainWindowHandle;
        }

        /// <summary>
        /// Applies at most one visibility change per call, with rules checked in order: no usable
        /// game window hides the form; no login closes the phone at once and hides; a hidden form
        /// reappears as the closed button when the game has focus; and the two focus rules below.
        /// </summary>
        public void SyncWithGameWindow()
        {
            if (previewOnly)
                return;
            EnsureChatLogMonitoring();

            var process = FindGtaProcess();
            if (process == null || process.MainWindowHandle == IntPtr.Zero || IsIconic(process.MainWindowHandle))
            {
                if (Visible) Hide();
                return;
            }

            var foreground = GetForegroundWindow();
            var gtaForeground = foreground == process.MainWindowHandle;
            var overlayForeground = foreground == Handle;

            if (!gameLoggedIn)
            {
                if (phoneOpen)
                    SetPhoneOpen(false, true);
                if (Visible) Hide();
                return;
            }

            if (!Visible && gtaForeground)
            {
                // On reappearing, the form is reset straight to the closed button state without
                // animation, and focus goes back to the game.
                Show();
                Bounds = GetOverlayBounds(false);
                phoneOpen = false;
                phoneCanvas.Visible = false;
                toggleButton.Visible = true;
                FocusGtaWindow();
                return;
            }

            // While the phone is closed, only show the overlay when SA:MP itself has focus.
            if (Visible && !phoneOpen && !gtaForeground)
            {
                Hide();
                return;
            }

            // If focus really leaves both GTA and the overlay, disable the cursor capture first.
            if (Visible && phoneOpen && !gtaForeground && !overlayForeground)
            {
                // The close must be immediate, because the animation would keep resizing a hidden
                // window.
                SetPhoneOpen(false, true);
                Hide();
            }
        }

        private void HandlePhoneCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return;

            // A leading "@stay:" (6 characters) is removed and keeps the phone open after the
            // command; "@stay:/gps" becomes "/gps".
            var keepPhoneOpen = command.StartsWith("@stay:", StringComparison.Ordinal);
            if (keepPhoneOpen)
                command = command.Substring(6);

            if (previewOnly)
            {
                phoneCanvas.ShowNotice(command + " pronto para o servidor");
                return;
            }

            // A running game process is required even though the action itself goes over HTTP.
            Process process = FindGtaProcess();
            if (process == null)
            {
                phoneCanvas.ShowNotice("GTA nao encontrado");
                return;
            }
            if (!SendBridgeActionFromCommand(command))
            {
                phoneCanvas.ShowNotice("Acao ainda nao integrada");
                return;
            }
            // Without the stay prefix, a command that was sent, or a dropped repeat, closes the
            // phone.
            if (!keepPhoneOpen)
                SetPhoneOpen(false, false);
        }

        /// <summary>
        /// Returns true when the command maps to a bridge action, with the post only queued and its
        /// outcome unknown, or when it repeats within 900 ms; false means no mapping. The prefix
        /// match is on the lowered text, while arguments keep their case: "/EmeraldBank deposit
        /// 500" posts bank, "deposit", "500".
        /// </summary>
        private bool SendBridgeActionFromCommand(string command)
        {
            var raw = (command ?? "").Trim();
            if (raw.Length == 0)
                return false;
            if (IsRepeatedBridgeCommand(raw))
                return true;

            var lower = raw.ToLowerInvariant();

            if (lower.StartsWith("/emeraldbank", StringComparison.Ordinal))
            {
                string action;
                string p1;
                SplitFirst(raw.Substring("/emeraldbank".Length).Trim(), out action, out p1);
                PostBridgeAction("bank", action, p1);
                return true;
            }

            if (lower.StartsWith("/emdphone", StringComparison.Ordinal))
            {
                string action;
                string p1;
                SplitFirst(raw.Substring("/emdphone".Length).Trim(), out action, out p1);
                // Example: "/emdphone msg Nick_A hello there" splits into nick "Nick_A" and
                // message "hello there" for whats_msg; decline and end both map to whats_end.
                var phoneAction = action.ToLowerInvariant();
                if (phoneAction == "" || phoneAction == "who")
                    PostBridgeAction("who", "", "");
                else if (phoneAction == "msg")
                {
                    string nick;
                    string message;
                    SplitFirst(p1, out nick, out message);
                    PostBridgeAction("whats_msg", nick, message);
                }
                else if (phoneAction == "call")
                    PostBridgeAction("whats_call", p1, "");
                else if (phoneAction == "accept")
                    PostBridgeAction("whats_accept", "", "");
                else if (phoneAction == "decline" || phoneAction == "end")
                    PostBridgeAction("whats_end", "", "");
                else
                    return false;
                return true;
            }

            if (lower.StartsWith("/statuszap", StringComparison.Ordinal))
            {
                // Everything after the prefix, trimmed, goes as p2, with p1 left empty.
                PostBridgeAction("status", "", raw.Substring("/statuszap".Length).Trim());
                return true;
            }

            if (raw.StartsWith("/", StringComparison.Ordinal))
            {
                string first;
                string rest;
                // Any other slash command posts as "cmd" only if its first word is on the allow
                // list; "/gps 3" sends "gps" and "3".
                SplitFirst(raw.Substring(1).Trim(), out first, out rest);
                if (IsBridgeCommandAllowed(first))
                {
                    PostBridgeAction("cmd", first, rest);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The check ignores case. A suppressed repeat does not refresh the timestamp, so the
        /// window runs from the last accepted command: sends at 0 ms and 500 ms give one post, and
        /// a third at 1000 ms is accepted because 1000 ≥ 900.
        /// </summary>
        private bool IsRepeatedBridgeCommand(string raw)
        {
            var now = DateTime.UtcNow;
            if (String.Equals(lastBridgeCommand, raw, StringComparison.OrdinalIgnoreCase) &&
                (now - lastBridgeCommandAt).TotalMilliseconds < 900)
            {
                return true;
            }

            lastBridgeCommand = raw;
            lastBridgeCommandAt = now;
            return false;
        }

        private static bool IsBridgeCommandAllowed(string command)
        {
            if (String.IsNullOrWhiteSpace(command))
                return false;
            // The word is trimmed and lowered, then must match one list entry exactly.
            var value = command.Trim().ToLowerInvariant();
            return value == "gps" || value == "mochila" || value == "ajuda" || value == "novidades" ||
                value == "ve" || value == "numero" || value == "ligar" || value == "desligar" ||
                value == "trancar" || value == "abrir" || value == "jbl";
        }

        private static void SplitFirst(string text, out string first, out string rest)
        {
            // Null becomes empty. Only the first space splits, and both parts are trimmed: "a  b
            // c" gives "a" and "b c"; text with no space gives the whole text and "".
            text = (text ?? "").Trim();
            var index = text.IndexOf(' ');
            if (index < 0)
            {
                first = text;
                rest = "";
                return;
            }
            first = text.Substring(0, index).Trim();
            rest = text.Substring(index + 1).Trim();
        }

        private void PostBridgeAction(string action, string p1, string p2)
        {
            var nick = (playerNick ?? "").Trim();
            // A nick shorter than 3 characters after trimming stops the post and shows a notice
            // instead.
            if (nick.Length < 3)
            {
                ShowBridgeNotice("Nick nao vinculado ao launcher");
                return;
            }

            // The request runs on a thread pool thread so the UI thread is not blocked; the
            // response is ignored, and any failure is logged and shown through ShowBridgeNotice.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    EnsureBridgeSecurity();
                    using (WebClient http = new WebClient())
                    {
                        var data = new System.Collections.Specialized.NameValueCollection();
                        data["token"] = BridgeToken;
                        data["nick"] = nick;
                        data["action"] = action ?? "";
                        data["p1"] = p1 ?? "";
                        data["p2"] = p2 ?? "";
                        data["source"] = "pc";
                        http.Headers[HttpRequestHeader.UserAgent] = "ZalveVanPC/1.1.5";
                        http.UploadValues(BridgeUrl, "POST", data);
                    }
                }
                catch (Exception ex)
                {
                    WriteBridgeLog("Ponte PC falhou em " + action + ": " + ex.GetType().Name + " | " + ex.Message);
                    ShowBridgeNotice("Ponte PC sem conexao HTTPS");
                }
            });
        }

        private static void EnsureBridgeSecurity()
        {
            try
            {
                // These ServicePointManager settings apply to the whole process and are set again
                // before every post; any exception is ignored so the post still runs.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        private static void WriteBridgeLog(string message)
        {
            try
            {
                // Appends one timestamped line to a log file in the roaming application data
                // folder; every failure is ignored so logging never throws into its callers.
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZalveVan");
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, "pc-launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private void ShowBridgeNotice(string message)
        {
            try
            {
                // Can be called from the thread pool, so the notice is passed to the UI thread
                // with BeginInvoke, which does not wait; the catch covers a form disposed between
                // the check and the call.
                if (IsDisposed)
                    return;
                if (InvokeRequired)
                    BeginInvoke(new MethodInvoker(delegate { phoneCanvas.ShowNotice(message); }));
                else
                    phoneCanvas.ShowNotice(message);
            }
            catch
            {
            }
        }

        private void QueueGameCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return;
            // With the keystroke fallback off, the command is only logged and nothing is queued.
            if (!EnableLegacySendKeysCommandFallback)
            {
                WriteBridgeLog("Comando via teclado bloqueado por seguranca: " + command);
                return;
            }

            if (IsRepeatedGameCommand(command))
                return;

            WriteBridgeLog("Comando enfileirado para o GTA: " + command);
            pendingCommands.Enqueue(command);
            // The timer is started only when idle, so one tick chain empties the queue one command
            // at a time.
            if (!commandTimer.Enabled)
                commandTimer.Start();
        }

        /// <summary>
        /// Same 900 ms case-insensitive repeat rule as the bridge, with separate state so the two
        /// paths do not suppress each other.
        /// </summary>
        private bool IsRepeatedGameCommand(string command)
        {
            var now = DateTime.UtcNow;
            if (String.Equals(lastGameCommand, command, StringComparison.OrdinalIgnoreCase) &&
                (now - lastGameCommandAt).TotalMilliseconds < 900)
            {
                return true;
            }

            lastGameCommand = command;
            lastGameCommandAt = now;
            return false;
        }

        private void SendPendingCommand(object sender, EventArgs e)
        {
            // The timer stops at once because Sleep and SendWait below pump no timer ticks, and a
            // second tick must not run in parallel; the finally block restarts it while commands
            // remain.
            commandTimer.Stop();
            var command = pendingCommands.Count > 0 ? pendingCommands.Dequeue() : null;
            var process = FindGtaProcess();
            if (process == null || String.IsNullOrEmpty(command))
                return;

            try
            {
                FocusGtaWindow();
                // The pause gives the foreground switch time to happen before it is checked.
                Thread.Sleep(150);
                if (!IsGtaForeground())
                {
                    phoneCanvas.ShowNotice("Volte ao jogo e tente novamente");
                    WriteBridgeLog("Comando nao enviado; GTA nao esta em primeiro plano: " + command);
                    return;
                }
                string previousClipboard = null;
                var restoreClipboard = false;
                try
                {
                    // Only text clipboard content is saved, and it is restored in the finally
                    // block even if the paste fails.
                    if (Clipboard.ContainsText())
                    {
                        previousClipboard = Clipboard.GetText();
                        restoreClipboard = true;
                    }

                    Clipboard.SetText(command);
                    // A key sent to the game, a paste of the command, then Enter after the
                    // clipboard is restored; the sleeps let the game handle each key first.
                    SendKeys.SendWait("{F6}");
                    Thread.Sleep(130);
                    SendKeys.SendWait("^v");
                    Thread.Sleep(70);
                }
                finally
                {
                    if (restoreClipboard)
                        Clipboard.SetText(previousClipboard);
                }
                SendKeys.SendWait("{ENTER}");
                WriteBridgeLog("Comando enviado para o GTA: " + command);
                // The overlay is put back on top if the phone is still open, because focusing the
                // game may have covered it.
                if (phoneOpen)
                    ActivateTopmost();
            }
            catch
            {
                phoneCanvas.ShowNotice("Falha ao enviar " + command);
            }
            finally
            {
                if (pendingCommands.Count > 0)
                    commandTimer.Start();
            }
        }

        private void OpenPhoneUrl(string url)
        {
            try
            {
                // Shell execute hands the URL to the system's default handler.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                phoneCanvas.ShowNotice("Nao foi possivel abrir o link");
            }
        }

        private void InitializeChatLog()
        {
            gameLoggedIn = false;
            // Login state resets here, so it comes only from the scan below or from later chat log
            // lines.
            chatLogPath = ResolveChatLogPath();
            WriteBridgeLog("Chatlog SA-MP monitorado: " + chatLogPath);
            try
            {
                if (File.Exists(chatLogPath))
                {
                    // The length is read before the scan and becomes the start offset, so polling
                    // handles only lines written afterwards. If the file does not exist yet, the
                    // offset keeps its value (0 at first), and the first poll after the file
                    // appears reads it from the start.
                    var length = new FileInfo(chatLogPath).Length;
                    ScanRecentChatLogForGameState(chatLogPath);
                    chatLogPosition = length;
                }
            }
            catch
            {
                chatLogPosition = 0;
            }
        }

        private void EnsureChatLogMonitoring()
        {
            if (previewOnly || chatLogMonitoringStarted)
                return;
            InitializeChatLog();
            // The timer starts only after the path and offset are set, so the first tick reads
            // from the right place.
            chatLogTimer.Start();
            chatLogMonitoringStarted = true;
        }

        private static string ResolveChatLogPath()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var fallback = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The Documents folder can differ from the one SA:MP writes to (for example
            // a OneDrive Documents folder), so the most recently written chatlog wins.
            string bestPath = null;
            var bestModified = DateTime.MinValue;
            var candidateRoots = new[]
            {
                fallback,
                Path.Combine(userProfile, "Documents"),
                Path.Combine(userProfile, "Documentos"),
                Path.Combine(userProfile, "OneDrive", "Documents"),
                Path.Combine(userProfile, "OneDrive", "Documentos")
            };

            foreach (var root in candidateRoots)
            {
                if (String.IsNullOrWhiteSpace(root))
                    continue;
                var candidate = Path.Combine(root, "GTA San Andreas User Files", "SAMP", "chatlog.txt");
                if (!File.Exists(candidate))
                    continue;
                // The file written most recently wins; a root listed twice just repeats a
                // candidate.
                var modified = File.GetLastWriteTime(candidate);
                if (bestPath == null || modified > bestModified)
                {
                    bestPath = candidate;
                    bestModified = modified;
                }
            }

            if (bestPath != null)
                return bestPath;
            // With no candidate on disk, the path under the Personal folder is still returned, so
            // polling picks the file up if it appears there.
            return Path.Combine(fallback, "GTA San Andreas User Files", "SAMP", "chatlog.txt");
        }

        private void PollChatLog(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(chatLogPath) || !File.Exists(chatLogPath))
                return;
            try
            {
                // The share flags let the game keep writing, or delete the file, while it is read.
                using (var stream = new FileStream(chatLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file shorter than the saved offset was truncated or recreated, so reading
                    // starts again from 0.
                    if (stream.Length < chatLogPosition)
                        chatLogPosition = 0;
                    stream.Seek(chatLogPosition, SeekOrigin.Begin);
                    // The reader leaves the stream open for the outer using block; the offset is
                    // taken from the stream after reading to the end, and it is saved only once
                    // the whole read has finished, so a failure halfway makes the next tick handle
                    // the same lines again.
                    using (var reader = new StreamReader(stream, Encoding.Default, true, 4096, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            HandleChatLogLine(line);
                        chatLogPosition = stream.Position;
                    }
                }
            }
            catch
            {
            }

            // Send a pending native HUD handshake.
            if (EnableExperimentalNativeHud && nativeHudHandshakePending)
                RequestNativeHudHandshake();
        }

        private void HandleChatLogLine(string line)
        {
            if (String.IsNullOrEmpty(line))
                return;
            // Either a login phrase or a known in-game line confirms the session; the reason text
            // only feeds the log.
            if (IsLoginSuccessLine(line) || IsInGameActivityLine(line))
                MarkGameLoggedIn(IsLoginSuccessLine(line) ? "login" : "atividade no servidor");
            TryRegisterNativeHud(line);

            // The open marker also confirms login and opens the phone no matter which window has
            // focus; the early return skips the marker checks below.
            if (ServerMarkerIndex(line, "@EMERALD_NATIVE_PHONE:OPEN@") >= 0)
            {
                MarkGameLoggedIn("comando /celular");
                if (EnableExperimentalNativeHud && !nativeHudHandshakeSent)
                {
                    nativeHudHandshakePending = true;
                    RequestNativeHudHandshake();
                }
                SetPhoneOpen(true, false);
                return;
            }

            // Markers must sit at the start of the message, so in practice one line matches at
            // most one of them; the text from the marker onward goes to the canvas.
            int bankMarker = ServerMarkerIndex(line, "@EMERALD_NATIVE_BANK|");
            if (bankMarker >= 0)
            {
                phoneCanvas.UpdateBankState(line.Substring(bankMarker).Trim());
            }

            int phoneEventMarker = ServerMarkerIndex(line, "@EMERALD_PHONE|");
            if (phoneEventMarker >= 0)
            {
                phoneCanvas.UpdatePhoneEvent(line.Substring(phoneEventMarker).Trim());
            }

            int marker = ServerMarkerIndex(line, "@EMERALD_HUD|");
            // The payload is taken, and the handshake marked complete, only while a subscriber is
            // attached.
            if (marker >= 0 && HudPayloadReceived != null)
            {
                nativeHudHandshakeSent = true;
                nativeHudHandshakePending = false;
                HudPayloadReceived(line.Substring(marker).Trim());
            }
        }

        private void TryRegisterNativeHud(string line)
        {
            // Only a login phrase starts the handshake here; in-game activity lines do not.
            if (!EnableExperimentalNativeHud || previewOnly || nativeHudHandshakeSent)
                return;
            bool success = IsLoginSuccessLine(line);
            if (!success)
                return;
            WriteBridgeLog("Login/servidor detectado no chatlog; solicitando HUD PC.");
            nativeHudHandshakePending = true;
            RequestNativeHudHandshake();
        }

        private static bool IsLoginSuccessLine(string line)
        {
            if (String.IsNullOrEmpty(line))
                return false;
            // Each phrase matches anywhere in the line, ignoring case.
            return line.IndexOf("Login efetuado com sucesso", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Login efetuado", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Logado com sucesso", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void MarkGameLoggedIn(string reason)
        {
            // The event and the log line happen only on the change from false to true, so repeated
            // login lines stay silent.
            var wasLoggedIn = gameLoggedIn;
            gameLoggedIn = true;
            if (!wasLoggedIn)
                WriteBridgeLog("Estado em jogo confirmado por " + reason + ".");
            if (!wasLoggedIn && GameLoginDetected != null)
                GameLoginDetected();
        }

        private void ScanRecentChatLogForGameState(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                    return;
                // A log last written more than 45 minutes ago is taken to hold no live session and
                // is not scanned.
                if ((DateTime.Now - info.LastWriteTime).TotalMinutes > 45)
                    return;
                const int maxScanBytes = 96 * 1024;
                // Only the last 96 KiB (98,304 bytes) are read; for a 200,000-byte file the offset
                // is 101,696, so the first line read may be partial.
                var offset = Math.Max(0L, info.Length - maxScanBytes);
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    file.Seek(offset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(file, Encoding.Default, true, 4096, true))
                    {
                        string line;
                        var latestConnectionAt = -1;
                        var latestLoginAt = -1;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The two positions act as flags where the later kind wins. For login,
                            // then "Connecting to": login is −1 and connection is set, so the user
                            // is not marked logged in. For connection, then login: the result is
                            // logged in.
                            if (IsConnectionStartLine(line))
                            {
                                latestConnectionAt = line.Length;
                                latestLoginAt = -1;
                            }
                            if (IsLoginSuccessLine(line) || IsInGameActivityLine(line))
                            {
                                // Order is the only trustworthy signal in this historic scan:
                                // a login from an older process must not survive a later close,
                                // reconnect, or any unconfirmed connection attempt.
                                latestLoginAt = line.Length;
                                latestConnectionAt = -1;
                            }
                        }
                        if (latestLoginAt >= 0 && latestConnectionAt < 0)
                            MarkGameLoggedIn("historico recente do chatlog");
                    }
                }
            }
            catch
            {
            }
        }

        private static bool IsConnectionStartLine(string line)
        {
            if (String.IsNullOrEmpty(line))
                return false;
            // These phrases mark the start of a connection attempt; each matches anywhere,
            // ignoring case.
            return line.IndexOf("Connecting to", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Connected. Joining the game", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Connected to server", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsInGameActivityLine(string line)
        {
            if (String.IsNullOrEmpty(line))
                return false;
            // Known in-game messages or server markers, any of which shows the player is past
            // login.
            return line.IndexOf("XP ganho", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Bike Boy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Bike Express", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Pagamento:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Bonus Diario", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("GUIA POR VOZ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("TUTORIAL:", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ServerMarkerIndex(line, "@EMERALD_HUD|") >= 0 ||
                ServerMarkerIndex(line, "@EMERALD_PHONE|") >= 0 ||
                ServerMarkerIndex(line, "@EMERALD_NATIVE_PHONE:OPEN@") >= 0;
        }

        // A server marker counts only where the message starts, after SA-MP's "[hh:mm:ss]"
        // timestamp, so a marker quoted in another player's chat is ignored.
        private static int ServerMarkerIndex(string line, string marker)
        {
            // For "[12:00:01] @EMERALD_HUD|x", start moves past ']' to 10, skips the space to 11,
            // and the match returns 11. A line with '[' but no ']' starts at 0, and text that is
            // too short fails the compare and returns −1.
            var start = line.StartsWith("[", StringComparison.Ordinal) ? line.IndexOf(']') + 1 : 0;
            while (start < line.Length && Char.IsWhiteSpace(line[start]))
                start++;
            return String.CompareOrdinal(line, start, marker, 0, marker.Length) == 0 ? start : -1;
        }

        private void RequestNativeHudHandshake()
        {
            if (!EnableExperimentalNativeHud || previewOnly || nativeHudHandshakeSent)
                return;
            var now = DateTime.UtcNow;
            // Attempts are throttled to one every 3.5 s; a throttled call leaves the pending flag
            // set so a later poll tries again.
            if ((now - nativeHudHandshakeLastAttempt).TotalMilliseconds < 3500)
                return;

            nativeHudHandshakeLastAttempt = now;
            nativeHudHandshakePending = false;
            // The handshake is marked sent before the post is queued, so later calls stop at the
            // first check whatever the post's outcome.
            nativeHudHandshakeSent = true;
            WriteBridgeLog("Solicitando HUD PC pela ponte segura.");
            PostBridgeAction("hudpc", "", "");
        }

        internal static Process FindGtaProcess()
        {
            // Among processes with this name, one with a main window is preferred; otherwise the
            // first is used, and null is returned when none runs.
            var processes = Process.GetProcessesByName("gta_sa");
            foreach (var process in processes)
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                    return process;
            }

            return processes.Length > 0 ? processes[0] : null;
        }

        private static void FocusGtaWindow()
        {
            var process = FindGtaProcess();
            // Without a main window there is nothing to focus, so the call does nothing.
            if (process != null && process.MainWindowHandle != IntPtr.Zero)
                SetForegroundWindow(process.MainWindowHandle);
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern bool ClipCursor(IntPtr rectangle);

        [DllImport("user32.dll")]
        private static extern int ShowCursor(bool show);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
