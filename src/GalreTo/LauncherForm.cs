/*
 * Collects a nickname, finds a client folder that holds both samp.exe and gta_sa.exe, and starts
 * samp.exe with the server address as its only argument. The constructor loads images and builds
 * the borderless UI. It then reads the saved nickname and path before detecting the client, so the
 * controls must exist before any saved values are written into them. StartGame checks the nick,
 * resolves the path, checks the required files and saves the settings. It then hides the form
 * while a modal loading dialog is handed LaunchSamp, and afterwards opens the phone and HUD
 * overlays. A 300 ms timer watches for a gta_sa process and shuts everything down once that
 * process has been seen and then disappears, while a flag file in the settings folder records
 * whether the HUD is enabled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace GalreTo
{
    sealed class LauncherForm : Form
    {
        /// <summary>
        /// Passed unchanged as the command-line argument to samp.exe and also shown as text in the
        /// status panel.
        /// </summary>
        const string ServerAddress = "203.0.113.10:7777";
        /// <summary>
        /// Read from the application config file; when the key is missing the fixed URL is used. It
        /// is only handed to ComponentInstallerForm.
        /// </summary>
        static readonly string ComponentManifestUrl = System.Configuration.ConfigurationManager.AppSettings["ComponentManifestUrl"] ?? "https://community.example/pc-components.txt";
        const bool EnableExternalHudFallback = true;
        readonly string assetsDirectory;
        readonly string settingsDirectory;
        readonly string settingsFile;
        /// <summary>
        /// The HUD counts as enabled while this file exists: SetPcHudEnabled writes a UTC timestamp
        /// into it, or deletes it.
        /// </summary>
        readonly string pcHudFlagFile;
        Image backgroundImage;
        Image logoImage;
        TextBox nicknameBox;
        Label pathLabel;
        Label installStatusLabel;
        Label modeTitle;
        Label modeDescription;
        RoundedButton enterTab;
        RoundedButton registerTab;
        /// <summary>
        /// Full path to samp.exe. It may be null or stale until FindSamp or the file picker
        /// replaces it, so every use checks it again with IsValidSamp.
        /// </summary>
        string selectedSampPath;
        PhoneOverlayForm phoneOverlay;
        PcHudOverlayForm hudOverlay;
        readonly EmeraldInternalClientBridge internalClientBridge;
        DateTime lastInternalBridgeCheck = DateTime.MinValue;
        Timer gameMonitorTimer;
        /// <summary>
        /// Stays false until a timer tick sees a gta_sa process. This stops the monitor from
        /// closing the launcher during the gap before the game has started.
        /// </summary>
        bool gameProcessSeen;
        bool internalHudMode;
        string currentNickname;
        /// <summary>
        /// Cursor offset inside the form, taken at mouse-down and subtracted from the screen cursor
        /// position while dragging.
        /// </summary>
        Point dragOrigin;
        bool dragging;

        public LauncherForm()
        {
            assetsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
            // The ini file, the log and the HUD flag all live in this per-user roaming
            // application-data subfolder.
            settingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalveVan");
            settingsFile = Path.Combine(settingsDirectory, "pc-launcher.ini");
            pcHudFlagFile = Path.Combine(settingsDirectory, "pc-hud-enabled.flag");
            internalClientBridge = new EmeraldInternalClientBridge();

            Text = "ZalveVan - Launcher PC";
            Icon appIcon = EmeraldAppIcon.Load();
            if (appIcon != null)
            {
                Icon = appIcon;
            }
            ClientSize = new Size(1280, 760);
            MinimumSize = new Size(1080, 680);
            StartPosition = FormStartPosition.CenterScreen;
            // With no system caption, the header panel and title label provide dragging, and the
            // custom minimize and close buttons replace the caption buttons.
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(1, 8, 4);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);

            // Order matters: images must be loaded before BuildInterface assigns the logo, and the
            // labels and text box must exist before LoadSettings and UpdateDetectedPath write to
            // them.
            LoadImages();
            BuildInterface();
            LoadSettings();
            UpdateDetectedPath();
        }

        /// <summary>
        /// Besides freeing images, the timer and overlays, this deletes the HUD flag file, so
        /// closing the launcher any way leaves the HUD marked off.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (backgroundImage != null) backgroundImage.Dispose();
                if (logoImage != null) logoImage.Dispose();
                if (gameMonitorTimer != null) gameMonitorTimer.Dispose();
                if (phoneOverlay != null && !phoneOverlay.IsDisposed) phoneOverlay.Dispose();
                if (hudOverlay != null && !hudOverlay.IsDisposed) hudOverlay.Dispose();
                SetPcHudEnabled(false);
            }
            base.Dispose(disposing);
        }

        void LoadImages()
        {
            string backgroundPath = Path.Combine(assetsDirectory, "login-register-bg.png");
            string logoPath = Path.Combine(assetsDirectory, "emerald-logo.png");
            // Image.FromFile keeps the file open for as long as the image lives, so the images are
            // disposed in Dispose. A missing file leaves the field null, which the logo box and
            // OnPaintBackground both tolerate.
            if (File.Exists(backgroundPath)) backgroundImage = Image.FromFile(backgroundPath);
            if (File.Exists(logoPath)) logoImage = Image.FromFile(logoPath);
        }

        void BuildInterface()
        {
            Panel header = new Panel();
            header.Height = 54;
            header.Dock = DockStyle.Top;
            header.BackColor = Color.FromArgb(238, 1, 10, 5);
            // Only the header panel and the title label start a drag; the logo, subtitle and
            // buttons do not.
            header.MouseDown += BeginDrag;
            header.MouseMove += ContinueDrag;
            header.MouseUp += EndDrag;
            Controls.Add(header);

            PictureBox logo = new PictureBox();
            logo.Location = new Point(18, 8);
            logo.Size = new Size(38, 38);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = logoImage;
            header.Controls.Add(logo);

            Label title = MakeLabel("ZALVEVAN", 68, 9, 210, 20, 10F, FontStyle.Bold, Color.White);
            title.MouseDown += BeginDrag;
            title.MouseMove += ContinueDrag;
            title.MouseUp += EndDrag;
            header.Controls.Add(title);
            Label subtitle = MakeLabel("LAUNCHER OFICIAL PARA PC", 68, 29, 240, 16, 7.5F, FontStyle.Bold, Color.FromArgb(102, 128, 111));
            header.Controls.Add(subtitle);
            // Right-side positions come from the initial 1280-wide client size, e.g. x = 1280 -
            // 315 = 965, and the right anchor keeps the same gap to the right edge when the window
            // is resized.
            Label live = MakeLabel("●  SERVIDOR ONLINE", ClientSize.Width - 315, 18, 170, 20, 8.5F, FontStyle.Bold, Color.FromArgb(92, 255, 142));
            live.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            header.Controls.Add(live);
            FlatButton minimize = new FlatButton("—", Color.Transparent, Color.White);
            minimize.Location = new Point(ClientSize.Width - 94, 10);
            minimize.Size = new Size(38, 34);
            minimize.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            header.Controls.Add(minimize);
            FlatButton close = new FlatButton("×", Color.Transparent, Color.White);
            close.Location = new Point(ClientSize.Width - 50, 10);
            close.Size = new Size(38, 34);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Click += delegate { Close(); };
            header.Controls.Add(close);

            // Card x = 1280 - 465 = 815, so the 425-wide card ends 40 px from the right edge.
            Panel card = new RoundedPanel(24, Color.FromArgb(224, 1, 15, 7), Color.FromArgb(74, 255, 133));
            card.Size = new Size(425, 600);
            card.Location = new Point(ClientSize.Width - 465, 86);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Controls.Add(card);
            card.BringToFront();

            Label eyebrow = MakeLabel("ACESSO EMERALD", 28, 25, 240, 18, 8F, FontStyle.Bold, Color.FromArgb(103, 255, 151));
            card.Controls.Add(eyebrow);
            modeTitle = MakeLabel("Entre na sua cidade", 28, 47, 340, 40, 23F, FontStyle.Bold, Color.White);
            card.Controls.Add(modeTitle);
            modeDescription = MakeLabel("Use o mesmo nick que será usado dentro do servidor.", 29, 91, 350, 38, 8.5F, FontStyle.Regular, Color.FromArgb(143, 164, 151));
            card.Controls.Add(modeDescription);

            enterTab = new RoundedButton("ENTRAR", 11, Color.FromArgb(33, 239, 103), Color.FromArgb(2, 20, 9));
            enterTab.Location = new Point(28, 139);
            enterTab.Size = new Size(177, 40);
            // SetMode(false) selects the sign-in look and SetMode(true) the registration look;
            // both tabs only restyle the card.
            enterTab.Click += delegate { SetMode(false); };
            card.Controls.Add(enterTab);
            registerTab = new RoundedButton("CRIAR CONTA", 11, Color.FromArgb(11, 33, 20), Color.FromArgb(127, 150, 135));
            registerTab.Location = new Point(214, 139);
            registerTab.Size = new Size(177, 40);
            registerTab.Click += delegate { SetMode(true); };
            card.Controls.Add(registerTab);

            Label nickLabel = MakeLabel("SEU NICK", 30, 199, 180, 18, 8F, FontStyle.Bold, Color.FromArgb(113, 143, 123));
            card.Controls.Add(nickLabel);
            nicknameBox = new TextBox();
            nicknameBox.Location = new Point(30, 223);
            nicknameBox.Size = new Size(360, 34);
            nicknameBox.Font = new Font("Segoe UI", 14F, FontStyle.Regular);
            nicknameBox.BackColor = Color.FromArgb(4, 24, 13);
            nicknameBox.ForeColor = Color.White;
            nicknameBox.BorderStyle = BorderStyle.FixedSingle;
            // Matches the 24-character upper limit that StartGame enforces after trimming.
            nicknameBox.MaxLength = 24;
            // Pressing Enter in the nick box runs the same launch path as the play button.
            nicknameBox.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) StartGame(); };
            card.Controls.Add(nicknameBox);
            Label hint = MakeLabel("Qualquer nick é válido, exceto somente números.", 30, 267, 360, 20, 8F, FontStyle.Regular, Color.FromArgb(103, 124, 111));
            card.Controls.Add(hint);

            RoundedButton playButton = new RoundedButton("JOGAR AGORA", 14, Color.FromArgb(34, 241, 105), Color.FromArgb(1, 19, 8));
            playButton.Location = new Point(30, 306);
            playButton.Size = new Size(360, 56);
            playButton.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            playButton.Click += delegate { StartGame(); };
            card.Controls.Add(playButton);

            RoundedButton installButton = new RoundedButton("INSTALAR / ATUALIZAR PC", 12, Color.FromArgb(5, 45, 22), Color.FromArgb(200, 255, 215));
            installButton.Location = new Point(30, 375);
            installButton.Size = new Size(360, 42);
            installButton.Click += delegate { InstallOrUpdateComponents(); };
            card.Controls.Add(installButton);

            RoundedButton selectButton = new RoundedButton("LOCALIZAR OUTRO GTA", 12, Color.FromArgb(5, 29, 16), Color.FromArgb(191, 218, 199));
            selectButton.Location = new Point(30, 426);
            selectButton.Size = new Size(360, 42);
            selectButton.Click += delegate { SelectGta(); };
            card.Controls.Add(selectButton);

            pathLabel = MakeLabel("Procurando instalação do SA-MP...", 31, 475, 355, 30, 7.5F, FontStyle.Regular, Color.FromArgb(105, 129, 114));
            card.Controls.Add(pathLabel);
            installStatusLabel = MakeLabel("DATA / VOIP: clique em instalar para verificar.", 31, 503, 355, 18, 7.2F, FontStyle.Regular, Color.FromArgb(90, 115, 100));
            card.Controls.Add(installStatusLabel);

            Label footer = MakeLabel("COMUNIDADE OFICIAL", 30, 532, 250, 18, 7.5F, FontStyle.Bold, Color.FromArgb(89, 112, 97));
            card.Controls.Add(footer);
            string[] labels = new[] { "DISCORD", "LOJA", "INSTA", "SITE" };
            string[] urls = new[] { "https://discord.gg/INVITE_CODE", "https://store.community.example", "https://www.instagram.com/example/", "https://community.example/" };
            // Buttons 82 px wide placed every 91 px from x = 30 land at 30, 121, 212 and 303, so
            // the last one ends at 385 inside the 425-wide card.
            for (int i = 0; i < labels.Length; i++)
            {
                RoundedButton social = new RoundedButton(labels[i], 10, Color.FromArgb(4, 25, 13), Color.FromArgb(156, 182, 165));
                social.Location = new Point(30 + (i * 91), 560);
                social.Size = new Size(82, 38);
                // Copies the URL into a per-iteration local so each click handler captures its own
                // link instead of the shared loop index.
                string url = urls[i];
                social.Click += delegate { OpenUrl(url); };
                card.Controls.Add(social);
            }

            Panel statusPanel = new RoundedPanel(18, Color.FromArgb(190, 0, 10, 5), Color.FromArgb(43, 255, 109));
            statusPanel.Size = new Size(620, 84);
            // Anchored to the bottom left, starting 120 px above the initial bottom edge (760 -
            // 120 = 640).
            statusPanel.Location = new Point(34, ClientSize.Height - 120);
            statusPanel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(statusPanel);
            statusPanel.BringToFront();
            statusPanel.Controls.Add(MakeLabel("STATUS", 20, 14, 95, 16, 7.5F, FontStyle.Bold, Color.FromArgb(107, 255, 150)));
            statusPanel.Controls.Add(MakeLabel("● ONLINE", 20, 34, 110, 26, 12F, FontStyle.Bold, Color.White));
            statusPanel.Controls.Add(MakeLabel("SERVIDOR", 165, 14, 110, 16, 7.5F, FontStyle.Bold, Color.FromArgb(107, 255, 150)));
            statusPanel.Controls.Add(MakeLabel(ServerAddress, 165, 34, 190, 26, 12F, FontStyle.Bold, Color.White));
            statusPanel.Controls.Add(MakeLabel("VERSÃO", 405, 14, 90, 16, 7.5F, FontStyle.Bold, Color.FromArgb(107, 255, 150)));
            statusPanel.Controls.Add(MakeLabel("PC V30 SAFE", 405, 34, 190, 26, 11F, FontStyle.Bold, Color.White));
        }

        /// <summary>
        /// Only swaps the title, the description and the colours of the two tabs; the mode is not
        /// stored, and StartGame behaves the same in both modes.
        /// </summary>
        void SetMode(bool register)
        {
            modeTitle.Text = register ? "Crie sua conta" : "Entre na sua cidade";
            modeDescription.Text = register ? "Escolha seu nick. O registro e a senha serão criados dentro do Emerald." : "Use o mesmo nick que será usado dentro do servidor.";
            enterTab.SetColors(register ? Color.FromArgb(11, 33, 20) : Color.FromArgb(33, 239, 103), register ? Color.FromArgb(127, 150, 135) : Color.FromArgb(2, 20, 9));
            registerTab.SetColors(register ? Color.FromArgb(33, 239, 103) : Color.FromArgb(11, 33, 20), register ? Color.FromArgb(2, 20, 9) : Color.FromArgb(127, 150, 135));
        }

        /// <summary>
        /// The registry PlayerName is read first, then a nickname line in the ini file overrides
        /// it, and a samp line fills selectedSampPath. Any exception is swallowed and keeps
        /// whatever was loaded before it.
        /// </summary>
        void LoadSettings()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey sampKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SAMP"))
                {
                    if (sampKey != null)
                    {
                        object value = sampKey.GetValue("PlayerName");
                        if (value != null) nicknameBox.Text = value.ToString();
                    }
                }
                if (File.Exists(settingsFile))
                {
                    string[] lines = File.ReadAllLines(settingsFile);
                    foreach (string line in lines)
                    {
                        // 9 is the length of "nickname="; matching ignores case, and when several
                        // lines match, the last one wins.
                        if (line.StartsWith("nickname=", StringComparison.OrdinalIgnoreCase)) nicknameBox.Text = line.Substring(9);
                        // 5 is the length of "samp="; the stored path is not checked here, only
                        // later through IsValidSamp in FindSamp.
                        if (line.StartsWith("samp=", StringComparison.OrdinalIgnoreCase)) selectedSampPath = line.Substring(5);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the ini file and the registry PlayerName, and also gta_sa_exe when gta_sa.exe
        /// sits beside samp.exe. Failures here are not caught locally; they reach the catch in
        /// StartGame.
        /// </summary>
        void SaveSettings(string nickname, string sampPath)
        {
            Directory.CreateDirectory(settingsDirectory);
            File.WriteAllLines(settingsFile, new string[] { "nickname=" + nickname, "samp=" + sampPath });
            using (Microsoft.Win32.RegistryKey sampKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\SAMP"))
            {
                sampKey.SetValue("PlayerName", nickname, Microsoft.Win32.RegistryValueKind.String);
                string gtaPath = Path.Combine(Path.GetDirectoryName(sampPath), "gta_sa.exe");
                if (File.Exists(gtaPath)) sampKey.SetValue("gta_sa_exe", gtaPath, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Tries candidates in this order: the current or saved path, the folder of the registry
        /// gta_sa_exe value, the launcher's own folder, the desktop jogos\GTA FULL folder, then one
        /// fixed desktop folder. The first candidate that passes IsValidSamp is returned, otherwise
        /// null.
        /// </summary>
        string FindSamp()
        {
            if (IsValidSamp(selectedSampPath)) return selectedSampPath;
            try
            {
                using (Microsoft.Win32.RegistryKey sampKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SAMP"))
                {
                    if (sampKey != null)
                    {
                        object value = sampKey.GetValue("gta_sa_exe");
                        if (value != null)
                        {
                            string gtaPath = value.ToString();
                            if (!File.Exists(gtaPath))
                            {
                                // If the registered exe is gone, the path is retried with
                                // Desktop\GTA PC rewritten as Desktop\jogos\GTA PC, e.g.
                                // ...\Desktop\GTA PC\gta_sa.exe becomes ...\Desktop\jogos\GTA
                                // PC\gta_sa.exe.
                                string moved = gtaPath.Replace(Path.Combine("Desktop", "GTA PC"), Path.Combine("Desktop", "jogos", "GTA PC"));
                                if (File.Exists(moved)) gtaPath = moved;
                            }
                            // GetDirectoryName can return null, and the "" fallback turns the
                            // candidate into a relative samp.exe, which is still checked before
                            // use.
                            string candidate = Path.Combine(Path.GetDirectoryName(gtaPath) ?? "", "samp.exe");
                            if (IsValidSamp(candidate)) return candidate;
                        }
                    }
                }
            }
            catch { }
            string installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samp.exe");
            if (IsValidSamp(installed)) return installed;
            string preferred = FindPreferredStableSamp();
            if (IsValidSamp(preferred)) return preferred;
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string known = Path.Combine(desktop, "jogos", "GTA PC JACK BR -  BySampleAuthor", "GTA PC JACK BR BySampleAuthor", "samp.exe");
            return IsValidSamp(known) ? known : null;
        }

        /// <summary>
        /// Valid means the given file exists and a gta_sa.exe sits in the same folder. The file
        /// name of path itself is not checked, so any existing file next to gta_sa.exe passes.
        /// </summary>
        static bool IsValidSamp(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            string folder = Path.GetDirectoryName(path);
            return folder != null && File.Exists(Path.Combine(folder, "gta_sa.exe"));
        }

        static string FindPreferredStableSamp()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string path = Path.Combine(desktop, "jogos", "GTA FULL", "samp.exe");
            return IsValidSamp(path) ? path : null;
        }

        /// <summary>
        /// Builds a comma-separated list of the listed loader and plugin files found in the client
        /// folder, or returns null when there are none. Callers only log the result or change a
        /// label; it never blocks a launch.
        /// </summary>
        static string GetRiskyClientSummary(string sampPath)
        {
            if (!IsValidSamp(sampPath)) return "Cliente SA-MP incompleto.";
            string folder = Path.GetDirectoryName(sampPath);
            string[] risky = new[] { "modloader.asi", "CLEO.asi", "MoonLoader.asi", "SAMPFUNCS.asi", "dxgi.dll", "crashes.asi" };
            string found = "";
            foreach (string file in risky)
            {
                if (File.Exists(Path.Combine(folder, file)))
                {
                    // Adds a separator only when something is already listed, e.g. modloader.asi
                    // and CLEO.asi together give "modloader.asi, CLEO.asi".
                    if (found.Length > 0) found += ", ";
                    found += file;
                }
            }
            if (HasCrashProneSampVoice(folder))
            {
                if (found.Length > 0) found += ", ";
                found += "sampvoice.asi antigo (crash 71DE4EB5)";
            }
            return found.Length == 0 ? null : found;
        }

        /// <summary>
        /// Hashes sampvoice.asi with SHA-256 and compares the digest, ignoring case, against one
        /// fixed digest. A missing file gives false, and any read error is treated as a match.
        /// </summary>
        static bool HasCrashProneSampVoice(string folder)
        {
            string path = Path.Combine(folder, "sampvoice.asi");
            if (!File.Exists(path)) return false;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter produces uppercase hex pairs joined by dashes; removing the
                    // dashes leaves the 64-character form used in the comparison.
                    string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    return string.Equals(hash, "B290356AE21425D1D111056BA7936CF4557A8A4A19445E82FA76BC519E827DCF", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns the message for the first missing required file, or null when all of them exist.
        /// Because IsValidSamp already confirms samp.exe and gta_sa.exe, in practice the loop can
        /// only fail on samp.dll.
        /// </summary>
        static string ValidateClientFiles(string sampPath)
        {
            if (!IsValidSamp(sampPath)) return "samp.exe ou gta_sa.exe não encontrado.";
            string folder = Path.GetDirectoryName(sampPath);
            string[] required = new[] { "samp.dll", "gta_sa.exe", "samp.exe" };
            foreach (string file in required)
            {
                if (!File.Exists(Path.Combine(folder, file))) return "Arquivo obrigatório ausente: " + file;
            }
            return null;
        }

        /// <summary>
        /// Re-runs FindSamp and rewrites both labels. The two valid branches use the same colours
        /// and differ only in the heading and the " / mods liberados" suffix shown when
        /// GetRiskyClientSummary finds files.
        /// </summary>
        void UpdateDetectedPath()
        {
            selectedSampPath = FindSamp();
            if (IsValidSamp(selectedSampPath))
            {
                string risky = GetRiskyClientSummary(selectedSampPath);
                if (string.IsNullOrEmpty(risky))
                {
                    // The folder text keeps at most its last 54 characters through ShortenPath.
                    pathLabel.Text = "✓ CLIENTE PC PRONTO\r\n" + ShortenPath(Path.GetDirectoryName(selectedSampPath), 54);
                    pathLabel.ForeColor = Color.FromArgb(111, 255, 155);
                    if (installStatusLabel != null)
                    {
                        installStatusLabel.Text = GetInstalledComponentSummary(Path.GetDirectoryName(selectedSampPath));
                        installStatusLabel.ForeColor = Color.FromArgb(105, 139, 114);
                    }
                }
                else
                {
                    pathLabel.Text = "✓ CLIENTE PC LIBERADO\r\n" + ShortenPath(Path.GetDirectoryName(selectedSampPath), 54);
                    pathLabel.ForeColor = Color.FromArgb(111, 255, 155);
                    if (installStatusLabel != null)
                    {
                        installStatusLabel.Text = GetInstalledComponentSummary(Path.GetDirectoryName(selectedSampPath)) + " / mods liberados";
                        installStatusLabel.ForeColor = Color.FromArgb(105, 139, 114);
                    }
                }
            }
            else
            {
                pathLabel.Text = "SA-MP não encontrado. Clique em LOCALIZAR OUTRO GTA.";
                pathLabel.ForeColor = Color.FromArgb(255, 181, 91);
                if (installStatusLabel != null)
                {
                    installStatusLabel.Text = "Ou clique em instalar para baixar pacote autorizado.";
                    installStatusLabel.ForeColor = Color.FromArgb(255, 181, 91);
                }
            }
        }

        /// <summary>
        /// Opens the installer modally and gives it the current folder only when that folder is
        /// valid. On OK with a valid InstalledSampPath, the new path is adopted and saved; in every
        /// case the labels are refreshed afterwards.
        /// </summary>
        void InstallOrUpdateComponents()
        {
            string currentFolder = IsValidSamp(selectedSampPath) ? Path.GetDirectoryName(selectedSampPath) : null;
            using (ComponentInstallerForm installer = new ComponentInstallerForm(ComponentManifestUrl, assetsDirectory, settingsDirectory, currentFolder))
            {
                DialogResult result = installer.ShowDialog(this);
                if (result == DialogResult.OK && IsValidSamp(installer.InstalledSampPath))
                {
                    selectedSampPath = installer.InstalledSampPath;
                    SaveSampPathOnly(selectedSampPath);
                    UpdateDetectedPath();
                    MessageBox.Show(this, "Cliente PC atualizado. Agora clique em JOGAR AGORA.", "ZalveVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    UpdateDetectedPath();
                }
            }
        }

        /// <summary>
        /// Saves a new path without requiring a valid nick: an empty box is stored as "Player". It
        /// writes gta_sa_exe but not PlayerName, and registry errors are ignored.
        /// </summary>
        void SaveSampPathOnly(string sampPath)
        {
            if (!IsValidSamp(sampPath)) return;
            Directory.CreateDirectory(settingsDirectory);
            string nickname = nicknameBox != null ? nicknameBox.Text.Trim() : "";
            if (nickname.Length == 0) nickname = "Player";
            File.WriteAllLines(settingsFile, new string[] { "nickname=" + nickname, "samp=" + sampPath });
            try
            {
                using (Microsoft.Win32.RegistryKey sampKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\SAMP"))
                {
                    if (sampKey == null) return;
                    string gtaPath = Path.Combine(Path.GetDirectoryName(sampPath), "gta_sa.exe");
                    if (File.Exists(gtaPath)) sampKey.SetValue("gta_sa_exe", gtaPath, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }

        static string GetInstalledComponentSummary(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return "DATA / VOIP: pasta ainda nao encontrada.";
            bool hasData = HasAnyGameDataMarker(folder);
            // VOIP counts as installed if any of four plugin locations exists, including a
            // SAMPVoice subfolder.
            bool hasVoip = File.Exists(Path.Combine(folder, "sampvoice.asi")) ||
                           File.Exists(Path.Combine(folder, "sv_client.asi")) ||
                           File.Exists(Path.Combine(folder, "sv_client.dll")) ||
                           File.Exists(Path.Combine(folder, "SAMPVoice", "sampvoice.asi"));
            string data = hasData ? "DATA liberada" : "DATA nao detectada";
            string voip = hasVoip ? "VOIP instalado" : "VOIP pendente";
            return data + " / " + voip;
        }

        /// <summary>
        /// Returns true as soon as any of the listed directories, or any of the listed files,
        /// exists under the folder.
        /// </summary>
        static bool HasAnyGameDataMarker(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            string[] directoryMarkers = new[] { "data", "models", "audio", "anim", "text", "SAMP" };
            foreach (string marker in directoryMarkers)
                if (Directory.Exists(Path.Combine(folder, marker))) return true;
            string[] fileMarkers = new[] { Path.Combine("data", "gta.dat"), Path.Combine("models", "gta3.img"), Path.Combine("models", "gta_int.img"), Path.Combine("text", "american.gxt") };
            foreach (string marker in fileMarkers)
                if (File.Exists(Path.Combine(folder, marker))) return true;
            return false;
        }

        /// <summary>
        /// A picked file is accepted only if it passes IsValidSamp; otherwise a warning is shown
        /// and the previous path is kept. Cancelling changes nothing.
        /// </summary>
        void SelectGta()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Selecione o samp.exe do seu GTA";
                dialog.Filter = "SA-MP (samp.exe)|samp.exe|Executável (*.exe)|*.exe";
                dialog.FileName = "samp.exe";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (!IsValidSamp(dialog.FileName))
                    {
                        MessageBox.Show(this, "Essa pasta precisa conter samp.exe e gta_sa.exe.", "ZalveVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    selectedSampPath = dialog.FileName;
                    UpdateDetectedPath();
                }
            }
        }

        void StartGame()
        {
            string nickname = nicknameBox.Text.Trim();
            // The length is measured after trimming, so "  ab  " counts as 2 and is rejected.
            if (nickname.Length < 3 || nickname.Length > 24)
            {
                MessageBox.Show(this, "Digite um nick entre 3 e 24 caracteres.", "ZalveVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nicknameBox.Focus();
                return;
            }
            // Rejects nicks made only of digits: "12345" fails, "Player1" passes.
            if (Regex.IsMatch(nickname, @"^\d+$"))
            {
                MessageBox.Show(this, "O nick não pode conter somente números.", "ZalveVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                nicknameBox.Focus();
                return;
            }
            // CR or LF inside the nick would split the nickname= line of the ini file, so such
            // input is refused.
            if (nickname.IndexOfAny(new char[] { '\r', '\n', '"' }) >= 0)
            {
                MessageBox.Show(this, "Esse nick contém caracteres inválidos.", "ZalveVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The path is resolved again at launch. If nothing valid is found the file picker
            // opens, and the launch stops if the user still gives no valid client.
            selectedSampPath = FindSamp();
            if (!IsValidSamp(selectedSampPath))
            {
                SelectGta();
                if (!IsValidSamp(selectedSampPath)) return;
            }
            string risky = GetRiskyClientSummary(selectedSampPath);
            // Extra loader or plugin files are only written to the log; the launch continues.
            if (!string.IsNullOrEmpty(risky))
            {
                WriteLauncherLog("Cliente com DATA/mods liberado: " + selectedSampPath + " | " + risky);
            }
            string error = ValidateClientFiles(selectedSampPath);
            if (!string.IsNullOrEmpty(error))
            {
                WriteLauncherLog("Falha na verificação: " + error + " | " + selectedSampPath);
                MessageBox.Show(this, error, "Verificação Emerald", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                WriteLauncherLog("Verificação concluída. Cliente: " + selectedSampPath);
                currentNickname = nickname;
                SaveSettings(nickname, selectedSampPath);
                // The form is hidden before the modal loading dialog, which is given LaunchSamp as
                // a delegate. If saving or launching throws, the catch shows the form again.
                Hide();
                using (LoadingForm loading = new LoadingForm(assetsDirectory, delegate { LaunchSamp(selectedSampPath); }))
                    loading.ShowDialog();
                // The overlays start only after the loading dialog closes; from then on the hidden
                // launcher lives until the timer or the phone overlay closes it.
                StartPhoneOverlay();
            }
            catch (Exception ex)
            {
                WriteLauncherLog("Falha ao abrir o SA-MP: " + ex);
                Show();
                MessageBox.Show(this, "Não foi possível abrir o SA-MP." + Environment.NewLine + Environment.NewLine + ex.Message, "ZalveVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void LaunchSamp(string sampPath)
        {
            // The HUD flag is cleared before each launch, so it is set again only once a login is
            // detected.
            SetPcHudEnabled(false);
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = sampPath;
            info.Arguments = ServerAddress;
            // Starts samp.exe from its own folder with the server address as its only argument.
            info.WorkingDirectory = Path.GetDirectoryName(sampPath);
            info.UseShellExecute = true;
            Process.Start(info);
            WriteLauncherLog("SA-MP iniciado em " + ServerAddress + " | " + sampPath);
        }

        /// <summary>
        /// Creates the HUD and phone overlays only when they are missing or disposed, wires the
        /// phone events, and starts the process monitor.
        /// </summary>
        void StartPhoneOverlay()
        {
            UpdateInternalClientMode();
            if (hudOverlay == null || hudOverlay.IsDisposed)
            {
                hudOverlay = new PcHudOverlayForm(false);
            }
            if (phoneOverlay == null || phoneOverlay.IsDisposed)
            {
                string nickname = string.IsNullOrWhiteSpace(currentNickname) ? nicknameBox.Text.Trim() : currentNickname;
                phoneOverlay = new PhoneOverlayForm(assetsDirectory, false, nickname);
                // A detected login turns the HUD flag on; payloads recreate the HUD overlay if it
                // was closed; closing the phone closes the HUD and the launcher.
                phoneOverlay.GameLoginDetected += delegate
                {
                    WriteLauncherLog("Login confirmado no chatlog; HUD PC liberado.");
                    SetPcHudEnabled(true);
                };
                phoneOverlay.HudPayloadReceived += delegate(string payload)
                {
                    if (hudOverlay == null || hudOverlay.IsDisposed) hudOverlay = new PcHudOverlayForm(false);
                    if (hudOverlay != null && !hudOverlay.IsDisposed) hudOverlay.UpdateFromPayload(payload);
                };
                phoneOverlay.FormClosed += delegate
                {
                    if (hudOverlay != null && !hudOverlay.IsDisposed) hudOverlay.Close();
                    if (!IsDisposed) Close();
                };
                // Handles a login the phone overlay already knew about when it was created, which
                // the event subscribed above would not report.
                if (phoneOverlay.IsGameLoggedIn)
                {
                    WriteLauncherLog("Login ja estava confirmado no chatlog recente; HUD PC liberado.");
                    SetPcHudEnabled(true);
                }
            }
            gameProcessSeen = false;
            gameMonitorTimer = new Timer();
            // Polls every 300 ms; each tick runs MonitorGameProcess on the UI thread.
            gameMonitorTimer.Interval = 300;
            gameMonitorTimer.Tick += MonitorGameProcess;
            gameMonitorTimer.Start();
            WriteLauncherLog("Celular PC iniciado em modo overlay.");
        }

        /// <summary>
        /// Ticks do nothing until a gta_sa process appears. While one runs, both overlays are
        /// aligned to the game window, and the HUD gets the phone-open and logged-in states. Once
        /// the process has been seen and then vanishes, the timer stops, the flag is cleared, and
        /// the overlays and launcher close.
        /// </summary>
        void MonitorGameProcess(object sender, EventArgs e)
        {
            bool running = Process.GetProcessesByName("gta_sa").Length > 0;
            if (running)
            {
                gameProcessSeen = true;
                UpdateInternalClientMode();
                if (phoneOverlay != null && !phoneOverlay.IsDisposed) phoneOverlay.SyncWithGameWindow();
                if (hudOverlay != null && !hudOverlay.IsDisposed)
                {
                    bool phoneOpen = phoneOverlay != null && !phoneOverlay.IsDisposed && phoneOverlay.IsPhoneOpen;
                    bool loggedIn = phoneOverlay != null && !phoneOverlay.IsDisposed && phoneOverlay.IsGameLoggedIn;
                    hudOverlay.SyncWithGameWindow(phoneOpen, loggedIn);
                }
            }
            else if (gameProcessSeen)
            {
                gameMonitorTimer.Stop();
                WriteLauncherLog("GTA encerrado; finalizando overlay do celular.");
                SetPcHudEnabled(false);
                if (hudOverlay != null && !hudOverlay.IsDisposed) hudOverlay.Close();
                if (phoneOverlay != null && !phoneOverlay.IsDisposed) phoneOverlay.Close();
                if (!IsDisposed) Close();
            }
        }

        void UpdateInternalClientMode()
        {
            internalHudMode = false;
        }

        bool TryForwardHudToInternalClient(string payload)
        {
            return false;
        }

        /// <summary>
        /// Appends one line with a local timestamp to pc-launcher.log. All IO errors are swallowed,
        /// so logging never interrupts a caller.
        /// </summary>
        void WriteLauncherLog(string message)
        {
            try
            {
                Directory.CreateDirectory(settingsDirectory);
                string path = Path.Combine(settingsDirectory, "pc-launcher.log");
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Writes the flag file when enabling and deletes it when disabling. Errors are ignored, so
        /// the flag may simply not change.
        /// </summary>
        void SetPcHudEnabled(bool enabled)
        {
            try
            {
                Directory.CreateDirectory(settingsDirectory);
                if (enabled)
                {
                    File.WriteAllText(pcHudFlagFile, DateTime.UtcNow.ToString("O"));
                }
                else if (File.Exists(pcHudFlagFile))
                {
                    File.Delete(pcHudFlagFile);
                }
            }
            catch { }
        }

        /// <summary>
        /// The shell opens the URL with the system's default handler; any failure is ignored.
        /// </summary>
        static void OpenUrl(string url)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = url;
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch { }
        }

        /// <summary>
        /// Keeps the tail of the path with a "..." prefix so the result is exactly maximum
        /// characters. E.g. a 60-character path with maximum 54 becomes "..." plus the last 51
        /// characters, starting at index 60 - 54 + 3 = 9.
        /// </summary>
        static string ShortenPath(string path, int maximum)
        {
            if (string.IsNullOrEmpty(path) || path.Length <= maximum) return path;
            return "..." + path.Substring(path.Length - maximum + 3);
        }

        /// <summary>
        /// Clears to BackColor, draws the cover-scaled image, then lays a left-to-right gradient
        /// from alpha 15 up to 215, darkening the right side where the card sits. Last comes a
        /// translucent band over the bottom 170 px behind the status panel.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (backgroundImage != null)
            {
                Rectangle destination = CoverRectangle(backgroundImage.Size, ClientRectangle);
                e.Graphics.DrawImage(backgroundImage, destination);
            }
            using (LinearGradientBrush leftShade = new LinearGradientBrush(ClientRectangle, Color.FromArgb(15, 0, 0, 0), Color.FromArgb(215, 0, 8, 4), 0F))
            {
                e.Graphics.FillRectangle(leftShade, ClientRectangle);
            }
            using (SolidBrush bottomShade = new SolidBrush(Color.FromArgb(120, 0, 8, 4)))
            {
                e.Graphics.FillRectangle(bottomShade, 0, ClientSize.Height - 170, ClientSize.Width, 170);
            }
        }

        /// <summary>
        /// Uses the larger scale factor so the image fills the whole area, then centres it;
        /// negative offsets crop the overflow. E.g. 1920x1080 into 1280x760 gives ratio max(0.667,
        /// 0.7037) = 0.7037, a size of 1351x760 and x = (1280 - 1351) / 2 = -35.
        /// </summary>
        static Rectangle CoverRectangle(Size image, Rectangle area)
        {
            float ratio = Math.Max((float)area.Width / image.Width, (float)area.Height / image.Height);
            int width = (int)(image.Width * ratio);
            int height = (int)(image.Height * ratio);
            return new Rectangle((area.Width - width) / 2, (area.Height - height) / 2, width, height);
        }

        /// <summary>
        /// A transparent background lets the labels show the rounded panels and the painted form
        /// background behind them.
        /// </summary>
        internal static Label MakeLabel(string text, int x, int y, int width, int height, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, style, GraphicsUnit.Point), ForeColor = color, BackColor = Color.Transparent };
        }

        void BeginDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            dragging = true;
            // The cursor is converted from the sender's coordinates to the form's, so dragging
            // from the title label (a header child) and from the header itself uses the same
            // reference.
            dragOrigin = PointToClient(((Control)sender).PointToScreen(e.Location));
        }

        void ContinueDrag(object sender, MouseEventArgs e)
        {
            if (!dragging) return;
            Point screen = ((Control)sender).PointToScreen(e.Location);
            // With no border, the client origin is the window origin, so screen cursor minus grab
            // offset gives the new window position.
            Location = new Point(screen.X - dragOrigin.X, screen.Y - dragOrigin.Y);
        }

        void EndDrag(object sender, MouseEventArgs e)
        {
            dragging = false;
        }
    }
}
