using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Predictive Connections: while a formula is typed, the cells it names so far are shaded
    /// (<see cref="PredictView"/>), and for two seconds after Enter. The typed text is read off
    /// the formula bar, which mirrors an in-cell edit too; nothing is written.
    /// </summary>
    internal static class PredictConnections
    {
        internal const string Label = "Predictive Connections";
        private const string Id = "predict_connections";
        /// <summary>
        /// 80 ms between reads of the formula bar; MaxRows and MaxCols are the sheet's size, used
        /// for whole columns and rows.
        /// </summary>
        private const int TickMs = 80, AfterEnterMs = 2000, MaxRows = 1048576, MaxCols = 16384;
        private const uint WM_GETTEXT = 13u, SMTO_ABORTIFHUNG = 2u;

        private static bool _gdevAllowed, _live;
        private static System.Windows.Forms.Timer? _timer;
        private static GridFrame? _frame;
        private static string _typed = "";
        /// <summary>
        /// TickCount after which the shading comes off once the edit has ended.
        /// </summary>
        private static int _hideAt;

        // One reference: an optional sheet, then a corner of column letters and/or row digits,
        // then an optional second corner.
        private static readonly Regex Ref = new Regex(
            @"\G(?:(?<s>'(?:[^']|'')+'|[A-Za-z_][\w.]*)!)?(?<c1>\$?[A-Za-z]{1,3})?(?<r1>\$?\d+)?(?<colon>:(?<c2>\$?[A-Za-z]{1,3})?(?<r2>\$?\d+)?)?",
            RegexOptions.Compiled);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, StringBuilder text, uint flags, uint timeoutMs, out IntPtr result);

        internal static bool IsOn() => Settings.Current.PredictConnections && _gdevAllowed;

        internal static void Install()
        {
            _gdevAllowed = DevAccess.Allows(Id);
            if (IsOn()) Start();
        }

        internal static void Shutdown() => Stop();

        internal static void Toggle()
        {
            var app = OfferApp.Get();
            var on = !IsOn();
            // A toggle by hand lifts the DevAccess gate for the session, so IsOn then follows the
            // setting alone.
            _gdevAllowed = true;
            Settings.Current.PredictConnections = on;
            var saveNote = Settings.Save() ? "" : " (the setting could not be saved; it lasts this session)";
            Log.Info(Label + (on ? " on" : " off"));
            if (on) Start(); else Stop();
            StatusBarSafe.Set(app, on
                ? $"Predictive Connections on - the cells a formula reads are shaded as you type it{saveNote}."
                : $"Predictive Connections off{saveNote}.");
        }

        private static void Start()
        {
            // A live timer marks the watch as started, so a second Start adds no handlers twice.
            if (_timer is not null) return;
            TypingWatch.Selected += OnSelected;
            TypingWatch.SheetActivated += ReadFrame;
            TypingWatch.ContextLost += Hide;
            TypingWatch.Written += OnWritten;
            TypingWatch.WantTypedEdits(Label, true);
            ReadFrame();
            _timer = new System.Windows.Forms.Timer { Interval = TickMs };
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }

        private static void Stop()
        {
            if (_timer is null) return;
            _timer.Stop(); _timer.Dispose(); _timer = null;
            TypingWatch.Selected -= OnSelected;
            TypingWatch.SheetActivated -= ReadFrame;
            TypingWatch.ContextLost -= Hide;
            TypingWatch.Written -= OnWritten;
            TypingWatch.WantTypedEdits(Label, false);
            Hide();
        }

        private static void OnSelected(object sh, Range target) => ReadFrame();

        // Read on Excel's thread while no edit runs: once a cell is being edited, the frame is what the shading draws on.
        private static void ReadFrame()
        {
            try { _frame = OverlayHost.ReadFrameNow(out var why); if (_frame is null) OnceLog.Say(Label, "no grid frame to shade on: " + why, false, "frame"); }
            catch (Exception ex) { _frame = null; Log.Info($"{Label}: the grid frame could not be read ({ex.GetType().Name})"); }
        }

        private static void Tick()
        {
            if (!TypingWatch.EditingNow)
            {
                // The subtraction wraps with TickCount, so the check still holds once TickCount
                // turns negative after about 24.9 days.
                if (_live && Environment.TickCount - _hideAt >= 0) Hide();
                return;
            }
            var text = BarText();
            if (text == _typed) return;
            _typed = text;
            var refs = text.StartsWith("=", StringComparison.Ordinal) && _frame is { } f ? Read(text, f.Sheet) : new List<PredictRef>();
            if (refs.Count == 0 || _frame is null) { if (_live) PredictView.Hide(); _live = false; return; }
            PredictView.ShowCached(_frame, refs);
            _live = true;
            // Once editing stops the shading lingers 300 ms, unless a committed formula extends it
            // to two seconds.
            _hideAt = Environment.TickCount + 300;
        }

        // A committed formula stays shaded two seconds; any other end of the edit drops the shading.
        private static void OnWritten(object sh, Range target, bool typed, string why, bool editCommit)
        {
            try
            {
                // HasFormula is an object that can be null, so only a plain true passes.
                if (!typed || sh is not Worksheet ws || !(target.HasFormula is true)) return;
                var refs = Read(Convert.ToString(target.Formula) ?? "", ws.Name);
                if (refs.Count == 0) return;
                var said = PredictView.ShowNow(refs);
                if (!string.IsNullOrEmpty(said)) Log.Info($"{Label}: {said}");
                _live = true;
                _hideAt = Environment.TickCount + AfterEnterMs;
                _typed = "";
            }
            catch (Exception ex) { Log.Info($"{Label}: the entered formula could not be read ({ex.GetType().Name})"); }
        }

        private static void Hide()
        {
            _live = false; _typed = "";
            PredictView.Hide();
        }

        private static string BarText()
        {
            var bar = TypingWatch.FormulaBar(TypingWatch.ExcelMain);
            if (bar == IntPtr.Zero) return "";
            int len = TypingWatch.TextLength(bar);
            if (len <= 0) return "";
            var sb = new StringBuilder(len + 1);
            // The buffer holds len plus the terminating null; the 60 ms timeout and abort-if-hung
            // keep a stuck bar from stalling this thread, and a failed send reads as empty.
            return SendMessageTimeout(bar, WM_GETTEXT, (IntPtr)(len + 1), sb, SMTO_ABORTIFHUNG, 60, out _) != IntPtr.Zero ? sb.ToString() : "";
        }

        /// <summary>The ranges a formula text names, in order. A reference the text ends inside
        /// is Partial and names what it has so far: C is column C, C3:C runs down column C.</summary>
        internal static List<PredictRef> Read(string formula, string home)
        {
            var refs = new List<PredictRef>();
            bool inText = false;
            for (int i = 1; i < formula.Length; i++)
            {
                char ch = formula[i];
                // A doubled quote inside a string toggles twice, so the text stays inside the
                // literal.
                if (ch == '"') { inText = !inText; continue; }
                if (inText || !(char.IsLetterOrDigit(ch) || ch == '$' || ch == '\'' || ch == '_')) continue;
                // A character that continues a word or number starts no reference, such as the 1
                // of A1 or the U of SUM.
                if (char.IsLetterOrDigit(formula[i - 1]) || formula[i - 1] is '_' or '.' or '$') continue;
                var m = Ref.Match(formula, i);
                int end = i + m.Length;
                if (m.Length == 0) continue;
                bool atEnd = end >= formula.Length;
                // A function's name, or a defined name, runs on past the reference.
                if (!atEnd && (char.IsLetterOrDigit(formula[end]) || formula[end] is '(' or '_' or '.' or '!')) { i = end; continue; }
                if (Corners(m, atEnd) is { } r)
                {
                    // 'a''b'! gives the sheet a'b; no sheet part means the formula's own sheet.
                    var sheet = m.Groups["s"].Success ? m.Groups["s"].Value.Trim('\'').Replace("''", "'") : home;
                    refs.Add(new PredictRef(sheet, r.r1, r.c1, r.r2, r.c2, atEnd));
                }
                // The loop's increment then resumes right after the reference.
                i = end - 1;
            }
            return refs;
        }

        private static (int r1, int c1, int r2, int c2)? Corners(Match m, bool atEnd)
        {
            int c1 = Col(m.Groups["c1"].Value), r1 = Row(m.Groups["r1"].Value);
            int c2 = Col(m.Groups["c2"].Value), r2 = Row(m.Groups["r2"].Value);
            // Row yields int.MaxValue for digits past int, and three letters reach XFE, 16385, so
            // both are rejected here.
            if (c1 > MaxCols || c2 > MaxCols || r1 > MaxRows || r2 > MaxRows) return null;
            if (!m.Groups["colon"].Success)
            {
                if (c1 > 0 && r1 > 0) return (r1, c1, r1, c1);
                return atEnd && c1 > 0 && r1 == 0 ? (1, c1, MaxRows, c1) : null;   // "C" typed so far: column C
            }
            if (c1 > 0 && r1 > 0)
            {
                // Corners are put in order: B5:A2 gives rows 2 to 5, columns 1 to 2.
                if (c2 > 0 && r2 > 0) return (Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
                if (!atEnd) return null;
                return c2 > 0 ? (r1, Math.Min(c1, c2), MaxRows, Math.Max(c1, c2)) : (r1, c1, r1, c1);   // "C3:C" runs down column C
            }
            if (c1 > 0 && r1 == 0 && (c2 > 0 && r2 == 0 || atEnd)) return (1, c1, MaxRows, Math.Max(c1, c2));   // C:E
            if (r1 > 0 && c1 == 0 && (r2 > 0 && c2 == 0 || atEnd)) return (Math.Min(r1, Math.Max(r1, r2)), 1, Math.Max(r1, r2), MaxCols);   // 3:5
            return null;
        }

        private static int Col(string s)
        {
            int n = 0;
            // Base 26 with A as 1: AB is 1*26+2 = 28; an empty group gives 0, meaning no column.
            foreach (char ch in s) if (ch != '$') n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return n;
        }

        private static int Row(string s)
            => int.TryParse(s.Replace("$", ""), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : s.Length > 0 ? int.MaxValue : 0;
    }
}
