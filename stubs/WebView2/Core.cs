/*
 * Stand-in for the WebView2 runtime's Core API off Windows, with only the members the player uses: it
 * drives Debian's Chromium, headless, over the Chrome DevTools Protocol. Events are raised on the
 * caller's SynchronizationContext. PermissionRequested is never raised: headless Chromium denies
 * permission prompts itself and the protocol reports none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception { public WebView2RuntimeNotFoundException(string message) : base(message) { } }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    /// <summary>
    /// These args carry nothing, while WebView2's ProcessFailed args report the kind of failure;
    /// here a crashed page and a lost DevTools connection raise the same empty args.
    /// </summary>
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }
    /// <summary>
    /// Only IsSuccess is given here, while WebView2's args also carry WebErrorStatus and
    /// NavigationId.
    /// </summary>
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }

    /// <summary>
    /// Each setting here only stores what it is given: all start false and none is sent to the
    /// browser. WebView2 applies them and starts several as true, such as AreDevToolsEnabled and
    /// AreDefaultContextMenusEnabled.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        internal string UserDataFolder;
        internal static string Browser => Path.Combine(Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin", "chromium");

        public static string GetAvailableBrowserVersionString()
        {
            if (!File.Exists(Browser)) throw new WebView2RuntimeNotFoundException("No browser at " + Browser);
            // Runs the browser and returns its whole trimmed --version line, not just the version
            // number that WebView2 returns.
            using (Process version = Process.Start(new ProcessStartInfo(Browser, "--version") { UseShellExecute = false, RedirectStandardOutput = true }))
                return version.StandardOutput.ReadToEnd().Trim();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder = null) => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public sealed class CoreWebView2
    {
        private readonly Process browser;
        private readonly SynchronizationContext ui = SynchronizationContext.Current;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly Dictionary<int, TaskCompletionSource<Json>> replies = new Dictionary<int, TaskCompletionSource<Json>>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private int lastId, status;
        private string session, frame;
        private bool failed, closed;
        internal Action Changed; // on the UI thread whenever the page may look different

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        private CoreWebView2(Process browser) { this.browser = browser; }

        // Reads the DevTools address from the browser's stderr, which is drained from then on; the
        // Fetch domain pauses each document request for NavigationStarting; pop-ups are attached
        // paused, then closed.
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment)
        {
            string arguments = "--headless --remote-debugging-port=0 --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-quic --user-data-dir=\"" + environment.UserDataFolder + "\" " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank";
            CoreWebView2 core = new CoreWebView2(Process.Start(new ProcessStartInfo(CoreWebView2Environment.Browser, arguments) { UseShellExecute = false, RedirectStandardError = true }));
            TaskCompletionSource<string> address = new TaskCompletionSource<string>();
            core.browser.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null) address.TrySetException(new IOException("The browser ended before it opened DevTools."));
                else if (e.Data.StartsWith("DevTools listening on ")) address.TrySetResult(e.Data.Substring(22));
            };
            core.browser.BeginErrorReadLine();
            await core.socket.ConnectAsync(new Uri(await address.Task), CancellationToken.None);
            Task.Run(core.Read);
            core.frame = (string)(await core.Send("Target.createTarget", new { url = "about:blank" }))["targetId"];
            core.session = (string)(await core.Send("Target.attachToTarget", new { targetId = core.frame, flatten = true }))["sessionId"];
            await core.SendTo(null, "Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true });
            foreach (string domain in new[] { "Page", "Network", "Inspector" }) await core.Send(domain + ".enable");
            await core.Send("Fetch.enable", new { patterns = new[] { new { resourceType = "Document" } } });
            return core;
        }

        /// <summary>
        /// The uri is sent unchecked and the returned task is dropped, so a bad address or a failed
        /// command surfaces nothing here, while WebView2 throws ArgumentException for a uri it
        /// cannot parse.
        /// </summary>
        public void Navigate(string uri) => Send("Page.navigate", new { url = uri });

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            Json reply = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true, userGesture = true });
            Post(() => Changed?.Invoke());
            Json result = (Json)reply["result"];
            return reply.ContainsKey("exceptionDetails") || !result.ContainsKey("value") ? "null" : json.Serialize(result["value"]);
        }

        internal Task<Json> Send(string method, object parameters = null) => SendTo(session, method, parameters);

        /// <summary>Sends a command to a session, or to the browser for null, and returns its result.</summary>
        private async Task<Json> SendTo(string to, string method, object parameters)
        {
            TaskCompletionSource<Json> reply = new TaskCompletionSource<Json>(TaskCreationOptions.RunContinuationsAsynchronously);
            Json message = new Json { { "method", method }, { "params", parameters ?? new object() } };
            lock (replies) { message["id"] = ++lastId; replies[lastId] = reply; }
            if (to != null) message["sessionId"] = to;
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(message));
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sending.Release(); }
            return await reply.Task.ConfigureAwait(false);
        }

        private void Post(Action action) => ui.Post(state => action(), null);

        // The connection's end is a failure unless the control closed it; no handler is waited on.
        private async Task Read()
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    MemoryStream text = new MemoryStream();
                    WebSocketReceiveResult part;
                    do
                    {
                        part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (part.MessageType == WebSocketMessageType.Close) throw new IOException("DevTools closed.");
                        text.Write(buffer, 0, part.Count);
                    } while (!part.EndOfMessage);
                    Json message = json.Deserialize<Json>(Encoding.UTF8.GetString(text.ToArray()));
                    object id, error;
                    if (message.TryGetValue("id", out id))
                    {
                        TaskCompletionSource<Json> reply;
                        lock (replies) { reply = replies[(int)id]; replies.Remove((int)id); }
                        if (message.TryGetValue("error", out error)) reply.SetException(new InvalidOperationException(json.Serialize(error)));
                        else reply.SetResult((Json)message["result"]);
                    }
                    else Handle((string)message["method"], (Json)message["params"], message.ContainsKey("sessionId") ? (string)message["sessionId"] : null);
                }
            }
            catch (Exception) { if (!closed) Post(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs())); }
        }

        private void Handle(string method, Json parameters, string from)
        {
            if (method == "Target.attachedToTarget")
            {
                Json target = (Json)parameters["targetInfo"];
                if ((string)target["type"] != "page" || (string)target["targetId"] == frame) return;
                SendTo(null, "Target.closeTarget", new { targetId = target["targetId"] });
                SendTo((string)parameters["sessionId"], "Runtime.runIfWaitingForDebugger", null);
                return;
            }
            if (from != session) return;
            switch (method)
            {
                case "Fetch.requestPaused":
                    object requestId = parameters["requestId"];
                    if ((string)parameters["frameId"] != frame) { Send("Fetch.continueRequest", new { requestId }); break; }
                    CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = (string)((Json)parameters["request"])["url"] };
                    Post(() =>
                    {
                        NavigationStarting?.Invoke(this, starting);
                        if (starting.Cancel) Send("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                        else Send("Fetch.continueRequest", new { requestId });
                    });
                    break;
                case "Network.responseReceived":
                    if ((string)parameters["type"] == "Document" && (string)parameters["frameId"] == frame) status = (int)((Json)parameters["response"])["status"];
                    break;
                case "Page.frameNavigated":
                    Json navigated = (Json)parameters["frame"];
                    if ((string)navigated["id"] != frame) break;
                    Source = (string)navigated["url"];
                    failed = navigated.ContainsKey("unreachableUrl") || status >= 400;
                    status = 0;
                    break;
                case "Page.loadEventFired":
                    CoreWebView2NavigationCompletedEventArgs completed = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !failed };
                    Post(() => { NavigationCompleted?.Invoke(this, completed); Changed?.Invoke(); });
                    break;
                case "Page.windowOpen":
                    CoreWebView2NewWindowRequestedEventArgs requested = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)parameters["url"] };
                    Post(() => NewWindowRequested?.Invoke(this, requested));
                    break;
                case "Inspector.targetCrashed":
                    Post(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()));
                    break;
            }
        }

        internal void Close()
        {
            closed = true;
            SendTo(null, "Browser.close", null);
            if (!browser.WaitForExit(3000)) browser.Kill();
        }
    }
}
