using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GalreTo.Tests
{
    public class LauncherTests : IDisposable
    {
        public LauncherTests()
        {
            TestHome.Reset();
        }

        public void Dispose()
        {
            TestHome.Reset();
        }

        /// <summary>
        /// Both labels are joined with " | " so one assertion covers the path and the install
        /// status.
        /// </summary>
        static string PathLine(LauncherForm launcher)
        {
            return TestHome.Get<Label>(launcher, "pathLabel").Text + " | " + TestHome.Get<Label>(launcher, "installStatusLabel").Text;
        }

        [Fact]
        public void TabsSwitchTitleTextAndColours()
        {
            using (LauncherForm launcher = new LauncherForm())
            {
                TestHome.Click(launcher, "CRIAR CONTA");
                Assert.Equal("Crie sua conta", TestHome.Get<Label>(launcher, "modeTitle").Text);
                Assert.StartsWith("Escolha seu nick", TestHome.Get<Label>(launcher, "modeDescription").Text);
                // The register tab is filled bright while selected and goes back to dark once
                // ENTRAR is chosen.
                Assert.Equal(System.Drawing.Color.FromArgb(33, 239, 103), TestHome.Get<System.Drawing.Color>(TestHome.Get<RoundedButton>(launcher, "registerTab"), "fill"));
                TestHome.Click(launcher, "ENTRAR");
                Assert.Equal("Entre na sua cidade", TestHome.Get<Label>(launcher, "modeTitle").Text);
                Assert.Equal(System.Drawing.Color.FromArgb(11, 33, 20), TestHome.Get<System.Drawing.Color>(TestHome.Get<RoundedButton>(launcher, "registerTab"), "fill"));
                // DISCORD is only checked to click without throwing.
                TestHome.Click(launcher, "DISCORD");
            }
        }

        [Fact]
        public void HeaderDragsAndClosesTheWindow()
        {
            LauncherForm launcher = new LauncherForm();
            launcher.Show();
            // The header is the top-level control that is 54 pixels high.
            Control header = launcher.Controls.Cast<Control>().First(control => control.Height == 54);
            System.Drawing.Point start = launcher.Location;
            // Dragging from (10,10) to (60,40) must move the window by the same (50,30).
            TestHome.Call(header, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            TestHome.Call(header, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 60, 40, 0));
            TestHome.Call(header, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 60, 40, 0));
            Assert.Equal(new System.Drawing.Point(start.X + 50, start.Y + 30), launcher.Location);
            // "×" must close and dispose the launcher, not just hide it.
            header.Controls.OfType<FlatButton>().First(button => button.Text == "×").PerformClick();
            Assert.True(launcher.IsDisposed);
        }

        [Fact]
        public void PathLineTellsWhatClientWasFound()
        {
            using (LauncherForm launcher = new LauncherForm())
                Assert.StartsWith("SA-MP não encontrado", PathLine(launcher));

            TestHome.InstallGame(TestHome.GameFolder);
            using (LauncherForm launcher = new LauncherForm())
                Assert.Equal("✓ CLIENTE PC PRONTO\r\n" + TestHome.GameFolder + " | DATA nao detectada / VOIP pendente", PathLine(launcher));

            // With CLEO.asi, a data folder and sv_client.asi added, the status goes from PRONTO to
            // LIBERADO.
            File.WriteAllText(Path.Combine(TestHome.GameFolder, "CLEO.asi"), "");
            Directory.CreateDirectory(Path.Combine(TestHome.GameFolder, "data"));
            File.WriteAllText(Path.Combine(TestHome.GameFolder, "sv_client.asi"), "");
            using (LauncherForm launcher = new LauncherForm())
                Assert.Equal("✓ CLIENTE PC LIBERADO\r\n" + TestHome.GameFolder + " | DATA liberada / VOIP instalado / mods liberados", PathLine(launcher));
        }

        [Fact]
        public void SettingsFileWinsOverTheRegistryNick()
        {
            string other = TestHome.InstallGame(Path.Combine(TestHome.Home, "Desktop", "outro"));
            TestHome.InstallGame(TestHome.GameFolder);
            // With no ini, the nick comes from the SAMP registry key.
            using (Microsoft.Win32.RegistryKey samp = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\SAMP"))
                samp.SetValue("PlayerName", "Registro");
            using (LauncherForm launcher = new LauncherForm())
                Assert.Equal("Registro", TestHome.Get<TextBox>(launcher, "nicknameBox").Text);

            Directory.CreateDirectory(TestHome.Settings);
            // Once the ini exists, both its nick and its client path win over the registry and the
            // default folder.
            File.WriteAllLines(Path.Combine(TestHome.Settings, "pc-launcher.ini"), new[] { "nickname=Arquivo", "samp=" + other });
            using (LauncherForm launcher = new LauncherForm())
            {
                Assert.Equal("Arquivo", TestHome.Get<TextBox>(launcher, "nicknameBox").Text);
                Assert.Contains(Path.GetDirectoryName(other), PathLine(launcher));
            }
        }

        [Fact]
        public void LocateOtherGtaTakesOnlyAFolderWithBothExecutables()
        {
            string lone = Path.Combine(TestHome.Home, "Desktop", "sem-gta", "samp.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(lone));
            File.WriteAllText(lone, "");
            string good = TestHome.InstallGame(Path.Combine(TestHome.Home, "Desktop", "outro"));
            using (LauncherForm launcher = new LauncherForm())
            {
                // A folder with samp.exe alone gets one warning and leaves the path unset. A full
                // install is taken with no dialog.
                Assert.Equal(new[] { "Essa pasta precisa conter samp.exe e gta_sa.exe." }, TestHome.AnswerDialogs(() => TestHome.Click(launcher, "LOCALIZAR OUTRO GTA"), lone));
                Assert.StartsWith("SA-MP não encontrado", PathLine(launcher));
                Assert.Empty(TestHome.AnswerDialogs(() => TestHome.Click(launcher, "LOCALIZAR OUTRO GTA"), good));
                Assert.StartsWith("✓ CLIENTE PC PRONTO\r\n" + Path.GetDirectoryName(good), PathLine(launcher));
            }
        }

        [Fact]
        public void PlayRefusesBadNicksAndIncompleteClients()
        {
            TestHome.InstallGame(TestHome.GameFolder);
            // samp.dll is removed so the only valid nick goes on to fail the file check.
            File.Delete(Path.Combine(TestHome.GameFolder, "samp.dll"));
            using (LauncherForm launcher = new LauncherForm())
            {
                // Each nick breaks exactly one rule, in the order the rules are checked: 3 to 24
                // characters ("ab" has 2), not digits only, allowed characters, then the required
                // files.
                string[] nicks = { "ab", "12345", "Ana\"Silva", "Ana_Silva" };
                string[] warnings = { "Digite um nick entre 3 e 24 caracteres.", "O nick não pode conter somente números.", "Esse nick contém caracteres inválidos.", "Arquivo obrigatório ausente: samp.dll" };
                for (int i = 0; i < nicks.Length; i++)
                {
                    TestHome.Get<TextBox>(launcher, "nicknameBox").Text = nicks[i];
                    Assert.Equal(new[] { warnings[i] }, TestHome.AnswerDialogs(() => TestHome.Click(launcher, "JOGAR AGORA")));
                }
            }
            Assert.Contains("Falha na verificação: Arquivo obrigatório ausente: samp.dll", File.ReadAllText(Path.Combine(TestHome.Settings, "pc-launcher.log")));
            // A refused play is logged but saves no ini.
            Assert.False(File.Exists(Path.Combine(TestHome.Settings, "pc-launcher.ini")));
        }
    }
}
