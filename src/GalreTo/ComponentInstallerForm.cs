/*
 * Shows a borderless modal dialog that downloads a component manifest, then downloads and unpacks
 * each listed package into the game folder while a status line and a progress bar follow along.
 * The constructor builds the interface, and the Shown handler starts Install on a background
 * thread, so the window handle exists before the worker first posts to it. The worker never
 * touches controls directly: every update goes through Report, Fail or Run, which use BeginInvoke
 * and skip work once the closed flag is set. On success the dialog ends with DialogResult.OK and
 * InstalledSampPath set; FECHAR ends it with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace GalreTo
{
    // Component manifest (the text at manifestUrl), one component a line:
    //     NAME|URL
    // URL is a zip package, absolute or relative to the manifest's own address.
    // Blank lines and lines starting with # are skipped.
    // Each package is downloaded into settingsDirectory\downloads and extracted into the
    // target folder (files overwritten, folders created), in the manifest's order.
    sealed class ComponentInstallerForm : Form
    {
        /// <summary>
        /// Width in pixels of both the progress track and the status label; the progress fill is
        /// scaled against it, so Report and the final success step depend on it matching the
        /// track's size.
        /// </summary>
        const int BarWidth = 552;
        readonly string manifestUrl;
        readonly string downloadDirectory;
        readonly string targetFolder;
        readonly Image logoImage;
        Label status;
        Panel progress;
        /// <summary>
        /// Set on the UI thread in OnFormClosed and read by the worker thread; volatile so the
        /// worker sees the change without a lock.
        /// </summary>
        volatile bool closed;

        public ComponentInstallerForm(string manifestUrl, string assetsDirectory, string settingsDirectory, string currentFolder)
        {
            this.manifestUrl = manifestUrl;
            downloadDirectory = Path.Combine(settingsDirectory, "downloads");
            // When no current folder is given, the target is Desktop\jogos\GTA FULL; both the
            // header label and the final samp.exe / gta_sa.exe check use this path.
            targetFolder = currentFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "jogos", "GTA FULL");
            string logoPath = Path.Combine(assetsDirectory, "emerald-logo.png");
            // A missing logo file is not an error: logoImage stays null and the PictureBox is
            // simply empty.
            if (File.Exists(logoPath)) logoImage = Image.FromFile(logoPath);

            Text = "ZalveVan - Instalar / atualizar PC";
            ClientSize = new Size(620, 260);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(1, 8, 4);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            DoubleBuffered = true;

            BuildInterface();
            // The worker starts on Shown rather than in the constructor because BeginInvoke in Run
            // needs a created window handle.
            Shown += delegate
            {
                Thread worker = new Thread(Install);
                worker.IsBackground = true;
                worker.Start();
            };
        }

        /// <summary>
        /// Set only on the success path, together with DialogResult.OK; it stays null after a
        /// cancel or a failure.
        /// </summary>
        public string InstalledSampPath { get; private set; }

        protected override void Dispose(bool disposing)
        {
            // The logo is owned by this form, so it is released here along with the form.
            if (disposing && logoImage != null) logoImage.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Raising the flag lets the worker stop between packages and makes Run drop any UI
            // updates posted afterwards.
            closed = true;
            base.OnFormClosed(e);
        }

        void BuildInterface()
        {
            RoundedPanel card = new RoundedPanel(22, Color.FromArgb(220, 1, 15, 7), Color.FromArgb(61, 255, 124));
            card.Location = new Point(10, 10);
            card.Size = new Size(600, 240);
            Controls.Add(card);

            PictureBox logo = new PictureBox();
            logo.Location = new Point(24, 22);
            logo.Size = new Size(44, 44);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.BackColor = Color.Transparent;
            logo.Image = logoImage;
            card.Controls.Add(logo);

            card.Controls.Add(LauncherForm.MakeLabel("INSTALAR / ATUALIZAR PC", 80, 22, 480, 26, 14F, FontStyle.Bold, Color.White));
            card.Controls.Add(LauncherForm.MakeLabel(targetFolder, 81, 50, 495, 18, 7.5F, FontStyle.Regular, Color.FromArgb(127, 153, 136)));

            // The status label is two lines tall (44 px), so long error messages from Fail can
            // wrap instead of being cut off.
            status = LauncherForm.MakeLabel("Baixando a lista de componentes...", 24, 92, BarWidth, 44, 10F, FontStyle.Bold, Color.White);
            card.Controls.Add(status);

            Panel bar = new Panel();
            bar.Location = new Point(24, 146);
            bar.Size = new Size(BarWidth, 9);
            bar.BackColor = Color.FromArgb(38, 255, 255, 255);
            card.Controls.Add(bar);
            // The fill panel sits inside the track at the origin; only its width changes, from 0
            // up to BarWidth.
            progress = new Panel();
            progress.Location = Point.Empty;
            progress.Size = new Size(0, 9);
            progress.BackColor = Color.FromArgb(39, 239, 104);
            bar.Controls.Add(progress);

            RoundedButton close = new RoundedButton("FECHAR", 12, Color.FromArgb(5, 29, 16), Color.FromArgb(191, 218, 199));
            close.Location = new Point(436, 178);
            close.Size = new Size(140, 40);
            // Setting DialogResult on a modal form closes it, and that in turn raises OnFormClosed
            // and sets the closed flag the worker checks.
            close.Click += delegate { DialogResult = DialogResult.Cancel; };
            card.Controls.Add(close);
        }

        /// <summary>
        /// Runs on the worker thread. It parses the manifest, then downloads and extracts each
        /// package in order, and finally checks that the expected executables are present. Any
        /// exception ends the run, and the current stage text tells the user which step failed.
        /// </summary>
        void Install()
        {
            // Updated before each step, so the catch block can prefix the error with the step in
            // progress; a manifest parse error keeps this first value.
            string stage = "Erro ao baixar a lista de componentes";
            try
            {
                Uri manifestUri = new Uri(manifestUrl);
                List<string[]> components = new List<string[]>();
                using (WebClient client = new WebClient())
                {
                    string manifest = client.DownloadString(manifestUri);
                    foreach (string raw in manifest.Split('\n'))
                    {
                        // Splitting on '\n' and then trimming also strips the '\r' of CRLF line
                        // endings, so both Windows and Unix manifests parse the same way.
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        // The split is limited to two parts, so a URL that contains '|' stays
                        // whole; "Core|pkg/a|b.zip" gives the name "Core" and the URL
                        // "pkg/a|b.zip".
                        string[] parts = line.Split(new char[] { '|' }, 2);
                        // A non-blank line without '|' aborts the whole install through the catch
                        // block rather than being skipped.
                        if (parts.Length != 2) throw new InvalidDataException("linha inválida no manifesto: " + line);
                        components.Add(new string[] { parts[0].Trim(), parts[1].Trim() });
                    }
                    // An empty manifest leaves the dialog open with the message shown; only the
                    // FECHAR button closes it.
                    if (components.Count == 0)
                    {
                        Fail("O manifesto não tem nenhum componente para instalar.");
                        return;
                    }

                    Directory.CreateDirectory(downloadDirectory);
                    Directory.CreateDirectory(targetFolder);
                    for (int i = 0; i < components.Count; i++)
                    {
                        // Cancellation is checked only between steps; a download or extraction
                        // already running is allowed to finish.
                        if (closed) return;
                        string name = components[i][0];
                        // Human-readable counter such as " (2/3)".
                        string step = " (" + (i + 1) + "/" + components.Count + ")";
                        stage = "Erro ao baixar " + name;
                        // Each component takes two progress steps, downloading and installing.
                        // With 3 components, the download of the second reports 2 of 6, so the
                        // fill is 552*2/6 = 184 px.
                        Report("Baixando " + name + step + "...", 2 * i, 2 * components.Count);
                        // Characters that are invalid in file names are replaced with '_', so a
                        // name like "GTA: Core" is saved as "GTA_ Core.zip". Two names that map to
                        // the same file overwrite each other's download.
                        string zipPath = Path.Combine(downloadDirectory, string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + ".zip");
                        // Building the address with the manifest URI as a base lets a relative
                        // entry resolve against the manifest's folder, while an absolute URL is
                        // used as it is.
                        client.DownloadFile(new Uri(manifestUri, components[i][1]), zipPath);
                        // Checked again after the download so a dialog closed during it does not
                        // go on to extract.
                        if (closed) return;
                        stage = "Erro ao instalar " + name;
                        Report("Instalando " + name + step + "...", 2 * i + 1, 2 * components.Count);
                        Extract(zipPath);
                    }
                }

                string sampPath = Path.Combine(targetFolder, "samp.exe");
                // Success requires both executables directly in the target folder after all
                // packages are extracted; otherwise the run ends as a failure, even though the
                // files were already written.
                if (!File.Exists(sampPath) || !File.Exists(Path.Combine(targetFolder, "gta_sa.exe")))
                {
                    Fail("Componentes instalados, mas samp.exe / gta_sa.exe não estão em " + targetFolder + ".");
                    return;
                }
                // The final fill is set to the full width here because Report only ever reaches
                // 2n-1 of 2n steps.
                Run(delegate
                {
                    progress.Width = BarWidth;
                    InstalledSampPath = sampPath;
                    DialogResult = DialogResult.OK;
                });
            }
            catch (Exception ex)
            {
                // The dialog stays open showing the error; there is no retry, so the user closes
                // it with FECHAR.
                Fail(stage + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Extracts one package over the target folder. Existing files are replaced, and entries
        /// are processed in archive order.
        /// </summary>
        void Extract(string zipPath)
        {
            // The root is normalised to end with exactly one separator, so the prefix test below
            // cannot match a sibling folder such as "GTA FULL2".
            string root = Path.GetFullPath(targetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // A separator is appended first so that an entry resolving to the root itself
                    // still passes. An entry like "../x.dll" resolves above the root, fails the
                    // test and aborts the install with an IOException.
                    if (!(path + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal))
                        throw new IOException("arquivo fora da pasta do cliente: " + entry.FullName);
                    // Entries with an empty Name are folder entries (their FullName ends in a
                    // slash); they only create the directory.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    // Parent folders are created first, because an archive may list a file before,
                    // or without, its folder entry.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
            }
        }

        /// <summary>
        /// Posts a status text and a fill of BarWidth*done/total. The multiplication happens before
        /// the integer division, so small fractions do not round down to zero.
        /// </summary>
        void Report(string text, int done, int total)
        {
            Run(delegate
            {
                status.Text = text;
                progress.Width = BarWidth * done / total;
            });
        }

        /// <summary>
        /// Shows the message in amber. It does not close the dialog or change its DialogResult.
        /// </summary>
        void Fail(string text)
        {
            Run(delegate
            {
                status.Text = text;
                status.ForeColor = Color.FromArgb(255, 181, 91);
            });
        }

        /// <summary>
        /// Every UI change from the worker passes through here. After close it is a no-op, and
        /// BeginInvoke queues the action on the UI thread without waiting for it.
        /// </summary>
        void Run(MethodInvoker action)
        {
            if (closed) return;
            try
            {
                // BeginInvoke throws InvalidOperationException when the handle is already gone,
                // which can happen if the dialog closes between the flag check and this call.
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // the dialog was closed meanwhile
            }
        }
    }
}
