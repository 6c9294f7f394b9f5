// Stand-in for the WebView2 runtime (Microsoft Edge) and its WinForms control, for machines
// that have no Edge, such as Linux under Mono. It is not a browser: it runs no HTML or script.
// It keeps the real package's signatures for the members the launcher calls, and:
//  - paints the view's Source as text, so a screenshot shows what each view holds;
//  - loads documents for real (a mapped host from its folder, other URLs through
//    WebResourceRequested or a plain GET) and reports NavigationCompleted;
//  - plays the page side from standard input, a line each: "panel TEXT" / "game TEXT" (the page
//    posts TEXT), "VIEW nav URL", "VIEW popup URL", "VIEW crash browser|render|unresponsive",
//    "VIEW cdp EVENT JSON" (a DevTools protocol event with JSON as its parameters);
//  - prints PostWebMessageAsString(TEXT) as "VIEW TEXT" on standard output, and each document a
//    view loads as "VIEW loads URL" on standard error.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        static readonly List<WebView2> views = new List<WebView2>();
        static Thread stdin;

        public WebView2()
        {
            lock (views)
            {
                views.Add(this);
                if (stdin == null)
                {
                    stdin = new Thread(ReadPage) { IsBackground = true, Name = "webview2-stdin" };
                    stdin.Start();
                }
            }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal string ViewName { get { lock (views) return views.Count > 0 && views[0] == this ? "panel" : "game"; } }

        // A browser view takes the keyboard focus when it is clicked.
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = "WebView2 (stand-in): " + ViewName + "\n" + (CoreWebView2 == null ? "" : CoreWebView2.Source);
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.Gainsboro,
                TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            lock (views) { if (views.Count > 0 && views[0] != this) views.Remove(this); }
            if (CoreWebView2 != null) CoreWebView2.Closed = true;
            base.Dispose(disposing);
        }

        // panel: the first view the process made; game: the newest other one still open.
        static WebView2 Find(string name)
        {
            lock (views)
            {
                if (name == "panel") return views.Count > 0 && !views[0].IsDisposed ? views[0] : null;
                if (name == "game" && views.Count > 1) return views[views.Count - 1];
                return null;
            }
        }

        static void ReadPage()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                int sp = line.IndexOf(' ');
                string name = sp < 0 ? line : line.Substring(0, sp), text = sp < 0 ? "" : line.Substring(sp + 1);
                WebView2 v = Find(name);
                if (v == null || v.CoreWebView2 == null || !v.IsHandleCreated)
                {
                    Console.Error.WriteLine("webview2 stand-in: no view '" + name + "' for: " + line);
                    continue;
                }
                try { v.BeginInvoke((Action)(() => v.CoreWebView2.FromPage(text))); }
                catch (Exception e) { Console.Error.WriteLine("webview2 stand-in: " + e.Message); }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2CustomSchemeRegistration { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            return "WebView2 stand-in (no browser)";
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 owner;
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<KeyValuePair<string, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<string, CoreWebView2WebResourceContext>>();
        readonly List<string> scripts = new List<string>();
        readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        int navId;
        internal bool Closed;

        internal CoreWebView2(WinForms.WebView2 owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            filters.Add(new KeyValuePair<string, CoreWebView2WebResourceContext>(uri, ResourceContext));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) { return Task.FromResult("{}"); }

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            CoreWebView2DevToolsProtocolEventReceiver r;
            if (!receivers.TryGetValue(eventName, out r)) receivers[eventName] = r = new CoreWebView2DevToolsProtocolEventReceiver();
            return r;
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine(owner.ViewName + " " + webMessageAsString);
                Console.Out.Flush();
            }
        }

        public void Reload() { Navigate(Source); }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel || Closed) return;
            Source = uri;
            Console.Error.WriteLine(owner.ViewName + " loads " + uri);
            owner.Invalidate();
            Load(uri, ++navId);
        }

        async void Load(string uri, int id)
        {
            int status;
            try { status = await Fetch(uri); }
            catch (Exception) { status = -1; }
            if (id != navId || Closed) return;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
            {
                IsSuccess = status == 200,
                WebErrorStatus = status == 200 || status > 0 ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect
            });
        }

        async Task<int> Fetch(string uri)
        {
            if (uri == "about:blank") return 200;
            var u = new Uri(uri);
            string folder;
            if (hosts.TryGetValue(u.Host, out folder))
            {
                string f = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
                return File.Exists(f) ? 200 : 404;
            }
            var req = new CoreWebView2WebResourceRequest { Uri = uri, Method = "GET" };
            foreach (var f in filters)
            {
                int star = f.Key.IndexOf('*');
                string prefix = star < 0 ? f.Key : f.Key.Substring(0, star);
                bool ctx = f.Value == CoreWebView2WebResourceContext.All || f.Value == CoreWebView2WebResourceContext.Document;
                if (!ctx || !(star < 0 ? uri == prefix : uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) continue;
                var e = new CoreWebView2WebResourceRequestedEventArgs(req, CoreWebView2WebResourceContext.Document);
                WebResourceRequested?.Invoke(this, e);
                if (e.Deferral != null) await e.Deferral.Done.Task;
                if (e.Response != null)
                {
                    using (e.Response.Content) e.Response.Content?.CopyTo(Stream.Null);
                    return e.Response.StatusCode;
                }
                break;
            }
            return await Task.Run(() => Get(req));
        }

        static int Get(CoreWebView2WebResourceRequest r)
        {
            var rq = (HttpWebRequest)WebRequest.Create(r.Uri);
            rq.Proxy = null;
            rq.Timeout = 20000;
            foreach (var h in r.Headers.All) rq.Headers[h.Key] = h.Value;
            try
            {
                using (var resp = (HttpWebResponse)rq.GetResponse())
                {
                    resp.GetResponseStream().CopyTo(Stream.Null);
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException we)
            {
                var hr = we.Response as HttpWebResponse;
                if (hr == null) return -1;
                using (hr) return (int)hr.StatusCode;
            }
        }

        // A line the page side sent (see the top of this file).
        internal void FromPage(string text)
        {
            int sp = text.IndexOf(' ');
            string verb = sp < 0 ? text : text.Substring(0, sp), arg = sp < 0 ? "" : text.Substring(sp + 1).Trim();
            if (verb == "nav") Navigate(arg);
            else if (verb == "popup") NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = arg, IsUserInitiated = true });
            else if (verb == "cdp")
            {
                string[] ev = arg.Split(new[] { ' ' }, 2);
                CoreWebView2DevToolsProtocolEventReceiver r;
                if (receivers.TryGetValue(ev[0], out r)) r.Raise(ev.Length > 1 ? ev[1] : "{}");
            }
            else if (verb == "crash")
            {
                var kind = arg == "browser" ? CoreWebView2ProcessFailedKind.BrowserProcessExited
                         : arg == "unresponsive" ? CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                         : CoreWebView2ProcessFailedKind.RenderProcessExited;
                ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
            }
            else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(text));
        }
    }

    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller() { }
        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;
    }

    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        internal CoreWebView2DevToolsProtocolEventReceiver() { }
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
        internal void Raise(string json) { DevToolsProtocolEventReceived?.Invoke(this, new CoreWebView2DevToolsProtocolEventReceivedEventArgs { ParameterObjectAsJson = json }); }
    }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        public string ParameterObjectAsJson { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string text;
        internal CoreWebView2WebMessageReceivedEventArgs(string text) { this.text = text; }
        public string WebMessageAsJson { get { return text; } }
        public string TryGetWebMessageAsString() { return text; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        public CoreWebView2KeyEventKind KeyEventKind { get; internal set; }
        public uint VirtualKey { get; internal set; }
        public CoreWebView2PhysicalKeyStatus PhysicalKeyStatus { get; internal set; }
        public bool Handled { get; set; }
    }

    public struct CoreWebView2PhysicalKeyStatus
    {
        public uint RepeatCount;
        public uint ScanCode;
        public int IsExtendedKey;
        public int IsMenuKeyDown;
        public int WasKeyDown;
        public int IsKeyReleased;
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> All = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) { All[name] = value; }
        public bool Contains(string name) { return All.ContainsKey(name); }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest() { }
        public string Uri { get; set; }
        public string Method { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        internal CoreWebView2Deferral() { }
        public void Complete() { Done.TrySetResult(true); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context)
        {
            Request = request;
            ResourceContext = context;
        }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceContext ResourceContext { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = Deferral ?? new CoreWebView2Deferral(); }
    }

    public enum CoreWebView2WebResourceContext { All = 0, Document = 1, Stylesheet = 2, Image = 3, Media = 4, Font = 5, Script = 6, XmlHttpRequest = 7, Fetch = 8, TextTrack = 9, EventSource = 10, Websocket = 11, Manifest = 12, SignedExchange = 13, Ping = 14, CspViolationReport = 15, Other = 16 }
    public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }
    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2, FrameRenderProcessExited = 3, UtilityProcessExited = 4, SandboxHelperProcessExited = 5, GpuProcessExited = 6, PpapiPluginProcessExited = 7, PpapiBrokerProcessExited = 8, UnknownProcessExited = 9 }
    public enum CoreWebView2WebErrorStatus { Unknown = 0, CertificateCommonNameIsIncorrect = 1, CertificateExpired = 2, ClientCertificateContainsErrors = 3, CertificateRevoked = 4, CertificateIsInvalid = 5, ServerUnreachable = 6, Timeout = 7, ErrorHttpInvalidServerResponse = 8, ConnectionAborted = 9, ConnectionReset = 10, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14, RedirectFailed = 15, UnexpectedError = 16, ValidAuthenticationCredentialsRequired = 17, ValidProxyAuthenticationRequired = 18 }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal = 0, Low = 1 }
    public enum CoreWebView2KeyEventKind { KeyDown = 0, KeyUp = 1, SystemKeyDown = 2, SystemKeyUp = 3 }
}
