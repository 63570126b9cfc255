/*
 * Holds the pixel geometry of a grid window for one frame: rectangles, where an anchored element
 * lands, and the panes that map cells to screen pixels. A GridFrame gathers a window's sheet,
 * scale and panes, and each PaneGeom carries its cell range, edge arrays and clip. A Placement
 * records how an element placed against them ended up: visible, off screen with a direction, or
 * hidden. OverlayRect is the rectangle type shared by clips, bounds and the frame's whole area.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Pixels on the grid — clip, bounds, centre.
    internal readonly struct OverlayRect
    {
        /// <summary>
        /// Left and top lie inside the rectangle and right and bottom do not, as Contains shows.
        /// </summary>
        internal readonly int L, T, R, B;
        internal OverlayRect(int l, int t, int r, int b) { L = l; T = t; R = r; B = b; }

        internal int Width  => R - L;
        internal int Height => B - T;
        internal bool IsEmpty => R <= L || B <= T;
        internal float CX => (L + R) / 2f;
        internal float CY => (T + B) / 2f;

        /// <summary>
        /// Disjoint rectangles give an inverted result, which IsEmpty reports as empty.
        /// </summary>
        internal OverlayRect Intersect(OverlayRect o) => new OverlayRect(
            Math.Max(L, o.L), Math.Max(T, o.T), Math.Min(R, o.R), Math.Min(B, o.B));

        // Bounding box of the two — what "is it anywhere on screen" tests.
        internal OverlayRect Union(OverlayRect o)
            => IsEmpty ? o : o.IsEmpty ? this
             : new OverlayRect(Math.Min(L, o.L), Math.Min(T, o.T), Math.Max(R, o.R), Math.Max(B, o.B));

        internal OverlayRect Inflate(int d) => new OverlayRect(L - d, T - d, R + d, B + d);

        internal bool Contains(float x, float y) => x >= L && x < R && y >= T && y < B;

        public override string ToString() => $"{L},{T},{R},{B}";
    }

    // Where an anchored element goes this frame.
    internal readonly struct Placement
    {
        internal readonly PlaceKind Kind;
        internal readonly OverlayRect Rect;
        internal readonly OverlayRect Clipped;
        internal readonly float X, Y;
        // Which edge it missed, as a step: (−1,0) above, (−1,1) up-and-right…
        internal readonly int DRow, DCol;
        /// <summary>
        /// Zero-based index into the frame's panes; ToString shows it plus one.
        /// </summary>
        internal readonly int Pane;

        internal Placement(PlaceKind kind, OverlayRect rect, OverlayRect clipped,
                           float x, float y, int dRow, int dCol, int pane)
        {
            Kind = kind; Rect = rect; Clipped = clipped; X = x; Y = y;
            DRow = dRow; DCol = dCol; Pane = pane;
        }

        internal bool IsVisible => Kind == PlaceKind.Visible;

        /// <summary>
        /// A step of (0,0), or any value outside -1..1, gives no arrow.
        /// </summary>
        internal string Arrow => (DRow, DCol) switch
        {
            (-1, -1) => "↖", (-1, 0) => "↑",  (-1, 1) => "↗",
            ( 0, -1) => "←",                   ( 0, 1) => "→",
            ( 1, -1) => "↙", ( 1, 0) => "↓",  ( 1, 1) => "↘",
            _ => ""
        };

        /// <summary>
        /// Any kind other than Visible and OffScreen prints as hidden.
        /// </summary>
        public override string ToString() => Kind switch
        {
            PlaceKind.Visible   => $"visible pane{Pane + 1} [{Rect}] centre ({X:F1},{Y:F1})",
            PlaceKind.OffScreen => $"offscreen {Arrow} edge ({X:F1},{Y:F1})",
            _                   => $"hidden near ({X:F1},{Y:F1})"
        };
    }

    // One grid window as seen in one frame: its sheet, scale and panes.
    internal sealed class GridFrame
    {
        /// <summary>
        /// Shared by all frames; Interlocked.Increment gives each frame a distinct Serial from 1
        /// up, even when frames are built on several threads.
        /// </summary>
        private static long _serials;

        internal IntPtr Grid;
        internal Excel.Worksheet Ws;
        internal Excel.Window Win;
        internal double Scale;
        internal double Zoom;
        internal uint Dpi;
        internal int ScreenX, ScreenY;
        internal int GridW, GridH;
        internal OverlayRect Client;
        internal OverlayRect Cells;
        internal OverlayGeometry.Rounding Rounding;
        internal bool IsFrozen;
        internal bool IsSplit;
        internal int ComCalls;
        internal double Ms;
        internal bool Recorded;
        private string _sizeKey;

        internal readonly long Serial = Interlocked.Increment(ref _serials);
        internal string Sheet = "";
        internal readonly List<PaneGeom> Panes = new List<PaneGeom>();
        internal string Anchor = "";
        internal string Check = "";
        internal string Note = "";
        internal string Spans = "";
        internal (int Row, int Col, int NRows, int NCols)[] VisibleSpans = Array.Empty<(int, int, int, int)>();
        internal readonly List<string> Tried = new List<string>();
        internal readonly HashSet<int> MissedPanes = new HashSet<int>();
        internal HashSet<int> PaneMapMissed = new HashSet<int>();

        /// <summary>
        /// A frame with a Note is not usable; it also needs a worksheet or the Recorded flag, and
        /// at least one pane.
        /// </summary>
        internal bool Usable => Note.Length == 0 && (Ws != null || Recorded) && Panes.Count > 0;

        // Workbook and sheet — the key the per-sheet size record is kept under.
        internal string SizeKey
        {
            get
            {
                // Computed once and cached, so later changes to Sheet or Ws leave the key as it
                // was; if reading the workbook throws, the workbook part is left empty and that
                // key is cached too.
                if (_sizeKey == null)
                {
                    try
                    {
                        var book = Ws?.Parent as Excel.Workbook;
                        _sizeKey = (book != null ? XBook.IdOf(book) : "") + "|" + Sheet;
                    }
                    catch
                    {
                        _sizeKey = "|" + Sheet;
                    }
                }
                return _sizeKey;
            }
        }

        /// <summary>
        /// The last pane; it throws on an empty list, which Usable rules out.
        /// </summary>
        internal PaneGeom Main => Panes[Panes.Count - 1];

        internal OverlayRect Area
        {
            get
            {
                // Folds from the empty default, and Union ignores an empty side, so no panes give
                // an empty area and one pane gives its clip.
                var area = default(OverlayRect);
                foreach (var p in Panes) area = area.Union(p.Clip);
                return area;
            }
        }
    }

    // One frozen pane of a grid window: its cell range and where its cells are on screen.
    internal sealed class PaneGeom
    {
        /// <summary>
        /// First row and column; HasRow and HasCol count NRows and NCols from there, end excluded.
        /// </summary>
        internal int Row, Col;
        internal int NRows, NCols;
        /// <summary>
        /// Pixel edges, one more than rows or columns: edges {0, 20, 40} for two rows give H 40. W
        /// and H read entry NCols or NRows, so a filled array needs that many plus one.
        /// </summary>
        internal int[] RowEdge = Array.Empty<int>();
        internal int[] ColEdge = Array.Empty<int>();
        internal double[] RowPts = Array.Empty<double>();
        internal double[] ColPts = Array.Empty<double>();

        internal double AnchorL, AnchorT;
        internal double OriginX, OriginY;

        internal bool HasMerges;

        internal OverlayRect Clip;

        internal bool HasRow(int row) => row >= Row && row < Row + NRows;
        internal bool HasCol(int col) => col >= Col && col < Col + NCols;
        internal bool Contains(int row, int col) => HasRow(row) && HasCol(col);

        internal double W => ColEdge.Length == 0 ? 0 : ColEdge[NCols] - ColEdge[0];
        internal double H => RowEdge.Length == 0 ? 0 : RowEdge[NRows] - RowEdge[0];
    }
}
