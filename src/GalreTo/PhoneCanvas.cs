/*
 * Draws a rounded phone body with a logo and shows one app screen at a time in it. Button clicks
 * become command strings raised through CommandRequested, links go out through UrlRequested, and
 * the X button raises CloseRequested. UpdateBankState and UpdatePhoneEvent take server lines and
 * update the bank labels, the contact and message lists and the call panel. The fields callPeer
 * and callActive together choose which call buttons are shown, so every change to them is followed
 * by UpdateCallPanel. Screens and call buttons that are not currently in the control tree are
 * tracked so that Dispose can still release them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace GalreTo
{
    // The phone drawn inside PhoneOverlayForm: a home screen of apps and one panel per app,
    // shown one at a time (only the current screen is in Controls).
    // Lines from the server (SA-MP chatlog), as handed over by PhoneOverlayForm:
    //   @EMERALD_NATIVE_BANK|<balance>|<cash>
    //   @EMERALD_PHONE|ONLINE|Nick1,Nick2
    //   @EMERALD_PHONE|MSG|<from>|<text>
    //   @EMERALD_PHONE|CALL|<from>          (incoming call)
    //   @EMERALD_PHONE|END|<nick>           (call ended)
    // A malformed line changes nothing.
    internal sealed class PhoneCanvas : Control
    {
        private const string DiscordUrl = "https://discord.gg/INVITE_CODE";
        private const string StoreUrl = "https://store.community.example";
        private const int ScreenWidth = 294;
        /// <summary>
        /// Used to clear the whole control before painting, so everything outside the rounded body
        /// is this colour.
        /// </summary>
        private static readonly Color KeyColour = Color.FromArgb(1, 1, 1);
        private static readonly Color BodyColour = Color.FromArgb(4, 22, 12);
        private static readonly Color BorderColour = Color.FromArgb(42, 230, 100);
        private static readonly Color AppColour = Color.FromArgb(16, 57, 37);
        private static readonly Color ActionColour = Color.FromArgb(27, 120, 62);
        private static readonly Color InputColour = Color.FromArgb(10, 40, 22);
        private static readonly Color TextColour = Color.FromArgb(220, 246, 226);
        private static readonly Color DimColour = Color.FromArgb(132, 180, 150);
        private static readonly Color AccentColour = Color.FromArgb(177, 255, 191);
        /// <summary>
        /// Brazilian Portuguese number format: FormatMoney turns 1234567 into "R$ 1.234.567".
        /// </summary>
        private static readonly CultureInfo MoneyCulture = new CultureInfo("pt-BR");

        private readonly Image logoImage;
        private readonly Font titleFont = new Font("Segoe UI", 13F, FontStyle.Bold);
        private readonly Font textFont = new Font("Segoe UI", 10F, FontStyle.Regular);
        private readonly Font smallFont = new Font("Segoe UI", 8F, FontStyle.Bold);
        private readonly Font valueFont = new Font("Segoe UI", 15F, FontStyle.Bold);
        /// <summary>
        /// Every panel made by NewScreen is kept here, because only the current screen is a child
        /// control and the rest would otherwise not be disposed.
        /// </summary>
        private readonly List<Panel> screens = new List<Panel>();
        private readonly Panel homeScreen;
        private readonly Panel bankScreen;
        private readonly Panel zapScreen;
        private readonly Panel statusScreen;
        private readonly Panel vehicleScreen;
        private readonly Label balanceLabel;
        private readonly Label cashLabel;
        private readonly TextBox amountBox;
        private readonly TextBox transferNickBox;
        private readonly ListBox contactsList;
        private readonly TextBox messageBox;
        private readonly ListBox messagesList;
        private readonly Panel callPanel;
        private readonly Label callLabel;
        private readonly RoundedButton acceptButton;
        private readonly RoundedButton declineButton;
        private readonly RoundedButton endButton;
        private readonly TextBox statusBox;
        private readonly Label noticeLabel;
        private readonly Timer noticeTimer;
        private Panel currentScreen;
        /// <summary>
        /// An empty string means there is no call. A peer with callActive false means an incoming
        /// call is ringing; with true, a call is in progress.
        /// </summary>
        private string callPeer = "";
        private bool callActive;

        public event Action<string> CommandRequested;
        public event Action<string> UrlRequested;
        public event Action CloseRequested;

        public PhoneCanvas(Image logoImage)
        {
            this.logoImage = logoImage;
            BackColor = KeyColour;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            var closeButton = new RoundedButton("X", 14, AppColour, AccentColour);
            closeButton.Bounds = new Rectangle(268, 20, 34, 32);
            // The handler is copied to a local first, so a subscriber removed between the null
            // test and the call cannot cause a null reference.
            closeButton.Click += delegate { var handler = CloseRequested; if (handler != null) handler(); };
            Controls.Add(closeButton);

            homeScreen = NewScreen(null);
            var apps = new[] { "BANCO", "ZAP", "STATUS", "VEÍCULO", "GPS", "MOCHILA", "AJUDA", "NOVIDADES", "NÚMERO", "DISCORD", "LOJA" };
            // This array lines up by index with the apps array: the button at position i runs
            // actions[i]. Both arrays must stay the same length and order. The delegates read
            // statusScreen and vehicleScreen when clicked, and by then the constructor has
            // assigned them.
            var actions = new Action[]
            {
                OpenBank, OpenZap, delegate { ShowScreen(statusScreen); }, delegate { ShowScreen(vehicleScreen); },
                delegate { Raise("/gps"); }, delegate { Raise("/mochila"); }, delegate { Raise("/ajuda"); },
                delegate { Raise("/novidades"); }, delegate { Raise("/numero"); },
                delegate { OpenUrl(DiscordUrl); }, delegate { OpenUrl(StoreUrl); }
            };
            for (var i = 0; i < apps.Length; i++)
                AddButton(homeScreen, apps[i], (i % 3) * 103, 16 + (i / 3) * 100, 88, 84, AppColour, actions[i]);

            bankScreen = NewScreen("BANCO");
            AddLabel(bankScreen, "SALDO NO BANCO", 46, 18, smallFont, DimColour);
            balanceLabel = AddLabel(bankScreen, "R$ --", 64, 32, valueFont, AccentColour);
            AddLabel(bankScreen, "DINHEIRO NA MÃO", 104, 18, smallFont, DimColour);
            cashLabel = AddLabel(bankScreen, "R$ --", 122, 32, valueFont, TextColour);
            AddLabel(bankScreen, "VALOR", 170, 18, smallFont, DimColour);
            amountBox = AddTextBox(bankScreen, 190);
            AddButton(bankScreen, "DEPOSITAR", 0, 226, 139, 40, ActionColour, delegate { SendBankAction("depositar", false); });
            AddButton(bankScreen, "SACAR", 155, 226, 139, 40, ActionColour, delegate { SendBankAction("sacar", false); });
            AddLabel(bankScreen, "NICK PARA TRANSFERIR", 284, 18, smallFont, DimColour);
            transferNickBox = AddTextBox(bankScreen, 304);
            AddButton(bankScreen, "TRANSFERIR", 0, 340, ScreenWidth, 40, ActionColour, delegate { SendBankAction("transferir", true); });

            zapScreen = NewScreen("ZAP");
            AddLabel(zapScreen, "ONLINE", 40, 18, smallFont, DimColour);
            contactsList = AddList(zapScreen, 60, 96);
            AddLabel(zapScreen, "MENSAGEM PARA O CONTATO", 162, 18, smallFont, DimColour);
            messageBox = AddTextBox(zapScreen, 182);
            AddButton(zapScreen, "ENVIAR", 0, 216, 139, 38, ActionColour, SendMessage);
            AddButton(zapScreen, "LIGAR", 155, 216, 139, 38, ActionColour, CallContact);
            AddLabel(zapScreen, "MENSAGENS", 262, 18, smallFont, DimColour);
            messagesList = AddList(zapScreen, 282, 150);
            // The call panel lives at the bottom of the ZAP screen, so call controls are visible
            // only while that screen is shown.
            callPanel = new Panel();
            callPanel.Bounds = new Rectangle(0, 442, ScreenWidth, 66);
            callPanel.BackColor = BodyColour;
            zapScreen.Controls.Add(callPanel);
            callLabel = AddLabel(callPanel, "", 0, 22, smallFont, AccentColour);
            // The three call buttons are created without a parent; UpdateCallPanel adds only those
            // that fit the current call state.
            acceptButton = NewButton("ATENDER", 0, 26, 139, 38, ActionColour, AcceptCall);
            declineButton = NewButton("RECUSAR", 155, 26, 139, 38, Color.FromArgb(120, 30, 30), delegate { FinishCall("/emdphone decline"); });
            endButton = NewButton("ENCERRAR", 0, 26, ScreenWidth, 38, Color.FromArgb(120, 30, 30), delegate { FinishCall("/emdphone end"); });

            statusScreen = NewScreen("STATUS");
            AddLabel(statusScreen, "SEU STATUS", 46, 18, smallFont, DimColour);
            statusBox = AddTextBox(statusScreen, 66);
            AddButton(statusScreen, "PUBLICAR", 0, 102, ScreenWidth, 40, ActionColour, PublishStatus);

            vehicleScreen = NewScreen("VEÍCULO");
            var vehicle = new[] { "VE", "LIGAR", "DESLIGAR", "TRANCAR", "ABRIR", "JBL" };
            for (var i = 0; i < vehicle.Length; i++)
            {
                // Each button's command is lower-cased with a slash in front, so "DESLIGAR" sends
                // "/desligar". The local is declared inside the loop so each delegate keeps its
                // own command instead of sharing the loop counter.
                var command = "/" + vehicle[i].ToLowerInvariant();
                AddButton(vehicleScreen, vehicle[i], (i % 2) * 155, 50 + (i / 2) * 62, 139, 50, AppColour, delegate { Raise(command); });
            }

            noticeLabel = new Label();
            noticeLabel.Bounds = new Rectangle(22, 14, 240, 46);
            noticeLabel.BackColor = AppColour;
            noticeLabel.ForeColor = TextColour;
            noticeLabel.Font = smallFont;
            noticeLabel.TextAlign = ContentAlignment.MiddleCenter;
            noticeLabel.Visible = false;
            Controls.Add(noticeLabel);
            noticeTimer = new Timer();
            noticeTimer.Interval = 3500;
            // The timer is one-shot: its first tick stops it and hides the notice.
            noticeTimer.Tick += delegate { noticeTimer.Stop(); noticeLabel.Visible = false; };

            // Called once with no peer, which leaves the call panel empty before the first screen
            // is shown.
            UpdateCallPanel();
            ShowScreen(homeScreen);
        }

        /// <summary>
        /// Clears every input box and returns to the home screen. It leaves balances, contacts,
        /// messages and call state as they were.
        /// </summary>
        public void ResetForOpen()
        {
            amountBox.Text = "";
            transferNickBox.Text = "";
            messageBox.Text = "";
            statusBox.Text = "";
            ShowScreen(homeScreen);
        }

        public void ShowNotice(string message)
        {
            noticeLabel.Text = message ?? "";
            noticeLabel.Visible = true;
            noticeLabel.BringToFront();
            // Stopping before starting restarts the countdown, so a new notice always gets the
            // full 3.5 seconds even if an earlier one was still visible.
            noticeTimer.Stop();
            noticeTimer.Start();
        }

        public void UpdateBankState(string line)
        {
            // Extra fields after the third are ignored. A null line becomes empty and then fails
            // the length test.
            var parts = (line ?? "").Trim().Split('|');
            long balance;
            long cash;
            // Both values must parse before either label changes. TryParseMoney allows only digits
            // with an optional sign, so "1500" is accepted but "1.500" leaves both labels
            // untouched.
            if (parts.Length < 3 || parts[0] != "@EMERALD_NATIVE_BANK" || !TryParseMoney(parts[1], out balance) || !TryParseMoney(parts[2], out cash))
                return;
            balanceLabel.Text = FormatMoney(balance);
            cashLabel.Text = FormatMoney(cash);
        }

        public void UpdatePhoneEvent(string line)
        {
            // The split is limited to four parts, so a message text that contains '|' stays whole
            // in parts[3].
            var parts = (line ?? "").Trim().Split(new[] { '|' }, 4);
            if (parts.Length < 3 || parts[0] != "@EMERALD_PHONE")
                return;
            // The event kind is matched without regard to case, so "msg" and "MSG" are handled the
            // same.
            var kind = parts[1].Trim().ToUpperInvariant();
            var nick = parts[2].Trim();
            if (kind == "ONLINE")
            {
                // The selection is remembered by name so that refreshing the list keeps the chosen
                // contact selected if that contact is still online.
                var selected = contactsList.SelectedItem as string;
                contactsList.Items.Clear();
                // Blank entries are dropped, so a line with an empty list (for example
                // "@EMERALD_PHONE|ONLINE|") simply clears the contacts.
                foreach (var contact in nick.Split(','))
                {
                    if (contact.Trim().Length > 0)
                        contactsList.Items.Add(contact.Trim());
                }
                if (selected != null && contactsList.Items.Contains(selected))
                    contactsList.SelectedItem = selected;
            }
            else if (kind == "MSG" && nick.Length > 0 && parts.Length == 4 && parts[3].Trim().Length > 0)
            {
                messagesList.Items.Add(nick + ": " + parts[3].Trim());
                // Moves the scroll position so the newest message is the first visible row.
                messagesList.TopIndex = Math.Max(0, messagesList.Items.Count - 1);
            }
            else if (kind == "CALL" && nick.Length > 0)
            {
                callPeer = nick;
                callActive = false;
                UpdateCallPanel();
                // An incoming call switches to the ZAP screen, where the call panel with ATENDER
                // and RECUSAR sits.
                ShowScreen(zapScreen);
            }
            else if (kind == "END" && nick.Length > 0)
            {
                // Any END line with a non-empty nick clears the call; the nick is not compared
                // with callPeer.
                callPeer = "";
                callActive = false;
                UpdateCallPanel();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.Clear(KeyColour);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The body is inset 6 px on each side and leaves room for the 2.5 px border; if it
            // would be under 40 px in either direction, nothing more is drawn.
            var body = new RectangleF(6f, 6f, Width - 13f, Height - 13f);
            if (body.Width < 40f || body.Height < 40f)
                return;
            using (var path = PcMobileHudCanvas.RoundPath(body, 34f))
            using (var brush = new SolidBrush(BodyColour))
            using (var pen = new Pen(BorderColour, 2.5f))
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }
            if (logoImage != null)
            {
                // The logo is fitted into a 150×40 box while keeping its proportions. A 300×100
                // image gets scale min(0.5, 0.4) = 0.4, so it is drawn 120×40, centred
                // horizontally at y = 16.
                var scale = Math.Min(150f / logoImage.Width, 40f / logoImage.Height);
                var width = logoImage.Width * scale;
                var height = logoImage.Height * scale;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(logoImage, (Width - width) / 2f, 16f + (40f - height) / 2f, width, height);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                noticeTimer.Dispose();
                // The current screen is a child control, so base.Dispose releases it; only the
                // detached screens are disposed here, to avoid disposing it twice.
                foreach (var screen in screens)
                {
                    if (screen != currentScreen)
                        screen.Dispose();
                }
                foreach (var button in new[] { acceptButton, declineButton, endButton })
                {
                    // A button with a parent is still inside callPanel and is disposed along with
                    // it.
                    if (button.Parent == null)
                        button.Dispose();
                }
            }
            base.Dispose(disposing);
            // The fonts are disposed after base.Dispose because the child controls that use them
            // stay alive until then.
            if (disposing)
            {
                titleFont.Dispose();
                textFont.Dispose();
                smallFont.Dispose();
                valueFont.Dispose();
            }
        }

        private void ShowScreen(Panel screen)
        {
            // Showing the screen that is already current does nothing, so no layout pass runs.
            if (currentScreen == screen)
                return;
            SuspendLayout();
            if (currentScreen != null)
                Controls.Remove(currentScreen);
            currentScreen = screen;
            Controls.Add(screen);
            // Keeps the notice label in front of the screen that was just added.
            noticeLabel.BringToFront();
            ResumeLayout();
        }

        private void OpenBank()
        {
            ShowScreen(bankScreen);
            // Opening the bank asks for fresh figures; the labels change only when a matching bank
            // line comes back through UpdateBankState.
            Raise("@stay:/emeraldbank saldo");
        }

        private void OpenZap()
        {
            ShowScreen(zapScreen);
            Raise("@stay:/emdphone who");
        }

        private void SendBankAction(string action, bool transfer)
        {
            var nick = transferNickBox.Text.Trim();
            // The nick is checked only for transfers, and it may not contain a space, since the
            // command separates its arguments with spaces.
            if (transfer && (nick.Length == 0 || nick.IndexOf(' ') >= 0))
            {
                ShowNotice("Digite o nick para transferir");
                return;
            }
            int amount;
            // NumberStyles.None allows digits only, with no sign, separators or decimals; values
            // above int.MaxValue fail the parse too. Re-formatting the value drops leading zeros,
            // so "007" is sent as 7.
            if (!int.TryParse(amountBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                ShowNotice("Digite um valor valido");
                return;
            }
            var value = amount.ToString(CultureInfo.InvariantCulture);
            // A transfer of 500 to Nick sends "@stay:/emeraldbank transferir Nick 500"; a deposit
            // sends "@stay:/emeraldbank depositar 500".
            Raise("@stay:/emeraldbank " + action + " " + (transfer ? nick + " " : "") + value);
        }

        private void SendMessage()
        {
            var nick = contactsList.SelectedItem as string;
            var text = messageBox.Text.Trim();
            if (nick == null)
            {
                ShowNotice("Escolha um contato");
                return;
            }
            if (text.Length == 0)
            {
                ShowNotice("Digite a mensagem");
                return;
            }
            // The box is cleared before the command goes out, and the message is not added to
            // messagesList here; it appears only if the server echoes it back.
            messageBox.Text = "";
            Raise("@stay:/emdphone msg " + nick + " " + text);
        }

        private void CallContact()
        {
            var nick = contactsList.SelectedItem as string;
            if (nick == null)
            {
                ShowNotice("Escolha um contato");
                return;
            }
            callPeer = nick;
            // An outgoing call is marked active at once, so the panel shows ENCERRAR while the
            // call is placed.
            callActive = true;
            UpdateCallPanel();
            Raise("@stay:/emdphone call " + nick);
        }

        private void AcceptCall()
        {
            callActive = true;
            UpdateCallPanel();
            // Accepting keeps callPeer from the CALL event and only flips the call to active.
            Raise("@stay:/emdphone accept");
        }

        private void FinishCall(string command)
        {
            // Declining and ending both clear the call state locally before the command is sent.
            callPeer = "";
            callActive = false;
            UpdateCallPanel();
            Raise("@stay:" + command);
        }

        private void UpdateCallPanel()
        {
            // The state always starts from an empty panel and then adds only the buttons for the
            // current state, so no button is ever shown twice.
            callPanel.SuspendLayout();
            callPanel.Controls.Remove(acceptButton);
            callPanel.Controls.Remove(declineButton);
            callPanel.Controls.Remove(endButton);
            if (callPeer.Length == 0)
                callLabel.Text = "";
            else if (callActive)
            {
                callLabel.Text = "EM CHAMADA COM " + callPeer;
                callPanel.Controls.Add(endButton);
            }
            else
            {
                callLabel.Text = "CHAMADA DE " + callPeer;
                callPanel.Controls.Add(acceptButton);
                callPanel.Controls.Add(declineButton);
            }
            callPanel.ResumeLayout();
        }

        private void PublishStatus()
        {
            var text = statusBox.Text.Trim();
            if (text.Length == 0)
            {
                ShowNotice("Digite o status");
                return;
            }
            statusBox.Text = "";
            Raise("@stay:/statuszap " + text);
        }

        private void Raise(string command)
        {
            var handler = CommandRequested;
            if (handler != null)
                handler(command);
        }

        private void OpenUrl(string url)
        {
            var handler = UrlRequested;
            if (handler != null)
                handler(url);
        }

        /// <summary>
        /// Every screen has the same bounds, 294×568 at (18, 64), below the logo. A null title,
        /// used only for the home screen, skips the header and the VOLTAR button.
        /// </summary>
        private Panel NewScreen(string title)
        {
            var screen = new Panel();
            screen.Bounds = new Rectangle(18, 64, ScreenWidth, 568);
            screen.BackColor = BodyColour;
            if (title != null)
            {
                AddLabel(screen, title, 6, 30, titleFont, TextColour);
                AddButton(screen, "VOLTAR", 0, 520, ScreenWidth, 40, AppColour, delegate { ShowScreen(homeScreen); });
            }
            screens.Add(screen);
            return screen;
        }

        private static RoundedButton NewButton(string text, int x, int y, int width, int height, Color fill, Action onClick)
        {
            var button = new RoundedButton(text, 12, fill, Color.White);
            button.Bounds = new Rectangle(x, y, width, height);
            // The click is wrapped in a delegate because the button's Click event has a different
            // signature from Action.
            button.Click += delegate { onClick(); };
            return button;
        }

        private static void AddButton(Control parent, string text, int x, int y, int width, int height, Color fill, Action onClick)
        {
            parent.Controls.Add(NewButton(text, x, y, width, height, fill, onClick));
        }

        private static Label AddLabel(Control parent, string text, int y, int height, Font font, Color colour)
        {
            var label = new Label();
            label.Text = text;
            // Labels always span the full screen width, so callers pass only the vertical position
            // and height.
            label.Bounds = new Rectangle(0, y, ScreenWidth, height);
            label.Font = font;
            label.ForeColor = colour;
            label.BackColor = BodyColour;
            label.TextAlign = ContentAlignment.MiddleLeft;
            parent.Controls.Add(label);
            return label;
        }

        private TextBox AddTextBox(Control parent, int y)
        {
            var box = new TextBox();
            box.Bounds = new Rectangle(0, y, ScreenWidth, 26);
            box.Font = textFont;
            box.BackColor = InputColour;
            box.ForeColor = TextColour;
            box.BorderStyle = BorderStyle.FixedSingle;
            parent.Controls.Add(box);
            return box;
        }

        private ListBox AddList(Control parent, int y, int height)
        {
            var list = new ListBox();
            list.Bounds = new Rectangle(0, y, ScreenWidth, height);
            // IntegralHeight is off so the list keeps the exact pixel height given, instead of
            // shrinking to whole rows.
            list.IntegralHeight = false;
            list.Font = textFont;
            list.BackColor = InputColour;
            list.ForeColor = TextColour;
            list.BorderStyle = BorderStyle.FixedSingle;
            parent.Controls.Add(list);
            return list;
        }

        private static bool TryParseMoney(string text, out long value)
        {
            // Invariant culture with only a leading sign allowed: "-250" parses, while "1,000" and
            // "1.000" do not.
            return long.TryParse((text ?? "").Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        private static string FormatMoney(long value)
        {
            return "R$ " + value.ToString("N0", MoneyCulture);
        }
    }
}
