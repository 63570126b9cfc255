/*
 * Draws the trace-line overlay: brackets beside ranges, marks at curve ends, the colour of each
 * line, and the animated dots or dashes that run along lines. For animation, pieces are cut away
 * wherever a label or circle already sits. A mouse hook on the current thread calls OnHoverMove on
 * each mouse move. Builder's behind logic works in two steps. NoteBehind collects lines while
 * frozen panes are in play, then BuildBehind clips them into one behind scene per pane-axes value
 * and logs what landed there. Boxes from BehindCells go straight into those scenes, with each
 * clipped edge flagged so EdgeLine leaves it undrawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lanvino
{
    internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff
    {
        internal static readonly Color Navy = Color.FromArgb(31, 42, 68);
        internal static readonly Color OpaqueInk = Color.FromArgb(107, 107, 107);
        internal static readonly Color Dependent = TraceColours.Dependent;
        private static readonly Color DirectionIn = TraceColours.Precedent;

        /// <summary>
        /// Set once at type initialisation and never reassigned in this code.
        /// </summary>
        private static readonly bool CarryBranchAnswer = true;

        /// <summary>
        /// Draws a bracket: a spine 4*ui outside the given side of r, plus end ticks back toward
        /// the rect. A tick is drawn only at an end that lines up (within 1px) with whole, or at
        /// every end when whole is null. Ends where r was clipped from a larger range therefore
        /// stay open.
        /// </summary>
        private static void Bracket(OverlayScene k, OverlayRect r, RectangleF? whole, Side side, Color col, float w, float ui)
        {
            float A = 4f * ui;
            bool lr = side == Side.Left || side == Side.Right, nearS = !(whole is { } p) || (lr ? Math.Abs(r.T - p.Top) < 1f : Math.Abs(r.L - p.Left) < 1f), farS = !(whole is { } q) || (lr ? Math.Abs(r.B - q.Bottom) < 1f : Math.Abs(r.R - q.Right) < 1f);
            // Splits the stroke's pixel width so each tick sits flush with the spine's end. For a
            // width of 3 px, near = 1 and far = 1. For 2 px, near = 0 and far = 1. For 1 px, both
            // are 0.
            int before = OverlayScene.PixelsWide(w); int near = (before + 1) / 2 - 1, far = before - (before + 1) / 2;
            // The spine is pulled in by half the stroke only at ends that get a tick; open ends
            // run to the rect's edge.
            float ne = nearS ? near : 0, fe = farS ? far : 0;
            PointF a, z, tip, tail;
            switch (side)
            {
                case Side.Left: a = new PointF(r.L - A, r.T + ne); z = new PointF(r.L - A, r.B - fe); tip = new PointF(r.L - far, a.Y); tail = new PointF(r.L - far, z.Y); break;
                case Side.Right: a = new PointF(r.R + A, r.T + ne); z = new PointF(r.R + A, r.B - fe); tip = new PointF(r.R + near, a.Y); tail = new PointF(r.R + near, z.Y); break;
                case Side.Top: a = new PointF(r.L + ne, r.T - A); z = new PointF(r.R - fe, r.T - A); tip = new PointF(a.X, r.T - far); tail = new PointF(z.X, r.T - far); break;
                default: a = new PointF(r.L + ne, r.B + A); z = new PointF(r.R - fe, r.B + A); tip = new PointF(a.X, r.B + near); tail = new PointF(z.X, r.B + near); break;
            }
            if (nearS) k.Line(tip, a, col, Ink.Parsed, w);
            k.Line(a, z, col, Ink.Parsed, w);
            if (farS) k.Line(z, tail, col, Ink.Parsed, w);
        }

        /// <summary>
        /// Draws an optional mid arrow, the source mark (numbered, dot or ring), the dependent
        /// bubble, and the target mark. Each one is skipped where the curve was cut at that end.
        /// </summary>
        private static void EndMarks(OverlayScene k, Curve c, Color col, float lw, float ui, bool arrowNow, float aLen, TraceLinesStyle st)
        {
            // Normalises a vector; a near-zero tangent falls back to pointing right so the arrow
            // still has a direction.
            static PointF U(PointF v) { float n = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y); return n < 1e-4f ? new PointF(1, 0) : new PointF(v.X / n, v.Y / n); }
            // The mid arrow sits at half the arc length, not half the parameter. It is left off
            // lines no longer than 24*ui.
            if (st.Along == TlAlong.MidArrow && c.Length > 24 * ui) { double m = c.Path.AtLength(c.Length / 2); Arrow(k, c.Path.At(m), U(c.Path.Tangent(m)), aLen, col); }
            if (c.Flow == FlowDir.Precedents && !c.CutA) SourceMark(k, c.SourceAt, c.Order, c.OrderText, col, lw, ui, st);
            if (c.DepNumber > 0) SourceMark(k, c.DepBubble, c.DepNumber, null, col, lw, ui, st);
            // A curve cut at its far end has no real target to mark.
            if (c.CutB) return;
            // tangent at the curve's real end
            PointF tip = c.Path.P3; PointF t = U(c.Path.Tangent(1));
            switch (st.TargetEnd)
            {
                case TlTargetEnd.Arrow:
                case TlTargetEnd.ArrowRest:
                    // Arrow and ArrowRest draw the same head here, and only while arrowNow is set.
                    if (arrowNow) Arrow(k, tip, t, aLen, col);
                    break;
                case TlTargetEnd.Dot:
                    k.Circle(tip, 1.5f * ui + lw * 0.85f, col, null); break;
                case TlTargetEnd.Bar:
                    // The bar lies across the tangent, with half-length 3.5*ui + lw and a stroke
                    // at least 1.75*ui wide.
                    PointF nn = new PointF(-t.Y, t.X); float h = 3.5f * ui + lw;
                    k.Line(new PointF(tip.X - nn.X * h, tip.Y - nn.Y * h), new PointF(tip.X + nn.X * h, tip.Y + nn.Y * h), col, Ink.Parsed, Math.Max(1.75f * ui, lw));
                    break;
            }
        }

        /// <summary>
        /// A Number mark is drawn only for a positive order. Supplied text replaces the formatted
        /// order number.
        /// </summary>
        private static void SourceMark(OverlayScene k, PointF at, int order, string text, Color col, float lw, float ui, TraceLinesStyle st)
        {
            switch (st.SourceEnd)
            {
                case TlSourceEnd.Number:
                    if (order > 0) k.Label(at, text ?? order.ToString(CultureInfo.CurrentCulture), Color.White, col, LabelAnchor.Centre, 8f * ui, true); break;
                case TlSourceEnd.Dot:
                    k.Circle(at, 1.5f * ui + lw * 0.85f, col, null); break;
                case TlSourceEnd.Ring:
                    // A ring is a white disc with a coloured outline. It is 1 ui wider than the
                    // dot so the outline clears the fill.
                    k.Circle(at, 2.5f * ui + lw * 0.85f, Color.White, col, Math.Max(1.25f * ui, lw * 0.9f)); break;
            }
        }

        /// <summary>
        /// Triangle head: the tip, and a base len back along t that spans len in total (half of len
        /// each side). t is expected to be unit length.
        /// </summary>
        private static void Arrow(OverlayScene k, PointF tip, PointF t, float len, Color col)
        {
            PointF n = new PointF(-t.Y, t.X), b = new PointF(tip.X - t.X * len, tip.Y - t.Y * len); float wd = len * 0.5f;
            k.Polygon(new[] { tip, new PointF(b.X + n.X * wd, b.Y + n.Y * wd), new PointF(b.X - n.X * wd, b.Y - n.Y * wd) }, col);
        }

        /// <summary>
        /// Keeps the colour's RGB at alpha 46 of 255, a light wash over cells.
        /// </summary>
        private static Color CellFill(Color c) { return Color.FromArgb(46, c); }

        internal static string LastGeo { get; private set; } = "";

        private static readonly Dictionary<string, string[]> _evalCache = new Dictionary<string, string[]>(StringComparer.Ordinal);

        private static readonly Dictionary<string, (string edit, HashSet<string> failed)> BranchFailed =
            new Dictionary<string, (string, HashSet<string>)>(StringComparer.Ordinal);

        internal static readonly Color MetHalo = Color.FromArgb(127, 216, 190), NotMetHalo = Color.FromArgb(229, 115, 115);
        internal static readonly Color AsleepInk = Color.FromArgb(138, 138, 138), StruckInk = Color.FromArgb(154, 154, 154), FadedInk = Color.FromArgb(195, 195, 195);

        /// <summary>
        /// Records a square of side 2*half centred on the point, tagged with its slot.
        /// </summary>
        private static void AddMark(PointF at, int slot, ref MarkPass a)
        {
            a.marks.Add((new RectangleF(at.X - a.half, at.Y - a.half, a.half * 2, a.half * 2), slot));
        }

        /// <summary>
        /// One delegate instance, created at type initialisation.
        /// </summary>
        private static readonly System.Action HoverPosted = OnHoverPosted;

        private static readonly HashSet<string> LoggedCases = new HashSet<string>();

        /// <summary>
        /// In high-contrast mode every line takes the system highlight colour, whatever the style
        /// chose.
        /// </summary>
        private static Color ContrastInk(Color c, ref DrawPass a)
        {
            return a.highContrast ? SystemColors.Highlight : c;
        }

        /// <summary>
        /// Picks the line colour from the style setting. Direction splits precedents from
        /// dependents, Single uses navy, and Certainty greys inferred links. Any other setting
        /// keeps the curve's own colour.
        /// </summary>
        private static Color StyleColour(Color c, FlowDir dir, Tag tag, ref DrawPass a)
        {
            switch (a.st.Colour)
            {
                case TlColour.Direction:
                    return dir == FlowDir.Precedents ? DirectionIn : Dependent;
                case TlColour.Single:
                    return Navy;
                case TlColour.Certainty:
                    return tag == Tag.Inferred ? AsleepInk : Navy;
                default:
                    return c;
            }
        }

        /// <summary>
        /// An edge whose side is flagged in the box's Cut is left open, because the box continues
        /// past it.
        /// </summary>
        private static void EdgeLine(Side side, PointF a, PointF z, ref DrawPass b, ref BoxPass c, ref BoxStyle d)
        {
            if ((c.b.Cut & side) == 0)
            {
                b.k.Line(a, z, c.ink, d.dash, c.w);
            }
        }

        /// <summary>
        /// While a focus key is set, every other curve drops to a fifth of its alpha, never below
        /// 1. For example, 255 becomes 51.
        /// </summary>
        private static int FocusAlpha(Curve c, int alpha, ref DrawPass a)
        {
            return a.focus != null && KeyOf(c) != a.focus ? Math.Max(1, alpha / 5) : alpha;
        }

        /// <summary>
        /// Every label and circle added to the scene from index from onward becomes a hole. Its
        /// float bounds are rounded outward to whole pixels so animation never paints under it.
        /// </summary>
        private static void AddHoles(int from, ref DrawPass a)
        {
            for (int j = from; j < a.k.Items.Count; j++)
            {
                RectangleF? ob;
                switch (a.k.Items[j])
                {
                    case OverlayScene.LabelItem l: ob = l.Box(); break;
                    case OverlayScene.CircleItem cir: ob = cir.Bounds(); break;
                    default: ob = null; break;
                }
                if (ob is { } ob2)
                {
                    a.holes.Add(new OverlayRect((int)Math.Floor(ob2.Left), (int)Math.Floor(ob2.Top), (int)Math.Ceiling(ob2.Right), (int)Math.Ceiling(ob2.Bottom)));
                }
            }
        }

        /// <summary>
        /// Optionally keeps only the part of a piece inside the flow band, then removes each hole
        /// whose rect overlaps the piece's bounding box. Holes that cannot touch the piece are
        /// skipped without splitting.
        /// </summary>
        private static IEnumerable<OverlayBezier> OpenPieces(OverlayBezier piece, ref DrawPass a)
        {
            IEnumerable<OverlayBezier> bands = a.banded ? Band(piece, a.band, true) : new[] { piece };
            RectangleF bb = piece.Bounds();
            foreach (OverlayRect h in a.holes)
            {
                if (h.L < bb.Right && h.R > bb.Left && h.T < bb.Bottom && h.B > bb.Top)
                {
                    // Materialising the list after each hole keeps later holes from re-running
                    // every earlier split when the result is enumerated.
                    OverlayRect hole = h; bands = bands.SelectMany(p => Band(p, hole, false)).ToList();
                }
            }
            return bands;
        }

        /// <summary>
        /// Animates a line in one of two ways. Marching mode uses dashes on straight runs and
        /// sparse flow on curves. Otherwise dots are shared out by length, or set still at even
        /// spacing. Dotted curves get no motion.
        /// </summary>
        private static void DrawMotion(Curve c, ref DrawPass a)
        {
            if (c.Dotted) { return; }
            // Colour passes through style, then contrast, then focus dimming, so high contrast
            // still dims out of focus.
            Color col = Color.FromArgb(FocusAlpha(c, 255, ref a), ContrastInk(StyleColour(c.Colour, c.Flow, c.Tag, ref a), ref a));
            // Arrow room is asked for only when a target arrow will actually be drawn: arrows are
            // on, the end is not cut, and the curve is in this scene.
            TraceLinePath path = LineBody(c, a.arrowNow && !c.CutB && a.sc.Curves.Contains(c), a.aLen);
            if (a.marching)
            {
                float stride = Math.Max(7f * a.ui, 3f * a.lw);
                for (int gi = 0; gi < path.Count; gi++)
                {
                    foreach (OverlayBezier piece in OpenPieces(path.Pieces[gi], ref a))
                    {
                        float len = PieceLen(piece, path.Straight[gi]);
                        if (!path.Straight[gi])
                        {
                            // Curved pieces shorter than three periods get no motion. A piece 60
                            // units long with period 10 gets 3 markers.
                            if (len >= 3 * a.period) { a.k.Flow(piece, col, Math.Max(1, (int)(len / (a.period * 2))), len / a.speed, Math.Max(1.25f * a.ui, a.lw * 0.9f)); }
                            continue;
                        }
                        // Half a stride is held back at each end, so dashes neither start nor stop
                        // right at a corner or end mark.
                        float inset = len - stride;
                        if (inset < 2 * a.ui) { a.k.Curve(piece, col, Ink.Parsed, a.lw); continue; }
                        PointF u = new PointF((piece.P3.X - piece.P0.X) / len, (piece.P3.Y - piece.P0.Y) / len);
                        // The dash run starts half a stride in from P0 and stops half a stride
                        // short of P3, along the piece's direction.
                        OverlayBezier dp = TraceLinePath.Run(new PointF(piece.P0.X + u.X * stride / 2, piece.P0.Y + u.Y * stride / 2), new PointF(piece.P3.X - u.X * stride / 2, piece.P3.Y - u.Y * stride / 2));
                        // With ui 1, lw 2 and period 10, the stride is 7. A 50-unit run leaves an
                        // inset of 43, so 4 dashes are drawn.
                        int n = Math.Max(1, (int)Math.Round(inset / a.period));
                        a.k.Dashes(dp, col, n, inset / a.speed, stride, a.lw, (float)(Math.Atan2(u.Y, u.X) * 180 / Math.PI));
                    }
                }
                return;
            }
            // A crowded scene caps each line at one dot; otherwise the per-line cap applies.
            int count = a.crowded ? Math.Min(1, c.Dots) : Math.Min(a.perLine, c.Dots);
            if (count <= 0) { return; }
            if (!a.still)
            {
                float plen = Math.Max(1f, path.Length());
                for (int i = 0; i < path.Count; i++)
                {
                    foreach (OverlayBezier piece in OpenPieces(path.Pieces[i], ref a))
                    {
                        float len = PieceLen(piece, path.Straight[i]);
                        if (len < 12 * a.ui) { continue; }  // short segments clutter rather than read
                        // Dots are shared out by length. With 3 dots, a 300-unit path and a
                        // 100-unit piece, round(1.0) gives 1 dot. Every kept piece gets at least
                        // one.
                        int n = Math.Max(1, (int)Math.Round(count * len / plen));
                        a.k.Flow(piece, col, n, Math.Max(0.25, len / a.speed), DotRadius * a.ui, a.fps);
                    }
                }
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // Still dots sit at the middle of equal slices of length. Two dots land at 25% and
                // 75%.
                a.k.Circle(path.At(path.AtLength((i + 0.5f) * path.Length() / count)), DotRadius * a.ui, col);
            }
        }

        /// <summary>
        /// A thread-local mouse hook (no module handle, current thread id) that reports mouse moves
        /// so hovering a line can dim the rest.
        /// </summary>
        private static class HoverHook
        {
            private const int WH_MOUSE = 7, HC_ACTION = 0, WM_MOUSEMOVE = 0x0200;
            [DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
            [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hhk);
            [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
            [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
            private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
            private static IntPtr _hook = IntPtr.Zero;
            // rooted in a field: a delegate handed to native code and collected is a crash
            private static HookProc _proc;

            internal static void Install()
            {
                // Installing twice would chain a second hook, so a live handle makes this a no-op.
                if (_hook != IntPtr.Zero) { return; }
                _proc = Proc;
                _hook = SetWindowsHookEx(WH_MOUSE, _proc, IntPtr.Zero, GetCurrentThreadId());
                if (_hook == IntPtr.Zero)
                {
                    Log.Error($"Trace Lines: mouse hook refused (win32 {Marshal.GetLastWin32Error()}) - pointing at a line will not dim the others", null);
                    // The delegate is dropped once no hook holds it.
                    _proc = null;
                }
            }

            internal static void Remove()
            {
                if (_hook == IntPtr.Zero) { return; }
                // Unhook errors are swallowed so removal always resets the fields.
                try { UnhookWindowsHookEx(_hook); } catch { }
                _hook = IntPtr.Zero; _proc = null;
            }

            private static IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
            {
                if (code == HC_ACTION)
                {
                    // Exceptions go to the host's fault handler rather than unwinding into native
                    // code.
                    try { if ((int)wParam == WM_MOUSEMOVE) { OnHoverMove(); } }
                    catch (Exception ex) { OverlayHost.HookFault(OverlayHost.HookSite.HoverHook, ex); }
                }
                // Passing every message on keeps other hooks in the chain working.
                return CallNextHookEx(_hook, code, wParam, lParam);
            }
        }

        private sealed partial class Builder
        {
            private int _order;
            private bool _dotted;
            private int _badgeMore, _away, _precLines, _precMore, _depLines, _depMore, _opaque, _unplaced;
            private long _hidden, _offSeq;
            private double _rowPx, _colPx;
            private int _visLines, _boxOnly;
            private long _boxedCells;
            private int _bothOffPrec, _bothOffDep, _caseB, _caseC, _caseD, _bothDrawnPrec, _bothDrawnDep;
            /// <summary>
            /// BehindCells does nothing unless Theo is set and Frozen is true.
            /// </summary>
            internal OffGridReader Theo;
            internal bool Frozen;

            private PointF? _selTheo;
            private int _edgeBoxed, _hiddenMore, _mergeReads, _mergeCut;
            private long _mergeUnread;
            internal Microsoft.Office.Interop.Excel.Worksheet Ws;
            private long _precTotal, _depTotal;
            private string _precRefused, _precBooksNote, _depRefused, _depBooksNote;
            private bool _anyRange;
            private (int R1, int C1, int R2, int C2) _selExt;
            private RectangleF? _selTrue;
            private (int R1, int C1, int R2, int C2)? _end;
            private bool _treeForced;
            private long _spreadOver;
            private int _beside;
            private int _besideIn, _besideOut;
            internal RectangleF? Card;
            private TraceLinesView.FlowDir _dirNow;
            private int _stubIndex = 1;

            private Side _besideOn;
            private bool _linesIn, _linesOut;
            private bool _inferred;

            internal Func<IReadOnlyList<Evaluator.EvalItem>, string[]> Evaluate;
            private int _asleep, _asleepOff;
            private int _cmpMet, _cmpNotMet, _cmpOther, _cmpAbstain, _cmpMore, _cmpNoRoom, _cmpVolatile;
            private int _met, _marksMore;
            private int _rungRows, _rungMore, _rungSkew, _rungOff;
            private const int Reach = 516096;
            private Dictionary<(FlowDir, int, int, int, int), TreeRouter.Line> _routes;
            private int _noRoute;
            private bool _runInRange;
            private bool _bare;
            private const float TrunkGap = 10f, RailGap = 6f, RailStep = 3f, OriginPill = 9f,
                RouteTurn = 11f, RouteLift = 6f, RailRowTol = 1.5f;
            private int _labelMore;
            private int _stackBlocked;
            private OverlayRect _targetPane;
            private readonly OverlayRect _shown, _bleed;
            private string[] _badgeValues;
            private PointF _settledShift;
            private int _mx, _my;
            internal const int SpreadMax = 64;
            private const int MergeReadMax = 128, OffTries = 120;
            private const float BracketGap = 4f;
            private int _selUnplaced;
            private int _unseenPrec, _unseenDep;

            /// <summary>
            /// Gives no bands when panes are not frozen, which makes CutBehind skip every pane.
            /// </summary>
            private List<OverlayRect> BehindBands(PaneGeom g)
            {
                if (!Frozen) { return new List<OverlayRect>(); }
                return OverlayKit.BehindBands(_panes, _shown, _client, g);
            }

            /// <summary>
            /// Creates the behind scene for an axes value on first use and caches it in
            /// _scene.Behind. It inherits style, ui, shown and client, and its flow and bleed areas
            /// are bound to the shown area.
            /// </summary>
            private Scene BehindOf(int axes)
            {
                if (!_scene.Behind.TryGetValue(axes, out Scene behind))
                {
                    behind = new Scene { IsBehind = true, Style = _scene.Style, Ui = _scene.Ui, Shown = _scene.Shown, Client = _scene.Client, FlowBand = _scene.Shown, BleedTo = _scene.Shown };
                    _scene.Behind[axes] = behind;
                }
                return behind;
            }

            private void BehindCells(int r1, int c1, int r2, int c2, Color colour, Tag tag, BoxKind kind)
            {
                if (!Frozen || Theo == null) { return; }
                foreach (var (_, axes, whole, part) in OverlayKit.BehindParts(_panes, _shown, _client, Theo, r1, c1, r2, c2))
                {
                    // A side is flagged when the pane's part stops short of the whole range there.
                    // A part starting below the range's top gets Top, so that edge is left open.
                    Side cut = (part.T > whole.T ? Side.Top : 0) | (part.B < whole.B ? Side.Bottom : 0)
                        | (part.L > whole.L ? Side.Left : 0) | (part.R < whole.R ? Side.Right : 0);
                    // Inferred links draw dashed boxes.
                    BehindOf(axes).Boxes.Add(new Box { Rect = part, Colour = colour, Dashed = tag == Tag.Inferred, Kind = kind, Cut = cut });
                }
            }

            private void NoteBehind(Curve c, TraceLinePath path, PaneGeom a, PaneGeom b)
            {
                // Lines are kept only with frozen panes and at least two panes, the only case
                // where anything can sit behind.
                if (Frozen && _panes.Count >= 2)
                {
                    _behindLines.Add((c, path, a, b));
                }
            }

            /// <summary>
            /// The summary log runs in finally, so scenes partly filled before CutBehind threw are
            /// still reported. The exception still propagates.
            /// </summary>
            private void BuildBehind()
            {
                try
                {
                    CutBehind();
                }
                finally
                {
                    if (_scene.Behind.Count > 0)
                    {
                        // Ordered by axes key so the message reads the same each time; the log is
                        // rate-limited per sheet.
                        string what = string.Join(", ", _scene.Behind.OrderBy(e => e.Key)
                            .Select(e => $"pane axes {e.Key}: {e.Value.Boxes.Count} boxes, {e.Value.Curves.Count} line stretches, {e.Value.Brackets.Count} brackets"));
                        string sheet = _s.Sheet;
                        OverlayHost.LogRated("tl-behind|" + sheet, n => $"Trace Lines: drawn behind the frozen edges on '{sheet}' for the scroll mirror - {what} (#{n})");
                    }
                }
            }

            private void CutBehind()
            {
                if (_behindLines.Count == 0) { return; }
                foreach (var (c, path, a, b) in _behindLines)
                {
                    // Distinct stops a line whose both ends share one pane from being cut twice.
                    foreach (PaneGeom g in new[] { a, b }.Distinct())
                    {
                        if (g == null) { continue; }
                        int axes = OverlayKit.PaneAxes(_panes, g);
                        // A pane with axes 0 has no frozen edge to go behind.
                        if (axes == 0) { continue; }
                        List<OverlayRect> bands = BehindBands(g);
                        if (bands.Count == 0) { continue; }
                        foreach (var (from, to) in path.Inside(bands))
                        {
                            // Each stretch inside a band becomes its own curve. An end counts as
                            // cut unless it is within 1e-6 of the path's own start or end, so
                            // EndMarks leaves cut ends unmarked.
                            Curve part = c.Part();
                            part.Path = path.Sub(from, to);
                            part.CutA = from > 1e-6;
                            part.CutB = to < 0.999999;
                            Retune(part);
                            BehindOf(axes).Curves.Add(part);
                        }
                        // A bracket is repeated only in the pane it belongs to, once for each band
                        // it fits.
                        if (c.BracketFullSide != 0 && ReferenceEquals(c.BracketPane, g))
                        {
                            foreach (OverlayRect band in bands)
                            {
                                if (BracketFits(c.BracketFull, c.BracketFullSide, band, out OverlayRect fit))
                                {
                                    Curve bracket = c.Part();
                                    bracket.BracketOf = fit;
                                    bracket.BracketSide = c.BracketFullSide;
                                    BehindOf(axes).Brackets.Add(bracket);
                                }
                            }
                        }
                    }
                }
            }

            private bool TargetShown => _scene.TargetKind == PlaceKind.Visible;

            private bool SelUnplaced => _scene.TargetKind == PlaceKind.OffScreen && !_selTheo.HasValue;

            private bool TargetHidden => _scene.TargetKind == PlaceKind.Hidden;
        }
    }
}
