using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Formula bar highlight: while Trace Lines is on, each reference in the active cell's formula
    /// is underlined in the formula bar in the colour of its trace line (the same slots, the same
    /// colour mode). The marks sit in a click-through window over the bar; they come off when the
    /// selection moves and stay off while the bar shows other text (an edit). Nothing is written.
    /// </summary>
    internal sealed class FormulaBarHighlight : ITraceFollower
    {
        private const string Label = "Formula bar highlight";
        private const int PollMs = 250;
        private static readonly FormulaBarHighlight Instance = new FormulaBarHighlight();
        private static nint _main, _bar;
        private static BarRequest _request;
        private static BarWindow _window;
        private static System.Windows.Forms.Timer _poll;
        private static string _said;

        internal static void Install()
        {
            try { _main = new IntPtr(((Excel.Application)ExcelDnaUtil.Application).Hwnd); }
            catch (Exception ex) { Log.Info($"{Label}: Excel's main window could not be read ({ex.GetType().Name}) - inactive this session"); return; }
            _bar = TypingWatch.FormulaBarOf(_main);
            if (_bar == IntPtr.Zero)
            {
                Log.Info($"{Label}: no formula bar window under Excel's main window - inactive this session");
                return;
            }
            TraceFollow.Register(TraceWay.TraceLines, Instance);
            Log.Info($"{Label}: follows Trace Lines ({(Settings.Current.FormulaBarHighlight ? "on" : "off in the settings")})");
        }

        internal static void Shutdown()
        {
            TraceFollow.Unregister(TraceWay.TraceLines, Instance);
            Hide();
            _poll?.Dispose();
            _poll = null;
            _window?.Dispose();
            _window = null;
        }

        // Trace Lines' own switch-on line is the one the status bar shows.
        public string OnSwitchedOn(TraceWay way) => null;
        public void OnSwitchedOff() => Hide();
        public void OnMotion() => Hide();
        public bool WantsTrace() => Settings.Current.FormulaBarHighlight;

        public void OnSettle(TraceFollow.Settled s)
        {
            if (!Settings.Current.FormulaBarHighlight || s.Abstain != null || !s.Show.Precedents || s.Book == null
                || s.Parsed is not { } parsed || !JsonRead.Flag(parsed.Root, "ok")) { Hide(); return; }
            // The slots Trace Lines drew this answer with, so a token and its line share a colour.
            var slots = parsed.Memo(RefSlots.Assign);
            if (slots.Spans.Count == 0) { Hide(); return; }
            // The bar writes in the book's standard font, the Normal style's.
            var font = s.Book.Styles["Normal"].Font;
            _request = new BarRequest
            {
                Formula = slots.FormulaText, Spans = slots.Spans, Colour = TraceLinesStyle.Current.Colour,
                FontName = Convert.ToString(font.Name), FontPt = Convert.ToSingle(font.Size)
            };
            if (_poll == null)
            {
                _poll = new System.Windows.Forms.Timer { Interval = PollMs };
                _poll.Tick += (_, _) => Draw();
            }
            _poll.Start();
            Draw();
        }

        private static void Hide()
        {
            _request = null;
            _poll?.Stop();
            if (_window != null && _window.Visible) _window.Hide();
        }

        // Reads the bar, lays the request's tokens out on it and puts the marks over it; run at the
        // settle and on every poll, so the marks follow the bar and leave while it shows an edit.
        private static void Draw()
        {
            var q = _request;
            if (q == null) return;
            nint dpi = OverlayGeometry.Native.SetThreadDpiPmV2();
            try
            {
                if (!OverlayGeometry.Native.IsWindow(_bar)) _bar = TypingWatch.FormulaBarOf(_main);
                var read = BarRead.Of(_bar);
                string why = "the formula bar is hidden or does not answer";
                var boxes = read == null ? null : FormulaBarMath.Boxes(q, read, out why);
                if (boxes == null)
                {
                    if (_window != null && _window.Visible) _window.Hide();
                    // Said once per change of reason, not on every poll.
                    if (why != _said) OverlayHost.LogRated("formula-bar|" + why, n => $"{Label}: not drawn - {why} (#{n})");
                    _said = why;
                    return;
                }
                _said = null;
                _window ??= new BarWindow();
                _window.Bounds = read.Screen;
                if (!_window.Visible) _window.Show();
                if (boxes.SequenceEqual(_window.Boxes)) return;
                _window.Boxes = boxes;
                _window.Invalidate();
            }
            catch (Exception ex)
            {
                Hide();
                Log.Error($"{Label}: the marks could not be drawn", ex);
            }
            finally { OverlayGeometry.Native.RestoreThreadDpi(dpi); }
        }

        // The click-through window over the bar; its colour key lets everything but the marks through.
        private sealed class BarWindow : Form
        {
            private static readonly Color Key = Color.FromArgb(1, 2, 3);
            internal List<BarBox> Boxes = new List<BarBox>();

            internal BarWindow()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = TransparencyKey = Key;
            }

            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.Style = unchecked((int)0x80000000);   // WS_POPUP
                    cp.ExStyle |= 0x080800A0;              // WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT
                    cp.Parent = _main;                     // owned by Excel's main window, so it stays just above it
                    return cp;
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                foreach (var b in Boxes)
                    using (var brush = new SolidBrush(b.Ink)) e.Graphics.FillRectangle(brush, b.Rect);
            }
        }
    }

    /// <summary>What the highlight asks of the bar: the traced formula, its references' spans with
    /// their slots, the font the bar writes in and the Trace Lines colour mode.</summary>
    internal sealed class BarRequest
    {
        internal string Formula, FontName;
        internal float FontPt;
        internal IReadOnlyList<(int Start, int End, int Identity)> Spans;
        internal TlColour Colour;

        /// <summary>A slot's ink as Trace Lines draws a precedent line in this colour mode.</summary>
        internal Color Ink(int slot) => Colour switch
        {
            TlColour.Direction => TraceColours.Precedent,
            TlColour.Single or TlColour.Certainty => TraceLinesView.Navy,
            _ => RefPalette.Slot(slot)
        };
    }

    /// <summary>The formula bar window as it stands: where it is on screen, its DPI and its text.</summary>
    internal sealed class BarRead
    {
        private const uint WM_GETTEXT = 13u, SMTO_ABORTIFHUNG = 2u;
        internal Rectangle Screen;
        internal uint Dpi;
        internal string Text;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, StringBuilder text, uint flags, uint timeoutMs, out IntPtr result);

        /// <summary>Null when the bar is gone, hidden or does not answer within 60 ms.</summary>
        internal static BarRead Of(nint bar)
        {
            if (bar == IntPtr.Zero || !OverlayGeometry.Native.IsWindowVisible(bar)
                || !OverlayGeometry.Native.GetWindowRect(bar, out var r)) return null;
            int len = TypingWatch.TextLength(bar);
            if (len < 0) return null;
            var sb = new StringBuilder(len + 1);
            if (SendMessageTimeout(bar, WM_GETTEXT, (IntPtr)(len + 1), sb, SMTO_ABORTIFHUNG, 60, out _) == IntPtr.Zero) return null;
            return new BarRead
            {
                Screen = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom),
                Dpi = OverlayGeometry.Native.DpiForWindow(bar), Text = sb.ToString()
            };
        }
    }

    /// <summary>One reference token's underline in the bar, in the bar's own pixels, and its ink.</summary>
    internal readonly struct BarBox
    {
        internal readonly Rectangle Rect;
        internal readonly Color Ink;
        internal BarBox(Rectangle rect, Color ink) { Rect = rect; Ink = ink; }
    }

    /// <summary>
    /// Where the tokens sit in the bar. The bar writes the formula from its top-left corner, line by
    /// line in one font, so a token starts at the width of its line's text before it.
    /// </summary>
    internal static class FormulaBarMath
    {
        // The bar's margin left of and above its text, and the underline's thickness, in 96-dpi pixels.
        private const float PadX = 4f, PadY = 2f, Rule = 2f;
        private const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

        /// <summary>The token underlines, or null and why when the bar does not show the formula
        /// the way it was traced or no token is in view.</summary>
        internal static List<BarBox> Boxes(BarRequest q, BarRead bar, out string why)
        {
            string text = bar.Text;
            // The bar shows the "=", which the engine's formula text may not carry.
            int shift = text == q.Formula ? 0 : text == "=" + q.Formula ? 1 : -1;
            if (shift < 0) { why = "the bar shows other text than the traced formula (an edit, or the formula in another language)"; return null; }
            float scale = bar.Dpi / 96f;
            int padX = (int)(PadX * scale), padY = (int)(PadY * scale), rule = Math.Max(1, (int)(Rule * scale));
            var boxes = new List<BarBox>();
            using (var font = new Font(q.FontName, q.FontPt * bar.Dpi / 72f, GraphicsUnit.Pixel))
            {
                int Width(string s) => s.Length == 0 ? 0 : TextRenderer.MeasureText(s, font, Size.Empty, Flags).Width;
                foreach (var line in text.Split('\n'))
                    if (2 * padX + Width(line) > bar.Screen.Width) { why = "the formula wraps in the bar"; return null; }
                int lineH = TextRenderer.MeasureText("Ag", font, Size.Empty, Flags).Height;
                foreach (var (start, end, slot) in q.Spans)
                {
                    int s0 = start + shift, e0 = end + shift;
                    if (e0 > text.Length) continue;
                    int from = s0 == 0 ? 0 : text.LastIndexOf('\n', s0 - 1) + 1, lineEnd = text.IndexOf('\n', s0);
                    if (lineEnd >= 0 && lineEnd < e0) e0 = lineEnd;
                    int row = 0;
                    for (int i = 0; i < from; i++) if (text[i] == '\n') row++;
                    int y = padY + (row + 1) * lineH - rule;
                    // A line below what the bar shows (the bar collapsed to one line) is not marked.
                    if (y + rule > bar.Screen.Height) continue;
                    int x0 = padX + Width(text.Substring(from, s0 - from)), x1 = padX + Width(text.Substring(from, e0 - from));
                    boxes.Add(new BarBox(new Rectangle(x0, y, x1 - x0, rule), q.Ink(slot)));
                }
            }
            why = "no reference token is in view in the bar";
            return boxes.Count == 0 ? null : boxes;
        }
    }
}
