// Stands in for Excel: windows and panes as a screenless Excel has them (plain geometry, scroll positions kept).
using System.Collections;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelStandIn
{
    public sealed class Win : Window
    {
        private readonly Book _bk;
        private readonly List<XPane> _panes = new List<XPane>();
        private bool _frozen;
        private static int _made;
        private readonly int _own;
        internal Win(Book bk) { _bk = bk; _own = bk.Wins.Count == 0 ? 0 : ++_made; }
        private IXLWorksheet W => _bk.Active.W;

        public object Parent => _bk;
        public Panes Panes
        {
            get
            {
                int n = (SplitRow > 0 ? 2 : 1) * (SplitColumn > 0 ? 2 : 1);
                while (_panes.Count < n) _panes.Add(new XPane(this));
                return new PaneList(_panes.Take(n).ToList());
            }
        }
        public Pane ActivePane => Panes[Panes.Count];
        public object ActiveSheet => _bk.Active;
        public Sheets SelectedSheets => new SheetList(_bk, () => _bk.Selected);
        // The book's first window shows in the application's window (its desk and grid); a window made after it has its own.
        public int Hwnd => _own == 0 ? _bk.App.Hwnd : _own;
        /// <summary>
        /// Fixed at true with no setter; in Excel, Visible can be set, and a hidden window reads
        /// false.
        /// </summary>
        public bool Visible => true;
        public object Caption => _bk.Name;
        public int ScrollRow { get => Panes[Panes.Count].ScrollRow; set => Panes[Panes.Count].ScrollRow = value; }
        public int ScrollColumn { get => Panes[Panes.Count].ScrollColumn; set => Panes[Panes.Count].ScrollColumn = value; }
        public object Zoom { get; set; } = 100.0;
        public bool DisplayGridlines { get => W.ShowGridLines; set => W.ShowGridLines = value; }
        public bool DisplayHeadings { get => W.ShowRowColHeaders; set => W.ShowRowColHeaders = value; }
        public bool DisplayRightToLeft { get => W.RightToLeft; set => W.RightToLeft = value; }
        public bool FreezePanes
        {
            get => _frozen && (SplitRow > 0 || SplitColumn > 0);
            set
            {
                var at = _bk.App.Cursor(_bk.Active).Cell;
                _frozen = value;
                if (value) { if (SplitRow == 0 && SplitColumn == 0) W.SheetView.Freeze(at.Row - 1, at.Column - 1); }
                else { W.SheetView.SplitRow = 0; W.SheetView.SplitColumn = 0; }
            }
        }
        /// <summary>
        /// Setting true changes nothing here, where Excel splits the window at the active cell;
        /// only false acts, clearing both split positions.
        /// </summary>
        public bool Split { get => SplitRow > 0 || SplitColumn > 0; set { if (!value) { SplitRow = 0; SplitColumn = 0; } } }
        public int SplitRow { get => W.SheetView.SplitRow; set => W.SheetView.SplitRow = value; }
        public int SplitColumn { get => W.SheetView.SplitColumn; set => W.SheetView.SplitColumn = value; }
        public XlWindowState WindowState { get; set; } = XlWindowState.xlNormal;
        public XlWindowView View { get; set; } = XlWindowView.xlNormalView;
        public double Top { get; set; }
        public double Left { get; set; }
        public double Width { get; set; } = 1024;
        public double Height { get; set; } = 640;
        /// <summary>
        /// Fixed margins of 30 and 60 points stand in for the space that Excel measures from its
        /// own window frame and bars.
        /// </summary>
        public double UsableWidth => Width - 30;
        public double UsableHeight => Height - 60;
        internal double ZoomFactor => System.Convert.ToDouble(Zoom, CultureInfo.InvariantCulture) / 100;

        public object Activate() { _bk.Activate(); return true; }
        public bool Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (_bk.Wins.Count > 1) _bk.Wins.Remove(this); else _bk.Close(SaveChanges, Filename);
            return true;
        }
        // No screen: no point lies over a cell.
        public object RangeFromPoint(int x, int y) => null;
        public object SmallScroll(object Down = null, object Up = null, object ToRight = null, object ToLeft = null)
        {
            ScrollRow = Math.Max(1, ScrollRow + U.Or(Down, 0) - U.Or(Up, 0));
            ScrollColumn = Math.Max(1, ScrollColumn + U.Or(ToRight, 0) - U.Or(ToLeft, 0));
            return true;
        }
        /// <summary>
        /// The conversion assumes 96 pixels per inch, where Excel uses the screen's actual
        /// resolution.
        /// </summary>
        public int PointsToScreenPixelsX(int Points) => (int)Math.Round((Left + Points * ZoomFactor) * 96 / 72);
        public int PointsToScreenPixelsY(int Points) => (int)Math.Round((Top + Points * ZoomFactor) * 96 / 72);

        internal Sheet Sheet => _bk.Active;
    }

    public sealed class XPane : Pane
    {
        private readonly Win _w;
        private int _row = 1, _col = 1;
        internal XPane(Win w) { _w = w; }
        public int ScrollRow { get => _row; set => _row = Math.Max(1, Math.Min(U.MaxRow, value)); }
        public int ScrollColumn { get => _col; set => _col = Math.Max(1, Math.Min(U.MaxCol, value)); }
        public Range VisibleRange
        {
            get
            {
                var w = _w.Sheet.W;
                int rows = Math.Max(1, (int)(_w.UsableHeight / (w.RowHeight * _w.ZoomFactor))), cols = Math.Max(1, (int)(_w.UsableWidth / ((w.ColumnWidth * 7 + 5) * 0.75 * _w.ZoomFactor)));
                return new XRange(_w.Sheet, new Box(_row, _col, Math.Min(U.MaxRow, _row + rows - 1), Math.Min(U.MaxCol, _col + cols - 1)));
            }
        }
        public int PointsToScreenPixelsX(int Points) => _w.PointsToScreenPixelsX(Points);
        public int PointsToScreenPixelsY(int Points) => _w.PointsToScreenPixelsY(Points);
    }

    public sealed class PaneList : Panes
    {
        private readonly List<XPane> _panes;
        internal PaneList(List<XPane> panes) { _panes = panes; }
        public int Count => _panes.Count;
        [IndexerName("_Default")]
        public Pane this[int Index] => Index >= 1 && Index <= _panes.Count ? _panes[Index - 1] : throw U.Refuse("no such pane");
        public IEnumerator GetEnumerator() => _panes.GetEnumerator();
    }

    public sealed class WinList : Windows
    {
        private readonly List<Win> _wins;
        internal WinList(List<Win> wins) { _wins = wins; }
        public int Count => _wins.Count;
        [IndexerName("_Default")]
        public Window this[object Index] => Index is string s
            ? _wins.FirstOrDefault(w => string.Equals((string)w.Caption, s, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("no window " + s)
            : System.Convert.ToInt32(Index, CultureInfo.InvariantCulture) is var i && i >= 1 && i <= _wins.Count ? _wins[i - 1] : throw U.Refuse("no such window");
        public IEnumerator GetEnumerator() => _wins.ToList().GetEnumerator();
    }
}
