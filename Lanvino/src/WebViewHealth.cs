using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace Lanvino;

internal enum WebViewState
{
    Unknown,
    /// <summary>The runtime is there and Explorer will open.</summary>
    Available,
    /// <summary>The runtime is there, but this Excel is an invisible host — nobody is looking at
    /// that instance, so Explorer is refused quietly.</summary>
    SuppressedHeadless,
    /// <summary>The runtime could not be found. Explorer cannot open. Nothing else is affected.</summary>
    Unavailable
}

/// <summary>
/// Explorer (the WebView2 pane) is an optional surface. When the runtime is missing, everything
/// the add-in does with Excel — tracing, shortcuts, painting, compare — keeps working, and the
/// basic side pane carries the results.
///
/// The runtime is probed once, with a static call that needs no COM, no message pump and no UI,
/// and the answer is cached.
/// </summary>
internal static class WebViewHealth
{
    internal const string ForceEnvVar = "LANVINO_FORCE_NO_WEBVIEW2";

    private static WebViewState? _state;
    private static string _reason = "";
    private static string _runtimeVersion = "";
    private static bool _announced;
    private static bool _creationFailed;
    private static string _creationReason = "";

    internal static WebViewState State => _state ?? WebViewState.Unknown;
    internal static string Reason => _reason;
    internal static bool Degraded => State == WebViewState.Unavailable;

    /// <summary>
    /// Probe once; cache. <paramref name="hostVisible"/> matters: on an invisible automation host
    /// a present runtime is still refused, for a different reason — and the two deserve different words.
    /// </summary>
    internal static WebViewState Evaluate(bool hostVisible)
    {
        // The cached answer stands for the whole session, including the hostVisible of the first
        // call; a later call with a different visibility gets the same state.
        if (_state.HasValue) return _state.Value;

        // The forced path is checked before the probe, so an injected failure never touches
        // WebView2 at all and its reason says so.
        if (Forced())
        {
            _reason = "forced by " + ForceEnvVar + " / settings.forceNoWebView2 "
                + "(injected failure — NOT evidence of an absent runtime)";
            _state = WebViewState.Unavailable;
            Log.Error($"WebView2 UNAVAILABLE — {_reason}");
            return _state.Value;
        }

        try
        {
            var version = RealProbe();
            // An empty or whitespace version counts as no runtime, the same outcome as the probe
            // throwing.
            if (string.IsNullOrWhiteSpace(version))
            {
                _reason = "no WebView2 runtime is installed (probe returned no version)";
                _state = WebViewState.Unavailable;
                Log.Error($"WebView2 UNAVAILABLE — {_reason}");
                return _state.Value;
            }
            _runtimeVersion = version.Trim();

            // Headless is decided only after a version was found, so an invisible host with no
            // runtime still reports Unavailable.
            if (!hostVisible)
            {
                _reason = "runtime " + _runtimeVersion + " present; pane suppressed because this "
                          + "Excel is an invisible automation host (deliberate)";
                _state = WebViewState.SuppressedHeadless;
                Log.Info($"WebView2 {_runtimeVersion} — Explorer suppressed (headless host)");
                return _state.Value;
            }

            _reason = "runtime " + _runtimeVersion;
            _state = WebViewState.Available;
            Log.Info($"WebView2 {_runtimeVersion} — Explorer available");
        }
        catch (Exception ex)
        {
            // A throw here includes WebView2 failing to load, which RealProbe's NoInlining keeps
            // inside this try.
            _reason = "WebView2 probe failed (" + ex.GetType().Name + ": " + ex.Message + ")";
            _state = WebViewState.Unavailable;
            Log.Error("WebView2 UNAVAILABLE — probe threw", ex);
        }
        return _state.Value;
    }

    /// <summary>
    /// The runtime was found, but the Explorer's browser would not start. The probe cannot see
    /// this, so it is recorded here, and Explorer alone is refused from now on — the rest of the
    /// add-in carries on.
    /// </summary>
    internal static void MarkCreationFailed(string why)
    {
        // Independent of _state: a creation failure leaves State as Available, and
        // ExplorerUnavailable combines the two.
        _creationFailed = true;
        // Shows "?" when MarkCreationFailed runs before any probe recorded a version.
        _creationReason = "runtime " + (_runtimeVersion.Length > 0 ? _runtimeVersion : "?")
                          + " present, but the Explorer's browser would not start (" + why + ")";
        Log.Error("Explorer UNAVAILABLE — " + _creationReason
                  + "; other windows still open their own browser");
    }

    /// <summary>True when Explorer cannot serve — missing runtime, or a browser that refuses to start.</summary>
    private static bool ExplorerUnavailable => Degraded || _creationFailed;

    /// <summary>
    /// A missing runtime wins over a creation failure, so its reason is the one shown when both
    /// hold.
    /// </summary>
    private static string ExplorerReason => Degraded ? _reason : _creationReason;

    private static bool Forced()
    {
        try
        {
            var env = Environment.GetEnvironmentVariable(ForceEnvVar);
            // Any non-empty value other than "0" forces it, so "false" or "no" also force.
            if (!string.IsNullOrEmpty(env) && env != "0") return true;
        }
        catch { }
        // Settings that cannot be read count as not forced.
        try { return Settings.Current.ForceNoWebView2; } catch { return false; }
    }

    /// <summary>
    /// The one place WebView2 is called directly for the probe. Not inlined, so a failure to load
    /// WebView2 surfaces here, inside the caller's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string RealProbe()
    {
        return Microsoft.Web.WebView2.Core.CoreWebView2Environment
            .GetAvailableBrowserVersionString(null, null);
    }

    /// <summary>
    /// One line for the Excel status bar — the status bar is the surface of last resort for a
    /// degraded toolkit, because the pane that would say so is the thing that is missing.
    /// </summary>
    internal static string StatusLine()
    {
        string line;
        // Only a creation failure with a runtime present gets the browser wording; a missing
        // runtime takes the switch's default.
        if (!Degraded && _creationFailed)
            line = $"{Lanvino.Brand.Lower}: EXPLORER UNAVAILABLE — its WebView2 browser would not start. Tracing and shortcuts still work; results go to the basic side pane. See the log for the reason.";
        else
            line = State switch
            {
                WebViewState.Available => $"{Lanvino.Brand.Lower}: Explorer available (WebView2 " + _runtimeVersion + ").",
                WebViewState.SuppressedHeadless => $"{Lanvino.Brand.Lower}: Explorer suppressed — invisible automation host (WebView2 " + _runtimeVersion + " present).",
                _ => $"{Lanvino.Brand.Lower}: EXPLORER UNAVAILABLE — no WebView2 runtime. Tracing and shortcuts still work; results go to the basic side pane. See the log for the reason.",
            };
        return StatusBarSafe.Fit(line);
    }

    private static void SetStatus(string text) => StatusBarSafe.Set(text);

    /// <summary>The sentence shown to a person, for why there is no Explorer.</summary>
    internal static string Describe()
    {
        if (!Degraded && _creationFailed)
            return $"{Lanvino.Brand.Lower}: EXPLORER UNAVAILABLE — the Explorer's WebView2 browser would not start, so the Explorer window cannot open. Tracing, painting and shortcuts still work; results appear in the basic side pane instead. Reason: " + _creationReason;
        return State switch
        {
            WebViewState.Available => $"{Lanvino.Brand.Lower}: Explorer available (WebView2 " + _runtimeVersion + ").",
            WebViewState.SuppressedHeadless => $"{Lanvino.Brand.Lower}: Explorer suppressed — invisible automation host. " + _reason,
            _ => $"{Lanvino.Brand.Lower}: EXPLORER UNAVAILABLE — WebView2 runtime is missing, so the Explorer window cannot open. Tracing, painting and shortcuts still work; results appear in the basic side pane instead. Reason: " + _reason,
        };
    }

    /// <summary>The same words, for a pane title: "Precedents (Explorer unavailable)".</summary>
    internal static string FallbackPaneTitle()
        => ExplorerUnavailable ? "Precedents (Explorer unavailable)" : "Precedents";

    /// <summary>
    /// Say it once, out loud. Called when a surface tries to open Explorer and finds there is
    /// none. A MessageBox, not a log line nobody reads: it stops the user waiting on a window
    /// that will never come. One occurrence only — repeating it after every click is worse.
    /// </summary>
    internal static void AnnounceIfDegraded(bool hostVisible)
    {
        // Both the log line and the status bar run on every request; only the MessageBox is
        // limited to once.
        if (!ExplorerUnavailable) return;
        Log.Error("Explorer requested while WebView2 is UNAVAILABLE — serving the basic V0 pane "
                  + "instead. " + Describe());
        SetStatus(StatusLine());

        // An invisible host never sees a dialog and never uses up the one announcement, so a later
        // visible call can still show it.
        if (!hostVisible || _announced) return;
        _announced = true;
        try
        {
            System.Windows.Forms.MessageBox.Show(
                (_creationFailed
                    ? $"The {Lanvino.Brand.Lower} Explorer's Microsoft Edge WebView2 browser would not start on this machine.\n\n"
                    : $"The {Lanvino.Brand.Lower} Explorer needs the Microsoft Edge WebView2 runtime, which is not available on this machine.\n\n") +
                "Everything else still works — tracing, the formula map, compare and every shortcut. " +
                "Trace results will appear in a basic side pane instead of the Explorer window.\n\n" +
                "Reason: " + ExplorerReason + "\n\n" +
                "Details are in " + Log.LogPath + ".",
                "Explorer unavailable",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Log.Error("Could not show the WebView2 notice", ex);
        }
    }

    /// <summary>The webview_status command body — said, and put where a person will see it.</summary>
    internal static void Report()
    {
        bool vis = true;
        try
        {
            // Visibility defaults to true if Excel cannot be asked, so the probe then treats the
            // host as visible.
            vis = ((Microsoft.Office.Interop.Excel._Application)((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application)!).Visible;
        }
        catch { }
        // Evaluate is cached, so a repeated status command reports the first answer rather than
        // probing again.
        Evaluate(vis);
        Log.Info($"webview_status — {Describe()}");
        SetStatus(StatusLine());
    }
}

/// <summary>
/// The "LanvinoWebViewStatus" command: what is wrong with Explorer on this machine, said in
/// the log and on the status bar.
/// </summary>
public static class WebViewHealthCommands
{
    [ExcelCommand(Name = "LanvinoWebViewStatus")]
    public static void WebViewStatus()
    {
        // An ExcelCommand must not let an exception escape into Excel, so failures end in the log.
        try { WebViewHealth.Report(); }
        catch (Exception ex) { Log.Error("webview_status failed", ex); }
    }
}
