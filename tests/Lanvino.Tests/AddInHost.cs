using System.Text.RegularExpressions;
using ExcelDna.Integration;
using ExcelStandIn;
using Microsoft.Web.WebView2.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino.Tests
{
    /// <summary>
    /// The add-in loaded once for the run the way Excel loads it (the Excel-DNA stand-in's Host.Load on the Excel
    /// stand-in), in folders of its own and without a licence; the tests run command bodies behind the gate.
    /// </summary>
    public sealed class AddInHost
    {
        public static readonly AddInHost Shared = new AddInHost();
        public readonly ExcelApp App;
        public readonly LoadedAddIn AddIn;
        readonly string _log;

        AddInHost()
        {
            string home = SetupTests.NewHome();
            _log = Path.Combine(home, "lanvino.log");
            foreach (var (name, value) in new[] { ("LANVINO_LOG", _log), ("LANVINO_CACHE_ROOT", Path.Combine(home, "cache")),
                ("LANVINO_LICENCE", Path.Combine(home, "licence.json")), ("XDG_CONFIG_HOME", Path.Combine(home, "config")),
                ("XDG_DATA_HOME", Path.Combine(home, "data")), ("LANVINO_SMART_ANCHOR_ENTER", "1"), ("LANVINO_SAME_EDIT_ENTER", "1") })
                Environment.SetEnvironmentVariable(name, value);
            var excelWindow = new System.Windows.Forms.Form { Text = "Excel", ShowInTaskbar = false }.Handle;
            App = new ExcelApp { Hwnd = unchecked((int)excelWindow.ToInt64()) };
            // Excel's desk and grid windows under its main window, the grid as big as the stand-in window's usable area.
            var desk = CreateWindowEx(0, "XLDESK", null, Visible, 0, 0, 1325, 773, excelWindow, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            CreateWindowEx(0, "EXCEL7", null, Visible, 0, 0, 1325, 773, desk, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            App.Macros = (name, args) => AddIn.Run(name, args);
            App.Visible = true;
            App.Workbooks.Add();
            var addIn = typeof(Lanvino.AddIn).Assembly;
            AddIn = Host.Load(addIn, App, addIn.Location, excelWindow);
            // A modal window that no test answers would hang the run: closed after 10 s, as a user pressing Esc.
            new Thread(() =>
            {
                var seen = new Dictionary<System.Windows.Forms.Form, DateTime>();
                for (;; Thread.Sleep(500))
                    try
                    {
                        foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.Modal).ToList())
                            if (!seen.TryGetValue(f, out var since)) seen[f] = DateTime.Now;
                            else if (DateTime.Now - since > TimeSpan.FromSeconds(10)) f.BeginInvoke(new Action(f.Close));
                    }
                    catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        // user32 CreateWindowEx of the Windows stand-in (the test assembly has no dllmap of its own).
        const int Visible = 0x10000000;
        [System.Runtime.InteropServices.DllImport("libwin32.so", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr CreateWindowEx(int exStyle, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        /// <summary>A new active workbook holding the given cells ("Sheet!A1" = value or formula), other sheets added by name.</summary>
        public Excel.Workbook Book(params (string Cell, object Value)[] cells)
        {
            var wb = App.Workbooks.Add();
            var first = (Excel.Worksheet)wb.Worksheets[1];
            foreach (var (cell, value) in cells)
            {
                var parts = cell.Split('!');
                if (!wb.Worksheets.Cast<Excel.Worksheet>().Any(s => s.Name == parts[0]))
                {
                    if (first.Name == "Sheet1" && first.UsedRange.Count == 1 && first.Range["A1"].Value2 == null && parts[0] != "Sheet1") first.Name = parts[0];
                    else ((Excel.Worksheet)wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count])).Name = parts[0];
                }
                var r = ((Excel.Worksheet)wb.Worksheets[parts[0]]).Range[parts[1]];
                if (value is string s && s.StartsWith("=")) r.Formula = s; else r.Value2 = value;
            }
            ((Excel._Workbook)wb).Activate();
            return wb;
        }

        /// <summary>A saved workbook of its own name (Data!B2 = 21, Data!B3 = 4), open for other books to link to.</summary>
        public Excel.Workbook Source()
        {
            string path = Path.Combine(SetupTests.NewHome(), "Src" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".xlsx");
            using (var x = new ClosedXML.Excel.XLWorkbook())
            {
                x.AddWorksheet("Data").Cell("B2").Value = 21;
                x.Worksheet("Data").Cell("B3").Value = 4;
                x.SaveAs(path);
            }
            return App.Workbooks.Open(path);
        }

        public Excel.Range Cell(string sheetCell)
        {
            var parts = sheetCell.Split('!');
            var ws = (Excel.Worksheet)App.ActiveWorkbook.Worksheets[parts[0]];
            return ws.Range[parts[1]];
        }

        /// <summary>Selects a cell as the user would (raises SheetSelectionChange), its sheet activated first.</summary>
        public Excel.Range Select(string sheetCell)
        {
            var r = Cell(sheetCell);
            ((Excel._Worksheet)r.Worksheet).Activate();
            r.Select();
            Settle();
            return r;
        }

        /// <summary>Runs a command's own body (its CommandDef run delegate, behind the licence gate), then Excel's queue.</summary>
        public void Run(string id)
        {
            int from = Browser.Log.Count;
            using (ShadowRecorder.SelfWrite())
                CommandRegistry.ById(id).Run();
            Settle();
            Posted = Browser.Log.Skip(from).ToList();
        }

        /// <summary>Runs what the add-in queued for Excel's macro queue and the window messages, as Excel's idle loop does.</summary>
        public static void Settle()
        {
            for (int i = 0; i < 20; i++)
            {
                Host.Pump();
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>A page's script posts ready once it has loaded; the stand-in browser runs no script, so the test says it.</summary>
        public static void PageReady(string page) => Browser.QueueReply(page, "{\"type\":\"ready\"}");

        /// <summary>What C# posted to pages during the last Run.</summary>
        public List<string> Posted { get; private set; } = new List<string>();

        public string Status => App.StatusBar as string ?? "";

        public string Log => File.Exists(_log) ? File.ReadAllText(_log) : "";
    }
}
