using System.Collections.Generic;
using System.Drawing;

namespace Lanvino
{
    internal sealed partial class TraceLinesView
    {
        /// <summary>One settle's planned picture: its lines, marks, boxes and labels, and the words it says.</summary>
        internal sealed class Scene
        {
            internal readonly List<Curve> Curves = new List<Curve>(), Rungs = new List<Curve>(), Brackets = new List<Curve>();
            internal readonly List<Label> Labels = new List<Label>();
            internal readonly List<Box> Boxes = new List<Box>();
            internal readonly List<BesideMark> Beside = new List<BesideMark>();
            internal readonly List<Stub> Stubs = new List<Stub>();
            internal readonly List<CmpBox> Cmps = new List<CmpBox>();
            internal readonly List<(int, int, int, int)> Boxed = new List<(int, int, int, int)>();   // references with a box left standing
            internal readonly Dictionary<int, Scene> Behind = new Dictionary<int, Scene>();       // redrawn behind frozen panes, by axes
            internal OverlayRect Client, Shown, FlowBand, BleedTo, FullTo, TargetRect, TargetWhole;
            internal PointF Target, TargetEdge, SheetOrigin;
            internal PlaceKind TargetKind;
            internal int TargetDRow, TargetDCol, Jumps, Elastic;
            internal float Ui, Trunk = float.NaN;
            internal bool Animate, IsBehind, TreeForced;
            internal TlRoute Route;
            internal long SpreadOver, MergeUnread;
            internal int MergeReads;
            internal double MergeMs;
            internal string Sentence = "", Caveat = "";
            internal TraceLinesStyle Style = TraceLinesStyle.Current;
            internal ContribAnswer Contrib;
        }

        /// <summary>One drawn line, its ends and marks; Full keeps the path before any cut.</summary>
        internal sealed class Curve
        {
            internal TraceLinePath Path, Full;
            internal int Order, Slot = -1, DepNumber, Dots;
            internal float Length, Bulge;
            internal bool CutA, CutB, CutFar, Dotted, Elastic, Faded;
            internal FlowDir Flow;
            internal Tag Tag;
            internal Color Colour;
            internal string What, OrderText;
            internal RectangleF? RectA, RectB;
            internal OverlayRect BracketOf, BracketFull;
            internal Side BracketSide, BracketFullSide;
            internal PaneGeom BracketPane;
            internal PointF? MarkAt;
            internal PointF DepBubble;

            /// <summary>Where the source's number stands: its mark, else the line's start.</summary>
            internal PointF SourceAt => MarkAt ?? Path.P0;

            internal IEnumerable<OverlayBezier> Segments => Path.Pieces;

            /// <summary>A copy to carry a stretch of this line; the caller sets its path.</summary>
            internal Curve Part() => (Curve)MemberwiseClone();
        }

        /// <summary>One cell or range the trace names, as the lines read it.</summary>
        internal sealed class Node
        {
            internal int R1, C1, R2, C2, Row, Ord, Slot = -1, Number;
            internal string Text, Sheet, Ty, Book, BookText, BookName, Name, Opaque;
            internal bool IsRange;
            internal IReadOnlyList<ArgRole> Roles = new List<ArgRole>();
            internal IReadOnlyList<string> Tokens = new List<string>();
        }

        /// <summary>A label on the picture; Jump, Peek and Reveal make it a target.</summary>
        internal sealed class Label
        {
            internal LabelAnchor Anchor;
            internal PointF At, Attach;
            internal OverlayRect? Within;
            internal float TextSize;
            internal RectangleF Bounds;
            internal string Text, Jump, Reveal;
            internal PeekRef Peek;
            internal bool Pinned;
            internal Color Colour;
        }

        internal sealed class Box
        {
            internal OverlayRect Rect;
            internal Color Colour;
            internal bool Dashed;
            internal BoxKind Kind;
            internal Side Cut;   // sides cut by a pane edge, drawn open
        }

        /// <summary>A mark beside the selected cell for a line that cannot be drawn to its end.</summary>
        internal sealed class BesideMark
        {
            internal PointF At, Dir, Bubble;
            internal RectangleF? Box;
            internal Color Colour;
            internal Tag Tag;
            internal FlowDir Flow;
            internal bool Faded, Elastic;
            internal string What, OrderText;
            internal int Order, Slot = -1;
        }

        internal sealed class Stub
        {
            internal PointF From, Toward;
            internal string Reason;
        }

        /// <summary>A condition's answer, laid beside the cells it tests.</summary>
        internal sealed class CmpBox
        {
            internal string Expr, Result, State;
            internal RectangleF Bounds;
            internal bool Pinned;
        }

        // The draw's shared state, passed by reference between its steps.
        private struct DrawPass
        {
            internal OverlayScene k;
            internal Scene sc;
            internal TraceLinesStyle st;
            internal float ui, lw, aLen, period, speed;
            internal int perLine, fps;
            internal string focus;
            internal bool highContrast, still, marching, crowded, banded, arrowNow;
            internal OverlayRect band;
            internal List<OverlayRect> holes;
        }

        private struct BoxPass { internal Box b; internal Color ink; internal float w; }

        private struct BoxStyle { internal Ink dash; }

        private struct MarkPass { internal float half; internal List<(RectangleF, int)> marks; }
    }
}
