using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalreTo.Tests
{
    // The scratch home the tests run in (test.runsettings sets HOME), the stand-in game
    // from stubs/build/game, and ways to drive the launcher's forms and dialogs.
    static class TestHome
    {
        /// <summary>
        /// Non-public members are included so tests can reach private fields and On* methods.
        /// </summary>
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Every test shares this HOME, the SAMP registry key and the gta_sa process name, which is
        /// why parallel runs are turned off above.
        /// </summary>
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static readonly string Settings = Path.Combine(Home, ".config", "ZalveVan");
        public static readonly string GameFolder = Path.Combine(Home, "Desktop", "jogos", "GTA FULL");
        public static readonly string ChatLog = Path.Combine(Home, "GTA San Andreas User Files", "SAMP", "chatlog.txt");

        public static string Stubs
        {
            get
            {
                // Walks up from the test output folder until a folder holding stubs is found.
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
                return Path.Combine(folder, "stubs");
            }
        }

        // A home with no client, no settings and no game running.
        public static void Reset()
        {
            KillGame();
            foreach (string folder in new[] { Settings, Path.Combine(Home, "Desktop"), Path.GetDirectoryName(Path.GetDirectoryName(ChatLog)) })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // false means an absent key is not an error.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\SAMP", false);
        }

        // Copies the stand-in game folder (samp.exe, gta_sa.exe, samp.dll) and returns its samp.exe.
        public static string InstallGame(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "build", "game")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            return Path.Combine(folder, "samp.exe");
        }

        public static Process StartGame(string folder, params string[] values)
        {
            string samp = InstallGame(folder);
            File.WriteAllLines(Path.Combine(folder, "gta_sa.values"), values);
            // samp.exe exits after starting gta_sa separately, so gta_sa is then polled for on its
            // own.
            Process.Start(new ProcessStartInfo(samp, "203.0.113.10:7777") { UseShellExecute = false }).WaitForExit();
            return WaitFor(() => Process.GetProcessesByName("gta_sa").FirstOrDefault(), "gta_sa to start");
        }

        public static void KillGame()
        {
            foreach (Process game in Process.GetProcessesByName("gta_sa")) game.Kill();
            WaitFor(() => Process.GetProcessesByName("gta_sa").Length == 0, "gta_sa to end");
        }

        // The two HUD-enabled bytes as the stand-in game last logged them ("1 1" at start).
        public static string HudBytes(string folder)
        {
            string[] lines = File.ReadAllLines(Path.Combine(folder, "gta_sa.hud.log"));
            // Only the last logged line is the current state.
            return lines[lines.Length - 1].Substring("hud=".Length);
        }

        // A zip in folder whose entries hold their own names.
        public static void MakeZip(string zip, params string[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (string entry in entries)
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(entry);
        }

        public static Process Serve(int port, string fileName, string arguments, string folder)
        {
            Process server = Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Polls TCP connects until the server listens. A refused connection means keep
            // waiting.
            WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, "port " + port);
            return server;
        }

        // Pumps the forms' messages until found gives a value.
        public static T WaitFor<T>(Func<T> found, string what)
        {
            // Waits up to 20 seconds. A default value (null, false or 0) means keep waiting, so a
            // Func<bool> waits for true.
            DateTime limit = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < limit)
            {
                T value = found();
                if (!EqualityComparer<T>.Default.Equals(value, default(T))) return value;
                // Pumps messages so the forms' timers and handlers run on this same thread while
                // waiting.
                Application.DoEvents();
                Thread.Sleep(50);
            }
            throw new TimeoutException("waited for " + what);
        }

        public static T Get<T>(object owner, string member)
        {
            // Reads fields only. GetField does not see private fields declared on a base class.
            return (T)owner.GetType().GetField(member, Members).GetValue(owner);
        }

        public static object Call(object owner, string method, params object[] arguments)
        {
            return owner.GetType().GetMethod(method, Members).Invoke(owner, arguments);
        }

        public static Control Find(Control root, string text)
        {
            foreach (Control child in root.Controls)
            {
                // Matches only a RoundedButton with exactly this text, searching depth first.
                // Labels or other buttons with the same text are passed over.
                if (child is RoundedButton && child.Text == text) return child;
                Control found = Find(child, text);
                if (found != null) return found;
            }
            return null;
        }

        public static void Click(Control root, string text)
        {
            Control button = Find(root, text);
            Assert.True(button != null, text + " is not on the screen");
            // Raises Click by calling OnClick directly, which also works for controls without
            // PerformClick.
            typeof(Control).GetMethod("OnClick", Members).Invoke(button, new object[] { EventArgs.Empty });
        }

        // Runs action while answering every dialog it opens: a message box is closed and its text
        // kept; the file dialog gets the file name given (or is cancelled without one).
        public static List<string> AnswerDialogs(Action action, string fileName = null)
        {
            // The timer ticks on the UI thread inside a modal dialog's own loop, so a dialog
            // opened by action can be answered while action is still blocked.
            List<string> messages = new List<string>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                timer.Interval = 150;
                timer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        // A message box is recognised by having a msgbox_text field.
                        FieldInfo text = dialog.GetType().GetField("msgbox_text", Members);
                        if (text != null)
                        {
                            messages.Add((string)text.GetValue(dialog));
                            dialog.Close();
                        }
                        else if (dialog.Text == "Selecione o samp.exe do seu GTA")
                        {
                            Control[] controls = All(dialog).ToArray();
                            if (fileName == null)
                            {
                                ((Button)dialog.CancelButton).PerformClick();
                                // With no file name given, the dialog is cancelled and the rest of
                                // the open forms are still checked.
                                continue;
                            }
                            // The file name box is the plain editable ComboBox, excluding
                            // subclasses.
                            controls.OfType<ComboBox>().First(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                            ((Button)dialog.AcceptButton).PerformClick();
                        }
                    }
                };
                timer.Start();
                action();
            }
            return messages;
        }

        static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }
    }
}
