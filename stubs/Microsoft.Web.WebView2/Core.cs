// Stands in for the WebView2 browser (Microsoft.Web.WebView2.Core), which does not exist on Linux. Pages are
// not rendered: a navigation succeeds when the page file exists in the folder mapped for its host, what C#
// sends to a page is recorded in Browser.Log, and what the page would send back (the user's clicks) is given
// by the host program through Browser.QueueReply or, one a line, in the file WEBVIEW2_REPLIES names.
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind
    {
        Allow = 1
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
        RenderProcessUnresponsive = 2
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
        public bool IsCustomCrashReportingEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public string UserDataFolder { get; }

        // The stand-in browser's own version.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions options = null) =>
            typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder));
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2
    {
        readonly SynchronizationContext _ui;
        readonly Dictionary<string, string> _hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string _page;   // the loaded page's text, null when none loaded

        internal CoreWebView2(SynchronizationContext ui) => _ui = ui;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // The loaded page's address, and its file when it came from a mapped folder.
        public string Source { get; private set; } = "about:blank";
        internal string PageFile { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            _hosts[hostName] = folderPath;

        public void Navigate(string uri) => OnUi(() =>
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
                return;
            }
            string file = null;
            if (System.Uri.TryCreate(uri, UriKind.Absolute, out var u))
            {
                var local = System.Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/');
                if (u.IsFile) file = u.LocalPath;
                else if (_hosts.TryGetValue(u.Host, out var folder)) file = Path.Combine(folder, local);
            }
            bool ok = file != null && File.Exists(file);
            Load(uri, ok ? file : null, ok ? File.ReadAllText(file) : null);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
            if (ok) Browser.Loaded(this);
        });

        public void NavigateToString(string htmlContent) => OnUi(() =>
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs("about:blank"));
            Load("about:blank", null, htmlContent);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        });

        // Scripts are recorded, not run; a `typeof name==='function'` check is answered from the page's text.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Browser.Record("script", Source, javaScript);
            var check = Regex.Match(javaScript.Trim(), @"^typeof\s+(\w+)\s*===?\s*['""]function['""]$");
            if (!check.Success) return Task.FromResult("null");
            var name = Regex.Escape(check.Groups[1].Value);
            bool defined = _page != null && Regex.IsMatch(_page, $@"\bfunction\s+{name}\s*\(|\b(var|let|const|window\.)\s*{name}\s*=");
            return Task.FromResult(defined ? "true" : "false");
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Browser.Record("post", Source, webMessageAsJson);

        // A reply whose page was left before it could be sent waits for that page's next load.
        internal void Receive(string json)
        {
            var file = PageFile;
            OnUi(() =>
            {
                if (PageFile != file) Browser.QueueReply(Path.GetFileName(file), json);
                else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
            });
        }

        internal void Close() => Load("about:blank", null, null);

        void Load(string uri, string file, string text)
        {
            Source = uri;
            PageFile = file;
            _page = text;
        }

        void OnUi(Action action)
        {
            if (_ui == null) action();
            else _ui.Post(_ => action(), null);
        }
    }

    // The host program's side of the stand-in browser: what C# sent to pages, and the user's replies.
    public static class Browser
    {
        static readonly List<string> Sent = new List<string>();
        static readonly List<(string Page, string Json)> Replies = new List<(string, string)>();
        static readonly List<CoreWebView2> Views = new List<CoreWebView2>();

        // The user's clicks may also come from the file WEBVIEW2_REPLIES names: one a line, the page's file name, then the JSON.
        static Browser()
        {
            var file = Environment.GetEnvironmentVariable("WEBVIEW2_REPLIES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                int gap = line.IndexOf(' ');
                if (gap > 0) Replies.Add((line.Substring(0, gap), line.Substring(gap + 1).Trim()));
            }
        }

        // Each line: "post <page uri> <json>" or "script <page uri> <script>", in order.
        public static IList<string> Log { get { lock (Sent) return Sent.ToList(); } }

        // A message the page named by its file name (for example "prompt.html") sends once it is loaded, after
        // the replies queued before it; a page already loaded gets it at once.
        public static void QueueReply(string pageFile, string json)
        {
            lock (Replies) Replies.Add((pageFile, json));
            lock (Views) foreach (var view in Views.ToList()) Loaded(view);
        }

        internal static void Record(string kind, string source, string text)
        {
            lock (Sent) Sent.Add($"{kind} {source} {text}");
        }

        internal static void Open(CoreWebView2 view) { lock (Views) Views.Add(view); }

        internal static void Closed(CoreWebView2 view)
        {
            lock (Views) Views.Remove(view);
            view.Close();
        }

        internal static void Loaded(CoreWebView2 view)
        {
            var name = Path.GetFileName(view.PageFile ?? "");
            if (name == "") return;
            List<string> mine;
            lock (Replies)
            {
                mine = Replies.Where(r => string.Equals(r.Page, name, StringComparison.OrdinalIgnoreCase)).Select(r => r.Json).ToList();
                Replies.RemoveAll(r => string.Equals(r.Page, name, StringComparison.OrdinalIgnoreCase));
            }
            foreach (var json in mine) view.Receive(json);
        }
    }
}
