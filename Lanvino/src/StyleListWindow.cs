/*
 * Shows a modal, borderless popup of style swatches and returns the key of the one the user picks,
 * or null. Show checks that Excel is visible, builds the window from a row list whose first entry
 * is the Erase item, runs it modally through ExcelOwner and reads the chosen key back. OnLoad
 * reads the DPI of the target monitor into _scale and places the window, and every later rectangle
 * is laid out in 96-dpi units and scaled by P. Painting, hit testing and keyboard moves share one
 * index space: 0..n-1 for tiles, n for the Erase item and -1 for none. Every way out goes through
 * Close with _closing set, and _chosen is set only by Choose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The Style List popup: a borderless window that shows the Custom styles as
    /// swatches, three to a row under a Custom heading, with an Erase item below.
    /// The first row passed in is the Erase item, the rest are the tiles in order.
    ///
    /// Each swatch and the Erase item show their key letter, so a typed letter
    /// picks exactly the tile it names. Escape, losing activation or a click
    /// outside the popup closes it without a choice.
    /// </summary>
    internal sealed class StyleListWindow : Form
    {
        /// <summary>
        /// Layout measures in 96-dpi units; P turns them into device pixels once _scale is known.
        /// </summary>
        private const int Columns = 3;
        private const int Edge = 1;
        private const int HeadH = 24;
        private const int Pad = 6;
        private const int Gap = 4;
        private const int TileW = 136;
        private const int TileH = 28;
        private const int FaceW = 108;
        private const int FaceH = 22;
        private const int KeyW = 18;
        private const int KeyH = 16;
        private const int RuleH = 9;
        private const int ItemH = 26;
        private const int ItemGutter = 32;

        /// <summary>
        /// Tile i here is rows[i + 1] of the list passed to Show.
        /// </summary>
        private readonly List<SmartStyles.Sample> _tiles;   // the Custom captures, capture order
        private readonly SmartStyles.Sample _erase;          // first row, for the Erase item
        /// <summary>
        /// Null means no anchor, and the popup is centred on the work area of the owner's monitor.
        /// </summary>
        private readonly Rectangle? _anchor;                 // screen-space anchor (device px)
        private readonly bool _dark;

        /// <summary>
        /// Read by Show after the modal loop ends; it stays null for Escape, deactivation or an
        /// outside press.
        /// </summary>
        private string _chosen;                  // the chosen sample's key, or null
        /// <summary>
        /// Set before each Close so deactivation, outside presses and keys do not close the window
        /// a second time.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Class style that gives the borderless window a drop shadow.
        /// </summary>
        private const int CS_DROPSHADOW = 0x20000;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_RBUTTONDBLCLK = 0x0206;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MBUTTONUP = 0x0208;
        private const int WM_MBUTTONDBLCLK = 0x0209;
        private const uint GW_OWNER = 4;
        private const uint MONITOR_DEFAULTTONEAREST = 2;
        private const uint SWP_NOZORDER = 4;
        private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new IntPtr(-4);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "MonitorFromRect")]
        private static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// rows must hold at least the Erase row, because rows[0] is read unchecked; with one row
        /// there are no tiles.
        /// </summary>
        private StyleListWindow(List<SmartStyles.Sample> rows, Rectangle? anchor)
        {
            _erase = rows[0];
            _tiles = new List<SmartStyles.Sample>(rows.GetRange(1, rows.Count - 1));
            _anchor = anchor;
            _dark = ExplorerWindow.ExplorerUsesDarkMode();
            Text = "Style List";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            DoubleBuffered = true;
            // Starts off-screen; OnLoad moves and sizes it once the monitor DPI is known.
            Location = new Point(-32000, -32000);
            BackColor = Colour("xlm-ground", SystemColors.Menu);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        protected override void CreateHandle()
        {
            PerMonitorDpi.CreateHandle(base.CreateHandle, "Style List (Excel look)");
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registers the handle with ClickWatch while it exists, and OnHandleDestroyed removes
            // it again before the base handling.
            ClickWatch.NoteMenuWindow(Handle, true);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            ClickWatch.NoteMenuWindow(Handle, false);
            base.OnHandleDestroyed(e);
        }

        /// <summary>Sizes the popup for the DPI of the anchor's monitor (or the
        /// owner's), then places it under the anchor, kept on the work area, or
        /// centred on the work area without an anchor.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Stays zero if the context call throws, so the finally block then has nothing to
            // restore.
            IntPtr previousDpiContext = IntPtr.Zero;
            try
            {
                // With per-monitor awareness the monitor rectangles and SetWindowPos use physical
                // pixels, which matches the P scaling below.
                previousDpiContext = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);
            }
            catch
            {
            }
            try
            {
                IntPtr monitor;
                // The monitor under the anchor wins; otherwise the owner's monitor, or the popup's
                // own when GetWindow finds no owner.
                if (_anchor.HasValue)
                {
                    Rectangle a = _anchor.Value;
                    RECT probe = new RECT { Left = a.Left, Top = a.Top, Right = a.Right, Bottom = a.Bottom };
                    monitor = MonitorFromRect(ref probe, MONITOR_DEFAULTTONEAREST);
                }
                else
                {
                    IntPtr owner = GetWindow(Handle, GW_OWNER);
                    monitor = MonitorFromWindow(owner != IntPtr.Zero ? owner : Handle, MONITOR_DEFAULTTONEAREST);
                }
                uint dpi = 96;
                // Type 0 asks for the effective DPI; any failure falls back to 96, giving a scale
                // of 1.
                try { uint unused; GetDpiForMonitor(monitor, 0, out dpi, out unused); } catch { dpi = 96; }
                // Must be set before BaseSize is scaled here and before any paint or hit test uses
                // P.
                _scale = dpi / 96f;

                Size baseSize = BaseSize();
                // Example: with five tiles the base size is 430 by 137, so at 144 dpi (scale 1.5)
                // the window is 645 by 206.
                int pw = P(baseSize.Width), ph = P(baseSize.Height);
                MONITORINFO info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                int x = 100, y = 100;
                if (GetMonitorInfo(monitor, ref info))
                {
                    RECT work = info.rcWork;
                    // Centred placement, kept when there is no anchor.
                    x = work.Left + (work.Right - work.Left - pw) / 2;
                    y = work.Top + (work.Bottom - work.Top - ph) / 2;
                    if (_anchor.HasValue)
                    {
                        Rectangle anchor = _anchor.Value;
                        // Left edge follows the anchor but is clamped so the right edge stays on
                        // the work area.
                        x = Math.Max(work.Left, Math.Min(anchor.Left, work.Right - pw));
                        // Below the anchor if it fits; otherwise above it, but never above the
                        // work area's top. Example: work bottom 1080, anchor bottom 1000 and
                        // height 206 give 1206, so it goes to anchor.Top - 206.
                        y = (anchor.Bottom + ph <= work.Bottom)
                            ? anchor.Bottom
                            : Math.Max(work.Top, anchor.Top - ph);
                    }
                }
                SetWindowPos(Handle, IntPtr.Zero, x, y, pw, ph, SWP_NOZORDER);
            }
            catch (Exception ex)
            {
                Log.Error("Style List (Excel look): placing the window failed", ex);
                // On failure the popup keeps its unscaled size at a fixed spot rather than staying
                // off-screen.
                Location = new Point(100, 100);
            }
            finally
            {
                // Restores the thread's earlier DPI context so the change does not leak into later
                // work on the thread.
                if (previousDpiContext != IntPtr.Zero)
                {
                    try { SetThreadDpiAwarenessContext(previousDpiContext); } catch { }
                }
            }
        }

        // Losing activation closes the popup without a choice.
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            if (!_closing && !IsDisposed) { _closing = true; Close(); }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Capture sends presses outside the window to this window, which is how WndProc can
            // see them.
            if (!_closing) Capture = true;
        }

        // The popup holds the mouse capture: a press outside its client area
        // closes it, and capture is taken back after every button release.
        protected override void WndProc(ref Message m)
        {
            bool buttonDown = m.Msg == WM_LBUTTONDOWN || m.Msg == WM_LBUTTONDBLCLK
                || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_RBUTTONDBLCLK
                || m.Msg == WM_MBUTTONDOWN || m.Msg == WM_MBUTTONDBLCLK;
            if (buttonDown && !_closing)
            {
                long lParam = m.LParam.ToInt64();
                // lParam holds client coordinates as signed 16-bit halves; the short casts keep
                // points left of or above the window negative.
                Point point = new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
                if (!ClientRectangle.Contains(point))
                {
                    _closing = true;
                    Close();
                    // Returns without base handling, so the outside press closes the popup and
                    // does nothing else.
                    return;
                }
            }
            base.WndProc(ref m);
            bool buttonUp = m.Msg == WM_LBUTTONUP || m.Msg == WM_RBUTTONUP || m.Msg == WM_MBUTTONUP;
            // Capture is set again after the base handling of a release, so the next outside press
            // still reaches this window.
            if (buttonUp && !_closing && !IsDisposed && Visible)
                Capture = true;
        }

        private float _scale = 1f;
        /// <summary>
        /// Highlighted index: -1 none, 0..n-1 a tile, n the Erase item.
        /// </summary>
        private int _hot = -1;
        /// <summary>
        /// Ceiling division: five tiles give (5 + 2) / 3 = 2 rows.
        /// </summary>
        private int Rows { get { return (_tiles.Count + Columns - 1) / Columns; } }
        private int GridTop { get { return Edge + HeadH + Pad; } }
        /// <summary>
        /// Max keeps an empty grid from subtracting a gap, so zero tiles give GridBottom equal to
        /// GridTop.
        /// </summary>
        private int GridBottom { get { return GridTop + Rows * TileH + Math.Max(0, Rows - 1) * Gap; } }
        /// <summary>
        /// The Erase item sits below a Pad and the band for the divider rule.
        /// </summary>
        private int ItemTop { get { return GridBottom + Pad + RuleH; } }

        private Size BaseSize()
        {
            // Width is 1 + 6 + 3 * 136 + 2 * 4 + 6 + 1 = 430; height grows by TileH + Gap for each
            // extra row.
            return new Size(Edge + Pad + Columns * TileW + (Columns - 1) * Gap + Pad + Edge, ItemTop + ItemH + 4 + Edge);
        }

        private Rectangle TileRect(int tile)
        {
            // Tiles fill rows left to right: tile 4 is column 1 of row 1.
            int col = tile % Columns, row = tile / Columns;
            return new Rectangle(Edge + Pad + col * (TileW + Gap), GridTop + (row * (TileH + Gap)), TileW, TileH);
        }

        private Rectangle ItemRect()
        {
            // Spans the width inside the edge with 2 units on each side: X 3 and width 424.
            return new Rectangle(Edge + 2, ItemTop, BaseSize().Width - 2 * Edge - 4, ItemH);
        }

        /// <summary>
        /// Math.Round with its default rounding sends halves to the even integer.
        /// </summary>
        private int P(double v) { return (int)Math.Round(v * _scale); }
        private Rectangle P(Rectangle r)
        {
            // Edges are scaled one by one so neighbouring rectangles share scaled edges. Example
            // at scale 1.25: tile 1 runs from 147 to 283, giving X 184 and width 170.
            return new Rectangle(P(r.X), P(r.Y), P(r.Right) - P(r.X), P(r.Bottom) - P(r.Y));
        }

        /// <summary>The tile under a device point: 0..n-1, n for the Erase item,
        /// -1 for no hit.</summary>
        private int HitTest(Point devicePoint)
        {
            // Scales the same 96-dpi rectangles OnPaint draws, so hits match what is on screen.
            for (int i = 0; i < _tiles.Count; i++)
                if (P(TileRect(i)).Contains(devicePoint)) return i;
            if (P(ItemRect()).Contains(devicePoint)) return _tiles.Count; // the Erase slot, value n
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            Size baseSize = BaseSize();
            // Rectangles here are in 96-dpi units and go through P; only the outer edge uses
            // ClientSize, already in device pixels.
            Color ink = Colour("xlm-ink", SystemColors.MenuText);

            // Edge line, no rounded corners.
            using (Pen edge = new Pen(Colour("xlm-edge", SystemColors.ControlDark)))
                g.DrawRectangle(edge, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);

            // Custom heading on the heading tint, divider rule beneath the grid.
            using (SolidBrush head = new SolidBrush(Colour("xlm-head", SystemColors.Control)))
                g.FillRectangle(head, P(new Rectangle(Edge, Edge, baseSize.Width - 2 * Edge, HeadH)));
            using (Font font = new Font("Segoe UI", P(12), FontStyle.Bold, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, "Custom", font, P(new Rectangle(Edge + 8, Edge, baseSize.Width - 2 * Edge - 14, HeadH)),
                    Colour("xlm-head-ink", SystemColors.ControlText), TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            for (int i = 0; i < _tiles.Count; i++) DrawTile(g, i);

            using (Pen rule = new Pen(Colour("xlm-edge", SystemColors.ControlDark)))
            {
                // The rule runs through the middle of the RuleH band between the grid and the
                // Erase item, starting after the key gutter.
                int ruleY = P(GridBottom + Pad + (RuleH / 2));
                g.DrawLine(rule, P(Edge + ItemGutter), ruleY, P(baseSize.Width - Edge - 2), ruleY);
            }

            // The Erase item: its own letter, then its label.
            Rectangle er = ItemRect();
            // The Erase item is hot when _hot equals the tile count, matching HitTest and Choose.
            if (_hot == _tiles.Count) DrawHot(g, P(er));
            // DrawKey takes a 96-dpi rectangle and scales it itself.
            DrawKey(g, _erase.Letter, new Rectangle(er.X + 5, er.Y + (ItemH - KeyH) / 2, KeyW, KeyH));
            using (Font font = new Font("Segoe UI", P(12), FontStyle.Regular, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, _erase.Label, font,
                    P(new Rectangle(er.X + ItemGutter + 4, er.Y, er.Width - ItemGutter - 8, ItemH)),
                    ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void DrawTile(Graphics g, int index)
        {
            SmartStyles.Sample tile = _tiles[index];
            Rectangle r = TileRect(index);
            if (_hot == index) DrawHot(g, P(r));
            Rectangle face = P(new Rectangle(r.X + 3, r.Y + 3, FaceW, FaceH));
            // A sample without a fill shows the cell colour, as an unformatted cell would.
            using (SolidBrush fill = new SolidBrush(tile.Fill ?? Colour("xl-cell", SystemColors.Window)))
                g.FillRectangle(fill, face);
            // A real gridline, so the unfilled face reads as the sheet, not a void.
            using (Pen grid = new Pen(Colour("xl-grid", SystemColors.ControlDark)))
                g.DrawRectangle(grid, face.X, face.Y, face.Width - 1, face.Height - 1);
            using (SolidBrush lineBrush = new SolidBrush(tile.Line))
            {
                // Floors keep both weights visible at small scales: thin is at least 1 px, thick
                // at least 2.
                int thin = Math.Max(1, P(1));
                int thick = Math.Max(2, P(2));
                // An empty border string draws nothing; "medium" draws thick and any other value
                // draws thin.
                if (tile.Top.Length > 0)
                    g.FillRectangle(lineBrush, face.X + 1, face.Y + 1, face.Width - 2, tile.Top == "medium" ? thick : thin);
                if (tile.Bottom.Length > 0)
                {
                    int h = tile.Bottom == "medium" ? thick : thin;
                    // Drawn upward from just inside the face's bottom gridline so the band stays
                    // inside the face.
                    g.FillRectangle(lineBrush, face.X + 1, face.Bottom - 1 - h, face.Width - 2, h);
                }
            }
            // Points become pixels at 96 dpi, then scale: 11 pt is about 14.7 px, and 22 px at
            // scale 1.5.
            using (Font font = SmartStyles.SampleFont((float)(tile.SizePt * 96 / 72) * _scale, tile.Bold))
            using (SolidBrush ink = new SolidBrush(tile.Ink))
            using (StringFormat format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                // Antialiased name text only: the rest stays ClearType.
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(tile.Label, font, ink,
                    new RectangleF(face.X + P(4), face.Y + 1, face.Width - P(6), face.Height - 2), format);
                // Restores the ClearType hint for the key box and the tiles painted after this
                // one.
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            }
            DrawKey(g, tile.Letter, new Rectangle(r.X + 3 + FaceW + 3, r.Y + (r.Height - KeyH) / 2, KeyW, KeyH));
        }

        private void DrawHot(Graphics g, Rectangle device)
        {
            using (SolidBrush hot = new SolidBrush(Colour("xlm-hot", SystemColors.MenuHighlight)))
                g.FillRectangle(hot, device);
            using (Pen hotEdge = new Pen(Colour("xlm-hot-edge", SystemColors.Highlight)))
                g.DrawRectangle(hotEdge, device.X, device.Y, device.Width - 1, device.Height - 1);
        }

        private void DrawKey(Graphics g, string letter, Rectangle at96)
        {
            // A sample with an empty letter gets no key box.
            if (letter.Length == 0) return;
            Rectangle r = P(at96);
            using (SolidBrush fill = new SolidBrush(Colour("xlm-key", SystemColors.Info)))
                g.FillRectangle(fill, r);
            using (Pen ring = new Pen(Colour("xlm-key-edge", SystemColors.ControlDark)))
                g.DrawRectangle(ring, r.X, r.Y, r.Width - 1, r.Height - 1);
            using (Font font = new Font("Segoe UI", P(11), FontStyle.Regular, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, letter, font, r, Colour("xlm-key-ink", SystemColors.InfoText),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHot(HitTest(e.Location));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetHot(-1);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only the left button picks; a release over no item (-1) does nothing.
            if (e.Button != MouseButtons.Left) return;
            int hit = HitTest(e.Location);
            if (hit >= 0) Choose(hit);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // The Erase item's index is the tile count, one past the last tile.
            int erase = _tiles.Count;
            switch (keyData)
            {
                case Keys.Escape:
                    _closing = true; Close(); return true;
                case Keys.Return:
                    // Return picks only when something is highlighted.
                    if (_hot >= 0) Choose(_hot);
                    return true;
                case Keys.Right:
                    // With nothing hot, any arrow starts at tile 0; Right stops at the Erase item.
                    SetHot(_hot < 0 ? 0 : Math.Min(erase, _hot + 1));
                    return true;
                case Keys.Left:
                    SetHot(_hot < 0 ? 0 : Math.Max(0, _hot - 1));
                    return true;
                case Keys.Down:
                    // Down moves one row; from the last row, or where the tile below does not
                    // exist, it goes to the Erase item and stays there.
                    SetHot(_hot < 0 ? 0 : (_hot == erase ? erase : (_hot + Columns < _tiles.Count ? _hot + Columns : erase)));
                    return true;
                case Keys.Up:
                    // Up from the Erase item goes to the first tile of the last row; from a tile
                    // it moves one row up, stopping at tile 0.
                    SetHot(_hot < 0 ? 0 : (_hot == erase ? (Rows - 1) * Columns : Math.Max(0, _hot - Columns)));
                    return true;
            }
            // keyData carries modifier flags, so Shift or Ctrl with a letter falls outside this
            // range and goes to the base handling.
            if (keyData >= Keys.A && keyData <= Keys.Z)
            {
                // The swatches print their key letters: a letter picks exactly
                // the tile it names, the Erase item included.
                string letter = ((char)('A' + (keyData - Keys.A))).ToString();
                // The Erase letter is checked before the tiles, so it wins if a tile shares it;
                // among tiles the first match wins.
                if (_erase.Letter == letter) { Choose(erase); return true; }
                int index = _tiles.FindIndex(t => t.Letter == letter);
                if (index >= 0) { Choose(index); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void SetHot(int index)
        {
            if (index == _hot) return;
            _hot = index;
            Invalidate();
        }

        private void Choose(int index)
        {
            // Index n is the Erase key, a tile index maps to its key and anything else to null;
            // the popup closes either way.
            _chosen = index == _tiles.Count ? _erase.Key : (index >= 0 && index < _tiles.Count ? _tiles[index].Key : null);
            _closing = true;
            Close();
        }

        /// <summary>The chosen sample's key, or null (cancelled, or not opened
        /// because Excel is not visible).</summary>
        internal static string Show(List<SmartStyles.Sample> rows, Rectangle? anchor)
        {
            try
            {
                // A hidden Excel means no window is shown and the call returns null at once.
                if (!((Excel.Application)ExcelDnaUtil.Application).Visible)
                {
                    Log.Info($"Style List (Excel look): not opened - Excel is not visible, so nobody could answer it");
                    return null;
                }
            }
            catch (Exception e)
            {
                Log.Info($"Style List (Excel look): not opened - whether Excel is visible could not be read ({e.GetType().Name})");
                return null;
            }
            try
            {
                using (StyleListWindow dlg = new StyleListWindow(rows, anchor))
                {
                    // Blocks until Close; _chosen is read after this and before the using block
                    // disposes the window.
                    ExcelOwner.ShowModal(dlg);
                    Log.Info($"Style List (Excel look): {(dlg._chosen == null ? "cancelled" : "picked " + dlg._chosen)}");
                    return dlg._chosen;
                }
            }
            catch (Exception e)
            {
                // Any failure while building or showing the window is logged and treated as a
                // cancel.
                Log.Error("Style List (Excel look): the window failed", e);
                return null;
            }
        }

        private Color Colour(string token, Color windows)
        {
            // Looks up a themed colour for the current dark or light mode, with the given Windows
            // system colour as the fallback.
            return WebAssets.TokenColour(token, _dark, windows, "Style List (Excel look)");
        }
    }
}
