/*
 * One test for each job in shared/JOBS.md, then the rules they rest on. The self-test runs the program
 * as a process; the rest drive RadioForm in this process on its own UI thread, with the station
 * stand-in served and the data folder in a temporary folder, pressing its own buttons and tray items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveBex.Tests
{
    /// <summary>Serves the station stand-in while the tests run.</summary>
    public sealed class StationFixture : IDisposable
    {
        private readonly Process station = Process.Start("python3", JobTests.Root + "/stubs/station/station.py 8443");

        public StationFixture()
        {
            JobTests.Until(() => { try { new TcpClient("127.0.0.1", 8443).Close(); return true; } catch (SocketException) { return false; } });
        }

        public void Dispose() => station.Kill();
    }

    public sealed class JobTests : IClassFixture<StationFixture>, IDisposable
    {
        private const string Station = "https://radio.station.example/";
        private const string Map = "--host-resolver-rules=\"MAP radio.station.example 127.0.0.1:8443\" --ignore-certificate-errors";
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string Settings;
        private static readonly Control Host = StartUiThread();
        private RadioForm form;

        static JobTests()
        {
            if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null) throw new InvalidOperationException("Set XDG_DATA_HOME to a temporary folder, as the README's test command does.");
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", Map);
            Directory.CreateDirectory(Program.Data);
            Settings = Path.Combine(Program.Data, "settings.json");
        }

        public JobTests() { File.Delete(Settings); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            if (form != null && !Closed) Tray("Quit radio");
        }

        private WebView2 Web => (WebView2)form.Controls[0];
        private Button Bar(int index) => (Button)form.Controls[1].Controls[index];
        private static T Ui<T>(Func<T> read) => (T)Host.Invoke(read);
        private static void Ui(Action act) => Host.Invoke(act);
        private bool Closed => Ui(() => form.IsDisposed);
        private string Script(string script) => Ui(() => Web.CoreWebView2.ExecuteScriptAsync(script)).Result;
        private bool Compact => Script("document.querySelector('.radio-home').classList.contains('is-compact')") == "true";
        private Dictionary<string, object> Saved => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Settings));
        private void Tray(string item) => Ui(() => ((ToolStripMenuItem)((NotifyIcon)typeof(RadioForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item)).PerformClick());
        private Form Dialog => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form));

        internal static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// One UI thread with its message loop serves every form: Mono's WinForms posts awaited
        /// continuations to the first UI thread it saw.
        /// </summary>
        private static Control StartUiThread()
        {
            Control host = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread ui = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            return host;
        }

        /// <summary>Shows a RadioForm on the UI thread, and unless told not to, waits for the station's page.</summary>
        private void Open(bool waitForPage = true)
        {
            Ui(() => form = new RadioForm(false));
            Host.BeginInvoke((Action)form.Show);
            if (waitForPage) Until(() => Ui(() => Web.CoreWebView2?.Source ?? "").StartsWith(Station) && Script("!!document.querySelector('.radio-play')") == "true");
        }

        private static int Run(string file, string arguments, string browserFolder = null, string browserArguments = Map)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            start.EnvironmentVariables["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] = browserArguments;
            if (browserFolder != null) start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = browserFolder;
            using (Process run = Process.Start(start)) { Assert.True(run.WaitForExit(90000)); return run.ExitCode; }
        }

        private static string BrokenBrowserFolder()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Program.Data, "broken")).FullName;
            File.Copy("/bin/true", Path.Combine(folder, "chromium"), true);
            return folder;
        }

        [Fact]
        public void OpenThePlayer()
        {
            Open();
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            Assert.Equal(new Rectangle((screen.Width - 1000) / 2, (screen.Height - 730) / 2, 1000, 730), Ui(() => form.Bounds));
            Assert.Equal("TellaZo Radio Mini Pin Stop Hide", Ui(() => form.Text + " " + string.Join(" ", form.Controls[1].Controls.Cast<Control>().Select(c => c.Text))));
            Assert.Equal(Station + "?source=windows", Ui(() => Web.CoreWebView2.Source));
        }

        [Fact]
        public void RememberTheWindowInCompactModeWithItsFullBounds()
        {
            Open();
            Ui(() => form.Bounds = new Rectangle(100, 120, 800, 600));
            Ui(() => Bar(1).PerformClick());
            Ui(() => Bar(0).PerformClick());
            Tray("Quit radio");
            Until(() => Closed);
            Assert.Equal(800, Saved["Width"]);
            Open();
            Assert.Equal(Station + "?compact=1&source=windows", Ui(() => Web.CoreWebView2.Source));
            Until(() => Compact && Ui(() => form.Size) == new Size(440, 470));
            Assert.True(Ui(() => form.TopMost));
            Ui(() => Bar(0).PerformClick());
            Assert.Equal(new Rectangle(100, 120, 800, 600), Ui(() => form.Bounds));
        }

        [Fact]
        public void RestoringSettingsClampsTheSizeKeepsOnlyOnScreenPositionsAndIgnoresAMalformedFile()
        {
            foreach (var saved in new[] { new { Text = "{\"Width\":2000,\"Height\":100,\"Left\":40,\"Top\":50,\"Pin\":true}", Size = new Size(1800, 380), Manual = true },
                                           new { Text = "{\"Width\":200,\"Height\":5000,\"Left\":5000,\"Top\":5000}", Size = new Size(340, 1200), Manual = false },
                                           new { Text = "not json", Size = new Size(1000, 730), Manual = false } })
            {
                File.WriteAllText(Settings, saved.Text);
                using (RadioForm restored = new RadioForm(false))
                {
                    Assert.Equal(saved.Size, restored.Size);
                    Assert.Equal(saved.Manual ? FormStartPosition.Manual : FormStartPosition.CenterScreen, restored.StartPosition);
                    Assert.Equal(saved.Manual, restored.TopMost);
                    if (saved.Manual) Assert.Equal(new Point(40, 50), restored.Location);
                }
            }
        }

        [Fact]
        public void MiniPlayer()
        {
            Open();
            Rectangle full = Ui(() => form.Bounds);
            Ui(() => Bar(0).PerformClick());
            Assert.Equal(new Size(440, 470), Ui(() => form.Size));
            Assert.Equal("Full", Ui(() => Bar(0).Text));
            Until(() => Compact);
            Tray("Mini player");
            Assert.Equal(full, Ui(() => form.Bounds));
            Until(() => !Compact);
            Assert.Equal(false, Saved["Compact"]);
        }

        [Fact]
        public void AlwaysOnTop()
        {
            Open();
            Ui(() => Bar(1).PerformClick());
            Assert.True(Ui(() => form.TopMost) && Ui(() => Bar(1).Text) == "Unpin" && (bool)Saved["Pin"]);
            Tray("Always on top");
            Assert.True(!Ui(() => form.TopMost) && Ui(() => Bar(1).Text) == "Pin" && !(bool)Saved["Pin"]);
        }

        [Fact]
        public void PlayAndStop()
        {
            Open();
            Ui(() => Bar(3).PerformClick());
            Tray("Play");
            Assert.True(Ui(() => form.Visible));
            Until(() => Script("document.querySelector('.radio-status').textContent") == "\"Playing\"");
            Ui(() => Bar(2).PerformClick());
            Until(() => Script("document.querySelector('.radio-status').textContent") == "\"Stopped\"");
        }

        [Fact]
        public void HideToTheTrayOnClose()
        {
            Open();
            Ui(() => form.Close());
            Assert.True(!Ui(() => form.Visible) && !Ui(() => form.ShowInTaskbar) && File.Exists(Settings));
            Tray("Open radio");
            Assert.True(Ui(() => form.Visible) && Ui(() => form.ShowInTaskbar));
        }

        [Fact]
        public void QuitSavesAndEndsTheBrowser()
        {
            Open();
            Tray("Quit radio");
            Until(() => Closed);
            Assert.True(File.Exists(Settings));
            Until(() => Run("pgrep", "-f \"" + Program.Data + "\"") == 1);
        }

        [Fact]
        public void LinksToOtherHostsAndPopUpsLeaveTheViewOnTheStation()
        {
            Open();
            List<string> handled = new List<string>();
            Ui(() => Web.CoreWebView2.NavigationStarting += (s, e) => handled.Add(e.Uri + " cancelled " + e.Cancel));
            Ui(() => Web.CoreWebView2.NewWindowRequested += (s, e) => handled.Add(e.Uri + " handled " + e.Handled));
            Script("document.querySelector('a[href*=news]').click(); document.querySelector('a[target]').click()");
            Until(() => handled.Count == 2);
            Assert.Equal(new[] { "https://news.example.org/ cancelled True", Station + "?source=popup handled True" }, handled.OrderBy(h => h));
            Assert.Equal(Station + "?source=windows", Ui(() => Web.CoreWebView2.Source));
        }

        [Fact]
        public void OnlyTheStationRootLoadsInTheView()
        {
            Open();
            List<string> seen = new List<string>();
            Ui(() => Web.CoreWebView2.NavigationStarting += (s, e) => seen.Add(e.Uri + (e.Cancel ? " cancelled" : "")));
            string[] uris = { "https://other.example/", "https://radio.station.example:8443/", "https://radio.station.example/schedule", "http://radio.station.example/", Station + "?source=test" };
            foreach (string uri in uris)
            {
                int count = Ui(() => seen.Count);
                Ui(() => Web.CoreWebView2.Navigate(uri));
                Until(() => Ui(() => seen.Count) > count);
            }
            Assert.Equal(uris.Take(4).Select(uri => uri + " cancelled").Concat(uris.Skip(4)), seen);
            Until(() => Ui(() => Web.CoreWebView2.Source) == Station + "?source=test");
        }

        [Fact]
        public void SelfTest()
        {
            Assert.Equal(0, Run(Root + "/stubs/start", "--smoke-test"));
            Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Program.Data, "smoke-test.json")));
            Assert.True((bool)result["navigation"]);
            Assert.Equal("true", result["compact"]);
            Assert.False(File.Exists(Settings));
        }

        [Fact]
        public void SelfTestExitCodes()
        {
            string exe = typeof(RadioForm).Assembly.Location;
            Assert.Equal(2, Run("mono", exe + " --smoke-test", browserArguments: ""));
            Assert.Equal(4, Run("mono", exe + " --smoke-test", Directory.CreateDirectory(Path.Combine(Program.Data, "empty")).FullName));
            Assert.Equal(5, Run("mono", exe + " --smoke-test", BrokenBrowserFolder()));
        }

        [Fact]
        public void NoBrowserRuntimeOffersTheDownloadAndCloses()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", Directory.CreateDirectory(Path.Combine(Program.Data, "empty")).FullName);
            Open(false);
            Until(() => Dialog != null);
            Ui(() => Dialog.DialogResult = DialogResult.Yes);
            Until(() => Closed);
        }

        [Fact]
        public void FailuresWhileRunningAreReported()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", BrokenBrowserFolder());
            Open(false);
            Until(() => Dialog != null);
            Ui(() => Dialog.DialogResult = DialogResult.OK);
            Until(() => Closed);
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            Open();
            Run("pkill", "-f -- --type=renderer");
            Until(() => Dialog != null);
            Ui(() => Dialog.DialogResult = DialogResult.OK);
        }

        [Fact]
        public void TheShowMessageBringsTheRunningCopyBack()
        {
            Open();
            Ui(() => Bar(3).PerformClick());
            Ui(() => typeof(RadioForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { Message.Create(form.Handle, Program.ShowMessage, IntPtr.Zero, IntPtr.Zero) }));
            Assert.True(Ui(() => form.Visible));
        }
    }
}
