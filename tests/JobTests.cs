/*
 * One test a job of shared/JOBS.md, then the rules they rest on. The self-test runs the program as a
 * process; the rest show RadioForm in this process, with the station stand-in served, and press its
 * own buttons and tray items. Run with XDG_DATA_HOME set to a temporary folder.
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
using Json = System.Collections.Generic.Dictionary<string, object>;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveBex.Tests
{
    /// <summary>
    /// The test class shares one station server, started on port 8443 before the first test and
    /// killed after the last; the constructor returns only once the port accepts a TCP connection.
    /// </summary>
    public sealed class StationFixture : IDisposable
    {
        private readonly Process station = Process.Start("python3", JobTests.Root + "/stubs/station/station.py 8443");

        /// <summary>
        /// Until allows about 15 seconds for the server to listen; each refused connection is a
        /// SocketException and means "try again".
        /// </summary>
        public StationFixture() { JobTests.Until(() => { try { new TcpClient("127.0.0.1", 8443).Close(); return true; } catch (SocketException) { return false; } }); }

        public void Dispose() => station.Kill();
    }

    public sealed class JobTests : IClassFixture<StationFixture>, IDisposable
    {
        private const string Station = "https://radio.station.example/";
        /// <summary>
        /// Chromium resolves the station's host to the local server on 8443 and accepts its
        /// certificate, so the https Station address loads without a real network.
        /// </summary>
        private const string Map = "--host-resolver-rules=\"MAP radio.station.example 127.0.0.1:8443\" --ignore-certificate-errors";
        /// <summary>
        /// The repository root is taken as four folders above the test assembly's folder; the
        /// station script and the start script are found from it.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string Settings;
        private static readonly Control Host = StartUiThread();
        private RadioForm form;

        static JobTests()
        {
            // Without the variable every test in the class fails at type initialisation, before
            // any settings are written.
            if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null) throw new InvalidOperationException("Set XDG_DATA_HOME to a temporary folder.");
            // The browser in this process starts through CoreWebView2.StartAsync, which appends
            // this variable to its arguments, so the in-process forms reach the local station too.
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", Map);
            Directory.CreateDirectory(Program.Data);
            Settings = Path.Combine(Program.Data, "settings.json");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so each starts with no saved settings;
        /// File.Delete does nothing when the file is missing.
        /// </summary>
        public JobTests() { File.Delete(Settings); }

        public void Dispose()
        {
            // A test that pointed the browser at a fake folder must not leave it set for the next
            // one.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            // Quitting from the tray closes the form and, through it, the browser; a form that is
            // already disposed is skipped.
            if (form != null && !Closed) Tray("Quit radio");
        }

        private WebView2 Web => (WebView2)form.Controls[0];
        /// <summary>
        /// Bar buttons by index, as OpenThePlayer's captions show: 0 is Mini (Full in compact
        /// mode), 1 is Pin (Unpin when pinned), 2 is Stop and 3 is Hide.
        /// </summary>
        private Button Bar(int index) => (Button)form.Controls[1].Controls[index];
        private NotifyIcon TrayIcon => (NotifyIcon)typeof(RadioForm).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        private void Tray(string item) => Ui(() => TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick());
        /// <summary>
        /// Host.Invoke runs the delegate on the UI thread and blocks the test thread until it
        /// returns.
        /// </summary>
        private static T Ui<T>(Func<T> read) => (T)Host.Invoke(read);
        private static void Ui(Action act) => Host.Invoke(act);
        private bool Closed => Ui(() => form.IsDisposed);
        /// <summary>
        /// The task is started on the UI thread but waited on here, after Invoke has released that
        /// thread, so its continuations can run there. The result is JSON text: true comes back as
        /// "true" and a string keeps its quotes, as in "\"Playing\"".
        /// </summary>
        private string Script(string script) => Ui(() => Web.CoreWebView2.ExecuteScriptAsync(script)).Result;
        private bool Compact => Script("document.querySelector('.radio-home').classList.contains('is-compact')") == "true";
        private static Json Read(string file) => new JavaScriptSerializer().Deserialize<Json>(File.ReadAllText(Path.Combine(Program.Data, file)));

        internal static void Until(Func<bool> condition)
        {
            // Up to 150 tries 100 ms apart, then one last check that is asserted, so a condition
            // that turns true on the final try still passes.
            for (int i = 0; i < 150 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        // One UI thread serves every form: Mono's WinForms posts awaited continuations to the first.
        private static Control StartUiThread()
        {
            // The host control gets its handle on the new thread before ready is set, so the first
            // Invoke has a handle to post to; the thread is a background one and does not keep the
            // run alive.
            Control host = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread ui = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            return host;
        }

        private void Open(bool waitForPage = true)
        {
            Ui(() => form = new RadioForm(false));
            Host.BeginInvoke((Action)form.Show);
            // The page counts as loaded once the view's Source is on the station and the player's
            // play element exists in it.
            if (waitForPage) Until(() => Ui(() => Web.CoreWebView2?.Source ?? "").StartsWith(Station) && Script("!!document.querySelector('.radio-play')") == "true");
        }

        private void Answer(DialogResult result)
        {
            // The dialog is the second open form; setting DialogResult on it closes it with that
            // answer.
            Until(() => Ui(() => Application.OpenForms.Count) > 1);
            Ui(() => Application.OpenForms.Cast<Form>().First(f => f != form).DialogResult = result);
        }

        /// <summary>
        /// The child always gets the additional browser arguments, the host mapping by default, so
        /// passing an empty string leaves the station unreachable for it; a run that takes over 90
        /// seconds fails the test.
        /// </summary>
        private static int Run(string file, string arguments, string browserFolder = null, string browserArguments = Map)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            start.EnvironmentVariables["WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"] = browserArguments;
            if (browserFolder != null) start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = browserFolder;
            using (Process run = Process.Start(start)) { Assert.True(run.WaitForExit(90000)); return run.ExitCode; }
        }

        private static string BrowserFolder(string name, bool broken)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Program.Data, name)).FullName;
            // /bin/true exits at once without output, so a chromium file exists but DevTools never
            // opens, and StartAsync fails when stderr ends.
            if (broken) File.Copy("/bin/true", Path.Combine(folder, "chromium"), true);
            return folder;
        }

        [Fact]
        public void OpenThePlayer()
        {
            Open();
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            // The form is centered at 1000 by 730 in the working area: on 1920 by 1040 that is
            // (460, 155).
            Assert.Equal(new Rectangle((screen.Width - 1000) / 2, (screen.Height - 730) / 2, 1000, 730), Ui(() => form.Bounds));
            Assert.Equal("TellaZo Radio Mini Pin Stop Hide", Ui(() => form.Text + " " + string.Join(" ", form.Controls[1].Controls.Cast<Control>().Select(c => c.Text))));
            Assert.True(Ui(() => TrayIcon.Visible));
            Assert.Equal(Station + "?source=windows", Ui(() => Web.CoreWebView2.Source));
        }

        [Fact]
        public void RememberTheWindowInCompactModeWithItsFullBounds()
        {
            File.WriteAllText(Settings, "{\"Compact\":true}");
            Open();
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            // The saved Compact flag opens the form in compact mode, so this click goes to full
            // size, at the centered default position because no bounds were saved.
            Ui(() => Bar(0).PerformClick());
            Assert.Equal(new Point((screen.Width - 1000) / 2, (screen.Height - 730) / 2), Ui(() => form.Location));
            Ui(() => form.Bounds = new Rectangle(100, 120, 800, 600));
            Ui(() => Bar(1).PerformClick());
            Ui(() => Bar(0).PerformClick());
            Tray("Quit radio");
            Until(() => Closed);
            // Width is 800, the full-size width set before compact mode, not the compact 440.
            Assert.Equal(800, Read("settings.json")["Width"]);
            Open();
            Assert.Equal(Station + "?compact=1&source=windows", Ui(() => Web.CoreWebView2.Source));
            Until(() => Compact && Ui(() => form.Size) == new Size(440, 470));
            Assert.True(Ui(() => form.TopMost));
            Ui(() => Bar(0).PerformClick());
            // Leaving compact mode puts back the full bounds saved before it, across the restart.
            Assert.Equal(new Rectangle(100, 120, 800, 600), Ui(() => form.Bounds));
        }

        [Fact]
        public void RestoringSettingsClampsTheSizeKeepsOnlyOnScreenPositionsAndIgnoresAMalformedFile()
        {
            Func<string, string> restore = text =>
            {
                File.WriteAllText(Settings, text);
                using (RadioForm restored = new RadioForm(false)) return restored.Size + " " + restored.StartPosition + " " + restored.Location + " " + restored.TopMost;
            };
            // Width 2000 is clamped to 1800 and height 100 to 380; the on-screen position (40, 50)
            // is kept with Manual placement and Pin makes the form TopMost.
            Assert.Equal("{Width=1800, Height=380} Manual {X=40,Y=50} True", restore("{\"Width\":2000,\"Height\":100,\"Left\":40,\"Top\":50,\"Pin\":true}"));
            // Width 200 becomes 340 and height 5000 becomes 1200, while the off-screen position
            // (5000, 5000) is dropped in favour of CenterScreen.
            Assert.StartsWith("{Width=340, Height=1200} CenterScreen", restore("{\"Width\":200,\"Height\":5000,\"Left\":5000,\"Top\":5000}"));
            // Text that is not JSON gives the default 1000 by 730 centered size.
            Assert.StartsWith("{Width=1000, Height=730} CenterScreen", restore("not json"));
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
            // Leaving compact mode through the tray saves the settings at once, before any quit.
            Assert.Equal(false, Read("settings.json")["Compact"]);
        }

        [Fact]
        public void AlwaysOnTop()
        {
            Open();
            Ui(() => Bar(1).PerformClick());
            // The Pin button and the tray item switch the same state, and each switch is written
            // to the settings file straight away.
            Assert.True(Ui(() => form.TopMost) && Ui(() => Bar(1).Text) == "Unpin" && (bool)Read("settings.json")["Pin"]);
            Tray("Always on top");
            Assert.True(!Ui(() => form.TopMost) && Ui(() => Bar(1).Text) == "Pin" && !(bool)Read("settings.json")["Pin"]);
        }

        [Fact]
        public void PlayAndStop()
        {
            Open();
            // Hide first, so Play from the tray must also show the form again.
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
            // Closing hides the form to the tray and writes the settings instead of ending the
            // form.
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
            // pgrep exits with 1 when no process's command line holds the data folder, so this
            // waits until none is left.
            Until(() => Run("pgrep", "-f \"" + Program.Data + "\"") == 1);
        }

        [Fact]
        public void OnlyTheStationRootLoadsInTheViewAndPopUpsGoOut()
        {
            Open();
            List<string> seen = new List<string>();
            Ui(() => Web.CoreWebView2.NavigationStarting += (s, e) => seen.Add(e.Uri + (e.Cancel ? " cancelled" : "")));
            Ui(() => Web.CoreWebView2.NewWindowRequested += (s, e) => seen.Add(e.Uri + (e.Handled ? " handled" : "")));
            // In order: another site, a pop-up on the station, the station on another port,
            // another path, plain http, and the station root with a query; each step waits until a
            // handler has recorded it.
            foreach (string go in new[] { "location='https://other.example/'", "void window.open('/?source=popup')", "location='https://radio.station.example:8443/'", "location='/schedule'", "location='http://radio.station.example/'", "location='/?source=test'" })
            {
                int count = Ui(() => seen.Count);
                Script(go);
                Until(() => Ui(() => seen.Count) > count);
            }
            // Only the https station root, with any query, may load; the pop-up is handled rather
            // than opened in the view.
            Assert.Equal(new[] { "https://other.example/ cancelled", Station + "?source=popup handled", "https://radio.station.example:8443/ cancelled", Station + "schedule cancelled", "http://radio.station.example/ cancelled", Station + "?source=test" }, seen);
            Until(() => Ui(() => Web.CoreWebView2.Source) == Station + "?source=test");
        }

        [Fact]
        public void SelfTest()
        {
            Assert.Equal(0, Run(Root + "/stubs/start", "--smoke-test"));
            Json result = Read("smoke-test.json");
            Assert.True((bool)result["navigation"] && (string)result["compact"] == "true");
            // The self-test leaves a qa-web-profile folder behind but writes no settings file.
            Assert.True(Directory.Exists(Path.Combine(Program.Data, "qa-web-profile")) && !File.Exists(Settings));
        }

        [Fact]
        public void SelfTestExitCodes()
        {
            string exe = typeof(RadioForm).Assembly.Location + " --smoke-test";
            // Empty browser arguments drop the host mapping, so the station cannot be reached; the
            // empty folder has no chromium, and the broken one holds /bin/true.
            Assert.Equal(2, Run("mono", exe, browserArguments: ""));
            Assert.Equal(4, Run("mono", exe, BrowserFolder("empty", false)));
            Assert.Equal(5, Run("mono", exe, BrowserFolder("broken", true)));
        }

        [Fact]
        public void NoBrowserRuntimeOffersTheDownloadAndCloses()
        {
            // Set in this process, where CoreWebView2Environment.Browser reads it, so the form
            // looks for chromium in an empty folder.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", BrowserFolder("empty", false));
            Open(false);
            Answer(DialogResult.Yes);
            Until(() => Closed);
        }

        [Fact]
        public void FailuresWhileRunningAreReported()
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", BrowserFolder("broken", true));
            Open(false);
            Answer(DialogResult.OK);
            Until(() => Closed);
            // Cleared before the second open so the real browser is used.
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
            Open();
            // Killing Chromium's renderer processes crashes the page; the "--" keeps pkill from
            // reading the pattern as an option.
            Run("pkill", "-f -- --type=renderer");
            Answer(DialogResult.OK);
        }

        [Fact]
        public void TheShowMessageBringsTheRunningCopyBack()
        {
            Open();
            Ui(() => Bar(3).PerformClick());
            // Calls the form's private WndProc directly with Program.ShowMessage, on the UI thread
            // where its handle lives, while the form is hidden.
            Ui(() => typeof(RadioForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { Message.Create(form.Handle, Program.ShowMessage, IntPtr.Zero, IntPtr.Zero) }));
            Assert.True(Ui(() => form.Visible));
        }
    }
}
