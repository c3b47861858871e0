using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GalreTo.Tests
{
    public class ComponentInstallerTests : IDisposable
    {
        // The test App.config points ComponentManifestUrl at this port.
        const int Port = 18431;
        readonly string served = Path.Combine(TestHome.Home, "served");

        public ComponentInstallerTests()
        {
            TestHome.Reset();
            if (Directory.Exists(served)) Directory.Delete(served, true);
        }

        public void Dispose()
        {
            TestHome.Reset();
        }

        Process Serve(string manifest)
        {
            Directory.CreateDirectory(served);
            File.WriteAllText(Path.Combine(served, "pc-components.txt"), manifest);
            return TestHome.Serve(Port, "python3", "-m http.server --bind 127.0.0.1 " + Port, served);
        }

        [Fact]
        public void InstallFromTheLauncherFillsTheDesktopClientAndSavesIt()
        {
            TestHome.MakeZip(Path.Combine(served, "pacotes", "cliente.zip"), "samp.exe", "gta_sa.exe", "samp.dll", "data/gta.dat");
            TestHome.MakeZip(Path.Combine(served, "pacotes", "voip.zip"), "sampvoice.asi");
            Directory.CreateDirectory(TestHome.GameFolder);
            File.WriteAllText(Path.Combine(TestHome.GameFolder, "samp.dll"), "old");
            using (Process server = Serve("# PC\n\nCLIENTE|pacotes/cliente.zip\nVOIP|http://127.0.0.1:" + Port + "/pacotes/voip.zip\n"))
            using (LauncherForm launcher = new LauncherForm())
            {
                try
                {
                    Assert.Equal(new[] { "Cliente PC atualizado. Agora clique em JOGAR AGORA." }, TestHome.AnswerDialogs(() => TestHome.Click(launcher, "INSTALAR / ATUALIZAR PC")));
                }
                finally
                {
                    server.Kill();
                }
                Assert.Equal("✓ CLIENTE PC PRONTO\r\n" + TestHome.GameFolder, TestHome.Get<Label>(launcher, "pathLabel").Text);
                Assert.Equal("DATA liberada / VOIP instalado", TestHome.Get<Label>(launcher, "installStatusLabel").Text);
            }
            Assert.Equal("data/gta.dat", File.ReadAllText(Path.Combine(TestHome.GameFolder, "data", "gta.dat")));
            Assert.Equal("samp.dll", File.ReadAllText(Path.Combine(TestHome.GameFolder, "samp.dll")));
            Assert.True(File.Exists(Path.Combine(TestHome.Settings, "downloads", "VOIP.zip")));
            Assert.Equal(new[] { "nickname=Player", "samp=" + Path.Combine(TestHome.GameFolder, "samp.exe") }, File.ReadAllLines(Path.Combine(TestHome.Settings, "pc-launcher.ini")));
        }

        [Fact]
        public void FailuresStayInTheDialogAndLeaveNoPath()
        {
            Assert.Contains("Erro ao baixar a lista de componentes", Install());

            TestHome.MakeZip(Path.Combine(served, "cliente.zip"), "samp.exe", "samp.dll");
            File.WriteAllText(Path.Combine(served, "quebrado.zip"), "not a zip");
            TestHome.MakeZip(Path.Combine(served, "fora.zip"), "../fora.txt");
            using (Process server = Serve("CLIENTE|cliente.zip\n"))
            {
                try
                {
                    Assert.Contains("gta_sa.exe", Install());
                    File.WriteAllText(Path.Combine(served, "pc-components.txt"), "# nada\n");
                    Assert.Contains("nenhum componente", Install());
                    File.WriteAllText(Path.Combine(served, "pc-components.txt"), "CLIENTE|quebrado.zip\n");
                    Assert.Contains("Erro ao instalar CLIENTE", Install());
                    File.WriteAllText(Path.Combine(served, "pc-components.txt"), "FORA|fora.zip\n");
                    Assert.Contains("Erro ao instalar FORA: arquivo fora da pasta do cliente", Install());
                    Assert.False(File.Exists(Path.Combine(TestHome.GameFolder, "..", "fora.txt")));
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        // Shows the dialog as the launcher does and closes it once its status line turns to an error.
        static string Install()
        {
            using (ComponentInstallerForm form = new ComponentInstallerForm("http://127.0.0.1:" + Port + "/pc-components.txt", TestHome.Home, TestHome.Settings, null))
            using (Timer timer = new Timer())
            {
                Label status = TestHome.Get<Label>(form, "status");
                timer.Interval = 100;
                timer.Tick += delegate { if (status.ForeColor != System.Drawing.Color.White) form.Close(); };
                timer.Start();
                Assert.NotEqual(DialogResult.OK, form.ShowDialog());
                Assert.Null(form.InstalledSampPath);
                return status.Text;
            }
        }
    }
}
