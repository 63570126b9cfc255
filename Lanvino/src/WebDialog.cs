using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lanvino;

/// <summary>
/// A window whose content is one of the add-in's pages (assets/&lt;page&gt;), hosted the way the
/// Explorer hosts index.html. The page says `ready` first; every message either way carries a
/// `type`. Until the page is ready, posts wait in order. A page that cannot be shown sets
/// <see cref="Unavailable"/> and calls <see cref="OnUnavailable"/>, which closes the window.
/// </summary>
internal class WebDialog : Form
{
    /// <summary>Opens Settings over the given window; AutoOpen routes it through the command gate.</summary>
    internal static Action<Form> OpenSettings { get; set; }

    private readonly string _page;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly List<string> _pending = new();
    private readonly Dictionary<int, (Action Then, bool Confirm)> _asked = new();
    private int _nextAsk;
    private bool _started;

    /// <summary>True once the page has said `ready`.</summary>
    internal bool PageReady { get; private set; }

    /// <summary>Why the page could not be shown; null while it can.</summary>
    internal string Unavailable { get; private set; }

    /// <summary>When set before the window loads, it is placed just under this screen rectangle.</summary>
    internal Rectangle? AnchorBelow { get; set; }

    /// <summary>The name the log knows this window by.</summary>
    internal string Who => Text;

    internal WebDialog(string title, string page, Size size, bool resizable, bool dark)
    {
        _page = page;
        Text = title;
        ClientSize = size;
        FormBorderStyle = resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        MaximizeBox = resizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(_web);
        ApplyGround(dark);
    }

    /// <summary>The window's ground behind the page, from the design's tokens.</summary>
    internal void ApplyGround(bool dark)
    {
        BackColor = WebAssets.TokenColour("win", dark, SystemColors.Window, Who);
        _web.BackColor = BackColor;
    }

    internal void FocusPage() => _web.Focus();

    protected override void OnLoad(EventArgs e)
    {
        if (AnchorBelow is Rectangle a)
        {
            var area = Screen.FromRectangle(a).WorkingArea;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(Math.Max(area.Left, Math.Min(a.Left, area.Right - Width)),
                a.Bottom + Height <= area.Bottom ? a.Bottom : Math.Max(area.Top, a.Top - Height));
        }
        base.OnLoad(e);
        if (_started) return;
        _started = true;
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            if (WebViewHealth.Degraded) { Fail("the WebView2 runtime is not available on this PC"); return; }
            var dir = WebAssets.DirHolding(_page);
            if (dir is null) { Fail($"its page {_page} is not among the add-in's files"); return; }
            var env = await LeanBrowser.CreateSettingsEnvironment();
            await _web.EnsureCoreWebView2Async(env);
            var cw = _web.CoreWebView2;
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.AreDevToolsEnabled = false;
            cw.WebMessageReceived += OnMessage;
            cw.ProcessFailed += (_, ev) => Fail("its browser stopped (" + ev.ProcessFailedKind + ")");
            cw.SetVirtualHostNameToFolderMapping("lanvino.assets", dir, CoreWebView2HostResourceAccessKind.Allow);
            cw.NavigationStarting += (_, ev) => { if (!ExplorerWire.FromOwnOrigin(ev.Uri)) ev.Cancel = true; };
            cw.NavigationCompleted += (_, ev) => { if (!ev.IsSuccess && !PageReady) Fail($"its page {_page} did not load"); };
            cw.Navigate(ExplorerWire.OwnOrigin + _page);
            Log.Info($"{Who}: page {_page} from {dir}");
        }
        catch (Exception ex)
        {
            Log.Error($"{Who}: the browser would not start", ex);
            Fail("its browser would not start (" + ex.GetType().Name + ")");
        }
    }

    private void Fail(string why)
    {
        if (Unavailable != null || IsDisposed) return;
        Unavailable = why;
        PageReady = false;
        Log.Warn($"{Who}: the page cannot be shown - {why}");
        if (IsHandleCreated) BeginInvoke(new Action(() => { if (!IsDisposed) OnUnavailable(why); }));
        else OnUnavailable(why);
    }

    /// <summary>The page could not be shown; the window closes.</summary>
    protected virtual void OnUnavailable(string why) => Close();

    /// <summary>Sends the page one message; before `ready` it waits, in order.</summary>
    internal void Post(object message)
    {
        var json = JsonSerializer.Serialize(message);
        if (!PageReady) { _pending.Add(json); return; }
        try { _web.CoreWebView2.PostWebMessageAsJson(json); }
        catch (Exception ex) { Log.Error($"{Who}: a post to the page failed", ex); }
    }

    /// <summary>A notice on the page; THEN runs once it is dismissed.</summary>
    internal void Alert(string title, string body, Action then) => Ask(new { type = "hostAlert", id = ++_nextAsk, title, body }, then, false);

    /// <summary>A question on the page; YES runs only when the page answers with the VERB.</summary>
    internal void Confirm(string title, string text, string verb, bool destructive, Action yes) =>
        Ask(new { type = "hostConfirm", id = ++_nextAsk, title, body = text, verb, destructive }, yes, true);

    private void Ask(object message, Action then, bool confirm)
    {
        _asked[_nextAsk] = (then, confirm);
        Post(message);
    }

    protected virtual void OnPageReady() { }

    protected virtual void OnPageMessage(string type, JsonElement m) { }

    /// <summary>A page message's handler threw; JSON is the message as the page sent it.</summary>
    protected virtual void OnPageMessageFailed(string json) { }

    private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!ExplorerWire.FromOwnOrigin(e.Source)) { Log.Warn($"{Who}: a message from '{e.Source}' was dropped"); return; }
        var json = e.WebMessageAsJson;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            if (!WebMessage.TypeOf(m).Is(out var type)) { Log.Warn($"{Who}: a page message without a type was dropped"); return; }
            switch (type)
            {
                case "ready":
                    PageReady = true;
                    var waiting = _pending.ToArray();
                    _pending.Clear();
                    foreach (var w in waiting) _web.CoreWebView2.PostWebMessageAsJson(w);
                    OnPageReady();
                    return;
                case "hostAnswer":
                    var id = m.TryGetProperty("id", out var i) && i.TryGetInt32(out var n) ? n : 0;
                    if (!_asked.TryGetValue(id, out var asked)) return;
                    _asked.Remove(id);
                    if (!asked.Confirm || m.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) asked.Then?.Invoke();
                    return;
                case "openSettings":
                    OpenSettings?.Invoke(this);
                    return;
                default:
                    OnPageMessage(type, m);
                    return;
            }
        }
        catch (Exception ex)
        {
            Log.Error($"{Who}: the page's message failed", ex);
            try { OnPageMessageFailed(json); }
            catch (Exception again) { Log.Error($"{Who}: answering the failed message failed too", again); }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _web.Dispose();
        base.Dispose(disposing);
    }
}
