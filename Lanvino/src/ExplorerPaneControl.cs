/*
 * Hosts a WebView2 browser inside a WinForms control that acts either as the Explorer task pane or
 * as a named popup surface, loading bundled HTML from a virtual host and talking to it through
 * JSON web messages. Each inbound message is checked for origin and type, and refused when it acts
 * on the trace but the workbook session has moved on. It is then either handled at once or posted
 * to a static worker queue shared by every instance, whose handlers find the posting control by
 * message type. Outbound messages pass through Send, which stamps them with the session and holds
 * the latest one until the page reports "ready". A crashed browser is recreated once and shown its
 * last trace or view again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lanvino;

/// <summary>
/// The task pane's content: a WebView2 hosting the bundled assets, talking to
/// the host through web messages.
/// </summary>
[ComVisible(true)]
public sealed class ExplorerPaneControl : UserControl, ILanvinoPane
{
    /// <summary>
    /// Shared by all instances; Typed notes here each message whose typed read failed, with the
    /// reason the reader gave.
    /// </summary>
    private static readonly RatedLog _refused = new("Explorer message refused");

    /// <summary>Both Explorer panes share one worker queue; its handlers resolve
    /// the pane that posted each message type through a registry of live panes.</summary>
    private static readonly ExplorerQueue _queue = new(
        (type, json) => OwnerOf(type)?.RunQueued(type, json),
        (type, json) => OwnerOf(type)?.RefuseSuperseded(type, json),
        ex => Log.Error("Explorer message failed", ex));
    /// <summary>
    /// Maps a message type to the control that last posted it. Post overwrites the entry on every
    /// post, so when both panes post the same type, queued work of that type runs against whichever
    /// posted last.
    /// </summary>
    private static readonly Dictionary<string, ExplorerPaneControl> _queueOwners = new(StringComparer.Ordinal);

    /// <summary>
    /// Yields null for an unknown type or a disposed owner, and the queue handlers call through ?.
    /// so that work is then skipped without any reply.
    /// </summary>
    private static ExplorerPaneControl? OwnerOf(string type)
        => _queueOwners.TryGetValue(type, out var owner) && !owner.IsDisposed ? owner : null;

    /// <summary>
    /// Shown when the assets folder or its index.html is absent; its script posts "ready", so
    /// OnReady still runs, removes failure labels, pushes the shell config and flushes any pending
    /// message.
    /// </summary>
    private const string FallbackHtml = "<!doctype html><html><head><meta charset=\"utf-8\"><style>\r\nbody{margin:0;font:13px \"Segoe UI\",sans-serif;background:#191c22;color:#c7ccd4;\r\n  display:flex;align-items:center;justify-content:center;height:100vh;text-align:center}\r\ndiv{max-width:320px;padding:24px}h1{font:600 16px \"Segoe UI\",sans-serif;color:#eef0f4;margin:0 0 8px}\r\ncode{font-family:Consolas,monospace;color:#e0a054}</style></head><body>\r\n<div><h1>cymelor assets missing</h1>\r\nThe Explorer's files are unpacked from <code>cymelor.xll</code> on load, and\r\nthis time they were not there. Close every Excel window and reopen &mdash; that\r\nunpacks them again. If it keeps happening, replace <code>cymelor.xll</code>\r\nfrom <code>dist/</code>; it is the only file you need.</div>\r\n<script>window.chrome.webview.postMessage({type:\"ready\"});</script>\r\n</body></html>";

    /// <summary>
    /// Used by TakeBackFocus and GiveKeyboardToGrid; a false return means Windows declined to
    /// change the foreground window.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Recreate after a browser crash only once; after one automatic
    /// retry the message tells the user to reopen Excel.</summary>
    private bool _recovering;
    /// <summary>
    /// _recovering blocks re-entry while a recreation is under way; _recoveryAttempted is set on
    /// the first crash and is never cleared here, so a second crash only reports.
    /// </summary>
    private bool _recoveryAttempted;
    /// <summary>
    /// The last trace or view message, already stamped, which crash recovery moves into _pending so
    /// the new browser shows it again.
    /// </summary>
    private string? _lastTrace;
    /// <summary>
    /// Set by the page's "ready" message and cleared when the browser crashes; while false, Send
    /// parks messages and PushShellConfig does nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// A single slot: each Send before "ready" replaces the previous one, so if three views are
    /// sent while loading, only the third is shown.
    /// </summary>
    private string? _pending;
    /// <summary>null for the shipped Explorer; a popup surface names its view,
    /// its settings page and its stale rule.</summary>
    private readonly PopupSpec? _popup;
    /// <summary>
    /// Makes the DPI-profile retry happen at most once; a second refusal falls through to the
    /// general failure handler.
    /// </summary>
    private bool _triedOtherDpiProfile;
    /// <summary>
    /// Not readonly because both the DPI retry and crash recovery dispose it and put a fresh
    /// control in its place.
    /// </summary>
    private WebView2 _web = new();
    /// <summary>
    /// Highest sequence number N seen per findings message type, written on receipt before the
    /// message is queued, so OnFindings can skip queued messages a newer click has overtaken.
    /// </summary>
    private readonly Dictionary<string, long> _findingsLatest = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the shipped Explorer pane, with no popup spec.
    /// </summary>
    public ExplorerPaneControl() : this(null) { }

    internal ExplorerPaneControl(PopupSpec? popup)
    {
        _popup = popup;
        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);
        // The Explorer follows session changes through a static event, unsubscribing on Disposed
        // so the event does not keep a disposed control reachable; a popup instead registers its
        // own stale callback.
        if (popup == null)
        {
            ExplorerSession.Changed += OnSessionChanged;
            Disposed += (_, _) => ExplorerSession.Changed -= OnSessionChanged;
        }
        else
        {
            popup.OnStale(OnPopupStale);
        }
        // Started without awaiting; InitAsync catches its own failures and reports them in the
        // pane.
        _ = InitAsync();
    }

    /// <summary>
    /// Creates the browser environment, configures the core, hooks events and navigates. It is
    /// re-entered by the DPI retry and by crash recovery, each time against a freshly created _web.
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            CoreWebView2Environment env;
            // After the browser refused this window's DPI awareness, the other environment profile
            // is used.
            if (_triedOtherDpiProfile)
            {
                env = await LeanBrowser.CreateOtherDpiEnvironment();
            }
            else
            {
                env = await LeanBrowser.CreateEnvironment();
            }
            // This is where the DPI-awareness COMException surfaces; the handlers below are
            // attached to each new core, and the old ones leave with the disposed control.
            await _web.EnsureCoreWebView2Async(env);
            var cw = _web.CoreWebView2;
            cw.Settings.AreDefaultContextMenusEnabled = false;
            cw.Settings.IsStatusBarEnabled = false;
            cw.WebMessageReceived += OnMessage;
            // The failure kind's enum name is what BrowserFailed compares against to decide
            // whether to recreate.
            cw.ProcessFailed += (_, ev) => BrowserFailed(ev.ProcessFailedKind.ToString());

            // Uses the unpacked assets directory when known, otherwise an "assets" folder next to
            // the XLL, or next to the application base directory when the XLL path has no
            // directory part.
            var appDir = NativeMaterialise.AssetsDir ?? Path.Combine(
                Path.GetDirectoryName(ExcelDna.Integration.ExcelDnaUtil.XllPath) ?? AppContext.BaseDirectory, "assets");
            // Both the folder and its index.html must exist; otherwise the fallback page is shown.
            if (Directory.Exists(appDir) && File.Exists(Path.Combine(appDir, "index.html")))
            {
                cw.SetVirtualHostNameToFolderMapping("lanvino.assets", appDir,
                    CoreWebView2HostResourceAccessKind.Allow);
                // Any navigation whose URI is outside the virtual asset host is cancelled, so the
                // page cannot leave its own bundle.
                cw.NavigationStarting += (_, ev) =>
                {
                    if (!ev.Uri.StartsWith("https://lanvino.assets/", StringComparison.OrdinalIgnoreCase))
                        ev.Cancel = true;
                };
                cw.Settings.AreDevToolsEnabled = false;
                cw.NavigationCompleted += async (_, ev) =>
                {
                    try
                    {
                        // Confirms the page script defined a global post function;
                        // ExecuteScriptAsync returns the result as JSON, hence the comparison with
                        // the text "true".
                        var alive = await cw.ExecuteScriptAsync("typeof post==='function'");
                        Log.Info($"Explorer page loaded (ok={ev.IsSuccess}, script alive={alive})");
                        if (!ev.IsSuccess || alive != "true")
                            ReportBrowserFailure("Explorer page did not load — restart Excel to retry");
                    }
                    catch (Exception ex) { Log.Error("Explorer load check failed", ex); }
                };
                // A popup adds a view query parameter naming its view; the Explorer loads the page
                // without one.
                cw.Navigate("https://lanvino.assets/index.html" + (_popup == null ? "" : "?view=" + _popup.View));
                Log.Info($"Explorer pane initialised (assets: {appDir})");
            }
            else
            {
                Log.Error($"Explorer assets folder missing at {appDir} — showing fallback", null);
                cw.NavigateToString(FallbackHtml);
            }
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x8007139F) && !_triedOtherDpiProfile)
        {
            // Disposes the half-built control, puts a new one in its place and runs initialisation
            // again; the flag set here means the exception filter will not match a second time.
            Log.Warn("Browser refused this window's DPI awareness (0x8007139F): trying the other profile");
            _triedOtherDpiProfile = true;
            Controls.Remove(_web);
            _web.Dispose();
            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            await InitAsync();
        }
        catch (Exception ex)
        {
            // A popup only reports. The Explorer records the failure first, and shows the label
            // only when PaneManager does not fall back to another surface.
            Log.Error("WebView2 init failed", ex);
            if (_popup != null)
            {
                ReportBrowserFailure(
                    _popup.Title + " could not start (see the log) — restart Excel to retry");
            }
            else
            {
                WebViewHealth.MarkCreationFailed(ex.GetType().Name + ": " + ex.Message);
                if (!PaneManager.FallBackAfterBrowserFailure())
                    ReportBrowserFailure(
                        "Explorer could not start (see the log) — restart Excel to retry");
            }
        }
    }

    /// <summary>
    /// Shows a trace without asking the page to scroll to the followed node.
    /// </summary>
    public void ShowTrace(string traceJson, string? status, string direction)
        => ShowTrace(traceJson, status, direction, follow: false);

    /// <summary>A step followed deliberately from the tree: the pane scrolls to
    /// the node it landed on.</summary>
    internal void ShowFollowed(string traceJson, string? status, string direction)
        => ShowTrace(traceJson, status, direction, follow: true);

    /// <summary>
    /// Sent as a view, so it is remembered for replay after a browser crash.
    /// </summary>
    internal void ShowFindings(string json)
    {
        Send("view", json);
        TakeBackFocus("findings");
    }

    /// <summary>
    /// Only the first send takes focus, so later refreshes of the same view do not steal it.
    /// </summary>
    internal void ShowSendReady(string json, bool first)
    {
        Send("view", json);
        if (first)
            TakeBackFocus("sendReady");
    }

    /// <summary>
    /// Builds the trace message by concatenation: direction is placed between quotes without
    /// escaping, so it must be a plain word, and traceJson must already be valid JSON, because it
    /// is embedded as the resp value.
    /// </summary>
    private void ShowTrace(string traceJson, string? status, string direction, bool follow)
    {
        Send("trace", "{\"type\":\"trace\",\"direction\":\"" + direction + "\"," +
            (follow ? "\"follow\":true," : "") +
            "\"notices\":" + JsonSerializer.Serialize(Commands.TakeNotices()) +
            ",\"crumbs\":" + Commands.CrumbsJson() +
            ",\"bookAccent\":" + JsonSerializer.Serialize(Commands.WorkbookAccent) +
            ",\"resp\":" + traceJson + "}");
    }

    /// <summary>
    /// Clears the shared queue, dropping pending work of every type for both panes, then tells a
    /// ready page that its trace is stale.
    /// </summary>
    private void OnSessionChanged()
    {
        _queue.Clear();
        if (_ready)
            Send("invalidated", JsonSerializer.Serialize(new { type = "invalidated" }));
    }

    /// <summary>
    /// A popup only tells its page; it leaves the shared queue alone.
    /// </summary>
    private void OnPopupStale()
    {
        if (_ready && !IsDisposed)
            Send("invalidated", JsonSerializer.Serialize(new { type = "invalidated" }));
    }

    /// <summary>Every browser failure surfaces as it happens: in the status bar
    /// and as a label over the pane.</summary>
    private void ReportBrowserFailure(string message)
    {
        // Each call logs, tries the status bar, and adds another label; OnReady later removes
        // every label with this name.
        Log.Error(message, null);
        try
        {
            // Status bar errors are swallowed because the message is already logged above.
            StatusBarSafe.Set(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application, "cymelor: " + message);
        }
        catch
        {
            // the log already holds it
        }
        // The name is how OnReady finds these labels to remove them; docked to fill and brought to
        // front, the label covers the web view.
        var label = new Label
        {
            Name = "browserFailure",
            Text = message,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
        };
        Controls.Add(label);
        label.BringToFront();
    }

    /// <summary>
    /// Called from the ProcessFailed handler with the failure kind's name.
    /// </summary>
    private void BrowserFailed(string kind)
    {
        // Ignored while a recreation is in progress, so the failing old browser cannot start a
        // second one.
        if (IsDisposed || _recovering)
            return;
        // Other subprocess failures are reported, not recreated.
        if (kind != "BrowserProcessExited" && kind != "RenderProcessExited" &&
            kind != "RenderProcessUnresponsive")
        {
            Log.Error("Explorer browser subprocess failed: " + kind, null);
            return;
        }

        // From here, Send parks messages until the new page reports ready.
        _ready = false;
        // The Explorer invalidates the current workbook's session, so replies still stamped with
        // it are dropped by SendReply.
        if (_popup == null)
            ExplorerSession.InvalidateWorkbook(ExplorerSession.Current.Workbook, false);
        ReportBrowserFailure((_popup?.Title ?? "Explorer") + " browser stopped (" + kind + ")" +
            (_recoveryAttempted ? " — close and reopen Excel to retry" : " — restoring the pane"));
        // After one recovery attempt, a further crash only shows the reopen-Excel message.
        if (_recoveryAttempted)
            return;
        _recoveryAttempted = true;
        _recovering = true;
        // Recreation is deferred through BeginInvoke, out of the failure event. The async lambda
        // runs as an Action, and _recovering is cleared in finally once InitAsync completes, which
        // handles its own failures.
        _ = BeginInvoke(new Action(async () =>
        {
            try
            {
            Controls.Remove(_web);
            _web.Dispose();
            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            // The last trace or view, already stamped, becomes pending so OnReady shows it on the
            // new page.
            _pending = _lastTrace;
            await InitAsync();
            }
            finally
            {
                _recovering = false;
            }
        }));
    }

    /// <summary>A reply goes out only under the stamp the request carried, and
    /// only while that stamp is still current.</summary>
    private void SendReply(JsonElement request, string message)
    {
        // A request without a readable stamp, or whose stamp is no longer current, gets no reply
        // at all.
        var stamp = ExplorerSession.Read(request);
        if (stamp != null && stamp.IsCurrent)
            Send("reply", stamp.Wrap(message), true);
    }

    /// <summary>
    /// Unstamped messages get the current session's stamp; callers pass stamped=true when the
    /// message is already wrapped.
    /// </summary>
    private void Send(string type, string message, bool stamped = false)
    {
        if (!stamped)
            message = ExplorerSession.Current.Wrap(message);
        // Remembered so a recreated browser can show it again.
        if (type is "trace" or "view") _lastTrace = message;
        // Before "ready" the message waits in the single pending slot, replacing any older one.
        if (!_ready)
        {
            _pending = message;
            return;
        }
        // A failed post is logged only; the message is not kept as pending.
        try { _web.CoreWebView2.PostWebMessageAsJson(message); }
        catch (Exception ex) { Log.Error("Explorer post failed", ex); }
    }

    /// <summary>
    /// Entry point for every page message: origin check, type read, popup and session gating, then
    /// dispatch either inline or to the worker queue.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages from any origin other than the virtual asset host are logged and dropped
            // before parsing.
            if (!ExplorerWire.FromOwnOrigin(e.Source))
            {
                Log.Error($"Explorer message dropped: source '{e.Source}' is not " +
                          $"{"https://lanvino.assets/"}", null);
                return;
            }

            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var m = doc.RootElement;
            // A message whose type cannot be read is noted in the rate-limited log and dropped.
            if (!Typed("message", WebMessage.TypeOf(m), out var type))
                return;
            // The kinds that act on the trace or the workbook session.
            bool traceKind = type is "navigate" or "drillOut" or "openBook" or "focus"
                or "token" or "crumb" or "expand" or "evalBatch" or "retrace" or "drillIn"
                or "editFormula" or "formulaValues";
            // A popup has no trace, so every trace kind it sends is logged and ignored.
            if (traceKind && _popup != null)
            {
                Log.Warn($"{_popup.Title}: trace message '{type}' ignored");
                return;
            }
            // Trace kinds must belong to the current session, with retrace alone passing true; a
            // refused message tells the user through the status bar and the page through an
            // invalidated message.
            if (traceKind && !ExplorerSession.Accepts(m, type == "retrace"))
            {
                StatusBarSafe.Set(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application, "cymelor: workbook changed — refresh the trace before continuing");
                Send("invalidated", JsonSerializer.Serialize(new { type = "invalidated" }));
                return;
            }
            switch (type)
            {
                case "ready":
                    OnReady();
                    break;
                // Render metrics are logged only when the message carries the current stamp and
                // reads as TraceRendered.
                case "traceRendered":
                    if (ExplorerSession.Read(m) is { IsCurrent: true } traceRendered &&
                        Typed(type, TraceRendered.Read(m), out var renderMetrics))
                    {
                        Log.Info($"[trace-render] traceId={traceRendered.TraceId} " +
                            $"web_render_ms={renderMetrics.RenderMs:F1} " +
                            $"rows={renderMetrics.RowCount} " +
                            $"visible_eval_pending={renderMetrics.VisibleEvalPending}");
                    }
                    break;
                // These go to the shared worker queue and come back through RunQueued, which
                // checks the session again before acting.
                case "focus":
                case "token":
                case "formulaValues":
                case "navigate":
                case "openBook":
                case "expand":
                case "evalBatch":
                    Post(type, e.WebMessageAsJson);
                    break;
                case "retrace":
                    OnRetrace(m);
                    break;
                case "hide":
                    OnHide();
                    break;
                case "dragStart":
                    OnDragStart();
                    break;
                case "park":
                    OnPark();
                    break;
                case "drillIn":
                    OnDrillIn(m);
                    break;
                case "drillOut":
                    OnDrillOut();
                    break;
                case "crumb":
                    OnCrumb(m);
                    break;
                case "editFormula":
                    OnEditFormula(m);
                    break;
                case "settingChange":
                    OnSettingChange(m);
                    break;
                case "autosize":
                    OnAutosize(m);
                    break;
                case "jsError":
                    OnJsError(m);
                    break;
                // Recording N before queueing lets OnFindings skip older queued clicks: if selects
                // N=4 and N=5 are both queued, 4 runs when the latest is already 5, and 4 < 5 so
                // it is skipped.
                case "findingsSelect":
                    if (!Typed(type, FindingsSelect.Read(m), out var selectMessage))
                        break;
                    _findingsLatest[type] = selectMessage.N;
                    Post(type, e.WebMessageAsJson);
                    break;
                case "findingsStep":
                    if (!Typed(type, FindingsStep.Read(m), out var stepMessage))
                        break;
                    _findingsLatest[type] = stepMessage.N;
                    Post(type, e.WebMessageAsJson);
                    break;
                case "findingsFix":
                case "findingsGrid":
                    Post(type, e.WebMessageAsJson);
                    break;
                case "sendReadyRun":
                    Post(type, e.WebMessageAsJson);
                    break;
                // Handled inline, with no queue or session check, handing the keyboard back to
                // Excel.
                case "sendReadyGrid":
                    GiveKeyboardToGrid(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application);
                    break;
                case "openSettings":
                    OnOpenSettings();
                    break;
                case "popupColour":
                    OnPopupColour(m);
                    break;
                case "popupRefresh":
                    Post(type, e.WebMessageAsJson);
                    break;
                // Unknown types are logged and otherwise ignored.
                default:
                    Log.Warn($"Explorer message '{type}' has no handler - ignored");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Explorer message failed", ex);
        }
    }

    /// <summary>
    /// Gets the typed message from an Answer; when the read failed, notes the type with the
    /// reader's reason, or a stock text when it gave none, and returns false.
    /// </summary>
    private static bool Typed<T>(string type, Answer<T> read, out T message)
    {
        if (read.Is(out message))
            return true;
        _refused.Note(type, read.Why ?? $"the page's {type} message was never read");
        return false;
    }

    /// <summary>
    /// Marks the page ready, removes failure labels left over from a crash, and pushes the shell
    /// config before replaying what was pending.
    /// </summary>
    private void OnReady()
    {
        Log.Info("Explorer web layer ready");
        _ready = true;
        foreach (var stale in Controls.Cast<Control>().ToArray())
        {
            if (stale.Name == "browserFailure")
            {
                Controls.Remove(stale);
                stale.Dispose();
            }
        }
        PushShellConfig();
        var pending = _pending;
        if (pending != null)
        {
            _pending = null;
            // The pending message is already stamped, so it is sent as-is.
            Send("trace", pending, stamped: true);
            // It is parsed again only to check its stamp; when the Explorer's session no longer
            // accepts it, an invalidated message follows at once.
            using var state = JsonDocument.Parse(pending, EngineAsk.TraceDocumentOptions);
            if (_popup == null && !ExplorerSession.Accepts(state.RootElement, false))
                Send("invalidated", JsonSerializer.Serialize(new { type = "invalidated" }));
            // A popup takes focus once its pending view is shown.
            if (_popup != null)
                TakeBackFocus("ready");
        }
    }

    /// <summary>
    /// A target naming a book goes through XBook.GoTo; otherwise only the reveal check for the
    /// current book runs.
    /// </summary>
    private void OnNavigate(JsonElement m)
    {
        if (!Typed("navigate", NavTarget.Read(m), out var nav)) return;
        if (nav.Book != null)      // a link into another book: open if needed, then go
            NavigateBook(nav);
        else
            Navigate(nav);
    }

    private void NavigateBook(NavTarget nav)
    {
        var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
        // GoTo returns a problem text, or null when it succeeded.
        var problem = XBook.GoTo(app, nav);
        if (problem != null)
            StatusBarSafe.Set(app, $"cymelor: cannot go there — {problem}");
    }

    /// <summary>
    /// XBook.Open returns null on success and a problem text otherwise; the reply reports ok=true
    /// exactly when it is null.
    /// </summary>
    private void OnOpenBook(JsonElement m)
    {
        var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
        if (!Typed("openBook", OpenBook.Read(m), out var request))
            return;
        var opened = XBook.Open(app, FocusHighlight.TracedWorkbook(app), request);
        SendReply(m, JsonSerializer.Serialize(new
        {
            type = "openBookResult", ok = opened is null, name = request.Book, raw = opened ?? "",
        }));

        if (opened != null)
            StatusBarSafe.Set(app, $"cymelor: {request.Book} not opened — {opened}");
        else TakeBackFocus("openBook");
    }

    /// <summary>
    /// Stamp checked first, then checked again after the navigation step, so a session that stopped
    /// being current during it applies no highlight.
    /// </summary>
    private void OnFocus(JsonElement m)
    {
        var stamp = ExplorerSession.Read(m);
        if (stamp == null || !stamp.IsCurrent)
            return;

        if (!Typed("focus", FocusMessage.Read(m), out var message))
            return;
        var nav = message.Navigate;
        if (nav is { Book: not null })
            NavigateBook(nav);
        // Only a same-book target gets a reveal reason; it is computed before highlighting but
        // reported after it.
        string? revealWhy = nav is { Book: null } ? RevealWhy(nav!) : null;
        if (!stamp.IsCurrent)
            return;
        // If FocusHighlight.Apply set the status bar meanwhile, its serial changed, so the reason
        // is appended to that text instead of replacing it.
        long statusSerial = StatusBarSafe.Serial;
        FocusHighlight.Apply(message, stamp);
        if (revealWhy != null)
        {
            var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            if (StatusBarSafe.Serial != statusSerial)
                StatusBarSafe.SetWithTail(app, StatusBarSafe.Last, $" · cannot go there — {revealWhy}");
            else
                StatusBarSafe.Set(app, $"cymelor: cannot go there — {revealWhy}");
        }
        TakeBackFocus("focus");
    }

    /// <summary>
    /// Runs queued work for the pane that last posted the type. Findings, popupRefresh and
    /// sendReadyRun skip the session check; every other type must still be accepted by the current
    /// session.
    /// </summary>
    private void RunQueued(string type, string json)
    {
        using var document = JsonDocument.Parse(json);
        var m = document.RootElement;
        if (type.StartsWith("findings", StringComparison.Ordinal))
        {
            OnFindings(type, m);
            return;
        }
        if (type == "popupRefresh")
        {
            if (_popup?.OnRefresh is { } refresh)
                refresh();
            else
                Log.Warn($"{_popup?.Title ?? "Explorer"}: refresh has nothing to refresh - ignored");
            return;
        }
        if (type == "sendReadyRun")
        {
            if (!Typed(type, WebMessage.SendReadyRun(m), out var runRow))
                return;

            // The run is marshalled onto the control's thread through BeginInvoke, and focus is
            // taken back only when SendReady.Run returns true.
            _ = BeginInvoke(new Action(() =>
            {
                if (!IsDisposed && SendReady.Run(this, runRow))
                    TakeBackFocus("sendReady");
            }));
            return;
        }
        if (!ExplorerSession.Accepts(m, false))
            return;
        switch (type)
        {
            case "navigate": OnNavigate(m); break;
            case "focus": OnFocus(m); break;
            case "expand": OnExpand(m); break;
            case "evalBatch": OnEvalBatch(m); break;
            case "formulaValues": OnFormulaValues(m); break;
            case "token": OnToken(m); break;
            case "openBook": OnOpenBook(m); break;
        }
    }

    /// <summary>Answers a superseded request so the page drops the reply
    /// instead of waiting out its timeout.</summary>
    private void RefuseSuperseded(string type, string json)
    {
        // Only evalBatch and formulaValues get refusals; any other superseded type is dropped
        // without a reply.
        using var document = JsonDocument.Parse(json);
        var m = document.RootElement;
        if (type == "evalBatch" && Typed(type, EvalBatch.Read(m), out var batch))
        {
            // OfType drops unreadable rows, so only rows that had an id get a refusal.
            var refusedRows = batch.Items.OfType<EvalRow>()
                .Select(row => (object)new { id = row.Id, evalResult = Evaluator.Refused("superseded by a newer request") })
                .ToList();
            SendReply(m, JsonSerializer.Serialize(new
            {
                type = "evalBatchResult",
                items = refusedRows,
            }));
            return;
        }
        if (type == "formulaValues" && Typed(type, FormulaValuesMessage.Read(m), out var f))
            SendReply(m, JsonSerializer.Serialize(new
            {
                type = "formulaValuesResult", id = f.Id, ok = false,
                raw = "", error = "superseded by a newer request"
            }));
    }

    /// <summary>
    /// Item1 is the node id echoed in the reply and Item2 the trace query. The reply is a
    /// "children" message whether the walk succeeded or failed.
    /// </summary>
    private void OnExpand(JsonElement m)
    {
        if (!Typed("expand", WebMessage.Expand(m), out var request)) return;
        var id = request.Item1;
        string resp;
        string direction = "precedents";
        bool walked = false;
        Microsoft.Office.Interop.Excel.Workbook? workbook = null;
        try
        {
            var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            workbook = FocusHighlight.TracedWorkbook(app)
                ?? throw new InvalidOperationException("The traced workbook is closed");
            var query = EngineAsk.TraceQuery.From(request.Item2);
            if (query == null)
                throw new InvalidOperationException("the pane asked for something that is not a trace");
            direction = query.Direction;
            // The answer is checked against the session it was asked under.
            var result = EngineAsk.Trace(workbook, query, true, null,
                () => ExplorerSession.Accepts(m, false));
            // A null result means the session check failed during the walk, so nothing is sent.
            if (result == null)
            {
                return; // superseded: the new trace belongs to the pane now
            }
            // Enriches the node in place; walked=true then skips the text-based enrichment below.
            TracePayload.EnrichNode(result.Node, Commands.CurrentSheet, workbook, direction);
            walked = true;
            resp = result.Text();
            var note = result.Note;
            if (note != null)
                StatusBarSafe.Set(app, $"cymelor: {note}");
        }
        catch (Exception ex)
        {
            // Any failure, including a closed workbook or a non-trace query, becomes an ok=false
            // response.
            resp = JsonSerializer.Serialize(new { ok = false, error = ex.Message });
        }
        // Failed responses are still enriched, with direction left at "precedents" if the query
        // never parsed.
        if (!walked)
            resp = TracePayload.EnrichIn(resp, Commands.CurrentSheet, workbook, direction);
        // Built by concatenation, so resp must be valid JSON.
        SendReply(m, $"{{\"type\":\"children\",\"id\":{id},\"resp\":{resp}}}");
    }

    /// <summary>One row of an evaluation request: either the engine item to
    /// evaluate, or the reason the row is refused.</summary>
    private static (Evaluator.EvalItem? Item, string? Refusal) EvalItemOf(EvalRow row)
    {
        if (row.Why is { } why)
            return (null, why);
        if (row.HomeSheet.Length == 0)
            return (null, "the pane named no formula home for this row");
        if (row.Token.Length == 0)
            return (null, "the pane gave this row no token to certify");
        return (new Evaluator.EvalItem
        {
            Sheet = row.Sheet,
            Expr = row.Expr,
            HomeSheet = row.HomeSheet,
            HomeA1 = row.HomeA1,
            HomeRow = row.HomeRow,
            HomeCol = row.HomeCol,
            Token = row.Token,
            Hint = row.Hint
        }, null);
    }

    private void OnFormulaValues(JsonElement m)
    {
        if (!Typed("formulaValues", FormulaValuesMessage.Read(m), out var request))
            return;

        // The session check is passed in so the read can stop once the session moves on.
        var payload = FormulaValueView.Read(request, () => ExplorerSession.Accepts(m, false));
        // Serializing as object writes the runtime type's properties rather than only those of the
        // declared type.
        SendReply(m, JsonSerializer.Serialize<object>(payload));
    }

    /// <summary>
    /// ids and work are parallel, one slot per readable row, while items holds only rows to
    /// evaluate. With rows A ok, B refused, C ok, work is [null, refusal, null], items [A, C], and
    /// results[0] fills A, results[1] fills C.
    /// </summary>
    private void OnEvalBatch(JsonElement m)
    {
        var ids = new List<int>();
        var work = new List<string?>();
        var items = new List<Evaluator.EvalItem>();
        string? firstRefusal = null;
        int refused = 0;
        if (!Typed("evalBatch", EvalBatch.Read(m), out var request))
            return;

        try
        {
            var unreadable = 0;
            foreach (var existing in request.Items)
            {
                // Rows with no readable id are counted and left out of the reply entirely.
                if (existing is null) { unreadable++; continue; }
                ids.Add(existing.Id);
                var (item, why) = EvalItemOf(existing);
                work.Add(why == null ? null : Evaluator.Refused(why));
                if (item != null)
                    items.Add(item);
                else
                {
                    refused++;
                    firstRefusal ??= why;
                }
            }
            if (refused > 0)
                Log.Info($"Explorer evalBatch: {refused} of {ids.Count} row(s) refused as the pane sent them - the first: {firstRefusal}");
            if (unreadable > 0)
                Log.Info($"Explorer evalBatch: {unreadable} row(s) with no readable id could not be answered - the first: {request.Unread[0]}");
            if (items.Count > 0)
            {
                var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                // The optional book property is resolved through XBook.BookOf; the session check
                // lets evaluation stop and return null.
                var results = Evaluator.EvaluateBatch(app, items, Commands.RootNumberFormat(),
                    () => ExplorerSession.Accepts(m, false),
                    m.TryGetProperty("book", out var book) && book.ValueKind == JsonValueKind.String ? XBook.BookOf(book.GetString()) : null);
                int next = 0;
                for (int i = 0; i < work.Count; i++)
                {
                    if (work[i] != null) continue;   // already a per-row refusal
                    // Null when the session changed while evaluating.
                    work[i] = results == null ? Evaluator.Refused("the workbook changed") : results[next++];
                }
            }
        }
        catch (Exception ex)
        {
            // Any slot still empty gets the exception's message, so every readable row is
            // answered.
            Log.Error("Explorer evalBatch failed", ex);
            for (int i = 0; i < work.Count; i++)
                work[i] ??= Evaluator.Refused(ex.Message);
        }
        var rows = new List<object>(ids.Count);
        for (int i = 0; i < ids.Count; i++)
            rows.Add(new { id = ids[i], evalResult = work[i] });
        SendReply(m, JsonSerializer.Serialize(new
        {
            type = "evalBatchResult",
            items = rows,
        }));
    }

    /// <summary>
    /// An empty token is reported in the log and status bar and nothing is evaluated.
    /// </summary>
    private void OnToken(JsonElement m)
    {
        if (!Typed("token", TokenMessage.Read(m), out var t)) return;
        if (t.Token.Length == 0)
        {
            Log.Warn($"Explorer token: the pane sent no token for {t.Text} - nothing to certify");
            StatusBarSafe.Set(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application, "cymelor: cannot evaluate " + t.Text + " — the pane sent no token for it");
            return;
        }
        Evaluator.TokenJump(t.Token, t.Text, t.Sheet);
    }

    private void OnRetrace(JsonElement m)
    {
        if (Typed("retrace", WebMessage.Retrace(m), out var dir))
            Commands.Retrace(dir);
    }

    /// <summary>
    /// A popup hides its floating window; the Explorer asks PaneManager to hide the pane.
    /// </summary>
    private void OnHide()
    {
        if (_popup != null)
        {
            (FindForm() as ExplorerWindow)?.HideFloating();
            return;
        }
        PaneManager.HideWindow();
    }

    /// <summary>The settings dialog's opener, set by the host.</summary>
    internal static Action<string>? OpenSettingsAt { get; set; }

    /// <summary>
    /// The Explorer opens the trace page, a popup its own page; when the host set no opener, the
    /// general settings command runs instead.
    /// </summary>
    private void OnOpenSettings()
    {
        var page = _popup == null ? "trace" : _popup.SettingsPage;
        try
        {
            // Deferred with BeginInvoke so the dialog is not opened from inside the message
            // handler.
            _ = BeginInvoke(new Action(() =>
            {
                if (OpenSettingsAt is { } open)
                    open(page);
                else
                    CommandRegistry.Invoke("settings");
            }));
        }
        catch (Exception ex)
        {
            Log.Error("Settings could not be opened from the pane", ex);
        }
    }

    /// <summary>One colour the popup settings menu picked. Keys this window does
    /// not set are refused, never stored; the default colour clears the override.</summary>
    private void OnPopupColour(JsonElement m)
    {
        if (!Typed("popupColour", WebMessage.PopupColour(m), out var pair)) return;
        var (key, hex) = pair;
        // The Explorer has no popup colours, so every key it sends is refused here.
        var known = _popup?.Colours?.Invoke().ToList();
        if (known == null || !known.Any(r => r.Item1 == key))
        {
            Log.Warn($"{_popup?.Title ?? "Explorer"}: colour '{key}' is not one this window sets - not stored");
            return;
        }
        if (!ExcelColor.TryParseHex(hex, out var rgb))
        {
            Log.Warn($"{_popup!.Title}: colour '{key}' = '{hex}' is not #RRGGBB - not stored");
            return;
        }
        var current = known.First(r => r.Item1 == key);
        // Item4 is the default colour: choosing it removes the override instead of storing a copy.
        if (rgb == current.Item4)
            Settings.Current.Colors.Remove(key);
        else
            Settings.Current.Colors[key] = ExcelColor.ToHex(rgb);
        // A failed save still leaves the new colour in force in the current settings, as the log
        // line says.
        var saved = Settings.Save();
        Log.Info($"{_popup!.Title}: colour {key} = {ExcelColor.ToHex(rgb)}" +
                 (saved ? "" : " (in force; settings.json was not written - see the log)"));
        _popup.OnRecoloured?.Invoke();
    }

    private void OnDragStart()
    {
        (FindForm() as ExplorerWindow)?.BeginDrag();
    }

    private void OnPark()
    {
        CommandRegistry.Invoke("explorer_park");
    }

    /// <summary>
    /// Focus is taken back even when the drill message could not be read.
    /// </summary>
    private void OnDrillIn(JsonElement m)
    {
        if (Typed("drillIn", DrillIn.Read(m), out var drill))
            Commands.DrillIn(drill.Sheet, drill.A1, drill.Book);
        TakeBackFocus("drillIn");
    }

    private void OnDrillOut()
    {
        Commands.DrillOut();
        TakeBackFocus("drillOut");
    }

    /// <summary>
    /// Focus returns to the tree whether or not the crumb depth was readable.
    /// </summary>
    private void OnCrumb(JsonElement m)
    {
        if (Typed("crumb", WebMessage.Crumb(m), out var depth))
            Commands.CrumbTo(depth);
        TakeBackFocus("crumb");
    }

    /// <summary>
    /// An unreadable edit is reported in the status bar; a readable one is dispatched as a command.
    /// </summary>
    private void OnEditFormula(JsonElement m)
    {
        if (!Typed("editFormula", EditFormula.Read(m), out var edit))
        {
            StatusBarSafe.Set(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application, "cymelor: the formula edit could not be read — see the log");
            return;
        }
        // Queued as a command so it runs on the Excel thread.
        CommandRegistry.Dispatch("edit_formula", "Edit Formula", () => FormulaEdit.Apply(edit.Sheet, edit.A1, edit.Formula, edit.Direction), null);
    }

    /// <summary>Stores a setting the pane changed; maxDepth is clamped here.</summary>
    private void OnSettingChange(JsonElement m)
    {
        // An empty key is refused; maxDepth is clamped before storing, and every other value is
        // stored as sent.
        if (!Typed("settingChange", WebMessage.SettingChange(m), out var pair))
            return;
        var (key, value) = pair;
        if (key.Length == 0)
        {
            Log.Warn("Explorer settingChange: the message named no setting - nothing stored");
            return;
        }
        if (key == "maxDepth")
            value = ExplorerWire.ClampDepth(value);
        Settings.SetUi(key, value);
        Log.Info($"Explorer setting {key} = {value}");
        // The live surfaces catch up on the spot: theme, density, detection.
        if (key == "theme" &&
            FindForm() as ExplorerWindow is { } live)
            live.ReapplyChrome();
        // Theme, density and detectTheme changes are pushed to the live windows, and a theme
        // change also refreshes chrome and is announced.
        if (key is "theme" or "density" or "detectTheme")
            ExplorerWindow.AppearanceChanged(FindForm() as ExplorerWindow);
        if (key == "theme")
            UiTheme.Announce(FindForm());
    }

    /// <summary>
    /// Resizes the host window to the size the page measured, when it sits in an ExplorerWindow.
    /// </summary>
    private void OnAutosize(JsonElement m)
    {
        if (!Typed("autosize", WebMessage.Autosize(m), out var size)) return;
        (FindForm() as ExplorerWindow)?.FitToContents(size.Item1, size.Item2);
    }

    /// <summary>
    /// Runs findings work from the queue. Select and step are skipped when overtaken; fix and grid
    /// always run.
    /// </summary>
    private void OnFindings(string type, JsonElement m)
    {
        // An overtaken message paints nothing over newer clicks.
        bool Overtaken(long n) => _findingsLatest.TryGetValue(type, out var latest) && n < latest;
        var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
        switch (type)
        {
            case "findingsSelect":
                if (!Typed(type, FindingsSelect.Read(m), out var select) || Overtaken(select.N)) break;
                // The selection result goes to the page through Send, stamped with the current
                // session.
                Send("findings", FindingsRun.Select(select.Check, select.Run, select.Quiet));
                break;
            case "findingsStep":
                if (!Typed(type, FindingsStep.Read(m), out var step) || Overtaken(step.N)) break;
                var stepped = FindingsRun.Step(step.Sheet, step.Cell);
                // Null means success; the specific "see the status line" reply is skipped so the
                // status text already set is not overwritten.
                if (stepped != null && stepped != "the step did not run - see the status line")
                    StatusBarSafe.Set(app, $"cymelor: cannot go to that finding — {stepped}");
                TakeBackFocus("findings");
                break;
            case "findingsFix":
                if (!Typed(type, FindingsFix.Read(m), out var fix)) break;
                // OfType drops items that could not be read; those are only counted in the log.
                var items = fix.Items.OfType<FixItem>().Select(i => (i.Index, i.Fix)).ToList();
                if (fix.Unread.Count > 0)
                    Log.Info($"Findings fix: {fix.Unread.Count:N0} item(s) of the pane's message named no finding and fix - not applied: {fix.Unread[0]}");
                if (fix.Draft is { } draft) MakeInput.SetDraft(draft);
                // Each reply from the fix is sent to the page in turn.
                foreach (var reply in FindingsRun.Fix(fix.Check, fix.Run, items))
                    Send("findings", reply);
                TakeBackFocus("findings");
                break;
            case "findingsGrid":
                if (!Typed(type, FindingsGrid.Read(m), out var grid)) break;
                var gridded = FindingsRun.ToGrid(grid.Sheet, grid.Cell);
                if (gridded != null && gridded != "the step did not run - see the status line")
                    StatusBarSafe.Set(app, $"cymelor: cannot go to that finding — {gridded}");
                // After moving to a finding in the grid, the keyboard goes back to Excel.
                GiveKeyboardToGrid(app);
                break;
        }
    }

    /// <summary>Hands the foreground back to Excel's window so the keys go to
    /// the grid.</summary>
    private static void GiveKeyboardToGrid(Microsoft.Office.Interop.Excel.Application? app)
    {
        try
        {
            nint hwnd = 0;
            // Excel's own window handle is tried first; any failure leaves hwnd at zero.
            try { hwnd = new IntPtr(Convert.ToInt64(app!.ActiveWindow.Hwnd)); }
            catch { /* no Excel API answer - the Excel-DNA handle below decides */ }
            // Falls back to the Excel-DNA window handle; if both are zero, nothing is attempted.
            if (hwnd == 0)
                hwnd = ExcelDna.Integration.ExcelDnaUtil.WindowHandle;
            if (hwnd != 0 && !SetForegroundWindow(hwnd))
                Log.Info("Findings Esc: Windows declined to hand Excel the foreground");
        }
        catch (Exception ex)
        {
            Log.Error("Findings Esc: refocusing Excel failed", ex);
        }
    }

    /// <summary>
    /// Logs the page's error with line and column when present, or the raw message when it does not
    /// fit the protocol.
    /// </summary>
    private void OnJsError(JsonElement m)
    {
        var line = "Explorer web error: " + (JsError.Read(m).Is(out var error)
            ? $"{error.Message ?? "?"}{(error.Line is { } l ? $" (line {l}{(error.Col is { } c ? $":{c}" : "")})" : "")}"
            : $"(not as the protocol shapes it) {m.GetRawText()}");
        Log.Error(line, null);
        // Before "ready" the page failed to load, so a failure label covers the pane; afterwards
        // only the status bar is told.
        if (!_ready)
            ReportBrowserFailure("Explorer could not load its interface — restart Excel to retry");
        else
            StatusBarSafe.Set(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application, "cymelor: Explorer could not complete that action — see the log");
    }

    /// <summary>
    /// The owner is recorded before posting, so the queue handler can find this control when the
    /// item runs.
    /// </summary>
    private void Post(string type, string json)
    {
        _queueOwners[type] = this;
        _queue.Post(type, json);
    }

    private void Navigate(NavTarget target)
    {
        // Reveals the cell in the current book and reports any reason it could not, then returns
        // focus to the tree.
        var why = RevealWhy(target);
        if (why != null)
            StatusBarSafe.Set(ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application, $"cymelor: cannot go there — {why}");
        TakeBackFocus("navigate");
    }

    /// <summary>Why the cell the trace shows cannot be revealed, or null when
    /// it can be.</summary>
    private static string? RevealWhy(NavTarget target)
    {
        // For a range such as "B2:D9" only "B2" is revealed; with no colon, or one at position 0,
        // the whole A1 text is passed. A target with a First pair is revealed by that pair
        // instead.
        var colon = target.A1.IndexOf(':');
        var app = ExcelDna.Integration.ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
        return target.First is { } first
            ? Reveal.ToWhy(app, target.Sheet, first.Item1, first.Item2)
            : Reveal.ToWhy(app, target.Sheet, colon > 0 ? target.A1.Substring(0, colon) : target.A1);
    }

    /// <summary>
    /// Foreground and focus are taken only when the form is visible. The focusTree message is
    /// posted directly, so it is neither stamped, parked nor remembered, and is skipped while no
    /// browser core exists.
    /// </summary>
    private void TakeBackFocus(string? gesture)
    {
        try
        {
            var form = FindForm();
            if (form is { Visible: true })
            {
                SetForegroundWindow(form.Handle);
                _web.Focus();
            }
            _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { type = "focusTree", gesture }));
        }
        catch (Exception ex)
        {
            Log.Error("Explorer refocus failed", ex);
        }
    }

    /// <summary>Sends the page its shell configuration: theme, accent, settings
    /// and a popup's colours.</summary>
    internal void PushShellConfig()
    {
        // Does nothing before "ready"; OnReady calls it once the page can receive it.
        if (!_ready) return;
        try
        {
            string view = "shell";
            bool dark = ExplorerWindow.ExplorerUsesDarkMode();
            string accent = Commands.WorkbookAccent;
            var settings = Settings.UiAll();
            bool owner = DevAccess.IsOwner;
            // Only a popup supplies colours; for the Explorer, colours is null.
            var colours = _popup?.Colours?.Invoke()
                .Select(c => new { key = c.Item1, label = c.Item2, hex = ExcelColor.ToHex(c.Item3) })
                .ToArray();
            // Posted directly rather than through Send, so it is not stamped and does not replace
            // the remembered trace or view.
            var config = JsonSerializer.Serialize(new { view, dark, accent, settings, owner, colours });
            _web.CoreWebView2?.PostWebMessageAsJson(config);
        }
        catch (Exception ex)
        {
            Log.Error("Explorer shell config post failed", ex);
        }
    }
}
