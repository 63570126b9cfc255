using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// A peek at a referenced cell off the screen: a small window beside its label showing the
    /// cell's address, its value and its formula, with a strip of its row's cells either side.
    /// </summary>
    internal static class PeekView
    {
        private const int Strip = 3;
        private static Form _form;

        internal static void Open(PeekRef peek, OverlayRect rect)
        {
            var f = OverlayHost.Frame;
            if (f == null) return;
            var app = (Excel.Application)ExcelDnaUtil.Application;
            Excel.Worksheet ws;
            try
            {
                Excel.Workbook wb = peek.Book == null ? app.ActiveWorkbook : app.Workbooks[peek.Book];
                ws = (Excel.Worksheet)wb.Worksheets[peek.Sheet];
            }
            catch (Exception ex) { Log.Info($"Peek {peek.Describe()}: the sheet cannot be reached ({ex.GetType().Name})"); return; }
            var c = (Excel.Range)ws.Cells[peek.Row, peek.Col];
            string formula = Convert.ToString(c.Formula) ?? "";
            string text = peek.Describe() + "  " + Convert.ToString(c.Text) + (formula.StartsWith("=") ? "\n" + formula : "")
                + "\n" + ReadStripForSeam(app, ws, peek.Row, Math.Max(1, peek.Col - Strip), 2 * Strip + 1);
            Shutdown();
            var label = new Label { AutoSize = true, Text = text, Padding = new Padding(6), ForeColor = peek.Colour.IsEmpty ? SystemColors.InfoText : peek.Colour };
            _form = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.Manual, BackColor = SystemColors.Info,
                Location = new Point(f.ScreenX + rect.R + 4, f.ScreenY + rect.T),
            };
            _form.Controls.Add(label);
            label.Click += (s, e) => Shutdown();
            _form.Deactivate += (s, e) => Shutdown();
            _form.Show();
        }

        /// <summary>The texts of n cells of a row from col on, as the peek's strip shows them, joined by " | ".</summary>
        internal static string ReadStripForSeam(Excel.Application app, Excel.Worksheet ws, int row, int col, int n)
        {
            var r = ws.Range[ws.Cells[row, col], ws.Cells[row, col + Math.Max(1, n) - 1]];
            return string.Join(" | ", r.Cells.Cast<Excel.Range>().Select(c => Convert.ToString(c.Text)));
        }

        internal static void Shutdown()
        {
            var f = _form;
            _form = null;
            try { f?.Close(); f?.Dispose(); } catch { }
        }
    }
}
