using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class OverlayGeometry
    {
        // A view showing more rows or columns than these gets no overlay rather than a wrong one.
        internal const int MaxRows = 600;
        internal const int MaxCols = 300;
        private const int SnapRange = 4;
        private const int MaxProbes = 256;
        private const int ProbeBudgetMs = 30;
        private const int HitEdgeBudgetMs = 150;
        internal static int SnapCovered;
        internal static int SnapClamps;
        internal static int MergeReadFails;
        internal static int CellAreaFails;
        internal static int MergeClamps;
        internal static Rounding EdgeRounding = Rounding.Accumulate;
        internal static AnchorMode FrozenAnchor = AnchorMode.PaneMap;
        internal static bool Snap = true;

        // Origins found by unfrozen reads, keyed by grid window, zoom, dpi, headings and the digit count
        // of the last visible row (the row-heading width); frozen reads at the same key can reuse them.
        private static readonly Dictionary<(IntPtr Hwnd, double Zoom, uint Dpi, bool Headings, int RowDigits), (double Left, double Top)> OriginCache =
            new Dictionary<(IntPtr, double, uint, bool, int), (double, double)>();
        private static readonly HashSet<string> MissLogged = new HashSet<string>();
        // sheet|zoom|pane span|probe area: hit-test sweeps that found no unmerged cell witness, so the
        // same sweep is not run again for the same scroll and zoom.
        private static readonly HashSet<string> NoWitness = new HashSet<string>();
        // grid|sheet|zoom|dpi|pane count: geometries whose edges are taken from Excel's hit test.
        private static readonly HashSet<string> HitEdgeKeys = new HashSet<string>();
        // grid window, its size, dpi and zoom: the cell area the last read found, checked first by the
        // next read; a stale entry only costs the full search.
        private static readonly Dictionary<(IntPtr Grid, int Width, int Height, uint Dpi, double Zoom),
            (int L, int T, int R, int B)> CellsCache =
            new Dictionary<(IntPtr, int, int, uint, double), (int, int, int, int)>();

        // The Win32 calls the geometry needs: DPI-awareness switching and window lookup.
        internal static class Native
        {
            [StructLayout(LayoutKind.Sequential)]
            internal struct RECT { public int Left, Top, Right, Bottom; }

            private static readonly IntPtr PmV2 = new IntPtr(-4);
            // SetThreadDpiAwarenessContext exists since Windows 10 1703; an older OS lacks it.
            [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
            [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
            [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
            [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr hwnd);
            [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr hwnd);
            [DllImport("user32.dll")] internal static extern bool GetCursorPos(out MirrorGpu.POINT point);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            internal static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);

            internal static IntPtr SetThreadDpiPmV2()
            {
                try { return SetThreadDpiAwarenessContext(PmV2); }
                catch (EntryPointNotFoundException) { return IntPtr.Zero; }
            }

            internal static void RestoreThreadDpi(IntPtr old)
            {
                if (old == IntPtr.Zero) return;
                try { SetThreadDpiAwarenessContext(old); } catch (EntryPointNotFoundException) { }
            }

            internal static uint DpiForWindow(IntPtr hwnd)
            {
                try { uint d = GetDpiForWindow(hwnd); return d == 0 ? 96u : d; }
                catch (EntryPointNotFoundException) { return 96u; }
            }
        }

        internal enum AnchorMode
        {
            // Each pane placed from its own Point2ScreenPoint reading.
            PaneMap,
            // The origin remembered by the last unfrozen read at this zoom (OriginCache), with the other
            // panes laid out from the main pane's size.
            Cache
        }

        internal enum Rounding
        {
            // Sum integer-rounded pixel widths from a rounded origin: the line spacing is exact by
            // construction.
            Accumulate,
            // Point2ScreenPoint at each boundary's own sheet coordinate, rounded separately.
            PerEdge,
            // Offsets derived from the size table, no probe.
            Linear
        }

        // Drops the remembered origins for one grid window, so a reused window handle does not read the
        // previous workbook's origin.
        internal static void Forget(IntPtr grid)
        {
            foreach (var key in OriginCache.Keys.Where(k => k.Hwnd == grid).ToList())
                OriginCache.Remove(key);
        }

        internal static string Viewport(Excel.Window win, IntPtr grid)
        {
            // Window rects and DPI are read per-monitor aware so they are in physical pixels, the
            // same space as Excel's screen points.
            IntPtr old = Native.SetThreadDpiPmV2();
            try
            {
                // GetWindowRect's result is not checked; the preset values are what a failed call
                // leaves in the key.
                var gr = new Native.RECT { Left = int.MinValue, Top = int.MinValue, Right = int.MinValue, Bottom = int.MinValue };
                Native.GetWindowRect(grid, out gr);
                var sb = new StringBuilder();
                sb.Append(win.Hwnd).Append('|').Append($"{gr.Left},{gr.Top},{gr.Right},{gr.Bottom}").Append('|')
                  .Append(Native.DpiForWindow(grid)).Append('|').Append(win.Zoom).Append('|').Append(win.View).Append('|')
                  .Append(win.DisplayHeadings).Append('|').Append(win.FreezePanes).Append('|')
                  .Append(win.SplitRow).Append(',').Append(win.SplitColumn).Append('|')
                  .Append(((Excel._Worksheet)win.ActiveSheet).Name);
                Excel.Panes ps = win.Panes;
                int n = ps.Count;
                for (int i = 1; i <= n; i++)
                {
                    Excel.Pane p = ps[i];
                    Excel.Range vr = p.VisibleRange;
                    sb.Append('|').Append($"{p.ScrollRow},{p.ScrollColumn}:{vr.Row},{vr.Column},{vr.Rows.Count},{vr.Columns.Count}");
                }
                return sb.ToString();
            }
            finally { Native.RestoreThreadDpi(old); }
        }

        // The same key as Viewport(win, grid), read from the frame this settle already built where it
        // can be. Pane rows are matched to frame spans by index, the order Read stored them in; a count
        // mismatch falls back to the full read.
        internal static string Viewport(Excel.Window win, GridFrame f)
        {
            // A frame that cannot be used, is recorded, or has no spans is read in full from the
            // window.
            if (!f.Usable || f.Recorded || f.VisibleSpans.Length == 0) return Viewport(win, f.Grid);
            Excel.Panes ps = win.Panes;
            int n = ps.Count;
            // A pane count that differs from the frame's spans means the window changed since
            // Read, so the spans cannot be matched by index.
            if (n != f.VisibleSpans.Length) return Viewport(win, f.Grid);
            var sb = new StringBuilder();
            sb.Append(win.Hwnd).Append('|').Append($"{f.ScreenX},{f.ScreenY},{f.ScreenX + f.GridW},{f.ScreenY + f.GridH}").Append('|')
              .Append(f.Dpi).Append('|').Append(win.Zoom).Append('|').Append(win.View).Append('|')
              .Append(win.DisplayHeadings).Append('|').Append(f.IsFrozen).Append('|')
              .Append(win.SplitRow).Append(',').Append(win.SplitColumn).Append('|').Append(f.Sheet);
            for (int i = 1; i <= n; i++)
            {
                Excel.Pane p = ps[i];
                var span = f.VisibleSpans[i - 1];
                sb.Append('|').Append($"{p.ScrollRow},{p.ScrollColumn}:{span.Row},{span.Col},{span.NRows},{span.NCols}");
            }
            return sb.ToString();
        }

        // Works out where the grid's cells are. Returns a frame whose Note says why nothing can be drawn
        // when it cannot (right-to-left sheet, page-break view, unreadable window) - the caller turns
        // that into an empty pass rather than geometry guessed from the client rectangle.
        internal static GridFrame Read(Excel.Window win, IntPtr grid)
        {
            var sw = Stopwatch.StartNew();
            var frame = new GridFrame { Grid = grid, Win = win, Rounding = EdgeRounding };
            int com = 0;
            IntPtr old = Native.SetThreadDpiPmV2();
            try
            {
                // GetWindowRect's result is not checked; preset values make a failed call give a
                // zero width, which the size check below rejects.
                var gr = new Native.RECT { Left = int.MinValue, Top = int.MinValue, Right = int.MinValue, Bottom = int.MinValue };
                Native.GetWindowRect(grid, out gr);
                frame.ScreenX = gr.Left; frame.ScreenY = gr.Top;
                frame.GridW = gr.Right - gr.Left; frame.GridH = gr.Bottom - gr.Top;
                if (frame.GridW <= 0 || frame.GridH <= 0) { frame.Note = "the grid window has no size"; return frame; }
                frame.Client = new OverlayRect(0, 0, frame.GridW, frame.GridH);
                frame.Cells = frame.Client;
                com++;

                var ws = win.ActiveSheet as Excel.Worksheet;
                if (ws == null) { frame.Note = "the active sheet is not a worksheet"; return frame; }
                frame.Ws = ws;
                frame.Sheet = ((Excel._Worksheet)ws).Name;
                com++;
                com++; // Worksheet(win.ActiveSheet): one RCW cast
                if (win.View != Excel.XlWindowView.xlNormalView)
                {
                    frame.Note = "the overlay draws in Normal view only, not Page Layout or Page Break Preview";
                    return frame;
                }
                com++; // win.View
                if (ws.DisplayRightToLeft)
                {
                    frame.Note = "right-to-left sheets are not supported by the overlay yet";
                    return frame;
                }
                frame.Dpi = Native.DpiForWindow(grid);
                frame.Zoom = Convert.ToDouble(win.Zoom, CultureInfo.InvariantCulture);
                com++; // win.Zoom
                // Points to pixels: zoom percent times dpi over 72 points per inch. Example: zoom
                // 125 at 144 dpi gives 1.25*144/72 = 2.5 px per point.
                frame.Scale = frame.Zoom / 100.0 * frame.Dpi / 72.0;

                bool frozen = win.FreezePanes; com++;
                bool split = win.Split; com++;
                frame.IsFrozen = frozen;
                frame.IsSplit = split;
                bool multi = frozen || split;
                int n = 1;
                if (multi) { n = win.Panes.Count; com++; }
                // A split window whose panes could not be enumerated reads as unsplit: every frame below
                // is built from panes, so an empty list could only mean no overlay this settle.
                if (split && !frozen && n < 2) { frame.Note = "a split window whose panes could not be read"; return frame; }

                var geoms = new PaneGeom[n];
                var spans = new System.Text.StringBuilder();
                // The visible span of each pane, in pane order - Viewport(win, frame) reuses them.
                var visible = new (int Row, int Col, int NRows, int NCols)[n];
                for (int i = 0; i < n; i++)
                {
                    PaneGeom g = ReadSpan(ws, win.Panes[i + 1], ref com);
                    com++; // win.Panes[i + 1]
                    // ReadSpan returns null when a pane shows more than MaxRows or MaxCols, so one
                    // oversized pane stops the whole read.
                    if (g == null) { frame.Note = "the window shows more rows or columns than the overlay places (zoom in)"; return frame; }
                    geoms[i] = g;
                    visible[i] = (g.Row, g.Col, g.NRows, g.NCols);
                    spans.Append($"p{i + 1} r{g.Row}:r{g.Row + g.NRows - 1} c{g.Col}:c{g.Col + g.NCols - 1}; ");
                }
                frame.Spans = spans.ToString().TrimEnd(' ', ';');
                frame.VisibleSpans = visible;

                if (!multi)
                {
                    AnchorUnfrozen(win, frame, geoms[0], gr, ref com);
                }
                else if (!AnchorFrozen(win, frame, geoms, gr, FrozenAnchor, ref com))
                {
                    // The configured anchor missed: try the other mode (frozen panes only), then hit-test
                    // corrections on the pane map.
                    var fallback = FrozenAnchor == AnchorMode.PaneMap ? AnchorMode.Cache : AnchorMode.PaneMap;
                    // The cache mode only exists for frozen panes, so a split window goes straight
                    // to the hit-test correction.
                    bool recovered = (frozen ? AnchorFrozen(win, frame, geoms, gr, fallback, ref com) : false)
                        || AnchorFrozenHitTest(win, frame, geoms, gr, ref com);
                    if (!recovered)
                    {
                        // Draw on the pane map, marked unchecked.
                        if (frame.Panes.Count != geoms.Length)
                        {
                            BuildPaneMap(win, frame, geoms, gr, ref com);
                            CutFrozen(frame);
                        }
                        string map = string.Join(" ; ", frame.Tried);
                        frame.Anchor += "-unchecked";
                        frame.Check = "unchecked: " + map;
                        if (MissLogged.Add($"{frame.Sheet}|{frame.Zoom}"))
                            Log.Info(
                                $"Overlay: drew despite geometry miss on '{frame.Sheet}' at zoom {frame.Zoom} " +
                                $"({(frozen ? "frozen" : "split")} panes, pane map used) - {map}");
                    }
                    else
                        Fallback(frame);
                }

                // Only a usable frame gets its clips cut to the area Excel answers with cells.
                if (frame.Usable) NarrowToCells(win, frame, ref com);
                return frame;
            }
            catch (Exception ex)
            {
                Log.Error("Overlay geometry: reading the grid failed", ex);
                frame.Note = $"the grid's geometry could not be read ({ex.GetType().Name})";
                return frame;
            }
            finally { Native.RestoreThreadDpi(old); frame.ComCalls = com; frame.Ms = sw.Elapsed.TotalMilliseconds; }
        }

        private static PaneGeom ReadSpan(Excel.Worksheet ws, Excel.Pane pane, ref int com)
        {
            Excel.Range vr = pane.VisibleRange; com++;
            var g = new PaneGeom
            {
                Row = vr.Row,
                Col = vr.Column,
                NRows = vr.Rows.Count,
                NCols = vr.Columns.Count
            };
            com += 6; // Row, Column, Rows, Rows.Count, Columns, Columns.Count
            // Sizes are read one COM call per row and column, so a view over MaxRows or MaxCols
            // gives null rather than a slow read.
            if (g.NRows > MaxRows || g.NCols > MaxCols) return null;
            Excel.Range first = (Excel.Range)ws.Cells[g.Row, g.Col]; com++;
            g.AnchorL = Convert.ToDouble(first.Left, CultureInfo.InvariantCulture); com++;
            g.AnchorT = Convert.ToDouble(first.Top, CultureInfo.InvariantCulture); com++;
            object mc = vr.MergeCells; com++;
            // A mixed merge state comes back as a non-bool and counts as having merges, so Place
            // looks up merges in that pane.
            g.HasMerges = !(mc is bool) || (bool)mc;
            g.RowPts = new double[g.NRows];
            g.ColPts = new double[g.NCols];
            // One collection fetch per axis, then per-index lookups.
            Excel.Range visibleRows = vr.Rows; com++;
            for (int i = 0; i < g.NRows; i++)
            {
                g.RowPts[i] = Convert.ToDouble(((Excel.Range)visibleRows[i + 1]).Height, CultureInfo.InvariantCulture);
                com += 2; // Rows[k], Height
            }
            Excel.Range visibleCols = vr.Columns; com++;
            for (int j = 0; j < g.NCols; j++)
            {
                g.ColPts[j] = Convert.ToDouble(((Excel.Range)visibleCols[j + 1]).Width, CultureInfo.InvariantCulture);
                com += 2; // Columns[k], Width
            }
            return g;
        }

        // The "cannot anchor" state, shared by Read (frame.Note) and OverlayHost.Note - one wording,
        // not a copy per call site.
        internal static string Unanchored(bool frozen)
            => "could not line the drawing up with the cells on screen" + (frozen ? " (frozen panes)" : "")
             + ", so nothing is drawn rather than drawn on the wrong cells"
             + " - scroll or select another cell to try again";

        // A read that settled on something less than the intended anchor - logged, rate-limited per sheet.
        private static void Fallback(GridFrame f)
            => OverlayHost.LogRated("fallback|" + f.Sheet, n =>
                $"Overlay: anchor fallback #{n} on '{f.Sheet}' - {string.Join(" ; ", f.Tried)}");

        // Frozen lines are real cut points: a drawing must stay inside the pane it points at. Each
        // pane's clip yields to the outer edge of the frozen pane above it and to the left of it.
        private static void CutFrozen(GridFrame f)
        {
            if (f.Panes.Count < 2) return;
            if (!f.IsFrozen) { if (f.IsSplit) CutSplit(f); return; }
            int minRow = f.Panes.Min(p => p.Row), minCol = f.Panes.Min(p => p.Col);
            foreach (PaneGeom p in f.Panes)
            {
                // A pane with no edges was never anchored and keeps its clip.
                if (p.RowEdge.Length == 0 || p.ColEdge.Length == 0) continue; // unanchored pane
                OverlayRect c = p.Clip;
                if (p.Row != minRow)
                {
                    // The pane above in the same column of panes, or any top pane when none shares
                    // the column; its bottom edge is this pane's lowest top.
                    PaneGeom a = f.Panes.FirstOrDefault(q => q.Row == minRow && q.Col == p.Col) ?? f.Panes.FirstOrDefault(q => q.Row == minRow);
                    if (a != null && a.RowEdge.Length > 0) c = new OverlayRect(c.L, Math.Max(c.T, a.RowEdge[a.NRows]), c.R, c.B);
                }
                if (p.Col != minCol)
                {
                    PaneGeom a = f.Panes.FirstOrDefault(q => q.Col == minCol && q.Row == p.Row) ?? f.Panes.FirstOrDefault(q => q.Col == minCol);
                    if (a != null && a.ColEdge.Length > 0) c = new OverlayRect(Math.Max(c.L, a.ColEdge[a.NCols]), c.T, c.R, c.B);
                }
                p.Clip = c;
            }
        }

        // The same cut for a split window: the panes are told apart by their screen origins, and
        // along an axis where they differ by more than 40 px, each pane past the middle and its
        // neighbour before it are clipped at the later pane's origin.
        private static void CutSplit(GridFrame f)
        {
            var panes = f.Panes.Where(p => p.RowEdge.Length > 0 && p.ColEdge.Length > 0).ToList();
            if (panes.Count < 2) return;
            double midX = (panes.Min(p => p.OriginX) + panes.Max(p => p.OriginX)) / 2.0;
            double midY = (panes.Min(p => p.OriginY) + panes.Max(p => p.OriginY)) / 2.0;
            // Panes whose origins differ by 40 px or less along an axis are taken to sit side by
            // side on the other axis only, so that axis is not cut.
            bool colsSplit = panes.Max(p => p.OriginX) - panes.Min(p => p.OriginX) > 40;
            bool rowsSplit = panes.Max(p => p.OriginY) - panes.Min(p => p.OriginY) > 40;
            foreach (PaneGeom p in panes)
            {
                OverlayRect c = p.Clip;
                if (rowsSplit && p.OriginY > midY)
                {
                    PaneGeom up = panes.Where(q => q.OriginY <= midY && (!colsSplit || (q.OriginX > midX) == (p.OriginX > midX))).FirstOrDefault();
                    if (up != null)
                    {
                        int boundary = (int)Math.Round(p.OriginY);
                        c = new OverlayRect(c.L, Math.Max(c.T, boundary), c.R, c.B);
                        // Both panes are cut at the lower pane's origin, so the upper pane's
                        // drawing cannot run below the split.
                        up.Clip = new OverlayRect(up.Clip.L, up.Clip.T, up.Clip.R, Math.Min(up.Clip.B, boundary));
                    }
                }
                if (colsSplit && p.OriginX > midX)
                {
                    PaneGeom left = panes.Where(q => q.OriginX <= midX && (!rowsSplit || (q.OriginY > midY) == (p.OriginY > midY))).FirstOrDefault();
                    if (left != null)
                    {
                        int boundary = (int)Math.Round(p.OriginX);
                        c = new OverlayRect(Math.Max(c.L, boundary), c.T, c.R, c.B);
                        left.Clip = new OverlayRect(left.Clip.L, left.Clip.T, Math.Min(left.Clip.R, boundary), left.Clip.B);
                    }
                }
                p.Clip = c;
            }
        }

        // Missed: the self-check found a witness cell the geometry's edges do not place.
        private static bool Missed(GridFrame f) => f.Check.StartsWith("miss", StringComparison.Ordinal);

        // Cuts the panes, snaps and hit-edges them, then runs the self-check; true unless it missed.
        private static bool Checked(Excel.Window win, GridFrame f, ref int com)
        {
            // The panes are cut before snapping so probes stay in each pane's own area, and again
            // after, because the snap moves clips.
            CutFrozen(f); // pane corrections must not land a drawing under a bar
            if (Snap) SnapPanes(win, f, ref com);
            CutFrozen(f);
            HitEdges(win, f, ref com);
            f.Check = SelfCheck(win, f, ref com);
            f.Tried.Add(f.Anchor + " -> " + f.Check);
            return !Missed(f);
        }

        // An unfrozen window: the main pane's Point2ScreenPoint at the first visible cell gives the
        // origin. If the self-check rejects it, the window's own PointsToScreenPixels at sheet point 0
        // plus the first cell's offset is tried, then a hit-test correction. An origin that passes is
        // remembered for frozen reads at the same zoom.
        private static void AnchorUnfrozen(Excel.Window win, GridFrame f, PaneGeom g, Native.RECT gr, ref int com)
        {
            f.Panes.Clear();
            f.Panes.Add(g);
            Excel.Pane pane = win.Panes[1]; com++; // win.Panes[1]
            g.OriginX = PaneP2SP(pane, g.AnchorL, true, f.Scale, ref com) - gr.Left;
            g.OriginY = PaneP2SP(pane, g.AnchorT, false, f.Scale, ref com) - gr.Top;
            BuildEdges(g, f, pane, gr, ref com);
            f.Anchor = "panemap-unfrozen";
            // Each fallback re-runs the full check; an anchor is kept only when the self-check
            // does not report a miss.
            if (!Checked(win, f, ref com))
            {
                double c = win.PointsToScreenPixelsX(0); com++;
                double d = win.PointsToScreenPixelsY(0); com++;
                g.OriginX = c + g.AnchorL * f.Scale - gr.Left;
                g.OriginY = d + g.AnchorT * f.Scale - gr.Top;
                BuildEdges(g, f, null, gr, ref com);
                f.Anchor = "p2sp";
                if (!Checked(win, f, ref com))
                {
                    // Hit-testing over the whole client area; if no witness is found, or the
                    // result still misses, no panes are left and nothing is drawn.
                    bool tested = HitTestPane(win, f, g, f.Client, ref com);
                    if (!tested || !Checked(win, f, ref com))
                    {
                        if (!tested) f.Tried.Add("hit-test -> " + f.Check);
                        f.Check = String.Join(" ; ", f.Tried);
                        f.Panes.Clear();
                        f.Note = Unanchored(false);
                        return;
                    }
                }
                Fallback(f);
            }
            // An unchecked origin is not cached, so a frozen read never reuses a placement that no
            // witness confirmed.
            if (f.Check.StartsWith("unchecked", StringComparison.Ordinal))
            {
                f.Anchor += "-unchecked";
                if (MissLogged.Add($"{f.Sheet}|{f.Zoom}"))
                    Log.Info($"Overlay: drew despite geometry miss on '{f.Sheet}' at zoom {f.Zoom} " +
                        $"(unfrozen window, every witness cell covered by a shape) - {f.Check}");
            }
            else OriginCache[KeyOf(win, f, g.Row + g.NRows - 1, ref com)] = (g.OriginX, g.OriginY);
        }

        // Rebuilds the pane map and hit-tests every pane the pane map's self-check missed (every pane
        // when none was singled out); the others keep the map's placement.
        private static bool AnchorFrozenHitTest(Excel.Window win, GridFrame f, PaneGeom[] geoms, Native.RECT gr, ref int com)
        {
            BuildPaneMap(win, f, geoms, gr, ref com);
            CutFrozen(f);
            var results = new List<string>();
            HashSet<int> missed = f.PaneMapMissed;
            for (int i = 0; i < f.Panes.Count; i++)
            {
                PaneGeom g = f.Panes[i];
                // Panes the pane map's check did not single out keep their placement; with no pane
                // singled out, every pane is hit-tested.
                if (missed.Count > 0 && !missed.Contains(i)) results.Add("keep");
                else if (!HitTestPane(win, f, g, g.Clip, ref com))
                {
                    f.Tried.Add("hit-test -> " + f.Check);
                    results.Add("map");
                }
                else results.Add(f.Anchor);
            }
            f.Anchor = "panemap+" + String.Join("/", results);
            return Checked(win, f, ref com);
        }

        private static bool HitTestPane(Excel.Window win, GridFrame f, PaneGeom g, OverlayRect area, ref int com)
        {
            // Probes must stay inside the grid window.
            area = area.Intersect(f.Client); // probes must stay inside the grid window
            // A sweep that found no witness before at this scroll, zoom and area is not run again.
            string key = $"{f.Sheet}|{f.Zoom}|{g.Row}:{g.Col}|{g.NRows}x{g.NCols}|{area}";
            if (NoWitness.Contains(key)) { f.Check = $"miss hit-test: no unmerged cell witness in [{area}] (cached miss, same scroll and zoom)"; return false; }
            // The first shown row/column has no real boundary above/left of it: skip it as a witness.
            int firstRow = g.Row + Math.Max(0, Array.FindIndex(g.RowPts, h => h > 0));
            int firstCol = g.Col + Math.Max(0, Array.FindIndex(g.ColPts, w => w > 0));
            int nilHits = 0, shapeHits = 0, outside = 0, probed = 0;
            // Spaces probes so a sweep covers the area in about 256 points, at least 16 px apart:
            // a 1600x900 area gives sqrt(1440000/256) = 75 px, about 21 columns by 12 rows of
            // probes.
            int step = Math.Max(16, (int)Math.Ceiling(Math.Sqrt((double)Math.Max(1, area.R - area.L) * Math.Max(1, area.B - area.T) / 256.0)));
            var sw = Stopwatch.StartNew();
            bool budget = false;
            for (int y = area.T + step / 2; y < area.B && !budget; y += step)
                for (int x = area.L + step / 2; x < area.R; x += step)
                {
                    if (probed >= MaxProbes || sw.ElapsedMilliseconds > ProbeBudgetMs) { budget = true; break; }
                    probed++;
                    object o = win.RangeFromPoint(f.ScreenX + x, f.ScreenY + y); com++;
                    // Anything other than a range (a shape) counts as a shape hit; null means no
                    // cell is there at all.
                    if (!(o is Excel.Range c)) { if (o != null) shapeHits++; continue; }
                    int r1 = c.Row, c1 = c.Column; com += 2;
                    if (!g.Contains(r1, c1)) { outside++; continue; } // another pane's sheet point, not this pane's geometry
                    // A witness in the first shown row or column is skipped because its leading
                    // edge may be cut by the pane and is not a real line; with only one row or
                    // column it is all the pane has, so it is kept.
                    if (r1 == firstRow && g.NRows > 1) continue;
                    if (c1 == firstCol && g.NCols > 1) continue;
                    object mc = c.MergeCells; com++;
                    // A merged cell, or a mixed merge read that is not a bool, has no single
                    // column or row line at the probe and cannot serve as a witness.
                    if (!(mc is bool m) || m) { com++; continue; }
                    com++;
                    // Searches from one pixel before the client area to the probe position, so an
                    // edge at the client's first pixel can still be found.
                    int colEdge = HitEdge(win, f, f.Client.L - 1, x, y, x: true, c1, ref com);
                    int rowEdge = HitEdge(win, f, f.Client.T - 1, y, x, x: false, r1, ref com);
                    // The bisections return the first pixel where the hit cell reaches the wanted
                    // index, so the difference from the stored edge of that column and row is how
                    // far the whole pane's grid is off; every edge and the origin shift by that
                    // same amount.
                    int dx = colEdge - g.ColEdge[c1 - g.Col], dy = rowEdge - g.RowEdge[r1 - g.Row];
                    for (int j = 0; j < g.ColEdge.Length; j++) g.ColEdge[j] += dx;
                    for (int i = 0; i < g.RowEdge.Length; i++) g.RowEdge[i] += dy;
                    g.OriginX += dx; g.OriginY += dy;
                    g.Clip = new OverlayRect(g.ColEdge[0], g.RowEdge[0], g.ColEdge[g.NCols], g.RowEdge[g.NRows]).Intersect(f.Client);
                    f.Anchor = $"hit-test({dx},{dy} at r{r1}c{c1})";
                    return true;
                }
            // Only a sweep that ran to the end is remembered as having no witness; one cut short
            // by the probe or time budget may still find a witness next time. The set is emptied
            // past 512 keys so it cannot grow without bound.
            if (!budget) { if (NoWitness.Count > 512) NoWitness.Clear(); NoWitness.Add(key); }
            f.Check = $"miss hit-test: no unmerged cell witness in [{area}] ({probed} probe(s){(budget ? ", budget spent" : "")}, {shapeHits} shape hit(s), {outside} outside the pane)";
            return false;
        }

        // Bisects between lo and hi for the first probe position whose cell index has reached `want`;
        // returns that position.
        private static int HitEdge(Excel.Window win, GridFrame f, int lo, int hi, int other, bool x, int want, ref int com)
        {
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (Reached(win, f, mid, other, x, want, ref com)) hi = mid; else lo = mid;
            }
            return hi;
        }

        // A frozen view's anchor. PaneMap builds every pane from its own Point2ScreenPoint; Cache takes
        // the origin an unfrozen read remembered at this zoom and lays the other panes out from the
        // main pane's size. Either way the self-check judges the result.
        private static bool AnchorFrozen(Excel.Window win, GridFrame f, PaneGeom[] geoms, Native.RECT gr, AnchorMode mode, ref int com)
        {
            f.Panes.Clear();
            if (mode == AnchorMode.PaneMap) BuildPaneMap(win, f, geoms, gr, ref com);
            else
            {
                int lastRow = geoms.Max(g => g.Row + g.NRows - 1);
                // The cache key uses the last row over all panes, the same digit count an unfrozen
                // read at this scroll would store.
                if (!OriginCache.TryGetValue(KeyOf(win, f, lastRow, ref com), out var o))
                { f.Check = "cache: no unfrozen read at this zoom yet"; f.Tried.Add("cache -> " + f.Check); return false; }
                int minRow = geoms.Min(g => g.Row), minCol = geoms.Min(g => g.Col);
                var main = geoms.First(g => g.Row == minRow && g.Col == minCol);
                BuildEdges(main, f, null, gr, ref com, o.Left, o.Top);
                foreach (PaneGeom g in geoms)
                {
                    if (g != main)
                    {
                        // Panes right of or below the main pane start after its full width or
                        // height, from the cached origin.
                        double ox = g.Col == minCol ? o.Left : o.Left + main.W;
                        double oy = g.Row == minRow ? o.Top : o.Top + main.H;
                        BuildEdges(g, f, null, gr, ref com, ox, oy);
                    }
                    f.Panes.Add(g);
                }
                f.Anchor = "cache";
            }
            bool ok = Checked(win, f, ref com);
            // Only the pane map's misses are kept; AnchorFrozenHitTest uses them to choose which
            // panes to correct.
            if (mode == AnchorMode.PaneMap) f.PaneMapMissed = new HashSet<int>(f.MissedPanes);
            return ok;
        }

        private static void BuildPaneMap(Excel.Window win, GridFrame f, PaneGeom[] geoms, Native.RECT gr, ref int com)
        {
            f.Panes.Clear();
            for (int i = 0; i < geoms.Length; i++)
            {
                Excel.Pane pane = win.Panes[i + 1]; com++;
                geoms[i].OriginX = PaneP2SP(pane, geoms[i].AnchorL, true, f.Scale, ref com) - gr.Left;
                geoms[i].OriginY = PaneP2SP(pane, geoms[i].AnchorT, false, f.Scale, ref com) - gr.Top;
                BuildEdges(geoms[i], f, pane, gr, ref com);
                f.Panes.Add(geoms[i]);
            }
            f.Anchor = "panemap";
        }

        // Snaps each pane's first shown column and row edge to where Excel's own hit test flips,
        // probing across the middles of a few shown lines; an edge further off than SnapRange stays put.
        private static void SnapPanes(Excel.Window win, GridFrame f, ref int com)
        {
            var tags = new StringBuilder();
            for (int p = 0; p < f.Panes.Count; p++)
            {
                PaneGeom g = f.Panes[p];
                var rows = SnapLines(g.RowPts, g.RowEdge, g.Clip.T);
                var cols = SnapLines(g.ColPts, g.ColEdge, g.Clip.L);
                // A pane with no shown row or column past its cut has no line to probe.
                if (rows.Count == 0 || cols.Count == 0) { tags.Append("-;"); continue; }
                // The first shown line at or past the clip, skipping the pane's very first shown
                // line when another follows.
                int row = rows[0], col = cols[0];
                int colGuess = g.ColEdge[col], rowGuess = g.RowEdge[row];
                var crossing = Mids(g.RowEdge, rows, g.Clip.T, g.Clip.B);
                var along = Mids(g.ColEdge, cols, g.Clip.L, g.Clip.R);
                int dx = SnapShift(f, p, "column", Edge(win, f, colGuess, crossing, true, g.Col + col, ref com, out int colShapes), colGuess, colShapes, out string colTag);
                int dy = SnapShift(f, p, "row", Edge(win, f, rowGuess, along, false, g.Row + row, ref com, out int rowShapes), rowGuess, rowShapes, out string rowTag);
                if (dx != 0)
                {
                    for (int j = 0; j < g.ColEdge.Length; j++) g.ColEdge[j] += dx;
                    g.OriginX += dx;
                }
                if (dy != 0)
                {
                    for (int i = 0; i < g.RowEdge.Length; i++) g.RowEdge[i] += dy;
                    g.OriginY += dy;
                }
                if (dx != 0 || dy != 0)
                    g.Clip = new OverlayRect(g.ColEdge[0], g.RowEdge[0], g.ColEdge[g.NCols], g.RowEdge[g.NRows]).Intersect(f.Client);
                tags.Append(colTag + "," + rowTag + ";");
                // Cut again after each pane, so the next pane probes within clips that already
                // follow this pane's shift.
                CutFrozen(f);
            }
            f.Anchor += "+snap(" + tags.ToString().TrimEnd(';') + ")";
        }

        // The shift a snap applies: none when no probe line answered ("?") or when the found line is
        // SnapRange or more away ("!"), both logged rate-limited with session tallies.
        private static int SnapShift(GridFrame f, int pane, string axis, int? found, int guess, int shapes, out string tag)
        {
            if (!(found is int line))
            {
                int n = ++SnapCovered;
                tag = "?";
                OverlayHost.LogRated($"geo-snap-covered|{axis}", k => $"Overlay geometry: the snap found no clear probe line for pane p{pane + 1}'s first {axis} on '{f.Sheet}' at zoom {f.Zoom} ({shapes} shape answer(s)) - that edge stays where the map put it; the self-check judges it (#{k}, {n} this session)");
                return 0;
            }
            int d = line - guess;
            // A found line at SnapRange or more is the band's end from Edge: the real line lies
            // outside the band, and shifting would guess.
            if (Math.Abs(d) >= SnapRange)
            {
                int n = ++SnapClamps;
                tag = "!";
                OverlayHost.LogRated($"geo-snap-clamp|{axis}", k => $"Overlay geometry: the snap did not find pane p{pane + 1}'s first {axis} edge within {SnapRange} px on '{f.Sheet}' at zoom {f.Zoom} (anchor further off than the snap corrects) - that edge stays where the map put it; the self-check judges it (#{k}, {n} this session)");
                return 0;
            }
            tag = d.ToString(CultureInfo.InvariantCulture);
            return d;
        }

        private static List<int> SnapLines(double[] pts, int[] edge, int cut)
        {
            var lines = new List<int>(); int skip = -1;
            for (int i = 0; i < pts.Length; i++)
            { if (pts[i] <= 0) continue; if (skip < 0) skip = i; if (edge[i] >= cut) lines.Add(i); }
            // The first shown line is dropped because its edge may be cut by the pane, unless it
            // is the only one.
            if (lines.Count > 1 && lines[0] == skip) lines.RemoveAt(0);
            return lines;
        }

        private static List<int> Mids(int[] edge, List<int> lines, int lo, int hi)
        {
            var m = new List<int>(4);
            foreach (int i in lines)
            {
                // The middle of each shown line, at most four, inside the clip; they are the cross
                // positions probes use.
                int c = (edge[i] + edge[i + 1]) / 2;
                if (c >= lo && c < hi) m.Add(c);
                if (m.Count == 4) break;
            }
            return m;
        }

        // Where the line to `want` is near `guess`, probed across each of `others` in turn: a line past
        // the band either way returns the band's end, otherwise a bisection finds it; a shape answer
        // moves on to the next line. Null when no line gave an answer.
        private static System.Nullable<int> Edge(Excel.Window win, GridFrame f,
            int guess, List<int> others, bool x, int want, ref int com, out int shapes)
        {
            shapes = 0;
            foreach (int other in others)
            {
                // The band runs SnapRange px either side of the guess; probing its ends first
                // means a line outside it costs two hit tests rather than a full bisection.
                int lo = guess - SnapRange, hi = guess + SnapRange;
                System.Nullable<bool> here = Reach(win, f, hi, other, x, want, ref com);
                if (here is null) { shapes++; continue; }
                // Not reached even at the band's top: the line lies past the band, so the band's
                // end is returned and SnapShift rejects it as out of range.
                if (here == false) return guess + SnapRange; // the line flips above the band
                var below = Reach(win, f, lo, other, x, want, ref com);
                if (below is null) { shapes++; continue; }
                if (below == true) return guess - SnapRange; // the line flips below the band
                bool found = true;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    var below_mid = Reach(win, f, mid, other, x, want, ref com);
                    // A shape answered partway through the bisection, so this cross line cannot
                    // decide; the next one is tried.
                    if (below_mid is null) { found = false; break; }
                    if (below_mid == true) hi = mid; else lo = mid;
                }
                if (found) return hi;
                shapes++; // a shape in the interval: inconclusive for this other line
            }
            return null;
        }

        // Whether the cell at probe position v (across `other`) has reached index `want`: false where
        // no cell answers, null where something other than a cell does.
        private static System.Nullable<bool> Reach(Excel.Window win, GridFrame f, int v, int other, bool x, int want, ref int com)
        {
            int px = x ? v : other, py = x ? other : v;
            object o = win.RangeFromPoint(f.ScreenX + px, f.ScreenY + py); com++;
            // Null from RangeFromPoint means no cell at that point, read as not reached; a
            // non-range answer is a shape and stays unknown.
            if (o == null) return false;
            if (!(o is Excel.Range c)) return null;
            int a = x ? c.Column : c.Row; com++;
            return a >= want;
        }

        // The plain-bool form the binary searches take: an unknown reads as "not reached".
        private static bool Reached(Excel.Window win, GridFrame f, int v, int other, bool x, int want, ref int com)
            => Reach(win, f, v, other, x, want, ref com).GetValueOrDefault();

        internal static double PaneP2SP(Excel.Pane pane, double pts, bool x, double scale, ref int com)
        {
            // Whole points go through Excel, the fraction is scaled here.
            int i = (int)Math.Floor(pts);
            int measured = x ? pane.PointsToScreenPixelsX(i) : pane.PointsToScreenPixelsY(i);
            com++;
            // Only whole points go through PointsToScreenPixels, which takes an integer; the
            // fraction is scaled here. Example: 12.75 pt at scale 1.333 is Excel's pixel for 12
            // plus 0.75*1.333 = 1.0 px.
            return measured + (pts - i) * scale;
        }

        private static void BuildEdges(PaneGeom g, GridFrame f, Excel.Pane pane, Native.RECT gr, ref int com,
            double? originX = null, double? originY = null)
        {
            if (originX != null) g.OriginX = originX.Value;
            if (originY != null) g.OriginY = originY.Value;
            g.RowEdge = Edges(g.OriginY, g.AnchorT, g.RowPts, f.Scale, f.Rounding, pane, false, gr.Top, ref com);
            g.ColEdge = Edges(g.OriginX, g.AnchorL, g.ColPts, f.Scale, f.Rounding, pane, true, gr.Left, ref com);
            // Each drawable is cut to the pane's cell rectangle.
            g.Clip = new OverlayRect(g.ColEdge[0], g.RowEdge[0], g.ColEdge[g.NCols], g.RowEdge[g.NRows]).Intersect(f.Client);
        }

        private static int[] Edges(double origin, double anchorPts, double[] sizes, double scale, Rounding mode,
            Excel.Pane pane, bool x, int screenOrigin, ref int com)
        {
            var e = new int[sizes.Length + 1];
            // The origin is rounded once; under Accumulate every later edge adds integer pixel
            // widths to it, so all line gaps are whole widths and do not drift by rounding.
            int o = (int)Math.Round(origin, MidpointRounding.AwayFromZero);
            e[0] = o;
            double pts = anchorPts; // the pane's sheet-point origin: the coordinates Point2ScreenPoint takes
            double exact = origin;
            int acc = o;
            for (int i = 0; i < sizes.Length; i++)
            {
                pts += sizes[i];
                switch (mode)
                {
                    case Rounding.Accumulate: // sum rounded pixel widths: every width integer, spacing exact
                        // Example: at zoom 100 and 96 dpi the scale is 100/100*96/72 = 1.333, so a
                        // 15 pt row adds PxOf(15, 1.333) px, about 20.
                        acc += AxisRuns.PxOf(sizes[i], scale);
                        e[i + 1] = acc;
                        break;
                    case Rounding.PerEdge: // Excel's own rounding at each boundary
                        if (pane != null)
                        {
                            // PerEdge asks the pane for every boundary, one COM call per line;
                            // with no pane, as for the cache and p2sp anchors, it falls back to
                            // the linear sum.
                            double sp = PaneP2SP(pane, pts, x, scale, ref com);
                            e[i + 1] = (int)Math.Round(sp - screenOrigin, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            exact += sizes[i] * scale;
                            e[i + 1] = (int)Math.Round(exact, MidpointRounding.AwayFromZero);
                        }
                        break;
                    default: // Rounding.Linear: offsets from the size table alone
                        exact += sizes[i] * scale;
                        e[i + 1] = (int)Math.Round(exact, MidpointRounding.AwayFromZero);
                        break;
                }
            }
            return e;
        }

        // Probes two interior points of a few witness cells per pane and reads back which cell Excel
        // places there. "miss" when a witness lands in another cell (or, with panes, when every
        // witness was covered), "unchecked" when an unfrozen window had only covered witnesses.
        private static string SelfCheck(Excel.Window win, GridFrame f, ref int com)
        {
            var sb = new System.Text.StringBuilder();
            bool anyMiss = false, uncheckedPane = false;
            f.MissedPanes.Clear(); // re-run after a correction: stale misses must not distort the next map's check
            for (int p = 0; p < f.Panes.Count; p++)
            {
                PaneGeom g = f.Panes[p];
                var shownRows = Shown(g.RowPts);
                var shownCols = Shown(g.ColPts);
                if (shownRows.Count == 0 || shownCols.Count == 0) { sb.Append($"skip p{p + 1} "); continue; }
                var misses = new List<string>();
                int tiny = 0, clipped = 0;
                bool found = false;
                foreach (var (ii, jj) in Candidates(shownRows, shownCols))
                {
                    int left = g.ColEdge[jj], right = g.ColEdge[jj + 1], top = g.RowEdge[ii], bottom = g.RowEdge[ii + 1];
                    // A cell under 7 px cannot hold probes 2 px inside each corner.
                    if (right - left < 7 || bottom - top < 7) { tiny++; continue; } // too small to probe inside
                    // Probes sit 2 px in from the top-left and 3 px from the bottom-right, clear
                    // of gridlines that belong to a neighbour.
                    var pts = new (int X, int Y)[] { (left + 2, top + 2), (right - 3, bottom - 3) };
                    if (!g.Clip.Contains(pts[0].X, pts[0].Y) || !g.Clip.Contains(pts[1].X, pts[1].Y)) { clipped++; continue; } // probes the drawing covers
                    int row = g.Row + ii, col = g.Col + jj;
                    string got = null;
                    bool covered = false;
                    foreach (var (px, py) in pts)
                    {
                        string msg = HitCell(win, f.ScreenX + px, f.ScreenY + py, ref com, out int r1, out int c1, out int r2, out int c2);
                        // No cell answered (a shape, the screen edge): the cell is covered, try the next witness.
                        if (r1 < 0) { covered = true; misses.Add($"r{row}c{col}@({px},{py})={msg}"); break; }
                        // A probe inside the witness's merge area counts as inside the witness.
                        if (r1 <= row && row <= r2 && c1 <= col && col <= c2) continue; // every probe in this cell
                        got = $"p{p + 1} wanted r{row}c{col} at ({px},{py}) got {msg} [cell px {left},{top},{right},{bottom}]";
                        break;
                    }
                    if (covered) continue;
                    found = true;
                    if (got != null) { anyMiss = true; f.MissedPanes.Add(p); sb.Append(got).Append(' '); }
                    else sb.Append($"p{p + 1}ok r{row}c{col} ");
                    break;
                }
                if (misses.Count > 0)
                {
                    if (!found)
                    {
                        // An unfrozen window whose witnesses were all covered is marked unchecked
                        // and still drawn; with panes it counts as a miss, so the pane gets
                        // corrected.
                        if (!f.IsFrozen && !f.IsSplit) uncheckedPane = true;
                        else { anyMiss = true; f.MissedPanes.Add(p); }
                    }
                    sb.Append(found ? $"(p{p + 1} passed over {misses.Count}: " : $"p{p + 1} no clear witness ({misses.Count} covered: ")
                      .Append(String.Join(", ", misses)).Append(") ");
                }
                else if (!found) sb.Append($"skip p{p + 1} ({tiny} tiny, {clipped} off-screen) ");
            }
            return (anyMiss ? "miss " : uncheckedPane ? "unchecked " : "ok ") + sb.ToString().Trim();
        }

        private static List<int> Shown(double[] sizes)
        {
            var shown = new List<int>();
            for (int i = 0; i < sizes.Length; i++) if (sizes[i] > 0) shown.Add(i);
            return shown;
        }

        // Witness cells: the first three shown cells, then the middle and three-quarter points.
        // Index -2 marks the middle, -3 the three-quarter point.
        private static IEnumerable<(int, int)> Candidates(List<int> rows, List<int> cols)
        {
            var seen = new HashSet<(int, int)>();
            foreach (var (a, b) in new[] { (0, 0), (1, 1), (2, 2), (-2, -2), (-3, -3), (-2, 0) })
            {
                // Fixed picks are capped at the last shown index; the middle and three-quarter
                // picks scale with the count. Example: 10 shown rows give indexes 0, 1, 2, 5, 7.
                int i = a >= 0 ? Math.Min(a, rows.Count - 1) : a == -2 ? rows.Count / 2 : rows.Count * 3 / 4;
                int j = b >= 0 ? Math.Min(b, cols.Count - 1) : b == -2 ? cols.Count / 2 : cols.Count * 3 / 4;
                var pick = (rows[i], cols[j]);
                // Small panes give the same cell for several picks; each is yielded once.
                if (seen.Add(pick)) yield return pick;
            }
        }

        // Which cell Excel's hit test places at a screen point, with its merge extent; r1 is -1 when
        // no cell answered.
        internal static string HitCell(Excel.Window win, int sx, int sy, ref int com,
            out int r1, out int c1, out int r2, out int c2)
        {
            r1 = c1 = r2 = c2 = -1;
            object o = win.RangeFromPoint(sx, sy); com++;
            if (!(o is Excel.Range c)) return o == null ? "nothing" : "a shape";
            r1 = c.Row; c1 = c.Column; com += 2;
            r2 = r1; c2 = c1;
            if (c.MergeCells is bool m && m)
            {
                Excel.Range area = c.MergeArea; com += 2;
                r2 = r1 + area.Rows.Count - 1; c2 = c1 + area.Columns.Count - 1; com += 4;
            }
            return $"r{r1}c{c1}";
        }

        private static (IntPtr Hwnd, double Zoom, uint Dpi, bool Headings, int RowDigits) KeyOf(Excel.Window win, GridFrame f, int lastVisibleRow, ref int com)
        {
            bool headings = true;
            // Headings default to shown when they cannot be read, so the key still forms.
            try { headings = win.DisplayHeadings; com++; }
            catch { }
            // The digit count stands for the row-heading width: rows 1 to 999 share a key, row
            // 1000 starts another.
            return (f.Grid, f.Zoom, f.Dpi, headings, lastVisibleRow.ToString(CultureInfo.InvariantCulture).Length);
        }

        // Where a cell is drawn: visible (with the part inside its pane), hidden (zero size), or off
        // screen with the direction it lies in.
        internal static Placement Place(GridFrame f, int row, int col, bool expandMerge = true)
        {
            if (!f.Usable) throw new InvalidOperationException("the frame is not usable: " + f.Note);
            for (int i = 0; i < f.Panes.Count; i++)
            {
                PaneGeom g = f.Panes[i];
                if (!g.Contains(row, col)) continue;
                // The cell is moved to its merge's top-left, so the whole merge is placed.
                OverlayRect rect = expandMerge && g.HasMerges && MergeOf(f, ref row, ref col, out int r2, out int c2)
                    ? MergeRect(f, g, row, col, r2, c2)
                    : new OverlayRect(g.ColEdge[col - g.Col], g.RowEdge[row - g.Row], g.ColEdge[col - g.Col + 1], g.RowEdge[row - g.Row + 1]);
                // A hidden row or column has zero size; its point is clamped into the pane's clip.
                if (rect.Width <= 0 || rect.Height <= 0)
                    return new Placement(PlaceKind.Hidden, rect, default(OverlayRect),
                        Clamp(rect.CX, g.Clip.L, g.Clip.R), Clamp(rect.CY, g.Clip.T, g.Clip.B), 0, 0, i);
                OverlayRect shown = rect.Intersect(g.Clip);
                // Inside the span but wholly outside the clip, as under a frozen bar or past the
                // cell area.
                if (shown.IsEmpty) return UnderEdge(f, g, rect);
                return new Placement(PlaceKind.Visible, rect, shown, shown.CX, shown.CY, 0, 0, i);
            }
            return OffScreen(f, row, col);
        }

        // A cell inside a pane's span but outside its clip: placed at the edge it lies beyond.
        private static Placement UnderEdge(GridFrame f, PaneGeom g, OverlayRect rect)
        {
            OverlayRect area = f.Area;
            int dy = rect.T >= g.Clip.B ? 1 : rect.B <= g.Clip.T ? -1 : 0;
            int dx = rect.L >= g.Clip.R ? 1 : rect.R <= g.Clip.L ? -1 : 0;
            // A cell neither past nor before the clip on either axis is reported as below.
            if (dy == 0 && dx == 0) dy = 1;
            float x = dx > 0 ? area.R - 1 : dx < 0 ? g.Clip.L : Clamp(rect.CX, area.L, area.R - 1);
            float y = dy > 0 ? area.B - 1 : dy < 0 ? g.Clip.T : Clamp(rect.CY, area.T, area.B - 1);
            return new Placement(PlaceKind.OffScreen, default(OverlayRect), default(OverlayRect), x, y, dy, dx, -1);
        }

        // A cell no pane shows: placed at the edge of the view in its direction.
        private static Placement OffScreen(GridFrame f, int row, int col)
        {
            PaneGeom main = f.Main;
            OverlayRect area = f.Area;
            PaneGeom rowPane = f.Panes.FirstOrDefault(p => p.HasRow(row));
            PaneGeom colPane = f.Panes.FirstOrDefault(p => p.HasCol(col));
            int dy = rowPane != null ? 0 : row < main.Row ? -1 : 1;
            int dx = colPane != null ? 0 : col < main.Col ? -1 : 1;
            // Each axis is in some pane but no one pane holds both; the direction is then taken
            // against the main pane.
            if (dy == 0 && dx == 0)
            {
                dy = main.HasRow(row) ? 0 : row < main.Row ? -1 : 1;
                dx = main.HasCol(col) ? 0 : col < main.Col ? -1 : 1;
            }
            float x = dx < 0 ? main.Clip.L
                : dx > 0 ? area.R - 1
                : colPane != null ? Clamp((colPane.ColEdge[col - colPane.Col] + colPane.ColEdge[col - colPane.Col + 1]) / 2f, area.L, area.R - 1)
                : area.CX;
            float y = dy < 0 ? main.Clip.T
                : dy > 0 ? area.B - 1
                : rowPane != null ? Clamp((rowPane.RowEdge[row - rowPane.Row] + rowPane.RowEdge[row - rowPane.Row + 1]) / 2f, area.T, area.B - 1)
                : area.CY;
            return new Placement(PlaceKind.OffScreen, default(OverlayRect), default(OverlayRect), x, y, dy, dx, -1);
        }

        // Moves row/col to the top-left of the merge the cell belongs to and returns its far corner;
        // false for an unmerged cell or when the merge cannot be read.
        private static bool MergeOf(GridFrame f, ref int row, ref int col, out int r2, out int c2)
        {
            r2 = row;
            c2 = col;
            try
            {
                var cell = (Excel.Range)f.Ws.Cells[row, col];
                if (cell.MergeCells is bool merged && merged)
                {
                    Excel.Range area = cell.MergeArea;
                    int top = area.Row, left = area.Column;
                    r2 = top + area.Rows.Count - 1;
                    c2 = left + area.Columns.Count - 1;
                    row = top;
                    col = left;
                    return true;
                }
            }
            catch (Exception ex)
            {
                int n = ++MergeReadFails;
                int r0 = row, k0 = col;
                OverlayHost.LogRated("geo-merge|" + ex.GetType().Name, k =>
                    $"Overlay geometry: a merge read failed at r{r0}c{k0} ({ex.GetType().Name}) - that cell is placed as one cell (#{k}, {n} this session)");
            }
            return false;
        }

        // A merge's rectangle; lines outside the pane's span come from the sheet's size table, and
        // where it has no sizes the outline is cut at the pane's edge.
        private static OverlayRect MergeRect(GridFrame f, PaneGeom g, int r1, int c1, int r2, int c2)
        {
            SheetSizes table = null;
            bool clamped = false;
            int Line(bool rows, int n, bool leading)
            {
                int[] edge = rows ? g.RowEdge : g.ColEdge;
                int first = rows ? g.Row : g.Col;
                int count = rows ? g.NRows : g.NCols;
                int i = leading ? n - first : n - first + 1;
                if (i >= 0 && i <= count) return edge[i];
                if (table == null) table = SheetSizes.For(f);
                // Lines before the span are found by subtracting the table's pixel sum back from
                // the pane's first edge.
                if (i < 0 && table.Px(rows, leading ? n : n + 1, first - 1, f.Scale, out long before))
                    return edge[0] - (int)before;
                if (i > count && table.Px(rows, first + count, leading ? n - 1 : n, f.Scale, out long after))
                    return edge[count] + (int)after;
                clamped = true;
                // With no sizes in the table, the line is cut at the pane's near edge and the
                // clamp is logged.
                return i >= 0 ? edge[count] : edge[0];
            }
            var rect = new OverlayRect(Line(false, c1, true), Line(true, r1, true), Line(false, c2, false), Line(true, r2, false));
            if (clamped)
            {
                int n = ++MergeClamps;
                OverlayHost.LogRated("geo-merge-extent", k =>
                    $"Overlay geometry: a merge past the view (r{r1}c{c1}:r{r2}c{c2} on '{f.Sheet}') could not be extended by the size table - its outline is cut at the view's edge until the table has those sizes (#{k}, {n} this session)");
            }
            return rect;
        }

        private static float Clamp(float v, int lo, int hi)
        {
            // An empty range clamps to its low end.
            if (hi < lo) return lo;
            return v < lo ? lo : v > hi ? hi : v;
        }

        // Finds the area of the grid window Excel answers with cells (leaving out headings and
        // scrollbars) by probing outward from the main pane's centre, and cuts every pane's clip to it.
        private static void NarrowToCells(Excel.Window win, GridFrame f, ref int com)
        {
            try
            {
                OverlayRect main = f.Main.Clip;
                if (main.IsEmpty) return;
                var key = (f.Grid, f.GridW, f.GridH, f.Dpi, f.Zoom);
                CellsCache.TryGetValue(key, out var hint);
                int cx = (int)main.CX, cy = (int)main.CY;
                // The ends are found first; a centre that is not a cell gives -1 and the clips
                // stay as they were.
                int right = CellsEnd(win, f, true, cx, f.Client.R - 1, cy, hint.R, ref com);
                int bottom = CellsEnd(win, f, false, cy, f.Client.B - 1, cx, hint.B, ref com);
                if (right < 0 || bottom < 0) return;
                int left = CellsStart(win, f, true, cx, f.Client.L, cy, hint.L, ref com);
                int top = CellsStart(win, f, false, cy, f.Client.T, cx, hint.T, ref com);
                // The cache holds at most six geometries; a new key past that empties it.
                if (CellsCache.Count >= 6 && !CellsCache.ContainsKey(key)) CellsCache.Clear();
                CellsCache[key] = (left, top, right, bottom);
                var cells = new OverlayRect(Math.Max(left, f.Client.L), Math.Max(top, f.Client.T),
                    Math.Min(right, f.Client.R), Math.Min(bottom, f.Client.B));
                if (cells.IsEmpty) return;
                f.Cells = cells;
                foreach (PaneGeom g in f.Panes) g.Clip = g.Clip.Intersect(cells);
            }
            catch (Exception ex)
            {
                int n = ++CellAreaFails;
                OverlayHost.LogRated("geo-cells|" + ex.GetType().Name, k =>
                    $"Overlay geometry: the cell area could not be found ({ex.GetType().Name}) - the whole window is used, so a view may draw over the headings or scrollbars this settle (#{k}, {n} this session)");
            }
        }

        // The first position past `from` (up to limit + 1) where cells end; -1 when `from` itself is
        // not a cell. The remembered end is checked first.
        private static int CellsEnd(Excel.Window win, GridFrame f, bool x, int from, int limit, int other, int hint, ref int com)
        {
            if (limit <= from) return -1;
            int calls = 0;
            bool Inside(int v)
            {
                calls++;
                return InsideCells(win, f.ScreenX + (x ? v : other), f.ScreenY + (x ? other : v)).GetValueOrDefault();
            }
            int end;
            // The remembered end holds when the pixel before it is a cell and it is past the limit
            // or not a cell.
            if (hint > from && hint <= limit + 1 && Inside(hint - 1) && (hint > limit || !Inside(hint)))
                end = hint;
            else if (Inside(limit))
                end = limit + 1;
            else if (!Inside(from))
                end = -1;
            else
            {
                int lo = from, hi = limit;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (Inside(mid)) lo = mid; else hi = mid;
                }
                // The bisection keeps lo inside the cells, so the end is the pixel after it.
                end = lo + 1;
            }
            com += calls;
            return end;
        }

        // The first position (down to limit) where cells start before `from`. The remembered start is
        // checked first.
        private static int CellsStart(Excel.Window win, GridFrame f, bool x, int from, int limit, int other, int hint, ref int com)
        {
            if (from <= limit) return limit;
            int calls = 0;
            bool Inside(int v)
            {
                calls++;
                return InsideCells(win, f.ScreenX + (x ? v : other), f.ScreenY + (x ? other : v)).GetValueOrDefault();
            }
            int start;
            // The remembered start holds when it is a cell and the pixel before is not.
            if (hint > limit && hint <= from && Inside(hint) && !Inside(hint - 1))
                start = hint;
            else if (Inside(limit))
                start = limit;
            else if (!Inside(from))
                start = limit;
            else
            {
                int lo = limit, hi = from;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (Inside(mid)) hi = mid; else lo = mid;
                }
                start = hi;
            }
            com += calls;
            return start;
        }

        internal static bool? InsideCells(Excel.Window win, int x, int y)
        {
            // Any answer, a shape included, counts as inside; an exception reads as unknown.
            try { return (object)win.RangeFromPoint(x, y) != null; }
            catch { return null; }
        }

        // The key of a geometry whose edges are taken from Excel's hit test.
        private static string HitEdgeKey(GridFrame f) =>
            $"{f.Grid}|{f.Sheet}|{f.Zoom}|{f.Dpi}|{f.Panes.Count}";

        internal static bool UseHitEdges(GridFrame f)
        {
            // Bounded like the other registries.
            if (HitEdgeKeys.Count > 64) HitEdgeKeys.Clear();
            return HitEdgeKeys.Add(HitEdgeKey(f));
        }

        // Empties the hit-edge registry, so the next settle re-measures.
        internal static void ForgetHitEdges() => HitEdgeKeys.Clear();

        // For a registered geometry, checks every shown line against Excel's hit test and shifts the
        // edges from there on where a line sits elsewhere; the key stays registered only while the
        // pass moved something or ran out of time.
        private static void HitEdges(Excel.Window win, GridFrame f, ref int com)
        {
            if (HitEdgeKeys.Count == 0 || !HitEdgeKeys.Contains(HitEdgeKey(f))) return;
            var sw = Stopwatch.StartNew();
            int comBase = com, moved = 0, worst = 0, judged = 0, lost = 0;
            bool cut = false;
            void Do(int[] edge, double[] pts, int first, int cutAt, List<int> others, bool x, ref int comCalls)
            {
                // A moved line shifts every later line by the same amount, keeping the widths
                // between them.
                int total = 0; // the shift applied from the last moved line on
                var pixelWidth = new HashSet<int>();
                for (int i = 0; i < pts.Length; i++) if (pts[i] > 0 && edge[i] >= cutAt) pixelWidth.Add(i);
                for (int i = 0; i < edge.Length; i++)
                {
                    if (i < pts.Length && pixelWidth.Contains(i) && others.Count > 0)
                    {
                        if (sw.ElapsedMilliseconds > HitEdgeBudgetMs) cut = true;
                        else
                        {
                            int v = edge[i] + total;
                            bool defined = false;
                            foreach (int other in others)
                                if (Reached(win, f, v, other, x, first + i, ref comCalls)
                                    && Reach(win, f, v - 1, other, x, first + i, ref comCalls) == false) { defined = true; break; }
                            if (defined) judged++;
                            else if (Edge(win, f, v, others, x, first + i, ref comCalls, out _) is int line
                                    && Math.Abs(line - v) < SnapRange) { total = line - edge[i]; moved++; judged++; }
                            else lost++; // a shape or merge covers the line
                            worst = Math.Max(worst, Math.Abs(total));
                        }
                    }
                    // Every edge, lines with no probe included, takes the running shift.
                    edge[i] += total;
                }
            }
            foreach (PaneGeom g in f.Panes)
            {
                var rows = SnapLines(g.RowPts, g.RowEdge, g.Clip.T);
                var cols = SnapLines(g.ColPts, g.ColEdge, g.Clip.L);
                if (rows.Count == 0 || cols.Count == 0) continue;
                var crossing = Mids(g.RowEdge, rows, g.Clip.T, g.Clip.B);
                var along = Mids(g.ColEdge, cols, g.Clip.L, g.Clip.R);
                Do(g.ColEdge, g.ColPts, g.Col, g.Clip.L, crossing, true, ref com);
                Do(g.RowEdge, g.RowPts, g.Row, g.Clip.T, along, false, ref com);
                g.Clip = new OverlayRect(g.ColEdge[0], g.RowEdge[0], g.ColEdge[g.NCols], g.RowEdge[g.NRows]).Intersect(f.Client);
            }
            CutFrozen(f); // a correction must not land a drawing under another pane
            f.Anchor += $"+hitedges({moved},{worst})";
            string key = HitEdgeKey(f);
            int calls = com - comBase;
            double ms = sw.Elapsed.TotalMilliseconds;
            OverlayHost.LogRated($"geo-hit-edges|{f.Sheet}", k =>
                $"Overlay geometry: '{f.Sheet}' at zoom {f.Zoom} took its lines from Excel's hit test: {moved} moved, up to {worst} px, {judged} found, {lost} a shape or merge covers{(cut ? ", cut at the time limit" : "")} ({ms:F1} ms, {calls} COM calls) (#{k})");
            // A pass that moved nothing within its time lets the key go, so later settles skip the
            // probes.
            if (moved == 0 && !cut) HitEdgeKeys.Remove(key);
        }

        internal static string Describe(GridFrame f)
        {
            if (f == null) return "frame=none";
            var sb = new StringBuilder();
            sb.Append($"frame sheet='{f.Sheet}' anchor={f.Anchor} rounding={f.Rounding} zoom={f.Zoom} dpi={f.Dpi} scale={f.Scale:F4} ");
            sb.Append($"grid={f.GridW}x{f.GridH}@({f.ScreenX},{f.ScreenY}) client=[{f.Client}] cells=[{f.Cells}] com={f.ComCalls} ms={f.Ms:F2} check=[{f.Check}]");
            foreach (PaneGeom g in f.Panes)
                sb.Append($" | pane r{g.Row}+{g.NRows} c{g.Col}+{g.NCols} origin=({g.OriginX:F1},{g.OriginY:F1}) clip=[{g.Clip}] merges={g.HasMerges}");
            if (f.Note.Length > 0) sb.Append(" | NOTE: ").Append(f.Note);
            sb.Append($" | session: snap no-probe={SnapCovered} snap-out-of-range={SnapClamps} merge-read-failed={MergeReadFails} merge-not-extended={MergeClamps} cell-area-failed={CellAreaFails}");
            return sb.ToString();
        }

        // The check with its numbers removed, so failures that differ only in numbers compare equal.
        internal static string FailShape(GridFrame f)
        {
            // Digits and minus signs are removed, so coordinates and counts do not split failures
            // that have the same cause.
            return System.Text.RegularExpressions.Regex.Replace(f.Check, "[0-9-]+", "");
        }

        // A read of a frame's state for a rate-limited fallback log: what was measured, which anchors
        // were tried, and what Excel's window says now.
        internal static string Diagnose(GridFrame f)
        {
            var sb = new StringBuilder();
            sb.Append($"sheet='{f.Sheet}' zoom={f.Zoom} dpi={f.Dpi} scale={f.Scale:F4} frozen={f.IsFrozen} split={f.IsSplit}");
            try
            {
                Excel.Window win = f.Win;
                if (win != null)
                {
                    sb.Append($" headings={win.DisplayHeadings}");
                    Excel.Panes ps = win.Panes;
                    int n = ps.Count;
                    for (int i = 1; i <= n; i++)
                    {
                        Excel.Pane p = ps[i];
                        sb.Append($" p{i}.scroll=r{p.ScrollRow}c{p.ScrollColumn}");
                    }
                }
            }
            catch (Exception ex) { sb.Append($" (window state unreadable: {ex.GetType().Name})"); }
            sb.Append($" visible=[{f.Spans}] grid={f.GridW}x{f.GridH} client=[{f.Client}] com={f.ComCalls} ms={f.Ms:F1}");
            sb.Append(" tried=[" + (f.Tried.Count > 0 ? string.Join(" ; ", f.Tried) : f.Check) + "]");
            return sb.ToString();
        }
    }
}
