/*
 * Keeps one table of twelve cell style definitions and drives three things from it: creating the
 * styles in a workbook through Excel interop, drawing their preview bitmaps, and listing them for
 * picking. Install and Apply both create styles through EnsureStyle, which counts each creation on
 * the write transaction. Apply first captures the selection's formats for undo, then sets the
 * style name on the cells. Two static fields are shared across calls: the last applied name, which
 * ApplyLast reuses, and the preview font face that ReadTheme refreshes and SampleFont reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Quick Styles: the twelve DorbeNor cell styles, kept under their "Smart ..." names in the
    /// workbook. Install creates them; Apply puts one on the selection (undoable through the
    /// style capture) and remembers it, so ApplyLast repeats it. The gallery and the Style List
    /// draw each one from the same table.
    /// </summary>
    internal static class SmartStyles
    {
        /// <summary>One row of the Style List: a style drawn as a cell would look, with its key letter.</summary>
        internal sealed class Sample
        {
            /// <summary>
            /// Top and Bottom are border weights: empty means no edge, "medium" is drawn 2 px thick
            /// in Preview, and any other text is drawn 1 px thick.
            /// </summary>
            internal string Letter = "", Label = "", Key = "", Top = "", Bottom = "";
            /// <summary>
            /// Null means no fill; Preview paints the tile white.
            /// </summary>
            internal Color? Fill;
            internal Color Line = Color.Black, Ink = Color.Black;
            /// <summary>
            /// Points, not pixels; Preview caps this at 12 before converting.
            /// </summary>
            internal double SizePt = 11;
            internal bool Bold;
        }

        /// <summary>
        /// One style in the table. A null Number leaves the number format out of the style entirely
        /// (IncludeNumber is false).
        /// </summary>
        private sealed class Def
        {
            /// <summary>
            /// Top and Bottom follow the same rule as in Sample: empty means no edge, "medium"
            /// means medium weight, and any other text means thin.
            /// </summary>
            internal string Name, Label, Number, Top = "", Bottom = "";
            internal double Size = 11;
            internal bool Bold, Italic;
            internal Color Ink = Color.Black;
            internal Color? Fill;
        }

        /// <summary>The style Erase puts back: Normal carries no format of its own.</summary>
        private const string EraseKey = "Normal";
        /// <summary>
        /// Shared by Number, Subtotal and Total so that those three format figures the same way.
        /// </summary>
        private const string Numbers = "#,##0_);(#,##0);\"-\"_)";

        // Title follows Page Format's banner (14 pt, white on the accent); Highlight is the input
        // style Make Input sets.
        private static readonly Def[] Defs =
        {
            new Def { Name = "Smart Title", Label = "Title", Size = 14, Bold = true, Ink = Color.White, Fill = Color.FromArgb(68, 114, 196) },
            new Def { Name = "Smart Heading", Label = "Heading", Size = 12, Bold = true, Bottom = "medium" },
            new Def { Name = "Smart Subheading", Label = "Subheading", Bold = true, Bottom = "thin" },
            new Def { Name = "Smart Highlight", Label = "Highlight", Ink = Color.FromArgb(0, 0, 255), Fill = Color.FromArgb(255, 242, 204) },
            new Def { Name = "Smart Number", Label = "Number", Number = Numbers },
            new Def { Name = "Smart Percent", Label = "Percent", Number = "0.0%_);(0.0%);\"-\"_)" },
            new Def { Name = "Smart Multiple", Label = "Multiple", Number = "0.0x" },
            new Def { Name = "Smart Date", Label = "Date", Number = "d-mmm-yy" },
            new Def { Name = "Smart Subtotal", Label = "Subtotal", Bold = true, Number = Numbers, Top = "thin" },
            new Def { Name = "Smart Total", Label = "Total", Bold = true, Number = Numbers, Top = "thin", Bottom = "medium" },
            new Def { Name = "Smart Check", Label = "Check", Ink = Color.FromArgb(0, 128, 0), Bold = true },
            new Def { Name = "Smart Note", Label = "Note", Size = 9, Italic = true, Ink = Color.FromArgb(118, 118, 118) },
        };

        /// <summary>The gallery's positions, each the index of a style in the table.</summary>
        internal static readonly int[] Shown = Enumerable.Range(0, Defs.Length).ToArray();

        // Each tile's letter is the first letter of its label not yet taken, else the first free
        // one; E stays Erase's.
        private static readonly string[] Letters = Keys();

        /// <summary>
        /// Set by Apply before anything is written, so a name whose apply then fails is still
        /// repeated. Null until the first Apply. It can hold "Normal" after an Erase.
        /// </summary>
        private static string _last;
        /// <summary>
        /// Stays at this default until ReadTheme reads a non-empty face, and keeps the last good
        /// face after that.
        /// </summary>
        private static string _font = "Calibri";

        /// <summary>
        /// Worked trace over the table: HIGHLIGHT finds H taken and gets I, SUBTOTAL gets U, TOTAL
        /// gets O, and NOTE finds N, O, T and E all taken, so it falls through the A–Z tail and
        /// gets A.
        /// </summary>
        private static string[] Keys()
        {
            // E is taken up front so that no tile gets Erase's letter.
            var taken = new HashSet<char> { 'E' };
            // HashSet.Add returns false for a letter already held, so First skips it; spaces and
            // other non-letters are skipped too. First would throw only if all 26 letters were
            // taken.
            return Defs.Select(d => d.Label.ToUpperInvariant().Concat(Enumerable.Range('A', 26).Select(c => (char)c))
                .First(c => c >= 'A' && c <= 'Z' && taken.Add(c)).ToString()).ToArray();
        }

        /// <summary>
        /// Case-insensitive match. Returns null for any name outside the table, "Normal" included.
        /// </summary>
        private static Def Find(string name) => Defs.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns null outside the table's range; ShortNameAt returns "" instead.
        /// </summary>
        internal static string NameAt(int index) => index < 0 || index >= Defs.Length ? null : Defs[index].Name;

        internal static string ShortNameAt(int index) => index < 0 || index >= Defs.Length ? "" : Defs[index].Label;

        /// <summary>The name a style goes by on screen and in undo labels.</summary>
        internal static string Display(string name) => name == EraseKey ? "Erase Formats" : Find(name)?.Label ?? name;

        /// <summary>Reads the active workbook's body font, so previews are drawn in the theme's face.</summary>
        internal static void ReadTheme()
        {
            // On any failure the previous face stays in use, and the failure is logged.
            try
            {
                var wb = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
                // Only a non-empty face name replaces the current one.
                if (wb != null && Convert.ToString(wb.Styles["Normal"].Font.Name) is string face && face.Length > 0) _font = face;
            }
            catch (Exception ex) { Log.Info($"Quick Styles: the workbook's font could not be read ({ex.Message}) - previews use {_font}"); }
        }

        /// <summary>
        /// px is in pixels and is clamped to at least 1. If the face cannot be created, the generic
        /// sans-serif family is used instead.
        /// </summary>
        internal static Font SampleFont(float px, bool bold)
        {
            var style = bold ? FontStyle.Bold : FontStyle.Regular;
            try { return new Font(_font, Math.Max(1f, px), style, GraphicsUnit.Pixel); }
            catch { return new Font(FontFamily.GenericSansSerif, Math.Max(1f, px), style, GraphicsUnit.Pixel); }
        }

        /// <summary>
        /// Copies the display fields from the table. Line is left at its default black.
        /// </summary>
        private static Sample SampleOf(int index)
        {
            Def d = Defs[index];
            return new Sample { Letter = Letters[index], Label = d.Label, Key = d.Name, Top = d.Top, Bottom = d.Bottom, Fill = d.Fill, Ink = d.Ink, SizePt = d.Size, Bold = d.Bold };
        }

        /// <summary>The gallery tile: the style drawn on a 112 x 22 cell.</summary>
        internal static object Preview(int index)
        {
            // Returns null rather than throwing for an index outside the table.
            if (index < 0 || index >= Defs.Length) return null;
            Sample s = SampleOf(index);
            // The caller receives and owns the bitmap.
            var bmp = new Bitmap(112, 22);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Clearing to the fill colour first lets the borders and text draw over it.
                g.Clear(s.Fill ?? Color.White);
                using (var line = new SolidBrush(s.Line))
                {
                    // Medium is 2 px, any other weight 1 px, spanning the full tile width.
                    if (s.Top.Length > 0) g.FillRectangle(line, 0, 0, bmp.Width, s.Top == "medium" ? 2 : 1);
                    // h is taken off the height so that the line sits on the bottom edge.
                    if (s.Bottom.Length > 0) { int h = s.Bottom == "medium" ? 2 : 1; g.FillRectangle(line, 0, bmp.Height - h, bmp.Width, h); }
                }
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // Points become pixels at 96 per 72. Title's 14 pt is capped to 12, giving 16 px;
                // Note's 9 pt gives 12 px.
                using (Font font = SampleFont((float)(Math.Min(s.SizePt, 12) * 96 / 72), s.Bold))
                using (var ink = new SolidBrush(s.Ink))
                using (var format = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(s.Label, font, ink, new RectangleF(3, 0, bmp.Width - 4, bmp.Height), format);
            }
            return bmp;
        }

        /// <summary>
        /// The Style List in either look; the Erase row comes first. Returns the chosen style's name,
        /// or null with <paramref name="error"/> null when closed without a choice.
        /// </summary>
        internal static string Pick(string title, bool excelLook, out string error)
        {
            error = null;
            // Read first so that the rows are drawn in the active workbook's body font.
            ReadTheme();
            // Erase takes row 0, so dialog index i maps to table row Shown[i-1].
            var rows = new List<Sample> { new Sample { Letter = "E", Label = "Erase Formats", Key = EraseKey } };
            rows.AddRange(Shown.Select(SampleOf));
            // The window's answer is returned as it is; error stays null on this path.
            if (excelLook) return StyleListWindow.Show(rows, null);
            var answer = PromptDialog.Show(new PromptDialog.Spec
            {
                Kind = "pick",
                Title = title,
                Glyph = "styles",
                OkLabel = "Apply",
                Hint = "Pick a style by its letter; E erases the selection's formats.",
                Fields =
                {
                    ["items"] = rows.Select(r => new { L = r.Letter + "  " + r.Label, D = 0 }).ToList(),
                    ["selected"] = 0,
                },
            });
            // The dialog's own unavailability message, if any, becomes the error.
            error = answer.Unavailable;
            // Only an integer inside the row count is accepted. For example, 3 returns rows[3],
            // which is Smart Subheading.
            if (answer.Value is JsonElement v && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) && i >= 0 && i < rows.Count)
                return rows[i].Key;
            // Any other non-null answer is reported as unreadable. A null answer means the dialog
            // was closed without a choice.
            if (answer.Value != null) error = "its answer could not be read";
            return null;
        }

        /// <summary>Creates the named style in the workbook when it is missing; one that is there is left as it is.</summary>
        internal static void EnsureStyle(Excel.Workbook wb, string name, WriteTx tx)
        {
            // An existing style returns here without calling Attempting. A lookup that throws
            // falls through to creation.
            try { if (wb.Styles[name] != null) return; }
            catch { }
            // An unknown name throws before anything is written.
            Def d = Find(name) ?? throw new InvalidOperationException("'" + name + "' is not a Quick Style");
            // Counted before Add, so Install can tell a creation from a style that already exists
            // by comparing Attempts.
            tx.Attempting();
            Excel.Style st = wb.Styles.Add(d.Name);
            st.IncludeNumber = d.Number != null;
            // Alignment and protection are left out, so applying the style keeps the cells' own
            // settings for them.
            st.IncludeAlignment = false;
            st.IncludeProtection = false;
            // Font, patterns and borders are always included, so a style without fill or edges
            // still clears them on the cells.
            st.IncludeFont = st.IncludePatterns = st.IncludeBorder = true;
            if (d.Number != null) st.NumberFormat = d.Number;
            st.Font.Size = d.Size;
            st.Font.Bold = d.Bold;
            st.Font.Italic = d.Italic;
            st.Font.Color = Painting.Rgb(d.Ink.R, d.Ink.G, d.Ink.B);
            if (d.Fill is Color f)
            {
                st.Interior.Pattern = Excel.XlPattern.xlPatternSolid;
                st.Interior.Color = Painting.Rgb(f.R, f.G, f.B);
            }
            else st.Interior.Pattern = Excel.XlPattern.xlPatternNone;
            // Both edges are set every time: an empty weight explicitly sets no line.
            foreach (var (edge, weight) in new[] { (Excel.XlBordersIndex.xlEdgeTop, d.Top), (Excel.XlBordersIndex.xlEdgeBottom, d.Bottom) })
            {
                Excel.Border b = st.Borders[edge];
                if (weight.Length == 0) { b.LineStyle = Excel.XlLineStyle.xlLineStyleNone; continue; }
                b.LineStyle = Excel.XlLineStyle.xlContinuous;
                b.Weight = weight == "medium" ? Excel.XlBorderWeight.xlMedium : Excel.XlBorderWeight.xlThin;
            }
            Log.Info($"Quick Styles: '{d.Name}' created in '{ActionScope.NameOf(wb, "workbook")}'");
        }

        /// <summary>
        /// Creates every missing style in the active workbook inside one transaction and reports
        /// the counts on the status bar.
        /// </summary>
        internal static void Install()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            Excel.Workbook wb = app.ActiveWorkbook;
            // With no active workbook, only the status bar changes.
            if (wb == null) { StatusBarSafe.Set(app, "Quick Styles: no workbook is active."); return; }
            int made = 0;
            var failed = new List<string>();
            using (WriteTx tx = ActionHistory.Begin(app, "Install Quick Styles"))
            {
                foreach (Def d in Defs)
                {
                    // Comparing Attempts before and after tells whether this style was newly
                    // created or already present.
                    int before = tx.Attempts;
                    try { EnsureStyle(wb, d.Name, tx); }
                    catch (Exception ex) { Log.Error($"Quick Styles: '{d.Name}' could not be created", ex); failed.Add(d.Name); continue; }
                    // A style that threw after Attempting is counted as failed, not as made.
                    if (tx.Attempts > before) made++;
                }
                // The created styles are noted as outside what undo restores.
                if (made > 0) tx.NotCovered($"the {made} style(s) created");
                // Example: with 3 made and 1 failed, the text reads "3 of 12 styles created", then
                // ", 8 already there", then the failed name.
                StatusBarSafe.Set(app, $"Quick Styles: {made} of {Defs.Length} styles created in '{wb.Name}'"
                    + (Defs.Length - made - failed.Count > 0 ? $", {Defs.Length - made - failed.Count} already there" : "")
                    + (failed.Count > 0 ? " - not created: " + string.Join(", ", failed) + " (see the log)" : "") + ".");
            }
        }

        internal static void ApplyLast()
        {
            // Nothing has been applied since load.
            if (_last == null)
            {
                StatusBarSafe.Set((Excel.Application)ExcelDnaUtil.Application, "Quick Styles: no style applied yet - pick one from the Quick Styles gallery first.");
                return;
            }
            Apply(_last);
        }

        /// <summary>Puts the style on the selection, installing it first where the workbook lacks it; Ctrl+Z puts the cells' formats back.</summary>
        internal static void Apply(string name)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            string label = "Apply " + Display(name);
            // The selection must be a Range whose worksheet belongs to a workbook; anything else
            // only gets the status message.
            if (!(app.Selection is Excel.Range sel) || !(sel.Worksheet is Excel.Worksheet ws) || !(ws.Parent is Excel.Workbook wb))
            {
                StatusBarSafe.Set(app, label + ": select the cells first.");
                return;
            }
            _last = name;
            using (WriteTx tx = ActionHistory.Begin(app, label))
            {
                try
                {
                    // Erase skips this step because "Normal" is not in the table, so EnsureStyle
                    // would throw for it.
                    if (name != EraseKey) EnsureStyle(wb, name, tx);
                    var set = new CaptureSet(label);
                    // Formats are captured before the write, so that undo can restore them.
                    FormatsCapture.Styles(set, wb, ws, sel, label, name);
                    // A refusal returns before any cell is touched; the using block still disposes
                    // the transaction.
                    if (set.Outcome == CaptureOutcome.Refused) { StatusBarSafe.Set(app, label + ": refused - " + set.Why + "."); return; }
                    CapturedEdit entry = set.Entry(label, ActionScope.Describe(wb, ws, "the selection"));
                    // Without an entry the style is still applied; it just cannot be undone
                    // through the chain.
                    if (entry == null) Log.Info($"{label}: not journalled - {set.Why}");
                    tx.Attempting();
                    CellEdit.SetStyleName(sel, name);
                    // Journalled only after SetStyleName succeeds, so a failed write leaves no
                    // undo entry.
                    if (entry != null) tx.Journal(entry);
                    StatusBarSafe.Set(app, $"{label}: {TypedCells.SafeAddr(sel)} on '{ws.Name}'" + tx.UndoClause() + ".");
                }
                catch (Exception ex)
                {
                    Log.Error($"{label} failed", ex);
                    // Checks the failure against the sheet's format-cells permission, so that the
                    // message can report protection.
                    WriteFailure failure = Protection.Classify(ws, SheetPermission.FormatCells, ex, sel);
                    StatusBarSafe.Set(app, label + ": the style " + failure.Text + ".");
                }
            }
        }
    }
}
