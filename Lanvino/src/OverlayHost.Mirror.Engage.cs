/*
 * Arms and starts the scroll mirror, a composition picture of the grid that stands in for the
 * overlay layer while Excel scrolls. ArmOnce runs on a settled frame: it refuses layouts the
 * mirror cannot follow, builds an Arming with header-strip geometry and the ETW rest position, and
 * stores it in _arm. It then builds the mirror window and visual tree through EnsureWindow, sizes
 * the strip buffers and staging textures, and starts the feed and threads. Engage runs on scroll
 * input: it rechecks the arm through CanEngage, seeds placement from the feed, checks the held
 * frame's header strips, then draws and commits the swap. MoreScroll forwards later input to the
 * live engagement. _arm, _eng, the buffers and the visual handles are only touched here under
 * DCompLayer.Gate.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using Forms = System.Windows.Forms;
namespace Lanvino
{
    public static partial class OverlayHost
    {
        private static partial class Mirror
        {
            /// <summary>
            /// Returns an empty string when armed, otherwise a reason. arm.Armed becomes true only
            /// on the last step inside the lock, so any earlier return after _arm is set leaves an
            /// unarmed Arming that EngageRefusal reports as "not armed".
            /// </summary>
            private static string ArmOnce(View view, GridFrame frame)
            {
                if (frame.Panes.Count == 0) return "no panes";
                GridLayer old;
                // The cached record is dropped when the grid handle or the main pane's clip size
                // changed. This happens before any refusal below, so a stale record never outlives
                // a layout change.
                lock (DCompLayer.Gate) { old = _rec; if (old != null && (old.Grid != frame.Grid || old.PaneW != frame.Main.Clip.Width || old.PaneH != frame.Main.Clip.Height)) _rec = null; }
                if (!DCompLayer.HasGpu) return "no GPU-backed composition device";
                // A frozen split moves as one grid, but a plain split lets panes scroll
                // independently, which one mirror picture cannot show.
                if (frame.IsSplit && !frame.IsFrozen) return "a split window (each pane scrolls on its own)";
                OverlayRect client = frame.Client;
                // Header sizes are the gap from the client edge to the nearest pane clip. For
                // example, client.L = 0 with panes at L = 40 and L = 300 gives rowHeaderW = 40.
                int rowHeaderW = frame.Panes.Min(p => p.Clip.L) - client.L;
                int colHeaderH = frame.Panes.Min(p => p.Clip.T) - client.T;
                if (rowHeaderW < MaxLabels || colHeaderH < 8)
                    return "headings are off (the capture is lined up with the screen on the row header)";
                IntPtr xlmain = GetAncestor(frame.Grid, 2u); // GA_ROOT
                if (xlmain == IntPtr.Zero) return "no XLMAIN";
                PaneGeom main = frame.Main;
                double exx = double.NaN, eyy = double.NaN, freezeX = 0d, freezeY = 0d;
                // The origin stays NaN when PaneOrigin.Px cannot place the main pane's top-left
                // cell. GridRest receives it that way.
                if (PaneOrigin.Px(frame, main.Row, main.Col, out long mx, out long my)) { exx = mx; eyy = my; }
                if (frame.IsFrozen)
                {
                    // In a frozen layout the pane with the lowest row or column is the frozen
                    // part. If it lies before the main pane, the first scrolling row is just past
                    // it. For example, frozen rows starting at 1 with NRows 3 and main.Row 10 give
                    // topRow 4; otherwise the edge is row 1.
                    PaneGeom rowPart = frame.Panes.OrderBy(q => q.Row).First();
                    PaneGeom colPart = frame.Panes.OrderBy(q => q.Col).First();
                    int topRow = rowPart.Row < main.Row ? rowPart.Row + rowPart.NRows : 1;
                    int topCol = colPart.Col < main.Col ? colPart.Col + colPart.NCols : 1;
                    // If the freeze edge cannot be placed, the main origin is discarded too, so
                    // GridRest never gets a half-known origin.
                    if (PaneOrigin.Px(frame, topRow, topCol, out long fx, out long fy))
                    { freezeX = fx; freezeY = fy; } else exx = eyy = double.NaN;
                }
                string noEtw = "";
                if (frame.IsFrozen || frame.Panes.Count == 1)
                {
                    try
                    {
                        // DisplayRightToLeft is a COM read and may throw. A failure only blocks
                        // ETW for this arm and is reported through Rate, keyed by the exception
                        // type.
                        Microsoft.Office.Interop.Excel.Window xw = frame.Win;
                        if (xw != null && xw.DisplayRightToLeft) noEtw = "a right-to-left sheet";
                    }
                    catch (Exception ex)
                    {
                        noEtw = "the sheet's direction could not be read (" + ex.GetType().Name + ")";
                        Rate("rtl|" + ex.GetType().Name, "Scroll mirror: the sheet's direction could not be read (" + ex.GetType().Name + ": " + ex.Message + ") - the mirror is not used until the next settle reads it");
                    }
                }
                lock (DCompLayer.Gate)
                {
                    // Arming while engaged ends the running engagement first and commits, so _arm
                    // and _eng never describe different layouts.
                    if (_eng != null) EndLocked("re-armed while engaged", commit: true);
                    // The gap is clamped from the header size. For example, rowHeaderW = 40 gives
                    // gapX = max(4, min(24, 34)) = 24 and a strip of max(2, 40 − 24 − 2) = 14 px;
                    // colHeaderH = 20 gives gapY = 14 and a strip of 4 px.
                    int gapX = Math.Max(4, Math.Min(24, rowHeaderW - 6));
                    int gapY = Math.Max(3, Math.Min(16, colHeaderH - 6));
                    PaneGeom cut = frame.Main;
                    Arming arm = new Arming(view, frame.Grid, frame.ScreenX + client.L, frame.ScreenY + client.T,
                        client.Width, client.Height, client.L, client.T, frame.Cells.R,
                        Math.Max(2, rowHeaderW - gapX - 2), gapX,
                        Math.Max(2, colHeaderH - gapY - 2), gapY,
                        new MirrorStrip(client.Height, gapX, cut.Clip.T - client.T, frame.Cells.B - client.T),
                        new MirrorStrip(client.Width, gapY, cut.Clip.L - client.L, frame.Cells.R - client.L));
                    // _arm is published before the usability check. Armed stays false, so a
                    // refusal here still blocks Engage.
                    _arm = arm;
                    if (!arm.Rows.Usable || !arm.Cols.Usable) return $"the scrolling pane is too small for the picture check ({cut.Clip.Width}x{cut.Clip.Height} px, frozen={frame.IsFrozen})";
                    // Unfrozen multi-pane layouts override any direction result with their own
                    // reason.
                    arm.NoEtw = (!frame.IsFrozen && frame.Panes.Count != 1) ? "more than one pane" : noEtw;
                    arm.Frozen = frame.IsFrozen;
                    arm.Dpi = frame.Dpi;
                    arm.Zoom = frame.Zoom;
                    arm.Scale = frame.Scale;
                    // lx and ty are how far the pane clip starts past the first column and row
                    // edge, clamped at zero. For example, Clip.L = 100 and ColEdge[0] = 88 give lx
                    // = 12.
                    double lx = cut.ColEdge.Length > 0 ? Math.Max(0, cut.Clip.L - cut.ColEdge[0]) : 0;
                    double ty = cut.RowEdge.Length > 0 ? Math.Max(0, cut.Clip.T - cut.RowEdge[0]) : 0;
                    arm.Rest = new EtwPlacement.GridRest(exx, eyy, lx, ty,
                        freezeX, freezeY, cut.Clip.Width, cut.Clip.Height,
                        cut.ColPts.Length > 0 ? AxisRuns.PxOf(cut.ColPts[0], frame.Scale) : 0,
                        cut.RowPts.Length > 0 ? AxisRuns.PxOf(cut.RowPts[0], frame.Scale) : 0,
                        frame.Zoom, frame.IsFrozen);
                    // The layout text feeds the "arm" trace line written by TraceArm.
                    arm.Layout = $"frozen={frame.IsFrozen};split={frame.IsSplit};panes=" +
                        string.Join("/", frame.Panes.Select(q => $"{q.Clip.L}:{q.Clip.T}:{q.Clip.R}:{q.Clip.B}")) +
                        $";comx={arm.Rest.OriginX:0.###};comy={arm.Rest.OriginY:0.###};partx={lx:0.###};party={ty:0.###};row={cut.Row};col={cut.Col}" +
                        (frame.IsFrozen ? $";frzx={freezeX:0.###};frzy={freezeY:0.###}" : "");
                    // Panes are rebuilt from the frame on every arm. Each clip is cut to the cells
                    // area, and empty results are skipped.
                    ClearPanes();
                    foreach (PaneGeom p in frame.Panes)
                    {
                        OverlayRect r = p.Clip.Intersect(frame.Cells);
                        if (r.IsEmpty) continue;
                        // A pane scrolls vertically when its top is at or below the main pane's
                        // top, and horizontally when its left edge is at or right of it. CutT and
                        // CutL flag frozen scrolling panes that start inside the cells area, past
                        // the frozen rows or columns.
                        bool belowTop = p.Clip.T >= cut.Clip.T;
                        bool rightOfOne = p.Clip.L >= cut.Clip.L;
                        Panes.Add(new Pane
                        {
                            Clip = r, ScrollsY = belowTop, ScrollsX = rightOfOne,
                            CutT = frame.IsFrozen && belowTop && r.T > frame.Cells.T,
                            CutL = frame.IsFrozen && rightOfOne && r.L > frame.Cells.L,
                        });
                    }
                    // Any change of root window, grid, grid rectangle or row-strip placement
                    // invalidates the capture calibration. The try counters reset whenever
                    // calibration is missing, even with an unchanged key.
                    string key = $"{xlmain}|{arm.Grid}|{arm.Gx},{arm.Gy},{arm.Pw},{arm.Ph}|{arm.RowX},{arm.RowW}";
                    if (key != _geomKey) { _geomKey = key; _calibrated = false; }
                    if (!_calibrated) { _calTries = 0; _calTriedQpc = 0; }
                    // A new XLMAIN restarts capture and forgets the held frame. With _newestW and
                    // _newestH zeroed, EngageRefusal refuses with "does not hold the grid" until a
                    // new frame is recorded.
                    if (xlmain != _xlmain)
                    {
                        _xlmain = xlmain;
                        _restartCapture = true;
                        _calibrated = false;
                        MirrorGpu.Release(ref _newest);
                        _newestQpc = 0; _newestX = _newestY = _newestW = _newestH = 0;
                    }
                    long excelPeriod;
                    string refused;
                    // A zero ExcelPeriodTicks is the signal that the monitor period is unknown.
                    if (EtwApi.MonitorPeriod(xlmain, out excelPeriod, out refused))
                    {
                        ScrollFeed.ExcelPeriodTicks = excelPeriod;
                    }
                    else
                    {
                        ScrollFeed.ExcelPeriodTicks = 0;
                        Rate("monitor|" + refused, "Scroll mirror: the refresh rate of Excel's monitor could not be read (" + refused + ") - the feed flushes every 1 ms during mirrored glides");
                    }
                    // The time spent in EnsureWindow is recorded for TraceFollow.
                    long t = Stopwatch.GetTimestamp();
                    string why = EnsureWindow(arm);
                    TraceFollow.Times.ArmWindow = TraceFollow.MsSince(t);
                    if (why.Length > 0) return why;
                    // The buffers must match the strip sizes: rows hold Ph × RowW floats and
                    // columns hold Pw × ColH. For example, Ph = 600 and RowW = 14 give 8400. On
                    // any mismatch, every buffer is reallocated and both staging textures are
                    // released with their sizes zeroed, so the blocks below recreate them.
                    if (_bufRows.Length != arm.Ph * arm.RowW || _bufCols.Length != arm.Pw * arm.ColH
                        || _stRowsW != arm.RowW || _stRowsH != arm.Ph
                        || _stColsW != arm.Pw || _stColsH != arm.ColH)
                    {
                        _bufRows = new float[arm.Ph * arm.RowW];
                        _bufCols = new float[arm.Pw * arm.ColH];
                        _tmpCols = new float[arm.Pw * arm.ColH];
                        _refRows = new float[arm.Ph * arm.RowW];
                        _refCols = new float[arm.Pw * arm.ColH];
                        _armRefRows = new float[arm.Ph * arm.RowW];
                        _armRefCols = new float[arm.Pw * arm.ColH];
                        MirrorGpu.Release(ref _stRows);
                        MirrorGpu.Release(ref _stCols);
                        _stRowsW = _stRowsH = _stColsW = _stColsH = 0;
                    }
                    if (_stRows == IntPtr.Zero)
                    {
                        int pitch;
                        // The size is recorded only when creation succeeds. A failed texture keeps
                        // zero sizes, which forces reallocation on the next arm.
                        _stRows = MirrorGpu.NewTexture(DCompLayer.D3DDevice, arm.RowW, arm.Ph, staging: true, hr: out pitch);
                        if (_stRows != IntPtr.Zero) { _stRowsW = arm.RowW; _stRowsH = arm.Ph; }
                    }
                    if (_stCols == IntPtr.Zero)
                    {
                        int pitch;
                        _stCols = MirrorGpu.NewTexture(DCompLayer.D3DDevice, arm.Pw, arm.ColH, staging: true, hr: out pitch);
                        if (_stCols != IntPtr.Zero) { _stColsW = arm.Pw; _stColsH = arm.ColH; }
                    }
                    // Returning here leaves Armed false.
                    if (_stRows == IntPtr.Zero || _stCols == IntPtr.Zero) return "no staging textures for the picture check";
                    arm.Qpc = Stopwatch.GetTimestamp();
                    arm.Armed = true;
                }
                // The feed and threads start outside the lock. A missing feed does not fail the
                // arm; SeedEtw refuses later instead.
                long a0 = Stopwatch.GetTimestamp();
                EnsureFeed();
                long a1 = Stopwatch.GetTimestamp();
                EnsureThreads();
                TraceFollow.Times.ArmFeed = (a1 - a0) * 1000d / Stopwatch.Frequency;
                TraceFollow.Times.ArmThreads = TraceFollow.MsSince(a1);
                return "";
            }

            /// <summary>
            /// Starts the ETW scroll feed if none is running. An unavailable feed is logged only
            /// while _feedTold is unset, and that flag is then set. A thrown start is reported
            /// through Rate and never escapes to ArmOnce.
            /// </summary>
            private static void EnsureFeed()
            {
                try
                {
                    if (ScrollFeed.Current != null) { return; }
                    string why;
                    ScrollFeed feed = ScrollFeed.Ensure(out why);
                    if (feed != null)
                    {
                        Log.Info($"Scroll mirror: Excel's own scroll offset is read through ETW ({feed.Pacing}, circular 1 MB file)");
                    }
                    else if (!_feedTold)
                    {
                        _feedTold = true;
                        Log.Info($"Scroll mirror: Excel's own scroll offset is not available ({why}) - " +
                            "the mirror is not used; the lines hide while the grid moves");
                    }
                }
                catch (Exception e)
                {
                    Rate("feed|" + e.GetType().Name, "Scroll mirror: the ETW feed could not start (" + e.GetType().Name + ") - the mirror is not used; the lines hide while the grid moves");
                }
            }

            /// <summary>
            /// Returns an empty string when the mirror window, composition target, visual tree and
            /// surface exist at the arm's size, otherwise a reason. The window is rebuilt when it
            /// is missing, has a different owner from _xlmain, or has a dead handle; the old tree
            /// is dropped first.
            /// </summary>
            private static string EnsureWindow(Arming arm)
            {
                IntPtr dcomp = DCompLayer.RawDevice;
                if (dcomp == IntPtr.Zero) return "no raw composition device";
                if (_window == null || _window.Owner != _xlmain || !IsWindow(_window.Handle))
                {
                    DropTree();
                    if (_window != null) _window.DestroyHandle();
                    _window = MirrorWindow.Create(_xlmain);
                    if (_window == null) return "the mirror window could not be made";
                }
                // The window is placed in the per-monitor-v2 DPI context so the arm's pixel
                // rectangle is used unscaled. The previous context is restored even if
                // SetWindowPos throws.
                IntPtr dpiCtx = OverlayGeometry.Native.SetThreadDpiPmV2();
                try
                {
                    SetWindowPos(_window.Handle, IntPtr.Zero, arm.Gx, arm.Gy, arm.Pw, arm.Ph,
                        0x54); // SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW
                }
                finally { OverlayGeometry.Native.RestoreThreadDpi(dpiCtx); }
                // The target, root visual and _mir container are built once per target. Any
                // failing step returns its HRESULT with the device's explanation.
                if (_target == IntPtr.Zero)
                {
                    int hr = MirrorGpu.DCreateTarget(dcomp, _window.Handle, out _target);
                    if (hr != 0) return $"mirror target 0x{hr:X8}{DCompLayer.Explain(hr)}";
                    hr = MirrorGpu.DCreateVisual(dcomp, out _root);
                    if (hr == 0) hr = MirrorGpu.VInterpolation(_root, 1);
                    if (hr == 0) hr = MirrorGpu.TSetRoot(_target, _root);
                    if (hr == 0) hr = MirrorGpu.DCreateVisual(dcomp, out _mir);
                    if (hr != 0) return $"mirror root 0x{hr:X8}{DCompLayer.Explain(hr)}";
                }
                // The surface and its picture visual are rebuilt only when missing or when the
                // pane size changed. The recorded size is updated only after both succeed, so a
                // partial failure retries on the next arm.
                if (_surface == IntPtr.Zero || _surfW != arm.Pw || _surfH != arm.Ph)
                {
                    MirrorGpu.Release(ref _pic);
                    MirrorGpu.Release(ref _surface);
                    int hr = MirrorGpu.DCreateSurface(dcomp, arm.Pw, arm.Ph, out _surface);
                    if (hr != 0) return $"mirror surface 0x{hr:X8}{DCompLayer.Explain(hr)}";
                    hr = MirrorGpu.DCreateVisual(dcomp, out _pic);
                    if (hr == 0) hr = MirrorGpu.VContent(_pic, _surface);
                    if (hr != 0) return $"mirror picture 0x{hr:X8}{DCompLayer.Explain(hr)}";
                    _surfW = arm.Pw; _surfH = arm.Ph;
                }
                return "";
            }

            /// <summary>
            /// Returns true when a mirror is live, including one that was already engaged. All the
            /// work happens under Gate. On success the finally block waits for DWM outside the
            /// lock, then records timings under the lock again.
            /// </summary>
            internal static bool Engage()
            {
                Engagement committed = null;
                // The feed is nudged before waiting on the lock.
                ScrollFeed.NudgeCurrent();
                long t0 = Stopwatch.GetTimestamp(), gate = 0, stop = 0;
                try
                {
                    lock (DCompLayer.Gate)
                    {
                        gate = Stopwatch.GetTimestamp();
                        Engagement live = _eng;
                        // Repeated input during a live engagement only feeds the zero-lag path.
                        if (live != null) { ZeroLagInput(live); return true; }
                        string why;
                        Arming arm = CanEngage(out why);
                        if (arm == null) { Refuse(why); return false; }
                        View view = arm.View;
                        string etwOff, etwEvidence;
                        // Without an ETW placement there is no way to follow the scroll, so
                        // engaging is refused and traced with the reason and evidence.
                        EtwPlacement seed = SeedEtw(arm, out etwOff, out etwEvidence);
                        if (seed == null)
                        {
                            Refuse("Excel's own scroll record cannot place this scroll: " + etwOff, etwEvidence);
                            TraceArm(arm, null, etwOff + (etwEvidence.Length > 0 ? " (" + etwEvidence + ")" : ""));
                            return false;
                        }
                        long qaIn = Stopwatch.GetTimestamp();
                        // Reads the held frame's header strips into _bufRows and _bufCols at the
                        // frame's offset.
                        if (!ReadStrips(arm, _newest, _newestX, _newestY))
                        { Refuse("the held frame's header strips could not be read"); return false; }

                        string refModel;
                        // There are three cases. With no reference since the arm, nothing is
                        // checked. If the held frame is the settle's own frame, it matches by
                        // definition. Otherwise the strips must match the arm's reference at zero
                        // shift. The !(d <= 4) form also refuses a NaN distance.
                        if (!arm.RefOk) refModel = "unchecked-no-frame-since-the-arm";
                        else if (_newestQpc == arm.RefQpc) refModel = "the-settle's-own-frame";
                        else
                        {
                            double dR = arm.Rows.MadAt(_bufRows, _armRefRows, 0, 0, 0);
                            double dC = arm.Cols.MadAt(_bufCols, _armRefCols, 0, 0, 0);
                            if (!(dR <= 4d) || !(dC <= 4d))
                            {
                                Refuse("the grid moved since the settle with no record of Excel's own (the held frame's header strips do not fit the settle's)",
                                    FormattableString.Invariant($"rows {dR:0.##}, columns {dC:0.##} at zero shift; fit is 4"));
                                TraceArm(arm, null, FormattableString.Invariant($"the grid moved since the settle with no record (rows {dR:0.##} columns {dC:0.##})"));
                                return false;
                            }
                            refModel = FormattableString.Invariant($"checked-{dR:0.##}/{dC:0.##}");
                        }

                        // The strips just read become the engagement's reference for later
                        // comparisons.
                        Engagement eng = new Engagement(arm, seed, refModel);
                        Array.Copy(_bufRows, _refRows, _bufRows.Length);
                        Array.Copy(_bufCols, _refCols, _bufCols.Length);
                        eng.RefOk = true;
                        // Dirtiness and visibility are read before the layer is hidden. Dirtiness
                        // picks Shown.UpToDate or Shown.Older for PlaceLines.
                        bool dirty = IsDirty(_newestQpc, view.Layer);
                        eng.OverShown = !view.Layer.Hidden;
                        long model = Stopwatch.GetTimestamp();
                        // A copy refusal drops any copies built so far.
                        string copyRefusal = BuildCopies(view, eng);
                        if (copyRefusal.Length > 0)
                        {
                            Refuse(copyRefusal);
                            DropCopies();
                            return false;
                        }

                        long draw = Stopwatch.GetTimestamp();
                        int hr = DrawWhole(arm);
                        if (hr != 0)
                        {
                            Refuse("the mirror picture could not be drawn", $"0x{hr:X8}");
                            DropCopies();
                            return false;
                        }

                        long place = Stopwatch.GetTimestamp();
                        // The tree is rebuilt from empty: root holds _mir at offset zero, and _mir
                        // holds the picture followed by each top visual.
                        PlaceLines(arm, dirty ? Shown.UpToDate : Shown.Older, 0, 0, 0);
                        MirrorGpu.VRemoveAll(_root);
                        MirrorGpu.VRemoveAll(_mir);
                        MirrorGpu.VOffset(_mir, 0, 0);
                        MirrorGpu.VAdd(_root, _mir);
                        MirrorGpu.VAdd(_mir, _pic);
                        foreach (IntPtr top in Tops) MirrorGpu.VAdd(_mir, top);
                        // The overlay layer is hidden and held before the single DCommit, so the
                        // swap goes through one commit.
                        view.Layer.HideNoCommit();
                        view.Layer.Held = true;
                        long commit = Stopwatch.GetTimestamp();
                        int chr = MirrorGpu.DCommit(DCompLayer.RawDevice);
                        stop = Stopwatch.GetTimestamp();
                        // The split timings cover lock wait, seed, strips, copies, draw, placement
                        // and commit.
                        eng.SplitWait = Ms(gate - t0);
                        eng.SplitSeed = Ms(qaIn - gate);
                        eng.SplitStrips = Ms(model - qaIn);
                        eng.SplitCopies = Ms(draw - model);
                        eng.SplitDraw = Ms(place - draw);
                        eng.SplitPlace = Ms(commit - place);
                        eng.SplitCommit = Ms(stop - commit);
                        // A failed commit undoes the hold, empties the tree, drops the copies and
                        // commits again so the empty tree is applied before refusing.
                        if (chr != 0)
                        {
                            view.Layer.Held = false;
                            MirrorGpu.VRemoveAll(_root);
                            MirrorGpu.VRemoveAll(_mir);
                            DropCopies();
                            MirrorGpu.DCommit(DCompLayer.RawDevice);
                            Refuse($"the swap's commit 0x{chr:X8}");
                            return false;
                        }
                        // Only after a successful commit are the overlay slots hidden, the scenes
                        // and prints cleared, _eng published and the feed switched to mirrored
                        // glide.
                        foreach (OverlaySlot s in view.Slots.Values) s.Visible = false;
                        view.Scenes.Clear();
                        view.Prints.Clear();
                        _eng = eng;
                        ScrollFeed.MirroredGlide = true;
                        eng.LastChange = Stopwatch.GetTimestamp();
                        TraceArm(arm, eng, "");
                        BeginEngageStats(eng);
                        ZeroLagBegin(eng);
                        _engages++;
                        committed = eng;
                    }
                    return true;
                }
                catch (Exception e) { Log.Error("Scroll mirror: engage failed", e); try { End("engage threw " + e.GetType().Name, commit: true); } catch { } return false; }
                finally
                {
                    // The DwmFlush runs only after a successful engage and outside Gate, so other
                    // Gate users are not held during the wait.
                    if (committed != null)
                    {
                        long f0 = Stopwatch.GetTimestamp();
                        DwmFlush();
                        long f1 = Stopwatch.GetTimestamp();
                        lock (DCompLayer.Gate)
                        {
                            committed.SwapDone = f1;
                            EngageWait.Add(Ms(gate - t0));
                            EngageWork.Add(Ms(f0 - gate));
                            EngageFlush.Add(Ms(f1 - f0));
                            committed.SplitAfter = Ms(f0 - stop);
                            committed.SplitFlush = Ms(f1 - f0);
                            _engagesEver++;
                        }
                    }
                }
            }

            /// <summary>
            /// Passes later scroll input to the live engagement, if any, and logs rather than
            /// throws.
            /// </summary>
            internal static void MoreScroll()
            {
                ScrollFeed.NudgeCurrent();
                try
                {
                    lock (DCompLayer.Gate)
                    {
                        Engagement eng = _eng;
                        if (eng != null) ZeroLagInput(eng);
                    }
                }
                catch (Exception e) { Log.Error("Scroll mirror: a further scroll input failed", e); }
            }

            /// <summary>
            /// Returns null with a reason in why: the arm's own ETW refusal is checked first, then
            /// a missing feed, then EtwPlacement.Seed's reason and evidence. A thrown seed becomes
            /// a reason naming the exception type.
            /// </summary>
            private static EtwPlacement SeedEtw(Arming arm, out string why, out string evidence)
            {
                why = arm.NoEtw;
                evidence = "";
                if (why.Length > 0) return null;
                try
                {
                    ScrollFeed feed = ScrollFeed.Current;
                    if (feed == null) { why = "the ETW feed is not running"; return null; }
                    EtwPlacement eEtw = EtwPlacement.Seed(feed, arm.Rest, arm.Dpi, out why, out evidence);
                    if (eEtw != null) Rate("seed|" + eEtw.Shape, "Scroll mirror: Excel's own records place this grid - " +
                        eEtw.Evidence + $" (zoom {arm.Zoom:0.###}%, {arm.Dpi} dpi)");
                    return eEtw;
                }
                catch (Exception e) { why = "seeding threw " + e.GetType().Name; return null; }
            }

            /// One trace line per armed scroll: ETW's estimate, the geometry
            /// it was computed from, and the newest records sitting in the log.
            private static void TraceArm(Arming arm, Engagement eng, string off)
            {
                // The trace is skipped entirely when MirrorTrace is off.
                if (!MirrorTrace.On) return;
                EtwPlacement etw = eng != null ? eng.Seed : null;
                CultureInfo iv = CultureInfo.InvariantCulture;
                // The fields are separated by ';', and reason and slot text have ',' and ';'
                // turned into '_' so they cannot split a field. fshift is zero when the arm is not
                // frozen.
                MirrorTrace.Line("arm", Stopwatch.GetTimestamp(), 0, etw == null ? "none" : "etw", 0, 0, 0, 0, 0, 0,
                    $"qfreq={Stopwatch.Frequency};gx={arm.Gx};gy={arm.Gy};pw={arm.Pw};ph={arm.Ph};" +
                    $"zoom={arm.Zoom.ToString("0.###", iv)};dpi={arm.Dpi};scale={arm.Scale.ToString("0.####", iv)};{arm.Layout};" +
                    (etw == null ? $"etw=off:{off.Replace(",", "_").Replace(";", "_")}"
                        : $"lead={EtwPlacement.LeadMs.ToString("0.###", iv)};decide={EtwPlacement.DecideMs.ToString("0.###", iv)};shift={EtwPlacement.ShiftMs.ToString("0.###", iv)};fshift={(arm.Frozen ? EtwPlacement.FrozenShiftMs : 0.0).ToString("0.###", iv)};{etw.Describe}") +
                    (eng == null ? "" : $";carried=pics:{eng.CopyPics}/dots:{eng.CopyDots}/panes:{Panes.Count}/pins:{eng.CopyPins}/slots:{string.Join("+", CarriedSlots.OrderBy(x => x, StringComparer.Ordinal)).Replace(",", "_").Replace(";", "_")}") +
                    ";snap=" + SnapText(iv));
            }

            /// <summary>
            /// Lists at most 24 feed records as handle:x:y:w:h:eventQpc, using the given culture. A
            /// throw yields only the exception type name, so the trace line is still written.
            /// </summary>
            private static string SnapText(CultureInfo ci)
            {
                try
                {
                    ScrollFeed feed = ScrollFeed.Current;
                    if (feed == null) return "none";
                    return string.Join("/", feed.Snapshot().Take(24)
                        .Select(h => $"{h.S.Handle}:{h.S.X.ToString("0.###", ci)}:{h.S.Y.ToString("0.###", ci)}:{h.S.W.ToString("0.#", ci)}:{h.S.H.ToString("0.#", ci)}:{h.S.EventQpc}"));
                }
                catch (Exception e) { return e.GetType().Name; }
            }

            /// The full gate, decided without side effects so a refusal costs
            /// nothing: the armed view is still the live one, still showing, the
            /// grid has not moved, and the mirror tree is built.
            private static Arming CanEngage(out string why)
            {
                // Engage calls this under Gate, so _arm cannot change between EngageRefusal's read
                // and the return.
                why = EngageRefusal();
                return why.Length > 0 ? null : _arm;
            }

            /// <summary>
            /// Returns the first failing condition in order, or an empty string when Engage may go
            /// ahead.
            /// </summary>
            private static string EngageRefusal()
            {
                Arming arm = _arm;
                if (arm == null || !arm.Armed) return "not armed";
                if (!_calibrated) return "the capture is not lined up with the screen yet";
                if (_newest == IntPtr.Zero) return "no captured frame yet";
                View view;
                if (!Views.TryGetValue(arm.Grid, out view) || !ReferenceEquals(view, arm.View)) return "the armed grid has no view";
                if (arm.View.Layer.Hidden) return "nothing is shown";
                IntPtr dpiCtx = OverlayGeometry.Native.SetThreadDpiPmV2();
                try
                {
                    MirrorGpu.RECT r;
                    if (!GetWindowRect(arm.Grid, out r)) return "the grid window is gone";
                    // The grid window's screen position plus the client offsets stored at arm time
                    // must reproduce the armed origin; any move of the grid refuses.
                    if (r.L + arm.Cl != arm.Gx || r.T + arm.Ct != arm.Gy) return "the grid moved since the settle";
                }
                finally { OverlayGeometry.Native.RestoreThreadDpi(dpiCtx); }
                if (_root == IntPtr.Zero || _mir == IntPtr.Zero || _pic == IntPtr.Zero || _surface == IntPtr.Zero) return "no mirror tree";
                // The held frame must contain the whole Pw × Ph area at its offset. For example, a
                // frame 1920 wide with X = 100 passes only if Pw ≤ 1820.
                if (_newestW < _newestX + arm.Pw || _newestH < _newestY + arm.Ph || _newestX < 0 || _newestY < 0)
                    return "the captured frame does not hold the grid";
                return "";
            }

        }
    }
}
