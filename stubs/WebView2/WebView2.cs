// Stand-in for the Edge WebView2 control and runtime (Microsoft.Web.WebView2.WinForms and .Core),
// which cannot run here. It runs no script: it fetches the page over HTTP and shows its address,
// status and title, and its own boxes and buttons play the page's part, posting messages and
// following links, with a box where each message posted to the page appears.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private static bool _created;

        private CoreWebView2Environment()
        {
        }

        // The loader path can only be set before any environment exists in the process.
        public static void SetLoaderDllFolderPath(string folderPath)
        {
            // Only the call order is checked: folderPath is ignored, where WebView2 would load its
            // loader DLL from that folder.
            if (_created)
            {
                throw new InvalidOperationException("A WebView2 environment already exists in this process.");
            }
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // A null userDataFolder throws here, whereas WebView2 then falls back to a default
            // folder; browserExecutableFolder is ignored and no browser process is started.
            Directory.CreateDirectory(userDataFolder);
            _created = true;
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        // Kept and otherwise unused: the stand-in has no developer tools and no status bar.
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        HostNameNotResolved,
        CannotConnect
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            _message = message;
        }

        public string TryGetWebMessageAsString()
        {
            // Returns the posted text as it is, whereas WebView2 throws ArgumentException when the
            // page posted something other than a string.
            return _message;
        }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly Regex Title = new Regex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            _view = view;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // The page receives it: here it is shown on a line of its own.
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            _view.Received.AppendText(webMessageAsJson + Environment.NewLine);
        }

        // Started on the UI thread, so the fetch's continuation comes back to it.
        internal async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                return;
            }
            CoreWebView2NavigationCompletedEventArgs done = new CoreWebView2NavigationCompletedEventArgs();
            string title = "";
            try
            {
                using (HttpResponseMessage response = await Http.GetAsync(uri))
                {
                    done.HttpStatusCode = (int)response.StatusCode;
                    done.IsSuccess = response.IsSuccessStatusCode;
                    Match match = Title.Match(await response.Content.ReadAsStringAsync());
                    title = match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : "";
                }
            }
            catch (Exception ex)
            {
                SocketException socket = ex.InnerException as SocketException;
                done.WebErrorStatus = socket == null ? CoreWebView2WebErrorStatus.Unknown
                    : socket.SocketErrorCode == SocketError.HostNotFound ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : CoreWebView2WebErrorStatus.CannotConnect;
            }
            Source = uri;
            DocumentTitle = title;
            _view.Address.Text = uri;
            _view.Status.Text = (done.IsSuccess ? "" : "failed: ")
                + (done.HttpStatusCode > 0 ? "HTTP " + done.HttpStatusCode : done.WebErrorStatus.ToString())
                + " · " + title;
            NavigationCompleted?.Invoke(this, done);
        }

        internal void RequestNewWindow(string uri)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
        }

        internal void ReceiveMessage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly TextBox Address = new TextBox { Name = "address", Dock = DockStyle.Fill };
        internal readonly Label Status = new Label { Name = "status", Dock = DockStyle.Top, Height = 20 };
        internal readonly TextBox Received = new TextBox
        {
            Name = "received", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
        };
        private readonly TextBox _message = new TextBox
        {
            Name = "message", Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true
        };

        public WebView2()
        {
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 24 };
            bar.Controls.Add(Address);
            bar.Controls.Add(Button("go", "Go", () => CoreWebView2?.Navigate(Address.Text)));
            bar.Controls.Add(Button("newWindow", "New window", () => CoreWebView2?.RequestNewWindow(Address.Text)));
            Panel post = new Panel { Dock = DockStyle.Bottom, Height = 90 };
            post.Controls.Add(_message);
            post.Controls.Add(Button("post", "Post", () => CoreWebView2?.ReceiveMessage(_message.Text)));
            // Docking runs from the last control added, so the fill box goes in first.
            Controls.Add(Received);
            Controls.Add(post);
            Controls.Add(Status);
            Controls.Add(bar);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        // Setting it navigates, once the CoreWebView2 exists.
        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            // Before EnsureCoreWebView2Async has run, this does nothing, whereas WebView2 starts
            // its own initialization when Source is set.
            set { CoreWebView2?.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored, and the returned task is already complete.
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.FromResult(0);
        }

        private static Button Button(string name, string text, Action click)
        {
            Button button = new Button { Name = name, Text = text, Dock = DockStyle.Right, AutoSize = true };
            button.Click += (sender, e) => click();
            return button;
        }
    }
}
