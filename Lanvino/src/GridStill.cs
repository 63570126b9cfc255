using System;
using System.Runtime.InteropServices;
using static Lanvino.LanvinoNative;
using Native = Lanvino.OverlayGeometry.Native;

namespace Lanvino
{
    /// <summary>
    /// Whether Excel's grid stands still, read from its pixels: a sample hashes the grid window's
    /// picture, and the pane signature hashes its row and column header strips through the
    /// witness. Both run on Excel's thread except the witness's copy.
    /// </summary>
    internal static class GridStill
    {
        /// <summary>The row-header strip left of the cells and the column-header strip above them, in screen pixels.</summary>
        internal struct HeaderStrips
        {
            internal WitnessRect Rows, Cols;
        }

        static IntPtr _grid, _mem, _bmp, _bits, _stock;
        static int _w, _h;

        /// <summary>Samples from now on read this grid window; a zero handle samples nothing.</summary>
        internal static void Begin(IntPtr grid)
        {
            if (grid != _grid) Dispose();
            _grid = grid;
        }

        /// <summary>The EXCEL7 grid under an Excel main window, or zero.</summary>
        internal static IntPtr FindGrid(IntPtr xlmain)
        {
            IntPtr desk = Native.FindWindowEx(xlmain, IntPtr.Zero, "XLDESK", null);
            return desk == IntPtr.Zero ? IntPtr.Zero : Native.FindWindowEx(desk, IntPtr.Zero, "EXCEL7", null);
        }

        /// <summary>The frame's header strips, or null when the sheet shows no headings.</summary>
        internal static HeaderStrips? StripsOf(GridFrame f)
        {
            OverlayRect c = f.Client, g = f.Cells;
            int rw = g.L - c.L, ch = g.T - c.T;
            if (rw < 2 || ch < 2 || g.Width < 2 || g.Height < 2) return null;
            return new HeaderStrips
            {
                Rows = new WitnessRect(f.ScreenX + c.L, f.ScreenY + g.T, rw, g.Height),
                Cols = new WitnessRect(f.ScreenX + g.L, f.ScreenY + c.T, g.Width, ch),
            };
        }

        /// <summary>
        /// The header strips' signature, handed to then on Excel's thread. A strip another
        /// window covers is not read: its pixels are that window's.
        /// </summary>
        internal static void ReadPaneSig(IntPtr grid, bool headings, HeaderStrips? strips, Action<WitnessRead> then)
        {
            if (!headings || strips == null) { then(WitnessRead.No("no header strips to read", false, 0)); return; }
            if (!Native.IsWindow(grid) || !Native.IsWindowVisible(grid)) { then(WitnessRead.No("the grid window is not shown", false, 0)); return; }
            var s = strips.Value;
            IntPtr root = GetAncestor(grid, GA_ROOT);
            foreach (var r in new[] { s.Rows, s.Cols })
            {
                IntPtr at = WindowFromPoint(new MirrorGpu.POINT { X = r.X + r.W / 2, Y = r.Y + r.H / 2 });
                if (at == IntPtr.Zero || GetAncestor(at, GA_ROOT) != root) { then(WitnessRead.No("covered by another window", true, 0)); return; }
            }
            GridWitness.Read(s.Rows, s.Cols, 0, then);
        }

        /// <summary>Hashes the grid window's client picture; blank when it is one colour throughout.</summary>
        internal static bool TrySample(out long sig, out bool blank)
        {
            sig = 0; blank = false;
            if (_grid == IntPtr.Zero || !GetClientRect(_grid, out MirrorGpu.RECT rc)) return false;
            int w = rc.R - rc.L, h = rc.B - rc.T;
            if (w <= 0 || h <= 0) return false;
            IntPtr dc = GetDC(_grid);
            if (dc == IntPtr.Zero) return false;
            try
            {
                if (_mem == IntPtr.Zero && (_mem = CreateCompatibleDC(dc)) == IntPtr.Zero) return false;
                if (_bmp == IntPtr.Zero || w != _w || h != _h)
                {
                    FreeBitmap();
                    var bi = new GridWitness.BitmapInfoHeader { Size = 40, Width = w, Height = -h, Planes = 1, BitCount = 32 };
                    _bmp = CreateDIBSection(dc, ref bi, DIB_RGB_COLORS, out _bits, IntPtr.Zero, 0);
                    if (_bmp == IntPtr.Zero) return false;
                    _w = w; _h = h;
                }
                IntPtr prev = SelectObject(_mem, _bmp);
                if (_stock == IntPtr.Zero) _stock = prev;
                if (!BitBlt(_mem, 0, 0, w, h, dc, 0, 0, SRCCOPY)) return false;
                GdiFlush();
                sig = GridWitness.Hash(GridWitness.Seed, _bits, w * h * 4, out blank);
                return true;
            }
            finally { ReleaseDC(_grid, dc); }
        }

        static void FreeBitmap()
        {
            if (_stock != IntPtr.Zero && _mem != IntPtr.Zero) SelectObject(_mem, _stock);
            if (_bmp != IntPtr.Zero) DeleteObject(_bmp);
            _bmp = _bits = IntPtr.Zero;
            _w = _h = 0;
        }

        internal static void Dispose()
        {
            try
            {
                FreeBitmap();
                if (_mem != IntPtr.Zero) DeleteDC(_mem);
            }
            catch { }
            _mem = _stock = IntPtr.Zero;
            _grid = IntPtr.Zero;
        }

        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(MirrorGpu.POINT p);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out MirrorGpu.RECT r);
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc, ref GridWitness.BitmapInfoHeader bi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
        [DllImport("gdi32.dll")] static extern bool GdiFlush();
    }
}
