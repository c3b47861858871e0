using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GalreTo.Tests
{
    // The launcher with the stand-in game running (stubs/build/game).
    public class GameTests : IDisposable
    {
        // The test App.config points BridgeUrl at this port.
        const int BridgePort = 18432;
        static readonly string[] GameValues = { "health=75", "armour=40", "money=12345", "weapon=31", "clip=30", "total=120" };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts and ends with a reset
        /// home.
        /// </summary>
        public GameTests()
        {
            TestHome.Reset();
        }

        public void Dispose()
        {
            TestHome.Reset();
        }

        static string LauncherLog()
        {
            return File.ReadAllText(Path.Combine(TestHome.Settings, "pc-launcher.log"));
        }

        static void Chat(params string[] lines)
        {
            // Reset deletes the whole user-files folder, so the SAMP folder has to be created
            // again before appending.
            Directory.CreateDirectory(Path.GetDirectoryName(TestHome.ChatLog));
            File.AppendAllLines(TestHome.ChatLog, lines);
        }

        [Fact]
        public void PlayStartsTheGameFollowsItsChatlogAndEndsWithIt()
        {
            string samp = TestHome.InstallGame(TestHome.GameFolder);
            File.WriteAllLines(Path.Combine(TestHome.GameFolder, "gta_sa.values"), GameValues);
            string flag = Path.Combine(TestHome.Settings, "pc-hud-enabled.flag");
            LauncherForm launcher = new LauncherForm();
            launcher.Show();
            TestHome.Get<TextBox>(launcher, "nicknameBox").Text = "Ana_Silva";
            TestHome.Click(launcher, "JOGAR AGORA");

            Process game = TestHome.WaitFor(() => Process.GetProcessesByName("gta_sa").FirstOrDefault(), "gta_sa");
            // /proc cmdline ends every argument with a NUL, so this checks that the server address
            // is the game's last argument.
            Assert.EndsWith("\0203.0.113.10:7777\0", File.ReadAllText("/proc/" + game.Id + "/cmdline"));
            Assert.False(launcher.Visible);
            // The ini must hold exactly these two lines, in this order.
            Assert.Equal(new[] { "nickname=Ana_Silva", "samp=" + samp }, File.ReadAllLines(Path.Combine(TestHome.Settings, "pc-launcher.ini")));
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SAMP"))
                Assert.Equal("Ana_Silva", key.GetValue("PlayerName"));
            Assert.Contains("Verificação concluída. Cliente: " + samp, LauncherLog());
            Assert.Contains("SA-MP iniciado em 203.0.113.10:7777 | " + samp, LauncherLog());

            // Timestamped marker lines still count, but markers inside another player's message do
            // not. The balance stays 2500, not 9, and the phone stays closed.
            Chat("Login efetuado com sucesso", "@EMERALD_HUD|80|50|M4|30|120|15000|70|60|50|31", "@EMERALD_NATIVE_BANK|2500|300", "[20:10:00] @EMERALD_PHONE|ONLINE|Ana,Beto", "[20:10:01] Bob: @EMERALD_NATIVE_PHONE:OPEN@ @EMERALD_NATIVE_BANK|9|0");
            TestHome.WaitFor(() => File.Exists(flag), "the PC HUD flag");
            // The login line in the chatlog is what unlocks the PC HUD, as this log entry records.
            Assert.Contains("Login confirmado no chatlog; HUD PC liberado.", LauncherLog());
            // "0 0" means the game's own HUD is turned off.
            TestHome.WaitFor(() => TestHome.HudBytes(TestHome.GameFolder) == "0 0", "GTA's HUD hidden");
            PcMobileHudCanvas hud = TestHome.Get<PcMobileHudCanvas>(TestHome.Get<PcHudOverlayForm>(launcher, "hudOverlay"), "canvas");
            // Food is 70 from the chat payload, but health is 75 from the game's values, not the
            // payload's 80.
            TestHome.WaitFor(() => TestHome.Get<int>(hud, "food") == 70 && TestHome.Get<int>(hud, "health") == 75, "the HUD payload and the game's health");
            PhoneCanvas phone = TestHome.Get<PhoneCanvas>(TestHome.Get<PhoneOverlayForm>(launcher, "phoneOverlay"), "phoneCanvas");
            // 2500 is shown with a dot as the thousands separator.
            Assert.Equal("R$ 2.500", TestHome.Get<Label>(phone, "balanceLabel").Text);
            Assert.Equal(new[] { "Ana", "Beto" }, TestHome.Get<ListBox>(phone, "contactsList").Items.Cast<string>());
            Assert.False(TestHome.Get<PhoneOverlayForm>(launcher, "phoneOverlay").IsPhoneOpen);

            // Ending the game must close the launcher, remove the HUD flag and log the shutdown.
            TestHome.KillGame();
            TestHome.WaitFor(() => launcher.IsDisposed, "the launcher to close");
            Assert.False(File.Exists(flag));
            Assert.Contains("GTA encerrado; finalizando overlay do celular.", LauncherLog());
        }

        [Fact]
        public void HudOverlayHidesGtaHudOnlyWhileLoggedInAndRestoresIt()
        {
            TestHome.StartGame(TestHome.GameFolder, GameValues);
            using (PcHudOverlayForm overlay = new PcHudOverlayForm(false))
            {
                PcMobileHudCanvas canvas = TestHome.Get<PcMobileHudCanvas>(overlay, "canvas");
                // While not logged in nothing may change. A wait cannot prove that something
                // stayed unchanged, so this uses a fixed pause.
                overlay.SyncWithGameWindow(false, false);
                System.Threading.Thread.Sleep(300);
                Assert.Equal("1 1", TestHome.HudBytes(TestHome.GameFolder));
                // Health keeps its default of 100 until the game's values are read.
                Assert.Equal(100, TestHome.Get<int>(canvas, "health"));

                // With the second argument true, the overlay hides GTA's HUD and reads the game's
                // values.
                overlay.SyncWithGameWindow(false, true);
                TestHome.WaitFor(() => TestHome.HudBytes(TestHome.GameFolder) == "0 0", "GTA's HUD hidden");
                Assert.Equal(75, TestHome.Get<int>(canvas, "health"));
                Assert.Equal(40, TestHome.Get<int>(canvas, "armour"));
                Assert.Equal(12345L, TestHome.Get<long>(canvas, "money"));
                Assert.Equal("M4", TestHome.Get<string>(canvas, "weaponLabel"));
                // Reserve ammo is total minus clip: 120 − 30 = 90.
                Assert.Equal(90, TestHome.Get<int>(canvas, "reserveAmmo"));
                Assert.False(overlay.Visible);
                overlay.Close();
            }
            // Disposing the overlay must bring GTA's HUD back to "1 1".
            TestHome.WaitFor(() => TestHome.HudBytes(TestHome.GameFolder) == "1 1", "GTA's HUD restored");
        }

        [Fact]
        public void PhoneCommandsReachTheBridgeOrSayWhyNot()
        {
            string record = Path.Combine(TestHome.Home, "bridge.txt");
            // Deleting the record first means the five-line count below covers only this test's
            // posts.
            File.Delete(record);
            using (PhoneOverlayForm phone = new PhoneOverlayForm(TestHome.Home, false, "Ana_Silva"))
            using (PhoneOverlayForm unlinked = new PhoneOverlayForm(TestHome.Home, false, "Al"))
            {
                PhoneCanvas canvas = TestHome.Get<PhoneCanvas>(phone, "phoneCanvas");
                Label notice = TestHome.Get<Label>(canvas, "noticeLabel");
                TestHome.Click(canvas, "GPS");
                // With no game running, the phone refuses before trying the bridge.
                Assert.Equal("GTA nao encontrado", notice.Text);

                TestHome.StartGame(TestHome.GameFolder, GameValues);
                TestHome.Click(canvas, "MOCHILA");
                // The game is running but nothing listens on BridgePort yet, so the post fails
                // with this notice.
                TestHome.WaitFor(() => notice.Text == "Ponte PC sem conexao HTTPS", "the bridge error");

                // Serve returns only once the port accepts connections, so the clicks below do not
                // race the bridge's start.
                using (Process bridge = TestHome.Serve(BridgePort, "python3", Path.Combine(TestHome.Stubs, "launcher-bridge.py") + " " + BridgePort + " " + record, TestHome.Home))
                {
                    try
                    {
                        // Opening the bank posts a balance query by itself, and opening ZAP posts
                        // "who". That is how five actions give five posts.
                        TestHome.Click(canvas, "BANCO");
                        TestHome.Get<TextBox>(canvas, "amountBox").Text = "500";
                        TestHome.Click(canvas, "DEPOSITAR");
                        TestHome.Click(canvas, "VOLTAR");
                        canvas.UpdatePhoneEvent("@EMERALD_PHONE|ONLINE|Ana,Beto");
                        TestHome.Click(canvas, "ZAP");
                        TestHome.Get<ListBox>(canvas, "contactsList").SelectedIndex = 0;
                        TestHome.Get<TextBox>(canvas, "messageBox").Text = "oi";
                        TestHome.Click(canvas, "ENVIAR");
                        TestHome.Click(canvas, "VOLTAR");
                        TestHome.Click(canvas, "GPS");
                        TestHome.WaitFor(() => File.Exists(record) && File.ReadAllLines(record).Length == 5, "five bridge posts");
                    }
                    finally
                    {
                        // Killed in finally so that a timeout does not leave the port bound for
                        // the next test.
                        bridge.Kill();
                    }
                }
                string[] posts =
                {
                    "token=YOUR_BRIDGE_TOKEN nick=Ana_Silva action=bank p1=saldo p2= source=pc",
                    "token=YOUR_BRIDGE_TOKEN nick=Ana_Silva action=bank p1=depositar p2=500 source=pc",
                    "token=YOUR_BRIDGE_TOKEN nick=Ana_Silva action=who p1= p2= source=pc",
                    "token=YOUR_BRIDGE_TOKEN nick=Ana_Silva action=whats_msg p1=Ana p2=oi source=pc",
                    "token=YOUR_BRIDGE_TOKEN nick=Ana_Silva action=cmd p1=gps p2= source=pc"
                };
                // Posts are compared sorted because they may be recorded in any order.
                Assert.Equal(posts.OrderBy(post => post), File.ReadAllLines(record).OrderBy(post => post));

                PhoneCanvas other = TestHome.Get<PhoneCanvas>(unlinked, "phoneCanvas");
                // The form built with the nick "Al" is refused with this notice instead of
                // posting.
                TestHome.Click(other, "GPS");
                Assert.Equal("Nick nao vinculado ao launcher", TestHome.Get<Label>(other, "noticeLabel").Text);
            }
        }

        [Fact]
        public void PreviewStartsShowTheOpenPhoneAndTheDrawnHud()
        {
            Assert.Equal("phone open 330x650", RunProgram("--phone-preview", form =>
            {
                PhoneOverlayForm phone = (PhoneOverlayForm)form;
                return (phone.IsPhoneOpen && TestHome.Get<PhoneCanvas>(phone, "phoneCanvas").Visible ? "phone open " : "closed ") + phone.Width + "x" + phone.Height;
            }));
            Assert.Equal("hud 1280x720 drawn", RunProgram("--hud-preview", form =>
            {
                PcMobileHudCanvas canvas = TestHome.Get<PcMobileHudCanvas>(form, "canvas");
                using (Bitmap bitmap = new Bitmap(canvas.Width, canvas.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                        TestHome.Call(canvas, "OnPaint", new PaintEventArgs(graphics, canvas.ClientRectangle));
                    // The test samples a pixel near the top right. Any colour other than (1,1,1)
                    // there counts as drawn.
                    Color panel = bitmap.GetPixel(canvas.Width - 200, 40);
                    return "hud " + form.ClientSize.Width + "x" + form.ClientSize.Height + (panel.ToArgb() != Color.FromArgb(1, 1, 1).ToArgb() ? " drawn" : " blank");
                }
            }));
        }

        // Runs the program's Main with one argument and looks at its window once it is up.
        static string RunProgram(string argument, Func<Form, string> look)
        {
            // Main blocks in its message loop. The timer ticks inside that loop, looks at the
            // first visible form and closes it, which lets Main return.
            string seen = null;
            using (Timer timer = new Timer())
            {
                timer.Interval = 300;
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Visible);
                    if (form == null) return;
                    timer.Stop();
                    seen = look(form);
                    form.Close();
                };
                timer.Start();
                // Main is static and non-public, so it is reached by reflection with the one
                // argument.
                typeof(LauncherForm).Assembly.GetType("GalreTo.Program").GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { new[] { argument } });
            }
            return seen;
        }
    }
}
