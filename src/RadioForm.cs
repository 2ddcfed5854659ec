/*
 * Hosts the station's web player in a WebView2 control, inside a window with a button bar and a
 * tray menu, and saves window size, position, pin and compact state to a JSON settings file. The
 * constructor restores saved preferences and wires up controls and events, but browser setup waits
 * until the form is shown, in Initialize. Buttons and menu items reach the page only through
 * SendCommand, which checks the current page and the action before dispatching a DOM event. A user
 * close only hides the window to the tray. In smoke mode the form loads the page, probes it,
 * writes a result file and exit code, and then closes itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using WinForms = Microsoft.Web.WebView2.WinForms;

namespace SyveBex
{
    internal sealed class RadioForm : Form
    {
        private const string Origin = "https://radio.station.example/";
        private readonly WinForms.WebView2 web;
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly FlowLayoutPanel bar;
        private readonly Button mini = new Button();
        private readonly Button pin = new Button();
        /// <summary>
        /// True for the unattended self-test: no tray icon, no dialogs, no saving, and a separate
        /// browser profile.
        /// </summary>
        private readonly bool smoke;
        /// <summary>
        /// Set just before Close() when the window must really close; otherwise FormClosing turns a
        /// user close into a hide.
        /// </summary>
        private bool quitting;
        /// <summary>
        /// Makes the tray balloon appear at most once per run.
        /// </summary>
        private bool hiddenNotice;
        private Preferences preferences = new Preferences();
        /// <summary>
        /// Window bounds from before mini mode was entered; they are restored on leaving mini mode
        /// and saved instead of the compact bounds.
        /// </summary>
        private Rectangle fullBounds;
        private readonly string settings;

        public RadioForm(bool smokeTest)
        {
            smoke = smokeTest;
            Text = "TellaZo Radio";
            BackColor = Color.FromArgb(8, 2, 2); ForeColor = Color.White;
            MinimumSize = new Size(340, 380);
            settings = Path.Combine(Program.Data, "settings.json");
            // A missing, unreadable or malformed file leaves the default Preferences in place.
            try { if (File.Exists(settings)) preferences = new JavaScriptSerializer().Deserialize<Preferences>(File.ReadAllText(settings)); }
            catch { }
            // Clamps the saved size to 340..1800 by 380..1200, so a saved width of 2000 becomes
            // 1800 and a width of 200 becomes 340.
            Size = new Size(Math.Max(340, Math.Min(1800, preferences.Width)), Math.Max(380, Math.Min(1200, preferences.Height)));
            StartPosition = FormStartPosition.CenterScreen;
            // The saved position is used only when Left is non-negative and the rectangle overlaps
            // some screen's working area; otherwise the window stays centered.
            if (preferences.Left >= 0 && Screen.AllScreens.Length > 0)
            {
                Rectangle bounds = new Rectangle(preferences.Left, preferences.Top, Width, Height);
                foreach (Screen screen in Screen.AllScreens)
                    if (screen.WorkingArea.IntersectsWith(bounds)) { StartPosition = FormStartPosition.Manual; Location = bounds.Location; break; }
            }
            TopMost = preferences.Pin;
            // Seeds fullBounds so that Save has the full-size bounds when the window starts
            // already in compact mode; Shown seeds it again once a centred window has its place.
            fullBounds = Bounds;
            string iconFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "radio.ico");
            if (File.Exists(iconFile)) Icon = new Icon(iconFile);

            bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(4), BackColor = Color.FromArgb(24, 10, 7), WrapContents = false };
            AddButton(mini, "Mini", () => ToggleMini());
            AddButton(pin, "Pin", () => { TopMost = !TopMost; UpdateButtons(); Save(); });
            AddButton(new Button(), "Stop", () => Command("stop"));
            AddButton(new Button(), "Hide", () => HideRadio());
            web = new WinForms.WebView2 { Dock = DockStyle.Fill };
            // The fill control is added before the top-docked bar because docking is laid out in
            // reverse z-order, so the bar takes the top strip first and the web view fills what is
            // left.
            Controls.Add(web); Controls.Add(bar);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open radio", null, (s, e) => ShowRadio());
            menu.Items.Add("Play", null, (s, e) => { ShowRadio(); Command("play"); });
            menu.Items.Add("Stop play", null, (s, e) => Command("stop"));
            menu.Items.Add("Mini player", null, (s, e) => { ShowRadio(); ToggleMini(); });
            menu.Items.Add("Always on top", null, (s, e) => { TopMost = !TopMost; UpdateButtons(); Save(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit radio", null, (s, e) => { quitting = true; Close(); });
            tray.Icon = Icon; tray.Text = "TellaZo Radio"; tray.ContextMenuStrip = menu; tray.Visible = !smoke;
            tray.DoubleClick += (s, e) => ShowRadio();
            // Only a user close outside smoke mode with quitting unset is cancelled and hidden;
            // every other close saves and proceeds.
            FormClosing += (s, e) => { if (!quitting && !smoke && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideRadio(); } else Save(); };
            FormClosed += (s, e) => { tray.Visible = false; tray.Dispose(); web.Dispose(); };
            ResizeEnd += (s, e) => Save();
            // Browser setup runs once the window is visible; Initialize catches its own exceptions
            // because this handler is async void.
            Shown += async (s, e) => { fullBounds = Bounds; await Initialize(); };
            UpdateButtons();
        }

        /// <summary>
        /// Styles a button for the bar and routes its Click to the given action.
        /// </summary>
        private void AddButton(Button button, string text, Action click)
        {
            button.Text = text;
            button.AutoSize = true;
            button.Height = 28;
            button.Margin = new Padding(2, 0, 2, 0);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(116, 56, 31);
            button.BackColor = Color.FromArgb(49, 21, 13);
            button.ForeColor = Color.FromArgb(255, 218, 178);
            button.Click += (s, e) => click();
            bar.Controls.Add(button);
        }

        private async Task Initialize()
        {
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // In smoke mode a separate profile folder keeps test cookies and storage apart
                // from the user's.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Program.Data, smoke ? "qa-web-profile" : "web-profile"));
                await web.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = web.CoreWebView2;
                core.Settings.IsPasswordAutosaveEnabled = false;
                core.Settings.IsGeneralAutofillEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsWebMessageEnabled = false;
                // Every permission request from the page is denied without a prompt.
                core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
                core.NavigationStarting += (s, e) =>
                {
                    Uri uri;
                    // Unparsable or non-HTTPS navigations are cancelled outright.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https") { e.Cancel = true; return; }
                    // Only the station's root path on the default port stays in the view; any
                    // other HTTPS address is cancelled and passed to OpenExternal. Only
                    // AbsolutePath is compared, so "/?compact=1" still loads.
                    if (uri.Host != "radio.station.example" || !uri.IsDefaultPort || uri.AbsolutePath != "/") { e.Cancel = true; OpenExternal(uri.AbsoluteUri); }
                };
                // Pop-ups never open inside the app and go to OpenExternal instead.
                core.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
                core.ProcessFailed += (s, e) => { if (!smoke) MessageBox.Show(this, "The radio player needs to reconnect. Close and reopen it.", Text); };
                // Runs after every load, so compact mode is reapplied after reloads too.
                core.NavigationCompleted += async (s, e) =>
                {
                    if (preferences.Compact) await SendCommand("compact");
                    if (smoke)
                    {
                        try
                        {
                            await Task.Delay(2000);
                            // The script result comes back as JSON text, and the element checks
                            // show up as true or false inside it.
                            string state = await core.ExecuteScriptAsync("JSON.stringify({title:document.title,player:!!document.querySelector('.radio-play'),version:document.querySelector('.radio-word')?.textContent})");
                            await SendCommand("compact");
                            await Task.Delay(300);
                            string compactState = await core.ExecuteScriptAsync("document.querySelector('.radio-home')?.classList.contains('is-compact')");
                            await SendCommand("full");
                            TopMost = true; TopMost = false;
                            File.WriteAllText(Path.Combine(Program.Data, "smoke-test.json"), new JavaScriptSerializer().Serialize(new { navigation = e.IsSuccess, runtime = version, identity = state, compact = compactState, utc = DateTime.UtcNow }));
                            // Exit code 0 needs a successful navigation, a "true" somewhere in the
                            // page state, and the compact check returning exactly the text "true";
                            // anything else gives 2.
                            Environment.ExitCode = e.IsSuccess && state.Contains("true") && compactState == "true" ? 0 : 2;
                        }
                        catch (Exception ex) { File.WriteAllText(Path.Combine(Program.Data, "smoke-test.json"), ex.GetType().Name + ": " + ex.Message); Environment.ExitCode = 3; }
                        finally { quitting = true; Close(); }
                    }
                };
                // The query string tells the page how to start: "?compact=1&source=windows" or
                // "?source=windows".
                core.Navigate(Origin + (preferences.Compact ? "?compact=1&source=windows" : "?source=windows"));
                // Applies the mini size right away when the saved state is compact, without
                // touching fullBounds.
                if (preferences.Compact) Size = new Size(440, 470);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // In smoke mode a missing runtime ends the run with exit code 4 and no dialog.
                if (smoke) { Environment.ExitCode = 4; quitting = true; Close(); return; }
                DialogResult open = MessageBox.Show(this, "Microsoft Edge WebView2 Runtime is needed for this player. Open Microsoft's download page?", Text, MessageBoxButtons.YesNo);
                if (open == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");
                quitting = true; Close();
            }
            catch (Exception ex) { if (smoke) { File.WriteAllText(Path.Combine(Program.Data, "smoke-test.json"), ex.GetType().Name + ": " + ex.Message); Environment.ExitCode = 5; } else MessageBox.Show(this, "Could not open the radio. Check your connection and reopen the player.", Text); quitting = true; Close(); }
        }

        private static void OpenExternal(string value)
        {
            Uri uri;
            // Hands a URL to the shell only if it is absolute HTTPS on the default port with no
            // user info; anything else is dropped silently.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return;
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        private async Task SendCommand(string action)
        {
            if (web.CoreWebView2 != null)
            {
                Uri current;
                // Script runs only while the view is on the station's root page and only for the
                // four known actions, so the string joined into the script comes from that fixed
                // list.
                if (Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out current) && current.Scheme == "https" && current.Host == "radio.station.example" && current.AbsolutePath == "/" && current.IsDefaultPort && (action == "play" || action == "stop" || action == "compact" || action == "full"))
                    await web.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new CustomEvent('okv-player-command',{detail:'" + action + "'}))");
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for click handlers: errors are swallowed and the UI thread is
        /// never blocked.
        /// </summary>
        private async void Command(string action) { try { await SendCommand(action); } catch { } }

        private void ToggleMini()
        {
            // Entering mini mode stores the current bounds first, so leaving it restores the exact
            // earlier size and position.
            if (!preferences.Compact)
            {
                fullBounds = Bounds;
                preferences.Compact = true;
                Size = new Size(440, 470);
                Command("compact");
            }
            else
            {
                preferences.Compact = false;
                Bounds = fullBounds;
                Command("full");
            }
            UpdateButtons(); Save();
        }

        private void UpdateButtons()
        {
            mini.Text = preferences.Compact ? "Full" : "Mini";
            pin.Text = TopMost ? "Unpin" : "Pin";
        }

        private void HideRadio()
        {
            // Saves before hiding and removes the taskbar entry, leaving the tray icon as the only
            // way back.
            Save(); Hide(); ShowInTaskbar = false;
            if (!hiddenNotice)
            {
                hiddenNotice = true;
                tray.ShowBalloonTip(3500, "TellaZo Radio", "The radio stays in your system tray. Right-click its icon to stop or quit.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Restores the taskbar entry and un-minimizes before activating, so a hidden or minimized
        /// window comes to the front.
        /// </summary>
        private void ShowRadio() { ShowInTaskbar = true; Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); }
        private void Save()
        {
            // Nothing is saved in smoke mode or while minimized or maximized, so only normal-state
            // bounds reach the file.
            if (smoke || WindowState != FormWindowState.Normal) return;
            // In compact mode the full-size bounds are saved, so the next start opens at the full
            // size.
            Rectangle bounds = preferences.Compact ? fullBounds : Bounds;
            preferences.Left = bounds.Left; preferences.Top = bounds.Top; preferences.Width = bounds.Width; preferences.Height = bounds.Height; preferences.Pin = TopMost;
            try { File.WriteAllText(settings, new JavaScriptSerializer().Serialize(preferences)); } catch { }
        }
        /// <summary>
        /// A message equal to Program.ShowMessage brings the window back and skips default
        /// handling; all others go to the base procedure.
        /// </summary>
        protected override void WndProc(ref Message message) { if (message.Msg == Program.ShowMessage) ShowRadio(); else base.WndProc(ref message); }
    }
}
