/*
 * Hosts a web page inside Navisworks as a dockable pane and links it to a message bridge.
 * PanelPlugin creates a PanelHost. Once its window handle exists, PanelHost builds a WebView2
 * environment, wires navigation and message events, attaches the bridge's outgoing callback and
 * loads a page under Settings.BaseUrl. ShowPanel toggles that pane by its plugin id, and
 * AutomationCommand runs one bridge call from a request file and writes the result to a second
 * file. Settings resolves the base URL, Log appends to a size-capped file, and Json builds the
 * bridge's result strings.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LanmeTo.Navisworks {
    // --- Panel host control -----------------------------------
    internal sealed class PanelHost : System.Windows.Forms.UserControl {
        /// <summary>
        /// Set on the first StartAsync call so that setup runs once, even if HandleCreated fires
        /// again after the handle is recreated.
        /// </summary>
        private bool _started;
        /// <summary>
        /// _base never ends in a slash because Settings trims it, so this joins without producing a
        /// double slash.
        /// </summary>
        private string PanelUrl { get { return _base + "/navisworks"; } }
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = System.Windows.Forms.DockStyle.Fill };
        private readonly Bridge _bridge = new Bridge();

        /// <summary>
        /// Read once at construction, so later changes to the environment variable or settings file
        /// only affect panels created afterwards.
        /// </summary>
        private readonly string _base = Settings.BaseUrl;

        public PanelHost() {
            Dock = System.Windows.Forms.DockStyle.Fill;
            BackColor = System.Drawing.Color.White;
            Controls.Add(_web);
            // Startup waits for a window handle because WebView2 needs one. StartAsync catches its
            // own failures, so this async lambda does not throw.
            HandleCreated += async (_, __) => await StartAsync();
        }

        /// <summary>
        /// Re-applies Fill docking whenever the pane is re-parented. The size is logged through
        /// BeginInvoke so it reflects layout after the move, which needs an existing handle.
        /// </summary>
        protected override void OnParentChanged(EventArgs e) {
            base.OnParentChanged(e);
            System.Windows.Forms.Control parent = Parent;
            if (parent == null) return;
            Dock = System.Windows.Forms.DockStyle.Fill;
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(() => {
                System.Windows.Forms.Control p = Parent;
                if (p == null || IsDisposed) return;
                Log.Info("Pane parent=" + p.GetType().Name + " "
                    + p.ClientSize.Width + "x" + p.ClientSize.Height
                    + " self=" + Width + "x" + Height);
            }));
        }

        /// <summary>
        /// Runs only on explicit disposal, which DestroyControlPane triggers; the bridge is
        /// released before the web view.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                _bridge.Dispose();
                _web.Dispose();
            }
            base.Dispose(disposing);
        }

        private async System.Threading.Tasks.Task StartAsync() {
            if (_started) return;
            _started = true;
            try {
                try {
                    // Points WebView2's loader at runtimes/win-x64/native beside this assembly. An
                    // InvalidOperationException is ignored so startup still continues, and other
                    // failures are logged.
                    Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(
                        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "",
                            "runtimes", "win-x64", "native"));
                }
                catch (InvalidOperationException) { }
                catch (Exception ex) { Log.Write("SetLoaderDllFolderPath", ex); }
                // Gives the browser profile its own folder under DataFolder, kept separate from
                // other WebView2 hosts.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,
                    System.IO.Path.Combine(Settings.DataFolder, "WebView2-Navisworks"));
                await _web.EnsureCoreWebView2Async(env);
                Microsoft.Web.WebView2.Core.CoreWebView2 core = _web.CoreWebView2;
                // Developer tools are enabled only when the variable is exactly "1".
                core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("LANMETO_DEVTOOLS") == "1";
                core.Settings.IsStatusBarEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                core.NavigationCompleted += OnNavigationCompleted;
                // Messages that are not plain strings make TryGetWebMessageAsString throw; those
                // are dropped without reaching the bridge.
                core.WebMessageReceived += (_, e) => {
                    string message = null;
                    try { message = e.TryGetWebMessageAsString(); } catch { }
                    if (message != null) _bridge.Handle(message);
                };
                // The bridge gets its send callback before the first navigation, so it can reply
                // as soon as the page loads.
                _bridge.Attach(Post);
                _web.Source = new Uri(PanelUrl);
            }
            catch (Exception ex) {
                Log.Write("PanelHost.StartAsync", ex);
                // On any setup failure the browser is replaced with a bilingual label that
                // includes the exception message.
                Controls.Clear();
                Controls.Add(new System.Windows.Forms.Label {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Padding = new System.Windows.Forms.Padding(12),
                    Text = "Panel açılamadı. Microsoft Edge WebView2 çalışma zamanı gerekli.\r\n" +
                           "The panel could not open. The Microsoft Edge WebView2 runtime is required.\r\n\r\n"
                           + ex.Message
                });
            }
        }

        /// <summary>
        /// May be called from any thread. Calls off the UI thread are marshalled through
        /// BeginInvoke, and nothing is sent while CoreWebView2 is still null.
        /// </summary>
        private void Post(string json) {
            if (IsDisposed) return;
            if (InvokeRequired) {
                BeginInvoke(new Action(() => {
                    try { _web.CoreWebView2?.PostWebMessageAsJson(json); }
                    catch (Exception ex) { Log.Write("PanelHost.Post", ex); }
                }));
                return;
            }
            try { _web.CoreWebView2?.PostWebMessageAsJson(json); }
            catch (Exception ex) { Log.Write("PanelHost.Post", ex); }
        }

        /// <summary>
        /// Matches a fixed phrase in the page title, ignoring case; the result only feeds the
        /// navigation log line.
        /// </summary>
        private static bool IsCurtain(Microsoft.Web.WebView2.Core.CoreWebView2 core) {
            string title = core.DocumentTitle ?? "";
            return title.IndexOf("çok yakında", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) {
            Microsoft.Web.WebView2.Core.CoreWebView2 core = _web.CoreWebView2;
            if (core == null) return;
            try {
                int status;
                // If reading the status code fails, -1 is logged instead of aborting the log
                // entry.
                try { status = (int)e.HttpStatusCode; } catch (Exception) { status = -1; }
                Log.Info("Nav " + PathOf(core.Source)
                    + " ok=" + (e.IsSuccess ? "true" : "false")
                    + " status=" + status
                    + " curtain=" + (IsCurtain(core) ? "true" : "false")
                    + (e.IsSuccess ? "" : " error=" + e.WebErrorStatus.ToString()));
            } catch (Exception ex) { Log.Write("PanelHost.Nav", ex); }
        }

        /// <summary>
        /// Logs only the path, dropping host and query. Null or relative input yields "?".
        /// </summary>
        private static string PathOf(string uri) {
            Uri parsed;
            return Uri.TryCreate(uri ?? "", UriKind.Absolute, out parsed) ? parsed.AbsolutePath : "?";
        }

        /// <summary>
        /// A URI counts as own only if it equals the base or continues with "/". So base "…/app"
        /// accepts "…/app/x" but not "…/appx".
        /// </summary>
        private bool IsOwn(string uri) {
            return uri.StartsWith(_base + "/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri, _base, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any navigation outside the base is cancelled inside the panel and handed to the system
        /// instead.
        /// </summary>
        private void OnNavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e) {
            if (IsOwn(e.Uri)) return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        }

        /// <summary>
        /// Every new-window request goes to the system handler, including own URLs.
        /// </summary>
        private void OnNewWindowRequested(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e) {
            e.Handled = true;
            OpenExternal(e.Uri);
        }

        /// <summary>
        /// Only http, https and mailto URIs are opened, through the shell's default handler;
        /// anything else is dropped silently.
        /// </summary>
        private static void OpenExternal(string uri) {
            if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Write("OpenExternal", ex); }
        }
    }

    // --- The plugin ---
    [Plugin(PluginIds.Panel, PluginIds.Developer,
        DisplayName = "LanmeTo", ToolTip = "LanmeTo")]
    [DockPanePlugin(400, 720, AutoScroll = false, FixedSize = false, MinimumWidth = 300, MinimumHeight = 300)]
    public sealed class PanelPlugin : DockPanePlugin {
        /// <summary>
        /// CreateControl forces the handle to exist, so HandleCreated fires and the web view starts
        /// loading before the pane is first shown.
        /// </summary>
        public override System.Windows.Forms.Control CreateControlPane() {
            PanelHost host = new PanelHost();
            host.CreateControl();
            return host;
        }

        public override void DestroyControlPane(System.Windows.Forms.Control pane) {
            pane.Dispose();
        }
    }

    [Plugin("LanmeTo.Show", PluginIds.Developer, DisplayName = "LanmeTo",
        ToolTip = "LanmeTo paneli / LanmeTo panel")]
    [AddInPlugin(AddInLocation.AddIn)]
    public sealed class ShowPanel : AddInPlugin {
        /// <summary>
        /// Always returns 0. It does nothing in automated sessions, loads the panel plugin if
        /// needed, flips its visibility and activates it when it becomes visible.
        /// </summary>
        public override int Execute(params string[] parameters) {
            if (Autodesk.Navisworks.Api.Application.IsAutomated) return 0;
            try {
                PluginRecord record = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin(PluginIds.PanelId);
                if (record == null) return 0;
                if (!record.IsLoaded) record.LoadPlugin();
                DockPanePlugin pane = record.LoadedPlugin as DockPanePlugin;
                if (pane != null) {
                    pane.Visible = !pane.Visible;
                    if (pane.Visible) pane.ActivatePane();
                }
            }
            catch (Exception ex) { Log.Write("ShowPanel", ex); }
            return 0;
        }
    }

    // --- Automation: run one bridge call in the live Navisworks process ------
    [Plugin("LanmeTo.Automation", PluginIds.Developer,
        DisplayName = "LanmeTo automation")]
    [AddInPlugin(AddInLocation.None)]
    public sealed class AutomationCommand : AddInPlugin {
        /// <summary>
        /// parameters[0] is the UTF-8 request file and parameters[1] is the result file, written
        /// without a BOM. Exit codes: 1 means too few arguments, 2 an error payload, 3 an
        /// exception, and 0 success.
        /// </summary>
        public override int Execute(params string[] parameters) {
            if (parameters.Length < 2) return 1;
            try {
                // A null bridge result is written as the JSON literal null.
                string result = Bridge.Execute(File.ReadAllText(parameters[0], Encoding.UTF8)) ?? "null";
                File.WriteAllText(parameters[1], result, new UTF8Encoding(false));
                // Relies on Json.Error output starting with exactly this prefix; a reordered error
                // object would be reported as success.
                return result.StartsWith("{\"type\":\"error\"", StringComparison.Ordinal) ? 2 : 0;
            }
            catch (Exception ex) { Log.Write("AutomationCommand", ex); return 3; }
        }
    }

    // --- Settings, log, shared small types ------------------------
    internal static class Settings {
        public const string DefaultBaseUrl = "https://portal.example";

        public static string DataFolder {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeTo"); }
        }

        /// <summary>
        /// Re-evaluated on each access. The LANMETO_URL variable wins, then baseUrl from
        /// navisworks.json in roaming AppData, then DefaultBaseUrl. The regex reads only a string
        /// value that contains no double quote.
        /// </summary>
        public static string BaseUrl {
            get {
                string env = Environment.GetEnvironmentVariable("LANMETO_URL");
                if (!string.IsNullOrWhiteSpace(env)) return Trim(env);
                try {
                    string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LanmeTo", "navisworks.json");
                    if (File.Exists(file)) {
                        var match = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(file), "\"baseUrl\"\\s*:\\s*\"([^\"]+)\"");
                        if (match.Success) return Trim(match.Groups[1].Value);
                    }
                } catch (Exception ex) { Log.Write("Settings", ex); }
                return DefaultBaseUrl;
            }
        }

        /// <summary>
        /// Strips whitespace and every trailing slash; for example " x// " becomes "x".
        /// </summary>
        private static string Trim(string url) { return url.Trim().TrimEnd('/'); }
    }

    internal static class Log {
        private static readonly object Gate = new object();
        /// <summary>
        /// 1 MiB; the size is checked before each append, so the file can end slightly above it.
        /// </summary>
        private const long MaxBytes = 1048576;

        public static void Write(string where, Exception ex) { Append(where + ": " + ex); }
        public static void Info(string message) { Append(message); }

        /// <summary>
        /// Serialized within the process by Gate. An oversized log replaces navisworks.old.log, so
        /// at most two files exist. All errors are swallowed so that logging never throws into
        /// callers.
        /// </summary>
        private static void Append(string text) {
            try {
                lock (Gate) {
                    string folder = Settings.DataFolder;
                    Directory.CreateDirectory(folder);
                    string file = Path.Combine(folder, "navisworks.log");
                    FileInfo info = new FileInfo(file);
                    if (info.Exists && info.Length > MaxBytes) {
                        string old = Path.Combine(folder, "navisworks.old.log");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(file, old);
                    }
                    // Each line starts with a local sortable timestamp such as 2000-01-31T13:45:00
                    // followed by the text.
                    File.AppendAllText(file, DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
                }
            } catch { }
        }
    }

    // JSON helpers for the bridge result payload.
    internal static class Json {
        public static string Str(string s) {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s) {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// The round-trip "R" format with invariant culture keeps the decimal point as '.' whatever
        /// the host's locale.
        /// </summary>
        public static string Num(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        public static string Bool(bool b) { return b ? "true" : "false"; }
        /// <summary>
        /// Arr quotes each item as a string, while Raw joins items that are already JSON fragments
        /// unchanged.
        /// </summary>
        public static string Arr(IEnumerable<string> items) { return "[" + string.Join(",", items.Select(Str)) + "]"; }
        public static string Raw(IEnumerable<string> items) { return "[" + string.Join(",", items) + "]"; }
        public static string Error(string command, string message) { return "{\"type\":\"error\",\"command\":" + Str(command) + ",\"message\":" + Str(message) + "}"; }
    }

    /// <summary>
    /// PanelId is Panel and Developer joined by a dot, and it is the id that ShowPanel looks up, so
    /// keep the three values consistent.
    /// </summary>
    internal static class PluginIds {
        public const string Developer = "BTRL";
        public const string Panel = "LanmeTo.Panel";
        public const string PanelId = "LanmeTo.Panel.BTRL";
    }
}
