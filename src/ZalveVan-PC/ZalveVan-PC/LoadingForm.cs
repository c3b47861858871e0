/*
 * Borderless splash window whose progress bar is simulated, not tied to real work. Once it runs
 * the supplied launch action, it closes. A 45 ms timer starts when the form is first shown. On
 * each tick it advances the value, which drives the percentage label, the bar width and the status
 * text. At 100 the tick handler runs launchAction on the UI thread, pauses, sets DialogResult to
 * OK and closes. If the action throws, the form still closes and the exception propagates out of
 * the timer handler.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace GalreTo
{
    internal sealed class LoadingForm : Form
    {
        private readonly Action launchAction;
        private readonly System.Windows.Forms.Timer timer;
        private readonly Label percentage;
        private readonly Label status;
        private readonly Panel progress;
        private Image backgroundImage;
        private int value;

        public LoadingForm(string assetsDirectory, Action launchAction)
        {
            this.launchAction = launchAction;
            Text = "ZalveVan - Carregando";
            Icon appIcon = EmeraldAppIcon.Load();
            if (appIcon != null) Icon = appIcon;
            ClientSize = new Size(1280, 720);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(1, 8, 4);
            DoubleBuffered = true;

            string bgPath = Path.Combine(assetsDirectory, "loading-bg.jpg");
            // Image.FromFile keeps the file open until the image is disposed, which happens in
            // Dispose. Without the file the plain BackColor is shown.
            if (File.Exists(bgPath)) backgroundImage = Image.FromFile(bgPath);

            RoundedPanel card = new RoundedPanel(22, Color.FromArgb(220, 1, 15, 7), Color.FromArgb(61, 255, 124));
            card.Size = new Size(760, 145);
            card.Location = new Point(260, 530);
            Controls.Add(card);

            status = MakeLoadingLabel("Verificando os arquivos do Emerald...", 25, 28, 580, 34, 14f, FontStyle.Bold, Color.White);
            card.Controls.Add(status);
            percentage = MakeLoadingLabel("10%", 635, 25, 95, 38, 20f, FontStyle.Bold, Color.FromArgb(105, 255, 151));
            percentage.TextAlign = ContentAlignment.MiddleRight;
            card.Controls.Add(percentage);

            Panel bar = new Panel(); bar.Location = new Point(25, 80); bar.Size = new Size(710, 9); bar.BackColor = Color.FromArgb(38, 255, 255, 255); card.Controls.Add(bar);
            // The starting width is 10% of the 710-pixel track, matching the initial value of 10.
            progress = new Panel(); progress.Location = Point.Empty; progress.Size = new Size(71, 9); progress.BackColor = Color.FromArgb(39, 239, 104); bar.Controls.Add(progress);
            Label server = MakeLoadingLabel("Preparando conexão com " + ServerAddressForLoading(), 25, 103, 600, 20, 8f, FontStyle.Regular, Color.FromArgb(127, 153, 136));
            card.Controls.Add(server);

            value = 10;
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 45;
            timer.Tick += TickLoading;
            // Starting on Shown rather than in the constructor keeps ticks from running before the
            // window is visible.
            Shown += (sender, args) => timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (timer != null) timer.Dispose();
                if (backgroundImage != null) backgroundImage.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            if (backgroundImage != null)
            {
                Rectangle r = ClientRectangle;
                // Taking the larger ratio makes the image cover the whole client area, with the
                // centred overflow cropped. For example, a 1000x1000 image scales by 1.28 to
                // 1280x1280 and is drawn at y = -280.
                float scale = Math.Max((float)r.Width / backgroundImage.Width, (float)r.Height / backgroundImage.Height);
                int w = (int)(backgroundImage.Width * scale), h = (int)(backgroundImage.Height * scale);
                e.Graphics.DrawImage(backgroundImage, new Rectangle((r.Width - w) / 2, (r.Height - h) / 2, w, h));
            }
            // The 90-degree gradient darkens the window toward the bottom.
            using (LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(15, 0, 0, 0), Color.FromArgb(165, 0, 8, 4), 90f))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        private void TickLoading(object sender, EventArgs e)
        {
            // From 10 the value climbs by 3 to exactly 70 in 20 ticks, then by 2 to 100 in 15
            // more. That is 35 ticks, about 1.6 seconds.
            value += value < 70 ? 3 : 2;
            if (value >= 100)
            {
                value = 100; timer.Stop();
                percentage.Text = "100%"; status.Text = "Tudo pronto. Entrando na cidade...";
                // Refresh paints the finished state synchronously, because launchAction and the
                // sleep block the UI thread and no paint messages run meanwhile.
                progress.Width = 710; Refresh();
                try { launchAction(); Thread.Sleep(650); DialogResult = DialogResult.OK; Close(); }
                catch { Close(); throw; }
            }
            else
            {
                // Width is scaled from the track length; for example, 13% gives (int)(710 * 0.13)
                // = 92 pixels.
                percentage.Text = value + "%"; progress.Width = (int)(710 * (value / 100f));
                // Both checks run on every tick, so from 74 onward the second message overrides
                // the first.
                if (value > 38) status.Text = "Preparando o SA-MP...";
                if (value > 72) status.Text = "Conectando ao servidor Emerald...";
            }
        }

        /// <summary>
        /// The returned string is used only in the label text.
        /// </summary>
        private static string ServerAddressForLoading() { return "203.0.113.10:7777"; }
        /// <summary>
        /// Each call creates its own Font instance.
        /// </summary>
        private static Label MakeLoadingLabel(string text, int x, int y, int width, int height, float size, FontStyle style, Color color)
        { return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = new Font("Segoe UI", size, style, GraphicsUnit.Point), ForeColor = color, BackColor = Color.Transparent }; }
    }
}
