using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Accessibility;

namespace Lanvino
{
    /// <summary>
    /// Finds where a named ribbon button is on screen. Each visible ribbon window (NetUIHWND)
    /// under Excel's top-level window is walked through its accessibility tree, within a node,
    /// depth and time budget, and the matching button's rectangle is returned.
    /// 
    /// Returns null, with the reason, when the answer is not in hand.
    /// </summary>
    internal static class RibbonAnchor
    {
        // The ribbon is one window that holds everything; a walk meets every button's empty
        // wrapper, and an unbounded one would wander it for seconds on every glance.
        private const int NodeBudget = 4000;
        /// <summary>
        /// A deeper subtree is cut off rather than entered; the node and time budgets still bound
        /// the whole walk.
        /// </summary>
        private const int DepthLimit = 18;
        /// <summary>
        /// Checked between nodes, so a single slow accessibility call can still run past it.
        /// </summary>
        private const long TimeBudgetMs = 250;

        /// <summary>
        /// Passed as the child argument to ask a node about itself rather than one of its simple
        /// children.
        /// </summary>
        private const int CHILDID_SELF = 0;
        private const int STATE_INVISIBLE = unchecked((int)0x00008000);
        private const int STATE_OFFSCREEN = unchecked((int)0x00010000);

        private static readonly Guid IID_IAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
        private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);
        private const uint OBJID_CLIENT = 0xFFFFFFFC;
        private const uint GA_ROOT = 2;

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint id, ref Guid iid,
            [MarshalAs(UnmanagedType.IUnknown)] out object accessible);

        [DllImport("oleacc.dll")]
        private static extern int AccessibleChildren(IAccessible container, int start, int count,
            [Out] object[] children, out int obtained);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr lParam);

        private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        /// <summary>
        /// The screen rectangle of the visible control named <paramref name="label"/>: the one
        /// under the mouse when there is one, else the Quick Access Toolbar's copy, else the
        /// first one found.
        /// </summary>
        internal static Rectangle? Find(IntPtr excelWindow, string label, out string why)
        {
            why = null;
            var clock = Stopwatch.StartNew();
            // Per-monitor awareness for this thread while walking, so the rectangles come back
            // in the screen's own pixels.
            var prev = IntPtr.Zero;
            // The call is absent on older Windows and throws there; prev then stays zero and
            // nothing is restored.
            try { prev = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
            catch { }
            try
            {
                if (excelWindow == IntPtr.Zero) { why = "no Excel window to search"; return null; }
                var top = GetAncestor(excelWindow, GA_ROOT);
                // With no root ancestor the given window itself is searched.
                if (top == IntPtr.Zero) top = excelWindow;

                // Every visible ribbon window under Excel's top-level window.
                var ribbons = new List<IntPtr>();
                EnumChildWindows(top, (h, _) =>
                {
                    var sb = new StringBuilder(32);
                    // The buffer of 32 is enough for this class name; a longer name is cut short
                    // and cannot match.
                    if (GetClassName(h, sb, sb.Capacity) > 0 && sb.ToString() == "NetUIHWND"
                        && IsWindowVisible(h))
                        ribbons.Add(h);
                    return true;
                }, IntPtr.Zero);
                if (ribbons.Count == 0)
                {
                    why = "Excel's window has no ribbon window (NetUIHWND)"; return null;
                }

                var walk = new Walk(label, clock);
                foreach (var hwnd in ribbons)
                {
                    object acc;
                    var iid = IID_IAccessible;
                    // A ribbon window that gives no accessible client object is skipped, not
                    // treated as a failure.
                    if (AccessibleObjectFromWindow(hwnd, OBJID_CLIENT, ref iid, out acc) != 0) continue;
                    var a = acc as IAccessible;
                    if (a == null) continue;
                    walk.Visit(a, 0, false);
                    // One walk object spans all ribbon windows, so the budget is shared across
                    // them, not per window.
                    if (walk.OutOfBudget) break;
                }
                Rectangle? best = null;
                if (walk.Found.Count > 0)
                {
                    var mouse = default(POINT);
                    GetCursorPos(out mouse);
                    // The mouse position is read after the walk, so a button the pointer now rests
                    // on wins over the others.
                    var pick = walk.Found.FindIndex(f => f.Rect.Contains(mouse.X, mouse.Y));
                    var toolbar = walk.Found.FindIndex(f => f.InToolbar);
                    // Order of preference: under the mouse, then the Quick Access Toolbar copy,
                    // then index 0, the first met in walk order.
                    best = walk.Found[pick >= 0 ? pick : toolbar >= 0 ? toolbar : 0].Rect;
                    Log.Info($"Ribbon anchor: '{label}' at {best.Value} ({walk.Found.Count} found, "
                             + $"{(pick >= 0 ? "under the mouse" : toolbar >= 0 ? "the Quick Access Toolbar's" : "the first")}; "
                             + $"{walk.Nodes} nodes, {clock.ElapsedMilliseconds} ms)");
                    return best;
                }
                // Running out of budget is reported apart from a clean miss, because a miss within
                // budget means the walk saw everything.
                why = walk.OutOfBudget
                    ? $"no visible '{label}' within the search budget ({walk.Nodes} nodes, {clock.ElapsedMilliseconds} ms)"
                    : $"no visible '{label}' in the ribbon or Quick Access Toolbar ({walk.Nodes} nodes, {clock.ElapsedMilliseconds} ms)";
                return null;
            }
            catch (Exception ex)
            {
                // Any COM failure during the walk ends in null with the exception type, never a
                // partial answer.
                why = "the ribbon's accessibility read failed (" + ex.GetType().Name + ")";
                return null;
            }
            finally
            {
                // Leave the thread with the awareness it was entered with.
                if (prev != IntPtr.Zero) { try { SetThreadDpiAwarenessContext(prev); } catch { } }
            }
        }

        private sealed class Walk
        {
            internal int Nodes;
            private readonly string _label;
            private readonly Stopwatch _clock;
            internal readonly List<(Rectangle Rect, bool InToolbar)> Found
                = new List<(Rectangle, bool)>();

            internal Walk(string label, Stopwatch clock) { _label = label; _clock = clock; }
            /// <summary>
            /// Both limits count: 4000 nodes or more than 250 ms elapsed stops every further visit.
            /// </summary>
            internal bool OutOfBudget => Nodes >= NodeBudget || _clock.ElapsedMilliseconds > TimeBudgetMs;

            // 'inToolbar' marks a subtree under the Quick Access Toolbar: the same command can
            // be offered twice (the control proper and its QAT mirror).
            internal void Visit(IAccessible acc, int depth, bool inToolbar)
            {
                if (OutOfBudget || depth > DepthLimit) return;
                // Every node visited, matched or not, counts against the budget.
                Nodes++;
                object self = CHILDID_SELF;
                string name = null;
                int state = 0;
                try { name = acc.get_accName(self); } catch (Exception) { name = null; }
                try
                {
                    // A state that cannot be read counts as 0, so the node is treated as visible.
                    state = Convert.ToInt32(acc.get_accState(self), CultureInfo.InvariantCulture);
                }
                catch (Exception) { state = 0; }
                // Not on screen: a hidden copy must not answer, nor anything beneath it.
                if ((state & (STATE_INVISIBLE | STATE_OFFSCREEN)) != 0) return;
                // Exact, case-sensitive match; a null name never matches a non-null label.
                if (name == _label)
                {
                    var r = Location(acc, self);
                    if (r.HasValue) Found.Add((r.Value, inToolbar));
                }
                // Once a subtree is under the toolbar every descendant stays marked, even if its
                // own name does not say so.
                var underToolbar = inToolbar
                                   || (name != null && name.IndexOf("Quick Access Toolbar",
                                           StringComparison.OrdinalIgnoreCase) >= 0);

                int childCount;
                // A node whose child count cannot be read is a leaf; its own match above is kept.
                try { childCount = acc.accChildCount; } catch (Exception) { return; }
                if (childCount <= 0) return;
                var kids = new object[childCount];
                if (AccessibleChildren(acc, CHILDID_SELF, childCount, kids, out var got) != 0) return;
                // got can be less than childCount; only the entries filled in are read.
                for (var i = 0; i < got && !OutOfBudget; i++)
                {
                    if (kids[i] is IAccessible sub) { Visit(sub, depth + 1, underToolbar); continue; }
                    // Integer children are simple elements without their own object; their names
                    // and places are read through the parent.
                    if (!(kids[i] is int cid)) continue;
                    // Simple children count against the node budget too, though they are not
                    // recursed into.
                    Nodes++;
                    string cname = null;
                    try { cname = acc.get_accName(cid); } catch (Exception) { cname = null; }
                    if (cname == _label)
                    {
                        var cr = Location(acc, cid);
                        if (cr.HasValue) Found.Add((cr.Value, underToolbar));
                    }
                }
            }

            private static Rectangle? Location(IAccessible acc, object child)
            {
                try
                {
                    acc.accLocation(out var x, out var y, out var w, out var h, child);
                    // Zero-size locations belong to collapsed or unplaced controls and are
                    // dropped.
                    if (w <= 0 || h <= 0) return null;
                    return new Rectangle(x, y, w, h);
                }
                catch (Exception) { return null; }
            }
        }
    }
}
