using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Excel = Microsoft.Office.Interop.Excel;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;

namespace Lanvino
{
    /// <summary>
    /// A paint answers a prompt by RETURN VALUE. This checks that the answer has every expected field
    /// in its expected shape, and names the first field that does not.
    /// </summary>
    internal static class PaintResponse
    {
        internal enum Shape { Int, Rects, Classes, CountedClasses, Strings }

        /// <summary>null when the runtime returned every field in its shape, else the first MISSING or
        /// wrong-shaped field's path. <paramref name="fields"/> are (name, shape) pairs; an answer that
        /// is not an object names "(the answer itself)".</summary>
        internal static string Missing(JsonElement resp, params (string Name, Shape Shape)[] fields)
        {
            // Any non-object answer, including null, an array or a bare number, fails before a
            // single field is looked at.
            if (resp.ValueKind != JsonValueKind.Object) return "(the answer itself)";
            // Fields are checked in the order given, so the first listed bad field is the one
            // named even when several are wrong.
            foreach (var (name, shape) in fields)
            {
                // A field that is absent is reported by its bare name; a present but wrong-shaped
                // one gets a path such as "rects[2]".
                if (!resp.TryGetProperty(name, out var v)) return name;
                var bad = Check(v, shape, name);
                if (bad != null) return bad;
            }
            return null;
        }
        private static string Check(JsonElement v, Shape shape, string path)
        {
            switch (shape)
            {
                // A number must also fit in Int32: 3.5 or 3000000000 both fail as Int even though
                // their ValueKind is Number.
                case Shape.Int: return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out _) ? null : path;
                case Shape.Strings:
                    if (v.ValueKind != JsonValueKind.Array) return path;
                    {
                        int i = 0; foreach (var e in v.EnumerateArray())
                        {
                            // A null element is accepted in a Strings array; any other non-string
                            // element is named by its index.
                            if (e.ValueKind != JsonValueKind.String && e.ValueKind != JsonValueKind.Null) return $"{path}[{i}]"; i++;
                        }
                        return null;
                    }
                case Shape.Rects:
                    if (v.ValueKind != JsonValueKind.Array) return path;
                    { int i = 0; foreach (var e in v.EnumerateArray()) { if (!IsRect(e)) return $"{path}[{i}]"; i++; } return null; }
                // Classes and CountedClasses share this branch; only CountedClasses additionally
                // demands an Int "cells".
                default:  // Shape.Classes / Shape.CountedClasses
                    if (v.ValueKind != JsonValueKind.Array) return path;
                    {
                        int i = 0; foreach (var e in v.EnumerateArray())
                        {
                            var at = $"{path}[{i}]";
                            if (e.ValueKind != JsonValueKind.Object) return at;
                            if (!e.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String) return at + ".name";
                            // The empty path passed here is discarded; a bad cells value is always
                            // reported as "...cells" on the element.
                            if (shape == Shape.CountedClasses && (!e.TryGetProperty("cells", out var cells) || Check(cells, Shape.Int, "") != null))
                                return at + ".cells";
                            if (!e.TryGetProperty("rects", out var rects)) return at + ".rects";
                            // The nested path keeps the element's index, so a bad third number in
                            // the second rect of the first class reads "classes[0].rects[1]".
                            var bad = Check(rects, Shape.Rects, at + ".rects");
                            if (bad != null) return bad;
                            i++;
                        }
                        return null;
                    }
            }
        }
        private static bool IsRect(JsonElement r)
        {
            // A rect is exactly four Int32 numbers; three or five, or any fractional value, fails.
            if (r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != 4) return false;
            foreach (var n in r.EnumerateArray()) if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out _)) return false;
            return true;
        }
    }

    /// <summary>
    /// Owns where the Explorer shows. Normally one floating, resizable window. If the window
    /// cannot be created the plugin degrades to a dockable version of the pane — same panel, docked, not
    /// floated (WebViewHealth.FallbackPaneTitle names the difference) — announced on the status bar, and nothing
    /// else goes missing. The choice is made once, on first use; if the browser then fails at runtime,
    /// that same window falls back to ONE tab in Excel's basic side pane —
    /// never a second window for the same pane.
    /// </summary>
    internal static class PaneManager
    {
        private static ExplorerWindow _window;            // the default Explorer window; kept until dispose
        private static readonly Dictionary<string, ExplorerWindow> _popups
            = new Dictionary<string, ExplorerWindow>(StringComparer.Ordinal);
        // Keyed by the pop-out window's VIEW (the popups used to share the pane's
        // handle, so opening one showed the Explorer wherever it happened to be parked).
        private static CustomTaskPane _pane;              // the fallback pane; kept until dispose (never recreated)
        private static bool _fallback;                    // whether this session uses the fallback
        private static bool _browserFailed;               // whether the browser failed at runtime

        internal static ExplorerPaneControl OpenExplorer
        {
            get
            {
                var w = _window;
                // Null unless the main window exists, is not disposed, is visible and not
                // minimized, so callers never write into an unseen Explorer.
                return w == null || w.IsDisposed || !w.Visible
                    || w.WindowState == FormWindowState.Minimized ? null : w.Content;
            }
        }

        /// <summary>
        /// A browser failure is window-scoped — the failing window falls back
        /// to ONE tab in Excel's basic side pane, never a second window for the same pane. The
        /// window is hidden first, so the pane and the Explorer are one thing, not two.
        /// </summary>
        internal static bool FallBackAfterBrowserFailure()
        {
            _browserFailed = true;
            // Setting the flag first lets Show treat a later window creation as failed and go
            // straight to the pane.
            if (_window == null) return true;  // nothing open: the next Show makes the pane directly
            // Queued on the main thread, no-wait: the switch must not run cross-thread from the
            // addin's progress task.
            try
            {
                ExcelAsyncUtil.QueueAsMacro(delegate
                {
                    try
                    {
                        // The field is cleared before Hide so that nothing reached during Hide
                        // finds the failing window still current.
                        ExplorerWindow closing = _window; _window = null; _fallback = true;
                        try { closing?.Hide(); } catch { }
                        // The pane is created at most once per session; a second failure only
                        // makes the existing one visible again.
                        if (_pane == null)
                        {
                            _pane = CustomTaskPaneFactory.CreateCustomTaskPane(
                                typeof(TracePaneControl), WebViewHealth.FallbackPaneTitle());
                            _pane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                            _pane.Width = 460;
                        }
                        _pane.Visible = true;
                        StatusBarSafe.Set((Excel.Application)ExcelDnaUtil.Application,
                            "cymelor: the Explorer window could not start - results now go to the basic "
                            + "side pane; trace again");
                    }
                    catch (Exception e) { Log.Error("Could not switch to the basic side pane", e); }
                });
                // True means the switch was queued, not that it ran; errors inside the macro are
                // only logged.
                return true;
            }
            catch (Exception e) { Log.Error("Could not queue the switch to the basic side pane", e); return false; }
        }

        /// <summary>
        /// The CHOSEN pop-out — open or bring-forward its window.
        /// ONE window per VIEW.
        /// </summary>
        internal static ExplorerPaneControl ShowPopup(PopupSpec spec)
        {
            bool excelVisible = true;
            // If Excel's visibility cannot be read, Excel is treated as visible.
            try { excelVisible = ((Excel._Application)ExcelDnaUtil.Application).Visible; } catch { }
            // Popups never use the side pane: when the browser is not hosted they return null
            // rather than degrade.
            if (WebViewHealth.Evaluate(excelVisible) != WebViewState.Available)
            {
                WebViewHealth.AnnounceIfDegraded(excelVisible);
                return null;  // no Explorer pane, no place to put it — the caller falls back to the sheet
            }
            ExplorerWindow w;
            // A disposed popup for the same view is replaced in place, so each view keeps at most
            // one window.
            if (!_popups.TryGetValue(spec.View, out w) || w.IsDisposed)
            {
                try { w = new ExplorerWindow(spec); }
                catch (Exception e) { Log.Error($"{spec.Title} window creation failed", e); return null; }
                _popups[spec.View] = w;
            }
            w.ShowFloating();
            return w.Content;
        }

        /// <summary>
        /// The ● button (124/125): shows the Explorer and parks its window; the basic side pane is
        /// docked by Excel and cannot be parked.
        /// </summary>
        internal static void ParkExplorer()
        {
            // 116: the ONE surface that did not show the pane before moving it — Park no-opped on a
            // closed pane and the click looked dead.
            Show();
            var w = _window;
            // Only the floating window can be parked; in fallback the docked pane is already shown
            // by Show above.
            if (w != null && !w.IsDisposed) { w.Park(true); return; }
            StatusBarSafe.Set((Excel.Application)ExcelDnaUtil.Application,
                "cymelor: the basic side pane is docked by Excel and cannot be parked");
        }

        internal static bool PopupOpen(string view)
        {
            ExplorerWindow w;
            return _popups.TryGetValue(view, out w) && w.IsOpen;
        }

        internal static ILanvinoPane Show()
        {
            var w = _window;
            // A window disposed elsewhere is forgotten so the creation branch below can run again.
            if (w != null && w.IsDisposed) _window = null;
            // The hosted-or-fallback decision runs only when neither viewer exists; once made it
            // is not revisited.
            if (_window == null && _pane == null)
            {
                bool excelVisible = true;
                try { excelVisible = ((Excel._Application)ExcelDnaUtil.Application).Visible; } catch { }
                _fallback = WebViewHealth.Evaluate(excelVisible) != WebViewState.Available;
                if (!_fallback)
                {
                    try { _window = new ExplorerWindow(); }
                    catch (Exception e) { Log.Error("Explorer window creation failed — using V0 pane", e); _fallback = true; }
                    // A window that opens but whose browser then failed before the user ever saw it counts as
                    // a startup failure. A failure noticed later goes through FallBackAfterBrowserFailure
                    // instead.
                    if (_browserFailed)
                    {
                        try { _window?.Hide(); } catch { }
                        _window = null;
                        _fallback = true;
                    }
                }
                // When no window could be made, the V0 pane is the only viewer there is and must be made.
                // Fires AT MOST ONCE per session: the creation guard keeps it from being recreated.
                if (_fallback && _pane == null)
                {
                    _pane = CustomTaskPaneFactory.CreateCustomTaskPane(typeof(TracePaneControl), WebViewHealth.FallbackPaneTitle());
                    _pane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                    _pane.Width = 460; // In pixels.
                }
                // Runs on both paths, after the choice is final, so any degradation is announced
                // once per decision.
                WebViewHealth.AnnounceIfDegraded(excelVisible);
            }
            if (_window != null)
            {
                _window.ShowFloating();
                return _window.Pane;
            }
            _pane.Visible = true;
            // In fallback the pane's control is cast to ILanvinoPane, so TracePaneControl must
            // implement it.
            return (ILanvinoPane)_pane.ContentControl;
        }

        /// <summary>Teardown: the one window dies once, here. Guarded against double-dispose.</summary>
        internal static void DisposeWindow()
        {
            // Iterates a copy so disposal cannot disturb the dictionary being walked.
            foreach (var pw in _popups.Values.ToArray())
            {
                // Not one popup's defect (121 defect 1): the session still owns it, and an abort here
                // would leave every LATER popup — and the main window — alive past ConnectionClosed.
                try { if (!pw.IsDisposed) pw.Dispose(); }
                catch (Exception e) { Log.Error("Teardown: a popup window could not be disposed", e); }
            }
            // Cleared even when some disposals threw, so no stale entry survives teardown.
            _popups.Clear();
            // The field is cleared before Dispose, so a second call finds null and returns.
            var w = _window; _window = null;
            if (w == null || w.IsDisposed) return;
            try { w.Dispose(); }
            catch (Exception e) { Log.Error("Teardown: the Explorer window could not be disposed", e); }
        }

        /// <summary>The x button: the window goes away, state lives on.</summary>
        internal static void HideWindow()
        {
            var w = _window;
            // Hiding keeps the window and its state; only DisposeWindow ends it.
            if (w != null && !w.IsDisposed) { _window.HideFloating(); return; }
            // 116: when there is no window, the paints are cleared directly.
            try { Painting.HideEverything(FindingsRun.PaintToKeep()); }
            catch (Exception e) { Log.Error("Clearing paints on Explorer close failed", e); }
        }
    }
}
