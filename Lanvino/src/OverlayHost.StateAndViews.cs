/*
 * Holds the overlay host's static state and the nested types that connect grid windows to drawing.
 * Each grid window gets a View, keyed by its handle in Views, that owns a layer, a GridWatch
 * subclass, named slots, a sprite cache and per-name scenes. GridWatch hides the overlay before a
 * scroll, a geometry change or a destroy reaches the window. The single Follower receives motion,
 * settle and switch events and either hides, settles, or drops slots and whole views. ScenePrint
 * turns a scene into a deterministic text print by reflection, KitTestView builds one diagnostic
 * scene, and Warm prepares code on a background thread before the first settle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // The overlay's host. It owns the frame math, the per-grid-window layer
    // mapping, the render target's life and recovery, the per-way slots and
    // the teardown accounting. WHAT a way draws is not here: a slot asks its
    // IOverlayView to build a scene and the host renders it,
    // so a new overlay is a view plus a registration - no edits here
    // (IOverlayView.cs). Today the only view is KitTestView, a diagnostic on
    // the TraceLines way: the active cell's frame, a line and an arc aimed
    // where the cell is, an off-screen-direction marker, a stub for an opaque
    // indirect reference, and a card showing the settled address and
    // formula.
    public static partial class OverlayHost
    {
        /// <summary>
        /// Named predicates over two ints, kept in insertion order because this is a List rather
        /// than a keyed map.
        /// </summary>
        private static readonly List<(string Name, Func<int, int, bool> Accept)> OfferGuards =
            new List<(string Name, Func<int, int, bool> Accept)>();
        /// <summary>
        /// The four ways the overlay serves; OnSwitchedOff and Warm.Start ask TraceFollow.IsOn of
        /// each to learn whether any drawing is still wanted.
        /// </summary>
        private static readonly TraceWay[] Ways =
            { TraceWay.TraceLines, TraceWay.HoverCard, TraceWay.SharedRef, TraceWay.AnchorMarks };
        /// <summary>
        /// Views in registration order; OnSwitchedOn takes the first whose Way matches, so a later
        /// view on the same way is never asked.
        /// </summary>
        private static readonly List<IOverlayView> Registered = new List<IOverlayView>();

        /// <summary>
        /// LANVINO_TEST_BIND_HIDDEN=1 turns this on; it is read once at type load.
        /// </summary>
        private static readonly bool BindHiddenForTest =
            Environment.GetEnvironmentVariable("LANVINO_TEST_BIND_HIDDEN") == "1";
        /// <summary>
        /// One View per grid window, keyed by the window handle.
        /// </summary>
        private static readonly Dictionary<IntPtr, View> Views = new Dictionary<IntPtr, View>();
        /// <summary>
        /// The one follower instance, created at type load.
        /// </summary>
        private static readonly Follower TheFollower = new Follower();
        /// <summary>
        /// Counts per text key; DumpAbstentions is called with these when the ways are switched
        /// off.
        /// </summary>
        private static readonly Dictionary<string, int> Abstentions = new Dictionary<string, int>();
        /// <summary>
        /// Scroll state per window handle.
        /// </summary>
        private static readonly Dictionary<IntPtr, ScrollInfo> Scrollbars =
            new Dictionary<IntPtr, ScrollInfo>();
        /// <summary>
        /// Holding the delegate in a static field keeps it reachable for the type's lifetime, so it
        /// cannot be collected while native code may still call it as a window procedure.
        /// </summary>
        private static readonly WindowProc WindowCallback = WindowMessage;
        // LANVINO_HIDE_FLUSH=1 opts the hide paints into a flush.
        private static readonly bool HideFlush =
            Environment.GetEnvironmentVariable("LANVINO_HIDE_FLUSH") == "1";

        // Finds an HRESULT written as text ("0x8001010A"); compiled once at
        // type load.
        private static readonly System.Text.RegularExpressions.Regex HResultText =
            new System.Text.RegularExpressions.Regex(
                "0x([0-9A-Fa-f]{8})", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Actions held in a list until something runs them.
        /// </summary>
        private static readonly List<Action> _parkedRetired = new List<Action>();
        private static readonly CanvasLossRun _lossRun = new CanvasLossRun();

        /// <summary>
        /// Starts empty rather than null, so string use needs no null check.
        /// </summary>
        private static string _canvasScope = "";

        // Rate-limited diagnostics: occurrences per diagnostic key (ordinal keys).
        private static readonly Dictionary<string, int> Rated =
            new Dictionary<string, int>(StringComparer.Ordinal);

        // Replaces every run of digits, so messages that differ only in their
        // numbers share one rate-limit key; compiled once.
        private static readonly System.Text.RegularExpressions.Regex RateShape =
            new System.Text.RegularExpressions.Regex(
                "[0-9]+", System.Text.RegularExpressions.RegexOptions.Compiled);

        // Per-name draw and no-path counts.
        private static readonly Dictionary<string, int> Drew =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Per-name no-path counts; QuietWarned below records names as a set, so each name is in it
        /// at most once.
        /// </summary>
        private static readonly Dictionary<string, int> Quiet =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly HashSet<string> QuietWarned = new HashSet<string>(StringComparer.Ordinal);

        // The hook sites whose faults are counted.
        private static readonly string[] HookSiteNames =
        {
            "OverlayHost grid-window watch", "OverlayHost scrollbar hook",
            "OverlayHost scrollbar hook (outer)", "TraceFollow keyboard hook",
            "TraceFollow mouse hook", "TraceFollow message hook",
            "OverlayHitTargets press test", "OverlayHitTargets mouse hook", "Trace Lines hover hook"
        };
        /// <summary>
        /// Indexed in step with HookSiteNames: all three per-site arrays take its length, so adding
        /// a site name grows each of them.
        /// </summary>
        private static readonly int[] _hookFaults = new int[HookSiteNames.Length];
        // Per-site count already logged, so the summary repeats a SITE's totals only
        // when that site faulted again since.
        private static readonly int[] _hookFaultsLogged = new int[HookSiteNames.Length];
        // The name of the FIRST exception type that took this site's catch.
        private static readonly string[] _hookFaultType = new string[HookSiteNames.Length];

        // ------------------------------------------------------------------
        // LIVE STATE
        // ------------------------------------------------------------------
        private static readonly OverlayScene Keep = new OverlayScene();
        /// <summary>
        /// Keyed by slot name; StandaloneOwns and StandaloneAny in OnSwitchedOff consult it so
        /// these slots can outlive the ways being switched off.
        /// </summary>
        private static readonly Dictionary<string, Standing> Standalone =
            new Dictionary<string, Standing>(StringComparer.Ordinal);
        // A verdict held per slot until the settle it serves is done.
        private static readonly Dictionary<string, string> Deferred =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-name callbacks taking a string, ordinal keys.
        /// </summary>
        private static readonly Dictionary<string, Action<string>> DropHandlers =
            new Dictionary<string, Action<string>>(StringComparer.Ordinal);

        // One grid window's layer, watch and slots.
        private sealed class View : IDisposable
        {
            /// <summary>
            /// Required, so every View is created with a layer set.
            /// </summary>
            internal required DCompLayer Layer;
            /// <summary>
            /// The grid window's handle; Dispose passes it to ClickWatch around the detach.
            /// </summary>
            internal IntPtr Grid;
            /// <summary>
            /// Required like Layer; Dispose still tests it for null before use.
            /// </summary>
            internal required GridWatch Watch;
            /// <summary>
            /// Slots by name, ordinal; Dispose disposes and clears them.
            /// </summary>
            internal readonly Dictionary<string, OverlaySlot> Slots =
                new Dictionary<string, OverlaySlot>(StringComparer.Ordinal);
            internal readonly SpriteCache Sprites = new SpriteCache();
            /// <summary>
            /// A scene per name, ordinal keys.
            /// </summary>
            internal readonly Dictionary<string, OverlayScene> Scenes =
                new Dictionary<string, OverlayScene>(StringComparer.Ordinal);
            /// <summary>
            /// A text value per name, ordinal keys.
            /// </summary>
            internal readonly Dictionary<string, string> Prints =
                new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// Tears down in a fixed order: the watch first, so no more grid messages reach the
            /// hook while slots, sprites and finally the layer go. Every step has its own empty
            /// catch, so one failure does not stop the rest.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    // ProcReleasing before Detach and ProcReleased after bracket the detach,
                    // passing the procedure recorded when the watch attached.
                    if (Watch != null)
                        ClickWatch.ProcReleasing("GridWatch", Grid, Watch.Ours);
                    Watch?.Detach();
                    if (Watch != null)
                        ClickWatch.ProcReleased("GridWatch", Grid);
                }
                catch
                {
                }

                foreach (OverlaySlot slot in Slots.Values)
                {
                    try { slot.Dispose(); }
                    catch { }
                }
                // Clearing leaves the dictionary empty rather than holding disposed slots.
                Slots.Clear();

                try { Sprites.Dispose(); }
                catch { }
                // The layer goes last, after the slots and sprites have been disposed.
                try { Layer?.Dispose(); }
                catch { }
            }
        }

        // Hides the overlay before the grid window scrolls, moves, resizes or goes.
        private sealed class GridWatch : WindowSubclass
        {
            /// <summary>
            /// Win32 message numbers this watch reacts to.
            /// </summary>
            private const int WM_DESTROY = 0x0002;
            private const int WM_WINDOWPOSCHANGING = 0x0046;
            private const int WM_HSCROLL = 0x0114;
            private const int WM_VSCROLL = 0x0115;

            /// <summary>
            /// Re-entry guard: while BeforeGridMoves runs, any of these messages arriving on the
            /// same window pass straight to the base procedure without hiding again.
            /// </summary>
            private bool _inside;
            /// <summary>
            /// The value ClickWatch.ProcAttached returned for this window; Dispose passes it back
            /// on release.
            /// </summary>
            internal readonly IntPtr Ours;

            /// <summary>
            /// Reads the window's procedure before attaching and reports both to ClickWatch; this
            /// happens even when Attach fails, after the warning is logged.
            /// </summary>
            internal GridWatch(IntPtr grid)
            {
                IntPtr before = ClickWatch.ProcOf(grid);
                if (!Attach(grid))
                {
                    Log.Warn($"Overlay: no grid-window watch on 0x{grid.ToInt64():X}: a scroll or resize Excel does by itself hides the lines only at the idle check");
                }
                Ours = ClickWatch.ProcAttached("GridWatch", grid, before);
            }

            /// <summary>
            /// Scroll and destroy messages always count; WM_WINDOWPOSCHANGING counts only when
            /// WindowGeometryChanges says the geometry differs, and since it is sent before the
            /// change, the hide lands before the window moves.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                bool moves = !_inside
                    && (m.Msg == WM_DESTROY || m.Msg == WM_HSCROLL || m.Msg == WM_VSCROLL
                        || (m.Msg == WM_WINDOWPOSCHANGING && WindowGeometryChanges(m.HWnd, m.LParam)));
                if (moves)
                {
                    _inside = true;
                    try
                    {
                        BeforeGridMoves();
                    }
                    catch (Exception ex)
                    {
                        // A fault is counted for its site and the overlay is hidden by the catch
                        // path instead.
                        HookFault(HookSite.GridWatch, ex);
                        HideAllFromCatch();
                    }
                    finally
                    {
                        _inside = false;
                    }
                }
                // Called in every case, so each message still reaches the window whatever the hook
                // did.
                base.WndProc(ref m);
            }
        }

        private sealed class Follower : ITraceFollower
        {
            /// <summary>
            /// When there is no current motion, MirrorEngage gets a chance; if it reports engaged
            /// the overlay stays, otherwise everything is hidden.
            /// </summary>
            public void OnMotion()
            {
                if (TraceFollow.CurrentMotion == default)
                {
                    bool engaged = false;
                    MirrorEngage(ref engaged);
                    if (engaged)
                        return;
                }
                HideAll();
            }

            /// <summary>
            /// Times Settle into TraceFollow.Times.Overlay; the finally also runs SettleDeferred,
            /// so held verdicts are settled even when Settle throws.
            /// </summary>
            public void OnSettle(TraceFollow.Settled s)
            {
                long start = Stopwatch.GetTimestamp();
                try
                {
                    Settle(s);
                }
                finally
                {
                    TraceFollow.Times.Overlay = TraceFollow.MsSince(start);
                    SettleDeferred("after the settle", false);
                }
            }

            /// <summary>
            /// True when any on view wants the trace; Any stops at the first true. A view whose
            /// WantsTrace throws counts as wanting it, and the rated log keys the fault by view
            /// name.
            /// </summary>
            public bool WantsTrace()
            {
                return OnViews().Any(v =>
                {
                    try
                    {
                        return v.WantsTrace;
                    }
                    catch (Exception ex)
                    {
                        LogRated("wants-trace|" + v.Name, k => string.Format(
                            "Overlay view {0}: WantsTrace threw ({1}: {2}) - the trace is read anyway (#{3})",
                            v.Name, ex.GetType().Name, ex.Message, k));
                        return true;
                    }
                });
            }

            /// <summary>
            /// Returns the message for switching a way on; null when the view's OnSwitchedOn
            /// throws, after logging it.
            /// </summary>
            public string OnSwitchedOn(TraceWay way)
            {
                IOverlayView view = Registered.FirstOrDefault(x => x.Way == way);
                // No registered view for this way: a message says nothing is drawn, and the
                // setting is kept.
                if (view == null)
                    return "cymelor: " + TraceFollow.LabelOf(way) + " on - not built yet: nothing is drawn over the grid until it is. The setting is kept.";
                try
                {
                    return view.OnSwitchedOn();
                }
                catch (Exception ex)
                {
                    Log.Error($"Overlay view {view.Name}: OnSwitchedOn threw", ex);
                    return null;
                }
            }

            /// <summary>
            /// Three outcomes. If some way is still on, slots not belonging to an on view, the
            /// probe slot or a standalone owner are dropped. If none is on but standalone slots
            /// exist, the same drop runs, then dumps, mirror shutdown and Drop, keeping the views.
            /// Otherwise every view is disposed.
            /// </summary>
            public void OnSwitchedOff()
            {
                OffViews(false);
                // Computed after OffViews, so it reflects the switch that has just happened.
                bool anyOn = Ways.Any(TraceFollow.IsOn);
                if (!anyOn)
                    SettleDeferred("when every overlay way was switched off", false);

                if (anyOn || StandaloneAny)
                {
                    foreach (View view in Views.Values)
                    {
                        // Iterates a copy so DropSlot can change view.Slots without breaking the
                        // enumeration.
                        foreach (OverlaySlot slot in view.Slots.Values.ToList())
                        {
                            if (!OnViews().Any(v => v.Name == slot.Name)
                                && slot.Name != ProbeSlot
                                && !StandaloneOwns(slot.Name))
                            {
                                DropSlot(view, slot.Name);
                            }
                        }
                    }
                    if (anyOn)
                        return;
                    DumpAbstentions("every overlay way switched off (standalone slots kept)");
                    DumpHookFaults(false);
                    MirrorShutdown();
                    Drop();
                    return;
                }

                DumpAbstentions("every overlay way switched off");
                DumpHookFaults(false);
                DisposeViews();
                Drop();
            }
        }

        // A stable text print of a scene's contents, cached per scene.
        private static class ScenePrint
        {
            /// <summary>
            /// Recursion limit; at this depth a non-leaf object prints as '!' and its type name.
            /// </summary>
            private const int MaxDepth = 8;

            /// <summary>
            /// Keyed weakly by scene instance, so a print lives as long as its scene; it is built
            /// once per instance, so a scene changed after its first print keeps the old print.
            /// </summary>
            private static readonly ConditionalWeakTable<OverlayScene, string> Cache =
                new ConditionalWeakTable<OverlayScene, string>();
            /// <summary>
            /// Field lists per type, sorted once and reused.
            /// </summary>
            private static readonly Dictionary<Type, FieldInfo[]> Fields =
                new Dictionary<Type, FieldInfo[]>();

            internal static string Of(OverlayScene scene)
            {
                return Cache.GetValue(scene, s =>
                {
                    var sb = new StringBuilder(MaxRateKeys);
                    Write(sb, s, 0);
                    return sb.ToString();
                });
            }

            /// <summary>
            /// Leaves print compactly and invariantly: a string "ab" becomes "2:ab" in quotes, so
            /// embedded quotes cannot blur boundaries; floats use round-trip format; a colour
            /// becomes '#' and eight hex digits; null becomes '~'.
            /// </summary>
            private static void Write(StringBuilder sb, object o, int depth)
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                switch (o)
                {
                    case null:
                        sb.Append('~');
                        return;
                    case string text:
                        sb.Append('"').Append(text.Length).Append(':').Append(text).Append('"');
                        return;
                    case float f:
                        sb.Append(f.ToString("R", inv));
                        return;
                    case double d:
                        sb.Append(d.ToString("R", inv));
                        return;
                    case Color color:
                        sb.Append('#').Append(color.ToArgb().ToString("X8", inv));
                        return;
                    case PointF p:
                        sb.Append('(').Append(p.X.ToString("R", inv)).Append(',')
                          .Append(p.Y.ToString("R", inv)).Append(')');
                        return;
                    case RectangleF r:
                        sb.Append('[').Append(r.X.ToString("R", inv)).Append(',')
                          .Append(r.Y.ToString("R", inv)).Append(',')
                          .Append(r.Width.ToString("R", inv)).Append(',')
                          .Append(r.Height.ToString("R", inv)).Append(']');
                        return;
                    // Prints the enum's type name and numeric value, so renaming a member does not
                    // change the print.
                    case Enum e:
                        sb.Append(e.GetType().Name).Append('.').Append(Convert.ToInt64(e, inv));
                        return;
                    // Other primitives such as int print invariantly; bool does not implement
                    // IFormattable, so it reaches the case below and prints as '1' or '0'.
                    case IFormattable formattable when o.GetType().IsPrimitive:
                        sb.Append(formattable.ToString(null, inv));
                        return;
                    case bool b:
                        sb.Append(b ? '1' : '0');
                        return;
                }

                Type type = o.GetType();
                // Checked after the leaf cases, so leaves print at any depth and only nested
                // objects are cut.
                if (depth >= MaxDepth)
                {
                    sb.Append('!').Append(type.Name);
                    return;
                }

                // Each item is followed by ';', so an empty list prints "{}" and two items print
                // "{a;b;}"; strings never get here since they are handled above.
                if (o is IEnumerable items)
                {
                    sb.Append('{');
                    foreach (object item in items)
                    {
                        Write(sb, item, depth + 1);
                        sb.Append(';');
                    }
                    sb.Append('}');
                    return;
                }

                // Collects fields declared at each level up to object or ValueType, then sorts by
                // declaring type's full name and field name, ordinally, so the order does not
                // depend on what reflection returns.
                if (!Fields.TryGetValue(type, out FieldInfo[] fields))
                {
                    var all = new List<FieldInfo>();
                    for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                    {
                        all.AddRange(t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance
                            | BindingFlags.Public | BindingFlags.NonPublic));
                    }
                    fields = all
                        .OrderBy(f => f.DeclaringType.FullName, StringComparer.Ordinal)
                        .ThenBy(f => f.Name, StringComparer.Ordinal)
                        .ToArray();
                    Fields[type] = fields;
                }

                // Prints as Type(name=value,name=value,), each field followed by a comma.
                sb.Append(type.Name).Append('(');
                foreach (FieldInfo field in fields)
                {
                    sb.Append(field.Name).Append('=');
                    Write(sb, field.GetValue(o), depth + 1);
                    sb.Append(',');
                }
                sb.Append(')');
            }
        }

        // Diagnostic view on the TraceLines way.
        private sealed class KitTestView : IOverlayView
        {
            /// <summary>
            /// The slot name this view draws into.
            /// </summary>
            internal const string SlotName = "kit-test";

            private static readonly Color Orange = Color.FromArgb(255, 253, 81, 8);
            private static readonly Color Blue = Color.FromArgb(230, 31, 95, 191);
            private static readonly Color Purple = Color.FromArgb(255, 123, 47, 190);
            private static readonly Color Teal = Color.FromArgb(230, 0, 122, 120);
            private static readonly Color Grey = Color.FromArgb(230, 89, 89, 89);

            /// <summary>
            /// A one-line summary of the last Build's geometry; empty until Build completes.
            /// </summary>
            internal string Last = "";

            public TraceWay Way => TraceWay.TraceLines;
            public string Name => SlotName;
            public int Z => 50;
            public bool WantsTrace => false;

            public string OnSwitchedOn()
            {
                return "cymelor: overlay kit test on (diagnostic)";
            }

            /// <summary>
            /// Abstains with the lowercased placement kind when the active cell is not visible.
            /// Otherwise it draws the cell frame, an arc from four rows up and two columns left, a
            /// line from two rows down and three columns left, an off-screen marker 400 rows below,
            /// a stub and a card.
            /// </summary>
            public OverlayScene Build(OverlayContext ctx)
            {
                Placement active = ctx.Active;
                if (!active.IsVisible)
                {
                    ctx.Abstain("the active cell is " + active.Kind.ToString().ToLowerInvariant());
                    return null;
                }

                int row = ctx.Settled.Row;
                int col = ctx.Settled.Col;
                var scene = new OverlayScene();
                // The rectangle runs from L+0.5 to L+Width-0.5; for L=100 and Width=64 that is
                // 100.5 to 163.5, so a 1-pixel stroke centred on it spans 100 to 164.
                scene.Rect(new RectangleF(active.Rect.L + 0.5f, active.Rect.T + 0.5f,
                        active.Rect.Width - 1, active.Rect.Height - 1),
                    Orange, 1f, null, 0f, false);
                var centre = new PointF(active.Rect.CX, active.Rect.CY);

                // Clamped to row and column 1: an active cell at row 3, column 1 targets (1,1).
                // The arc is skipped when that lands at the active cell's own corner, as at A1.
                Placement upLeft = ctx.Place(Math.Max(1, row - 4), Math.Max(1, col - 2));
                if (upLeft.IsVisible && (upLeft.Rect.L != active.Rect.L || upLeft.Rect.T != active.Rect.T))
                {
                    OverlayBezier arc = OverlayBezier.Arc(new PointF(upLeft.Rect.CX, upLeft.Rect.CY), centre, 0.2f);
                    scene.Curve(arc, Blue, Ink.Parsed, ctx.ZoomPx(2f), true, null, false);
                    scene.Flow(arc, Purple, 3, 1.6, ctx.Px(3.5f), 0);
                }

                // Two rows down and up to three columns left, the column clamped to 1.
                Placement below = ctx.Place(row + 2, Math.Max(1, col - 3));
                if (below.IsVisible)
                {
                    scene.Line(new PointF(below.Rect.CX, below.Rect.CY), centre, Teal, Ink.Inferred,
                        ctx.ZoomPx(2f), -0.25f, true);
                }

                // 400 rows below; drawn only when placed off screen, as a line from the edge point
                // plus a label with the arrow and the row number.
                Placement far = ctx.Place(row + 400, col);
                if (far.Kind == PlaceKind.OffScreen)
                {
                    scene.Line(new PointF(far.X, far.Y), centre, Grey, Ink.Parsed, ctx.ZoomPx(1.5f), 0.1f, true);
                    scene.Label(new PointF(far.X, far.Y), string.Format("{0} R{1}", far.Arrow, row + 400),
                        Color.White, Grey, LabelAnchor.Above, ctx.Px(11f), false);
                }

                // A stub from the cell's top-left corner to a point 50 left and 30 up, labelled as
                // opaque.
                scene.Stub(new PointF(active.Rect.L, active.Rect.T),
                    new PointF(active.Rect.L - 50, active.Rect.T - 30),
                    Grey, "INDIRECT: opaque", ctx.Px(1.5f), ctx.Px(24f), ctx.Px(11f));

                // Read through Excel interop; any failure shows "?", and a null formula becomes
                // empty.
                string formula;
                try
                {
                    var cell = (Excel.Range)((Excel._Worksheet)ctx.Sheet).Cells[row, col];
                    formula = Convert.ToString(cell.Formula, CultureInfo.InvariantCulture) ?? "";
                }
                catch
                {
                    formula = "?";
                }
                // Longer than 60 is cut to 57 characters plus "...", so the result is exactly 60.
                if (formula.Length > 60)
                    formula = formula.Substring(0, 57) + "...";

                // Three card lines: title and address, the formula in italic or "(empty)", and the
                // frame's zoom, dpi, anchor, rounding and animate values.
                var lines = new List<IReadOnlyList<TextRun>>
                {
                    new[]
                    {
                        new TextRun("Overlay kit test  ", Color.Black, true, false),
                        new TextRun(ctx.Settled.Address, Blue, true, false)
                    },
                    new[]
                    {
                        new TextRun(formula.Length == 0 ? "(empty)" : formula, Color.FromArgb(255, 38, 38, 38), false, true)
                    },
                    new[]
                    {
                        new TextRun(string.Format("zoom {0:F0}  dpi {1}  {2}/{3}  animate {4}",
                            ctx.Frame.Zoom, ctx.Dpi, ctx.Frame.Anchor, ctx.Frame.Rounding, ctx.Animate),
                            Grey, false, false)
                    }
                };
                float textPx = ctx.Px(12f);
                // The card is sized from its lines first, then placed beside the active cell at
                // that size.
                SizeF size = OverlayScene.CardSize(lines, textPx, ctx.Px(8f), 2f);
                RectangleF card = ctx.PlaceBeside(active.Rect, size, -1f);
                scene.Card(card, lines, textPx, null, null, ctx.Px(8f), ctx.Px(6f));

                Last = string.Format(
                    "active=[{0}] centre=({1:F1},{2:F1}) p1={3} p2={4} far={5} card=[{6:F0},{7:F0},{8:F0},{9:F0}] check=[{10}]",
                    active.Rect, centre.X, centre.Y, upLeft, below, far,
                    card.X, card.Y, card.Right, card.Bottom, ctx.Frame.Check);
                return scene;
            }
        }

        // Compiles the overlay's code on a background thread ahead of the first settle.
        private static partial class Warm
        {
            /// <summary>
            /// Wait before warming, in milliseconds.
            /// </summary>
            private const int StartDelayMs = 1000;
            private const int Depth = 1;
            private const BindingFlags All = BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            private const int InlineCandidateIlBytes = 100;
            private const int OwnCtorDepth = 3;

            /// <summary>
            /// Non-null once Start has made the thread, which is what keeps Start to a single run.
            /// </summary>
            private static Thread _thread;
            /// <summary>
            /// Volatile because Stop writes it from another thread and Run reads it between steps.
            /// </summary>
            private static volatile bool _stop;
            private static int _methods;
            private static int _generics;
            private static int _skipped;
            private static int _failed;
            private static int _cold;
            private static int _blocked;
            private static double _excelThreadMs;
            /// <summary>
            /// Captured at Start: whether any way was on, which decides if Run prepares the
            /// graphics device.
            /// </summary>
            private static bool _drawComing;

            [DllImport("kernel32.dll")]
            private static extern IntPtr GetCurrentThread();

            [DllImport("kernel32.dll")]
            private static extern bool GetThreadTimes(IntPtr h, out long creation, out long exit,
                out long kernel, out long user);

            /// <summary>
            /// Resolves a type in the Lanvino namespace by name; returns null rather than throwing
            /// when none exists.
            /// </summary>
            private static Type Named(string name)
            {
                return typeof(OverlayHost).Assembly.GetType("Lanvino." + name, false);
            }

            /// <summary>
            /// Runs the class constructors of the OnExcelsThread types on the calling thread,
            /// skipping null entries, and times them; then starts a background thread at
            /// below-normal priority so it never keeps the process alive.
            /// </summary>
            internal static void Start()
            {
                // Start runs at most once, since _thread is set; LANVINO_WARM=0 turns warming
                // off.
                if (_thread != null || Environment.GetEnvironmentVariable("LANVINO_WARM") == "0")
                    return;
                try
                {
                    long start = Stopwatch.GetTimestamp();
                    foreach (Type type in OnExcelsThread)
                    {
                        if (type != null)
                            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    }
                    _excelThreadMs = TraceFollow.MsSince(start);
                    _drawComing = Ways.Any(TraceFollow.IsOn);
                    _thread = new Thread(Run)
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.BelowNormal,
                        Name = "cymelor warm"
                    };
                    _thread.Start();
                }
                catch (Exception ex)
                {
                    Log.Info($"Overlay warm: not started ({ex.GetType().Name}: {ex.Message}) - the first settle compiles what it runs");
                }
            }

            /// <summary>
            /// Only sets the flag; Run notices it at its checkpoints and returns, with no join
            /// here.
            /// </summary>
            internal static void Stop()
            {
                _stop = true;
            }

            /// <summary>
            /// After the delay it builds Ops, warms libraries, prepares the graphics device when a
            /// draw is expected and the mirror's shapes, then prepares and walks the methods of
            /// each eligible type. It stops early at any _stop check and logs the counts.
            /// </summary>
            private static void Run()
            {
                try
                {
                    Thread.Sleep(StartDelayMs);
                    if (_stop)
                        return;

                    long start = Stopwatch.GetTimestamp();
                    TimeSpan cpuStart = ThreadCpu();
                    Ops = BuildOps();
                    Libraries();

                    if (_drawComing)
                    {
                        long gpuStart = Stopwatch.GetTimestamp();
                        try
                        {
                            DCompLayer.PrepareGpu();
                        }
                        catch (Exception ex)
                        {
                            Fail("the graphics device", ex);
                        }
                        if (_stop)
                        {
                            // Stopped just after preparing: the prepared device is dropped rather
                            // than left behind.
                            DCompLayer.DropPrepared();
                            return;
                        }
                        Log.Info($"Overlay warm: graphics device made off Excel's thread in {TraceFollow.MsSince(gpuStart):0.0} ms");
                    }

                    try
                    {
                        MirrorWarmShapes();
                    }
                    catch (Exception ex)
                    {
                        Fail("the mirror's shapes", ex);
                    }
                    double librariesMs = TraceFollow.MsSince(start);

                    Type[] types;
                    try
                    {
                        types = typeof(OverlayHost).Assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // When some types fail to load, the ones that did load are still warmed.
                        types = ex.Types.Where(t => t != null).ToArray();
                    }

                    foreach (Type type in types)
                    {
                        if (_stop)
                            return;
                        // Only types under one of Roots are warmed, and interfaces are skipped.
                        if (!Roots.Contains(Root(type)) || type.IsInterface)
                            continue;
                        // Open generic types are closed with OverReferences; a null result means
                        // that type is skipped.
                        Type target = type.ContainsGenericParameters ? OverReferences(type) : type;
                        if (target == null)
                            continue;
                        // A type whose static constructor is not cleared stays cold and is named
                        // in the log.
                        if (!CctorClear(target))
                        {
                            _cold++;
                            ColdTypes.Add(target.Name);
                            continue;
                        }
                        foreach (MethodBase method in MethodsOf(target))
                        {
                            if (_stop)
                                return;
                            Prepare(method, false);
                            Walk(method, 0);
                        }
                    }

                    Log.Info($"Overlay warm: {_methods} methods and {_generics} generic instantiations compiled off Excel's thread in {TraceFollow.MsSince(start):0} ms "
                        + $"({(ThreadCpu() - cpuStart).TotalMilliseconds:0} ms CPU; JSON and fonts {librariesMs:0} ms; {_excelThreadMs:0.0} ms on Excel's thread at load), "
                        + $"{_skipped} not compilable ahead, {_cold} types left cold for their static constructor{(_cold > 0 ? " (" + string.Join(", ", ColdTypes) + ")" : "")}, "
                        + $"{_blocked} methods left cold for another type's{(_blocked > 0 ? " (" + string.Join(", ", BlockedTypes.OrderBy(n => n, StringComparer.Ordinal)) + ")" : "")}, "
                        + $"{_failed} failed{(_failed > 0 ? " (first: " + _firstFailure + ")" : "")}; the first settle's phases say what it saved");
                }
                catch (Exception ex)
                {
                    Log.Info($"Overlay warm: stopped ({ex.GetType().Name}: {ex.Message}) after {_methods} methods - the rest compiles at its first call");
                }
                finally
                {
                    // The seen sets are cleared however Run ends, so they hold nothing after the
                    // thread finishes.
                    Seen.Clear();
                    ClearSeen.Clear();
                    BlockedSeen.Clear();
                }
            }

            /// <summary>
            /// GetThreadTimes reports kernel and user time in 100-nanosecond units, the same unit
            /// as TimeSpan ticks, so their sum converts directly; the pseudo-handle from
            /// GetCurrentThread needs no closing.
            /// </summary>
            private static TimeSpan ThreadCpu()
            {
                GetThreadTimes(GetCurrentThread(), out _, out _, out long kernel, out long user);
                return TimeSpan.FromTicks(kernel + user);
            }
        }
    }
}
