/*
 * A partial of OverlayHost that holds text-driven diagnostic operations and the standalone-slot
 * path. The diagnostic operations split a comma- or semicolon-separated argument string and locate
 * the grid window through Grid. They then read a GridFrame with OverlayGeometry.Read and either
 * present a scene or return a report of geometry, timings or state. A standalone slot is stored by
 * name in Standalone with its Z order and a build delegate. Showing it builds against a freshly
 * read frame and passes it to Present along with the grid's other visible slots, which are carried
 * as Keep. While the grid scrolls or glides, the request is recorded in Deferred and returns "".
 * RedrawAtRest later replays the standings marked persist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;
using Native = Lanvino.OverlayGeometry.Native;

namespace Lanvino {

public static partial class OverlayHost {

    /// <summary>
    /// Reads "w,h,hex-argb,x,y,fill", where each missing or unparsable field falls back to a
    /// default: 280, 120, the fixed colour, 0 and 0. Any sixth field other than "fill" draws an
    /// outline.
    /// </summary>
    static string ShowOp(string arg) {
        string[] p = (arg ?? "").Split(',');
        int w = Arg(p, 0, 280), h = Arg(p, 1, 120);
        // Hex text without a prefix, such as "FF00FF00", parses as the full ARGB value; anything
        // unparsable keeps the default colour.
        uint color = p.Length > 2 && uint.TryParse(p[2].Trim(), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out uint parsed) ? parsed : 0xC0FE02FD;
        int x = Arg(p, 3, 0), y = Arg(p, 4, 0);
        bool fill = p.Length > 5 && p[5].Trim().Equals("fill", StringComparison.OrdinalIgnoreCase);
        IntPtr grid, desk, xlmain;
        string fail;
        if (!Grid(out grid, out desk, out xlmain, out fail)) return "error: " + fail;
        Native.GetWindowRect(grid, out Native.RECT rc);
        // Only the size is taken from the window rectangle: the client area is placed at origin
        // 0,0 in the grid's own coordinates.
        OverlayRect client = new OverlayRect(0, 0, rc.Right - rc.Left, rc.Bottom - rc.Top);
        // The uint's bit pattern is reused as the int that Color.FromArgb expects, so the top byte
        // stays the alpha.
        Color col = Color.FromArgb((int)color);
        OverlayScene scene = new OverlayScene();
        if (fill) scene.Rect(new RectangleF(x, y, w, h), null, 0f, col, 0f);
        else scene.Rect(new RectangleF(x + 1, y + 1, w - 2, h - 2), col, 2f, null, 0f);
        // Present returns "" on success and otherwise the failure text; here only ShowSlot is
        // presented, at Z 200.
        string crashed = Present(grid, client, false, new[] { (ShowSlot, 200, scene) });
        if (crashed.Length > 0) return "error: " + crashed;
        View v;
        // The tail reads the slot back from Views, so the report shows what the host actually
        // holds, or "src=none".
        return string.Format("shown {0}x{1} argb={2:X8} fill={3} at ({4},{5}) | grid_hwnd={6} ", w, h, color, fill, x, y, grid.ToInt64())
             + string.Format("grid_rect=({0},{1},{2},{3}) | {4} | views={5}", rc.Left, rc.Top, rc.Right, rc.Bottom,
                 Views.TryGetValue(grid, out v) && v.Slots.TryGetValue(ShowSlot, out OverlaySlot s) ? s.Describe() : "src=none", Views.Count);
    }

    /// <summary>
    /// SheetSizes must have its window opened for this frame before OffGridReader verifies against
    /// it. The reader gets the frame's SizeKey so both work from the same size table.
    /// </summary>
    static string WitnessOp() {
        IntPtr grid; string fail; IntPtr desk, xlmain;
        if (!Grid(out grid, out desk, out xlmain, out fail)) return "error: " + fail;
        var frame = OverlayGeometry.Read(((Excel._Application)ExcelDnaUtil.Application).ActiveWindow, grid);
        if (!frame.Usable) return "error: no frame";
        SheetSizes.For(frame).OpenWindow();
        return new OffGridReader(frame, frame.SizeKey).Verify();
    }

    /// <summary>
    /// "off" clears the hit edges without needing a grid. Any other argument installs edges from
    /// the current frame, whether or not that frame is usable.
    /// </summary>
    static string HitEdgesOp(string arg) {
        if (string.Equals((arg ?? "").Trim(), "off", StringComparison.OrdinalIgnoreCase)) {
            OverlayGeometry.ForgetHitEdges();
            return "off";
        }
        IntPtr grid; string fail; IntPtr desk, xlmain;
        if (!Grid(out grid, out desk, out xlmain, out fail)) return "error: " + fail;
        var frame = OverlayGeometry.Read(((Excel._Application)ExcelDnaUtil.Application).ActiveWindow, grid);
        OverlayGeometry.UseHitEdges(frame);
        return "on";
    }

    /// <summary>
    /// Expects three comma-separated integers in invariant culture. int.Parse throws when an entry
    /// is missing or non-numeric, and no fallback is applied here.
    /// </summary>
    static string PeekStripOp(string arg) {
        string[] p = (arg ?? "").Split(',');
        Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
        return PeekView.ReadStripForSeam(app, (Excel.Worksheet)app.ActiveSheet,
            int.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
            int.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The argument is a list like "3,5;4,7". Entries with fewer than two fields or with
    /// non-integer parts are skipped silently.
    /// </summary>
    static string PlaceOp(string arg) {
        IntPtr grid; string fail; IntPtr desk, xlmain;
        if (!Grid(out grid, out desk, out xlmain, out fail)) return "error: " + fail;
        var frame = OverlayGeometry.Read(((Excel._Application)ExcelDnaUtil.Application).ActiveWindow, grid);
        var sb = new System.Text.StringBuilder(OverlayGeometry.Describe(frame)).Append('\n');
        // An unusable frame returns only its description, with no placements and no timing line.
        if (!frame.Usable) return sb.ToString();
        // The stopwatch covers every placement and its formatting, so the reported total is for
        // the whole list.
        var sw = Stopwatch.StartNew();
        foreach (string cell in (arg ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
            string[] p = cell.Split(',');
            int col, line;
            if (p.Length < 2 || !int.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out col)
                || !int.TryParse(p[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out line)) continue;
            Placement r = OverlayGeometry.Place(frame, col, line);
            sb.Append(string.Format("cell {0},{1} {2} rect={3} centre={4:F1},{5:F1} arrow={6}\n", col, line, r.Kind, r.Rect, r.X, r.Y, r.Arrow));
        }
        sb.Append(string.Format("placed in {0:F3} ms", sw.Elapsed.TotalMilliseconds));
        return sb.ToString();
    }

    /// <summary>
    /// Times several ways of reading row heights for rows first..last, 1..40 by default. Each read
    /// is timed on its own and appended with its result.
    /// </summary>
    static string RowReadsOp(string arg) {
        string[] args = (arg ?? "").Split(',');
        var ws = (Excel.Worksheet)((Excel._Application)ExcelDnaUtil.Application).ActiveSheet;
        int first = Arg(args, 0, 1), last = Arg(args, 1, 40);
        bool pin = args.Length > 2;       // pin one height per row first: isolates the seam read
        var sb = new System.Text.StringBuilder();
        var strip = ws.Range[$"A{first}:A{last}"];
        var whole = (Excel.Range)ws.Rows[$"{first}:{last}", Type.Missing];
        // Each bench call starts its own stopwatch, so a line's time covers exactly one read
        // delegate.
        Action<string, Func<object>> bench = (what, read) => {
            var sw = Stopwatch.StartNew(); object o = read();
            sb.AppendLine($"  {what}: {sw.Elapsed.TotalMilliseconds:F3} ms -> {Describe(o ?? "")}");
        };
        bench("strip RowHeight", () => (object)strip.RowHeight);
        bench("whole RowHeight", () => (object)whole.RowHeight);      // the cached path: no COM loop
        bench("band RowHeight", () => (object)((Excel.Range)ws.Range[$"A{first}", $"S{last}"]).RowHeight);  // ditto, the real columns
        bench("strip Height", () => (object)strip.Height);            // the seam's uncached sum
        bool mixedRows = pin;
        // Runs twice when any third argument was given and not at all otherwise. Summing one row's
        // Height at a time shows the per-row COM cost next to the range reads above.
        for (int pass = 0; pass < (mixedRows ? 2 : 0); pass++) bench("one Height a row", () => {
            double s = 0.0; for (int i = first; i <= last; i++) s += (double)((Excel.Range)ws.Rows[i, Type.Missing]).Height; return (object)s; });
        // Repeated twice so the second line shows the cost of a read that directly follows an
        // identical one.
        for (int pass = 0; pass < 2; pass++) bench("xmlss", () => (object)ws.Range[$"A{first}", $"S{last}"].RowHeight);
        return sb.ToString();
    }

    /// <summary>
    /// Rows are given as "12;40;..." and entries that are not integers are skipped. Px takes a
    /// zero-based index, so row 12 is asked for as index 11.
    /// </summary>
    static string TablePxOp(string arg) {
        IntPtr grid; string fail; IntPtr desk, xlmain;
        if (!Grid(out grid, out desk, out xlmain, out fail)) return "error: " + fail;
        var frame = OverlayGeometry.Read(((Excel._Application)ExcelDnaUtil.Application).ActiveWindow, grid);
        if (!frame.Usable) return "error: no frame";
        var sizes = SheetSizes.For(frame);
        sizes.OpenWindow();
        var sb = new System.Text.StringBuilder();
        foreach (string t in (arg ?? "").Split(';')) {
            if (!int.TryParse(t.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int row)) continue;
            long px;
            // Each entry becomes "row=px", or "row=?" when Px reports it could not size that row
            // at the frame's scale.
            sb.Append(string.Format("{0}={1} ", row, sizes.Px(true, 1, row - 1, frame.Scale, out px) ? px.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?"));
        }
        return string.Format("scale={0} {1}", frame.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture), sb);
    }

    /// <summary>
    /// Sets the test flag that DCompLayer reads and reports the device together with its epoch, so
    /// a caller can watch the epoch change after recovery.
    /// </summary>
    static string LoseDevice() {
        DCompLayer.TestLost = true;
        return DCompLayer.DescribeDevice() + " epoch=" + DCompLayer.DeviceEpoch;
    }

    static string Status() {
        // Dead windows are swept first, so the view counts and slot lists below describe only live
        // grids.
        SweepDeadWindows();
        IntPtr grid, desk, xlmain; string fail;
        string _locate = Grid(out grid, out desk, out xlmain, out fail)
            ? $"grid={grid.ToInt64()} xldesk={desk.ToInt64()} xlmain={xlmain.ToInt64()}" : "windows: " + fail;
        // The layer survey is skipped whenever any view exists; only with no views does it walk
        // the windows.
        string layers = Views.Count > 0 ? "(not surveyed - a view holds the layer)"
                                        : DCompLayer.SurveyLayers(xlmain, desk, grid);
        int hr;
        bool? valid = DCompLayer.DeviceValid(out hr);
        string viewsState = Views.Count == 0 ? "none" : string.Join(" ; ", Views.Values.Select(v =>
            $"grid={v.Grid.ToInt64()} hidden={v.Layer.Hidden} sprites={v.Sprites.Count} slots=[{string.Join(" ", v.Slots.Values.Select(s => s.Describe()))}]"));
        string ways = string.Join(",", Ways.Where(TraceFollow.IsOn));
        string reg = Registered.Count == 0 ? "none"
            : string.Join(",", Registered.Select(v => $"{v.Name}:{v.Way}"));
        string ab = Abstentions.Count == 0 ? "none"
            : string.Join(" ; ", Abstentions.Select(kv => $"{kv.Value}x {kv.Key}"));
        // A null DeviceValid prints "n/a"; false prints "no" with the HRESULT in hex.
        return DCompLayer.DescribeDevice() + " valid=" + (!valid.HasValue ? "n/a" : valid.Value ? "yes" : $"no 0x{hr:X8}") + " | "
             + $"ways_on=[{ways}] views_registered=[{reg}] test={_test != null} probe={_probe} "
             + $"anchor={OverlayGeometry.FrozenAnchor} rounding={OverlayGeometry.EdgeRounding} animate={OverlayContext.Sys.AnimationsOn()} | "
             + $"views: {viewsState} | {_locate} | layers: {layers} | seq={FrameSeq} {OverlayGeometry.Describe(Frame)} | "
             + $"active: {(Active == null ? "none" : Active.ToString())} | test_last: {(_test?.Last ?? "-")} | abstentions: {ab} | superseded: {Superseded}";
    }

    /// <summary>
    /// Returns the fallback when index i is past the end or the entry is not an integer. For
    /// example, Arg(new[]{"5"," x"}, 1, 40) is 40 and Arg(new[]{"5"}, 0, 40) is 5.
    /// </summary>
    static int Arg(string[] p, int i, int fallback) {
        int v; return p.Length > i && int.TryParse(p[i].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : fallback;
    }

    /// <summary>
    /// Shows a scene already built against a frame the caller read. Its registered Build returns
    /// that scene only for this same frame instance and null for any other. An empty scene hides
    /// the slot instead.
    /// </summary>
    internal static string ShowCachedSlot(string name, int z, GridFrame frame, OverlayScene scene) {
        if (scene == null || scene.IsEmpty) { HideStandalone(name); return ""; }
        // A stale frame or a scroll in progress logs the reason, rated per slot and reason, and
        // returns "" without registering the slot.
        if (!CachedFrameCurrent(frame, out string notNow)) {
            LogRated("standalone-deferred|" + name + "|" + notNow, n =>
                $"Overlay slot {name}: deferred - {notNow} (#{n})");
            return "";
        }
        // Registration comes before the visibility check, so the standing stays in Standalone even
        // when the grid cannot be drawn now.
        Standalone[name] = new Standing { Z = z, Build = f => ReferenceEquals(f, frame) ? scene : null };
        if (_recover || DCompLayer.DeviceValid(out _) == false) Recover();
        if (!Native.IsWindow(frame.Grid) || !Native.IsWindowVisible(frame.Grid))
            return "n/a: the grid window is not visible on screen";
        // Every other visible slot on this grid is re-presented with the Keep marker so it stays
        // in place. This slot is excluded so it is not passed twice.
        IEnumerable<(string Name, int Z, OverlayScene Scene)> keep =
            Views.TryGetValue(frame.Grid, out View v)
            ? v.Slots.Values.Where(s => s.Visible && s.Name != name).Select(s => (s.Name, s.Z, Keep))
            : Enumerable.Empty<(string, int, OverlayScene)>();
        return Present(frame.Grid, frame.Client, OverlayContext.Sys.AnimationsOn(),
            new[] { (name, z, scene) }.Concat(keep).ToList());
    }

    /// <summary>
    /// A frame is stale when something must wait for the settle, or when it is the shared Frame and
    /// the motion sequence has moved since it was read. Other frame instances get no motion check.
    /// </summary>
    static bool CachedFrameCurrent(GridFrame frame, out string why) {
        if (StandaloneMustWait(out why)) return false;
        if (ReferenceEquals(frame, Frame) && _motionSeq != _frameMotion) {
            why = "the grid moved since the frame was read";
            return false;
        }
        why = "";
        return true;
    }

    /// <summary>
    /// Returns null with the reason in why when the grid cannot be located, is not visible, or
    /// gives an unusable frame, whose Note becomes the reason.
    /// </summary>
    internal static GridFrame ReadFrameNow(out string why) {
        why = "";
        IntPtr grid; string fail; IntPtr desk, xlmain;
        if (!Grid(out grid, out desk, out xlmain, out fail)) { why = fail; return null; }
        if (!Native.IsWindowVisible(grid)) { why = "n/a: the grid window is not visible on screen (a headless Excel)"; return null; }
        GridFrame frame = OverlayGeometry.Read(((Excel._Application)ExcelDnaUtil.Application).ActiveWindow, grid);
        if (!frame.Usable) { why = frame.Note; return null; }
        return frame;
    }

    /// <summary>
    /// The grid's current viewport, or null when the active window cannot be read.
    /// </summary>
    internal static string ViewportNow(GridFrame frame) {
        try {
            return OverlayGeometry.Viewport(((Excel._Application)ExcelDnaUtil.Application).ActiveWindow, frame.Grid);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// One frame's time in ticks - the display's refresh period, clamped to a plausible range and
    /// re-read at most once a second.
    /// </summary>
    static long FrameTicks() {
        long now = Stopwatch.GetTimestamp();
        // The cached value is reused for up to one second, since Stopwatch.Frequency ticks make
        // one second.
        if (_frameTicks != 0 && now - _frameAt <= Stopwatch.Frequency) return _frameTicks;
        double toMs = Stopwatch.Frequency / 1000.0;
        long eventTicks;
        double dwm = EtwApi.DwmGrid(out _, out eventTicks) ? eventTicks / toMs : 0.0;
        double excel = ScrollFeed.ExcelPeriodTicks / toMs;
        // The longer of the two plausible periods; 0 when neither is plausible.
        double ms = Math.Max(dwm > 2.0 && dwm < SlowBuildMs ? dwm : 0.0,
                             excel > 2.0 && excel < SlowBuildMs ? excel : 0.0);
        if (ms <= 0.0) {
            // No clock heard - the longest plausible frame, so the gate and quarantine stay safe.
            ms = LongestFrameMs;
            LogRated("mirror|frame-unknown", n => FormattableString.Invariant(
                $"Scroll mirror: no display refresh period is known (DWM {dwm:0.##} ms, Excel's monitor {excel:0.##} ms) - one frame is taken as {LongestFrameMs:0.#} ms, the longest plausible, so key settles and the swap's dirty-frame skip wait longer (#{n})"));
        }
        // The chosen milliseconds are converted back to Stopwatch ticks and cached with the time
        // they were read.
        _frameTicks = (long)(ms * toMs);
        _frameAt = now;
        return _frameTicks;
    }

    /// <summary>
    /// True while a ShowStandalone for this name is waiting for the settle, and false once it
    /// draws, is refused after the wait, or is hidden.
    /// </summary>
    internal static bool SlotPending(string name) { return Deferred.ContainsKey(name); }

    /// <summary>
    /// Registers the handler the host calls when it drops this slot; registering again replaces it.
    /// </summary>
    internal static void OnSlotDropped(string name, Action<string> dropped) { DropHandlers[name] = dropped; }

    /// <summary>
    /// A name with no handler is ignored. A throwing handler is logged and its exception goes no
    /// further, so dropping a slot never fails the caller.
    /// </summary>
    static void Dropped(string name, string why) {
        Action<string> dropped;
        if (!DropHandlers.TryGetValue(name, out dropped)) return;
        try { dropped(why); } catch (Exception e) {
            // rated per name
            LogRated("standalone-drop-handler|" + name, k =>
                $"Overlay slot {name}: its owner's drop handler threw ({e.GetType().Name}: {e.Message}) (#{k})");
        }
    }

    // ---------------------------------------------------------- shared-slot dispatch ---

    static bool StandaloneMustWait(out string why) {
        // An engaged scroll mirror defers regardless of the traced ways. A glide defers only while
        // at least one way is traced.
        if (MirrorEngaged) { why = "the grid is scrolling (the scroll mirror shows it) - drawn at the settle"; return true; }
        // Only while the grid glides and a traced way is on.
        if (TraceFollow.GridGliding && Ways.Any(TraceFollow.IsOn)) {
            why = "the grid is still gliding - drawn at the settle";
            return true;
        }
        why = "";
        return false;
    }

    /// <summary>
    /// Registers a slot under its OWN name and presents it above the other visible slots on the grid.
    /// Returns why it could not draw; "" when it drew, built nothing, or waits for the settle.
    /// </summary>
    internal static string ShowStandalone(string name, int z, Func<GridFrame, OverlayScene> build, bool persist = false) {
        // The core call fills sheet, summary and deferred so that exactly one log outcome is
        // chosen: deferred, refused and counted, drew and counted in Drew, or built empty.
        string sheet = "", summary = "", deferred = "";
        string why = ShowStandaloneCore(name, z, build, persist, ref sheet, ref summary, ref deferred);
        try {
            if (deferred.Length > 0) {
                LogRated("standalone-deferred|" + name + "|" + deferred, k =>
                    $"Overlay slot {name}: deferred - {deferred} (#{k})");
            } else if (why.Length > 0) {
                Count(why);
                LogRated("standalone|" + name + "|" + why + "|" + sheet, k =>
                    $"Overlay slot {name}: refused - {why} (#{k}{(sheet.Length > 0 ? " on '" + sheet + "'" : "")})");
            } else if (summary.Length > 0) {
                Drew[name] = Drew.TryGetValue(name, out int d) ? d + 1 : 1;
                LogRated("standalone-drew|" + name + "|" + sheet, k =>
                    $"Overlay slot {name}: drew {summary} on '{sheet}' (#{k})");
            } else {
                LogRated("standalone-empty|" + name + "|" + sheet, k =>
                    $"Overlay slot {name}: built an empty scene, nothing drawn on '{sheet}' (#{k})");
            }
        } catch { }   // a logging fault never fails the draw
        return why;
    }

    // `deferred` carries the reason when the slot waits for the settle - a wait, not a refusal,
    // so the draw then returns "".
    static string ShowStandaloneCore(string name, int z, Func<GridFrame, OverlayScene> build,
                                     bool persist, ref string sheet, ref string summary, ref string deferred) {
        // Registering before the wait check keeps the build delegate available to RedrawAtRest
        // even when this call defers. A second call with the same name replaces the standing.
        Standalone[name] = new Standing { Z = z, Build = build, Persist = persist };
        string why;
        // While the grid scrolls or glides the slot stays registered and waits for the settle.
        if (StandaloneMustWait(out why)) { deferred = why; Deferred[name] = why; return ""; }
        // Reaching this point means the slot no longer waits, so SlotPending becomes false even if
        // a later step refuses it.
        Deferred.Remove(name);
        SweepDeadWindows();
        // Device recovery runs before the grid is located, so the Present below uses a valid
        // device or the recovered one.
        if (_recover || DCompLayer.DeviceValid(out _) == false) Recover();
        IntPtr grid, desk, xlmain;
        if (!Grid(out grid, out desk, out xlmain, out string fail)) return fail;
        if (!Native.IsWindowVisible(grid))
            return "n/a: the grid window is not visible on screen (a headless Excel)";
        GridFrame frame = OverlayGeometry.Read(
            ((Excel._Application)ExcelDnaUtil.Application).ActiveWindow, grid);
        sheet = frame.Sheet;
        if (!frame.Usable) return frame.Note;
        OverlayScene scene;
        // A throwing build is logged and reported as a refusal, while its standing stays
        // registered.
        try { scene = build(frame); }
        catch (Exception ex) {
            Log.Error($"Overlay: standalone slot '{name}' could not build its scene", ex);
            return $"the overlay could not be built ({ex.GetType().Name})";
        }
        if (scene == null || scene.IsEmpty) { Hide(name); return ""; }       // nothing to show - its image is hidden
        summary = SceneSummary(scene);
        IEnumerable<(string Name, int Z, OverlayScene Scene)> keep =
            Views.TryGetValue(grid, out View v)
            ? v.Slots.Values.Where(s => s.Visible && s.Name != name).Select(s => (s.Name, s.Z, Keep))
            : Enumerable.Empty<(string, int, OverlayScene)>();
        return Present(grid, frame.Client, OverlayContext.Sys.AnimationsOn(),
            new[] { (name, z, scene) }.Concat(keep).ToList());
    }

    /// <summary>
    /// Clears both the standing and any pending wait. If Hide throws, _recover is set so the next
    /// show rebuilds the device first.
    /// </summary>
    internal static void HideStandalone(string name) {
        Standalone.Remove(name);
        Deferred.Remove(name);
        try { Hide(name); } catch { _recover = true; }
    }

    /// <summary>
    /// Redraws the persist=true standings once a scroll gesture ends.
    /// </summary>
    internal static void RedrawAtRest() {
        // Acts only when _persistHidden is set and clears it. If a traced way is still on, the
        // flag is set again and the redraw waits for a later call.
        if (!_persistHidden) return;
        _persistHidden = false;
        if (Ways.Any(TraceFollow.IsOn)) { _persistHidden = true; return; }
        // The list is a snapshot because ShowStandalone writes Standalone[name], and writing to
        // the dictionary while enumerating it would throw.
        foreach (KeyValuePair<string, Standing> k in Standalone.Where(k => k.Value.Persist).ToList()) {
            try { ShowStandalone(k.Key, k.Value.Z, k.Value.Build, persist: true); }
            catch (Exception e) {
                Log.Info($"Overlay: standalone slot '{k.Key}' could not redraw at rest ({e.GetType().Name})");
            }
        }
    }
}

}
