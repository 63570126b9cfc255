// The add-in's start where no Excel exists: this program plays Excel's part and no more, on the Excel, Excel-DNA,
// WebView2 and Windows stand-ins. It opens the workbooks given, loads the built add-in the way Excel loads an .xll,
// carries out a user's steps (a script file or standard input, one a line) and after each prints what the user
// would see: status bar, changed cells, windows, what C# posted to pages, Excel commands run and the add-in's log.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelStandIn;
using Microsoft.Web.WebView2.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    /// <summary>
    /// Every step runs through Step, which does the work and then calls Settle and Report. The
    /// fields below hold what Report last printed, so each report shows only what changed since the
    /// step before.
    /// </summary>
    internal static class Program
    {
        const string Usage = "usage: ExcelHost.exe [--addin Lanvino.dll] book.xlsx... [script.txt | -]\n" +
            "steps: select Sheet!A1 | type Sheet!A1 =B1*2 | activate Sheet | press <controlId> [args] | key <chord> |\n" +
            "       run <macro> [args] | page <file.html> <json> | inputbox Sheet!A1 | inputbox cancel | save <path> | quit";

        static ExcelApp _app;
        static LoadedAddIn _addIn;
        static Form _main;
        static string _logPath;
        /// <summary>
        /// This is the byte offset in the log file up to which lines have already been printed.
        /// </summary>
        static long _logAt;
        /// <summary>
        /// These are counts of Browser.Log entries and executed Excel commands already printed;
        /// later entries are new.
        /// </summary>
        static int _pageAt, _excelAt;
        /// <summary>
        /// This is the snapshot of cell descriptions from the last Report, keyed like "Sheet1!B2".
        /// The next Report diffs against it.
        /// </summary>
        static Dictionary<string, string> _cells = new Dictionary<string, string>();
        /// <summary>
        /// For each open window, this holds its last printed state and the time it entered that
        /// state. WatchForms uses the time to close modal windows left unanswered.
        /// </summary>
        static readonly Dictionary<Form, (string State, DateTime Since)> _forms = new Dictionary<Form, (string, DateTime)>();

        [STAThread]
        static int Main(string[] args)
        {
            // The default add-in path is relative to the working directory. If it is not found
            // there, it is looked up again relative to the executable before the add-in loads.
            string addInPath = Path.Combine("Lanvino", "bin", "Release", "Lanvino.dll"), script = null;
            var books = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // "--addin" takes the next argument. Names ending in .xlsx or .xlsm are workbooks,
                // and the first other argument not starting with "--" is the script. Anything else
                // gives usage and exit code 3: "a.xlsx run.txt more.txt", a trailing "--addin", or
                // any other option.
                if (args[i] == "--addin" && i + 1 < args.Length) addInPath = args[++i];
                else if (Regex.IsMatch(args[i], @"\.xl(sx|sm)$", RegexOptions.IgnoreCase)) books.Add(args[i]);
                else if (script == null && !args[i].StartsWith("--", StringComparison.Ordinal)) script = args[i];
                else { Console.Error.WriteLine(Usage); return 3; }
            }

            // The add-in's own folders, as on a user's machine that has no licence: log, payload cache, licence, settings.
            var home = Path.Combine(Path.GetTempPath(), "cymelor-host-" + Process.GetCurrentProcess().Id);
            // The folder name includes the process id, so runs side by side get separate folders.
            Directory.CreateDirectory(home);
            _logPath = Path.Combine(home, "log", "lanvino.log");
            // These variables are set before the add-in assembly is loaded, so they are already in
            // place whenever it looks them up.
            foreach (var (name, value) in new[] { ("LANVINO_LOG", _logPath), ("LANVINO_CACHE_ROOT", Path.Combine(home, "cache")),
                ("LANVINO_LICENCE", Path.Combine(home, "licence", "licence.json")), ("XDG_CONFIG_HOME", Path.Combine(home, "config")),
                ("XDG_DATA_HOME", Path.Combine(home, "data")) })
                Environment.SetEnvironmentVariable(name, value);
            Console.WriteLine("add-in folders under " + home);

            // An exception on the UI thread is printed instead of Mono's modal exception dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // UI-thread exceptions are printed and the run continues; exceptions on other threads
            // are printed through the AppDomain handler.
            Application.ThreadException += (_, e) => Unhandled(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Console.WriteLine("  unhandled exception: " + e.ExceptionObject);

            // Excel's main window, never shown (Excel runs invisible here).
            _main = new Form { Text = "Excel", ShowInTaskbar = false };
            // Reading Handle creates the window handle now. It is needed as the Hwnd value, as the
            // parent of the desk window and by Host.Load.
            var hwnd = _main.Handle;
            // This must happen before Host.Load, which captures SynchronizationContext.Current for
            // ExcelAsyncUtil. With this context, QueueAsMacro posts a Drain to this thread.
            // Without it, queued macros would run only when Settle calls Host.Pump.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The timer fires inside any message loop, including the one a modal ShowDialog runs
            // during a step. That is how a dialog opened by a step can be closed after 5 s, when
            // the step itself is blocked.
            new System.Windows.Forms.Timer { Interval = 200, Enabled = true }.Tick += (_, _) => WatchForms();

            // Hwnd is an int here, so the handle is truncated with unchecked rather than
            // overflowing.
            _app = new ExcelApp { Hwnd = unchecked((int)hwnd.ToInt64()), Visible = true };
            // Application.Run calls end up here. Before the add-in is loaded, any macro name fails
            // with a COMException.
            _app.Macros = (name, a) => _addIn == null
                ? throw new COMException("Cannot run the macro '" + name + "'.", unchecked((int)0x800A03EC))
                : _addIn.Run(name, a);
            Step("open " + string.Join(" ", books), () =>
            {
                foreach (var b in books) _app.Workbooks.Open(Path.GetFullPath(b));
                // With no workbooks given, one new workbook is added, so there is always an active
                // workbook to work in.
                if (books.Count == 0) _app.Workbooks.Add();
            });
            // This is the add-in path taken four folders above the executable's base directory. It
            // is used only when the given path is relative and missing from the working directory.
            var besideExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", addInPath);
            if (!File.Exists(addInPath) && !Path.IsPathRooted(addInPath) && File.Exists(besideExe)) addInPath = besideExe;
            if (!File.Exists(addInPath))
            {
                Console.WriteLine($"the add-in is not built: {Path.GetFullPath(addInPath)} (build Lanvino/Lanvino.csproj, or give --addin)");
                return 1;
            }
            // Excel's desk and grid windows under its main window, the grid as big as the stand-in window's usable area,
            // made in the Windows stand-in the add-in calls (the libwin32.so beside it).
            var win32 = dlopen(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addInPath)), "libwin32.so"), 2);
            var create = Marshal.GetDelegateForFunctionPointer<CreateWindowEx>(dlsym(win32, "CreateWindowEx"));
            var desk = create(0, "XLDESK", null, Visible, 0, 0, 1325, 773, hwnd, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            // The grid window is a child of the desk window, which is a child of the main form's
            // handle, giving a three-level chain under Excel's window.
            create(0, "EXCEL7", null, Visible, 0, 0, 1325, 773, desk, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            Step("load " + addInPath, () =>
            {
                var assembly = Assembly.LoadFrom(Path.GetFullPath(addInPath));
                // The assembly's Location becomes ExcelDnaUtil.XllPath. The main form's handle
                // becomes ExcelDnaUtil.WindowHandle, which task panes use as their owner.
                _addIn = Host.Load(assembly, _app, assembly.Location, hwnd);
            });
            // If Load threw, Step printed the error and _addIn stayed null, so the run ends with
            // exit code 1.
            if (_addIn == null) return 1;

            // With no script, or "-", steps come from standard input.
            var input = script == null || script == "-" ? Console.In : new StreamReader(script);
            bool quit = false;
            // The loop ends at the end of input or after a quit step. Blank lines and lines
            // starting with "#" are skipped.
            for (string line; !quit && (line = input.ReadLine()) != null;)
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal)) quit = Do(line);
            }
            // If the input ended without quit, a quit step still runs, so the ribbons'
            // OnBeginShutdown and the add-ins' AutoClose are always called.
            if (!quit) Do("quit");
            // Environment.Exit ends the process even while the timer, forms or other foreground
            // threads are still alive.
            Environment.Exit(0);
            return 0;
        }

        const int Visible = 0x10000000;
        /// <summary>
        /// Strings are marshalled as UTF-16, and the call uses the C calling convention of the
        /// shared library.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        delegate IntPtr CreateWindowEx(int exStyle, string cls, string name, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr lib, string name);

        // One step; true when it ends the run.
        static bool Do(string line)
        {
            // The line is split twice. For "type Sheet1!A1 =B1*2" this gives verb "type", rest
            // "Sheet1!A1 =B1*2", first "Sheet1!A1" and tail "=B1*2".
            var (verb, rest) = Split(line);
            var (first, tail) = Split(rest);
            // Arguments stay strings. LoadedAddIn converts them to each parameter's type when the
            // macro or callback runs.
            object[] Args() => tail.Length == 0 ? new object[0] : tail.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb.ToLowerInvariant())
            {
                case "select": Step(line, () => Cell(rest).Select()); break;
                case "type":
                    Step(line, () =>
                    {
                        var cell = Cell(first);
                        // The cell is selected only when it is not already the active cell on the
                        // same sheet, so typing into the active cell causes no extra selection.
                        if (_app.ActiveCell?.Worksheet != cell.Worksheet || _app.ActiveCell.get_Address() != cell.get_Address()) cell.Select();
                        // The whole tail becomes the formula, so "type A1 hello world" enters the
                        // text "hello world".
                        cell.Formula = tail;
                    });
                    break;
                case "activate":
                    Step(line, () =>
                    {
                        // A workbook name is tried first, ignoring case. Otherwise the name is
                        // taken as a sheet of the active workbook, with surrounding quotes
                        // trimmed: "'My Sheet'" becomes "My Sheet".
                        var book = _app.Workbooks.Cast<Excel.Workbook>().FirstOrDefault(b => string.Equals(b.Name, rest, StringComparison.OrdinalIgnoreCase));
                        if (book != null) ((Excel._Workbook)book).Activate();
                        else ((Excel._Worksheet)_app.ActiveWorkbook.Worksheets[rest.Trim('\'')]).Activate();
                    });
                    break;
                case "press": Step(line, () => Returned(_addIn.Press(first, Args()))); break;
                case "key": Step(line, () => { if (!_app.Press(rest)) Console.WriteLine("  nothing is bound to " + rest); }); break;
                case "run":
                    Step(line, () =>
                    {
                        var a = Args();
                        // At most four arguments are passed; missing ones are null and any beyond
                        // the fourth are dropped.
                        Returned(_app.Run(first, a.ElementAtOrDefault(0), a.ElementAtOrDefault(1), a.ElementAtOrDefault(2), a.ElementAtOrDefault(3)));
                    });
                    break;
                case "page": Step(line, () => Browser.QueueReply(first, tail)); break;
                // The answer to Excel's next InputBox: the range picked (Type 8 returns it as a Range), or Cancel's False.
                case "inputbox": Step(line, () => _app.InputBoxAnswers.Enqueue(rest.Equals("cancel", StringComparison.OrdinalIgnoreCase) ? (object)false : Cell(rest))); break;
                case "save": Step(line, () => ((Book)_app.ActiveWorkbook).SaveAs(Path.GetFullPath(rest))); break;
                case "quit":
                    // The order follows Excel closing: Quit, then each ribbon's OnBeginShutdown,
                    // then each add-in's AutoClose. Clearing _cells makes the report after quit
                    // compare against an empty snapshot.
                    Step(line, () =>
                    {
                        _app.Quit();
                        _addIn.BeginShutdown();
                        _addIn.AutoClose();
                        _cells.Clear();
                    });
                    return true;
                default: Console.WriteLine("unknown step: " + line + "\n" + Usage); break;
            }
            return false;
        }

        // The first word (a quoted sheet name stays whole) and the rest.
        static (string, string) Split(string s)
        {
            // The optional quoted part keeps a sheet name with spaces in the first word. "'My
            // Sheet'!A1 5" gives ("'My Sheet'!A1", "5"), and an empty string gives ("", "").
            var m = Regex.Match(s, @"^((?:'[^']*')?\S*)\s*(.*)$");
            return (m.Groups[1].Value, m.Groups[2].Value);
        }

        /// <summary>
        /// Any address Evaluate accepts works, including ranges and names. A result that is not a
        /// Range, such as an error value, throws.
        /// </summary>
        static Excel.Range Cell(string address) =>
            _app.Evaluate(address) as Excel.Range ?? throw new ArgumentException("no such cell or range: " + address);

        static void Returned(object value)
        {
            if (value != null) Console.WriteLine("  returned: " + Show(value, null));
        }

        static void Step(string text, Action act)
        {
            Console.WriteLine("> " + text);
            try { act(); }
            catch (Exception e) { Console.WriteLine("  error: " + (e is TargetInvocationException { InnerException: { } inner } ? inner : e).Message); }
            // Settling before reporting lets work the step queued (macros, continuations, timers)
            // appear in this step's report.
            Settle();
            Report();
        }

        static void Unhandled(Exception e) => Console.WriteLine("  unhandled exception on the UI thread: " + e);

        // Runs what the add-in queued (QueueAsMacro, posted continuations, timers) until it has been quiet a while.
        static void Settle()
        {
            var quiet = Stopwatch.StartNew();
            var all = Stopwatch.StartNew();
            // This stops after 300 ms in which Host.Pump ran nothing, or after 10 s in all. Work
            // run inside DoEvents, such as posted drains, does not restart the quiet clock.
            while (quiet.ElapsedMilliseconds < 300 && all.ElapsedMilliseconds < 10000)
            {
                try { Application.DoEvents(); }
                catch (Exception e) { Unhandled(e); }   // Mono routes to ThreadException only inside its own message loops
                if (Host.Pump() > 0) quiet.Restart();
                Thread.Sleep(10);
            }
        }

        static void Report()
        {
            // A status bar that is empty or not a string is shown as "Ready".
            Console.WriteLine("  status bar: " + (_app.StatusBar is string s && s.Length > 0 ? s : "Ready"));
            var now = Cells();
            // The union also covers cells that have disappeared since the last report, which print
            // as "(empty)".
            foreach (var k in now.Keys.Union(_cells.Keys).Distinct())
            {
                now.TryGetValue(k, out var after);
                _cells.TryGetValue(k, out var before);
                if (after != before) Console.WriteLine($"  cell {k}: {after ?? "(empty)"}");
            }
            _cells = now;
            WatchForms();
            var pages = Browser.Log;
            foreach (var p in pages.Skip(_pageAt)) Console.WriteLine("  page: " + p);
            _pageAt = pages.Count;
            foreach (var id in _app.CommandBars.Executed.Skip(_excelAt)) Console.WriteLine("  Excel command: " + id);
            _excelAt = _app.CommandBars.Executed.Count;
            foreach (var l in NewLog()) Console.WriteLine("  log: " + l);
        }

        // Every cell with content or formatting: formula, value, number format, font colour and fill.
        static Dictionary<string, string> Cells()
        {
            var all = new Dictionary<string, string>();
            var books = _app.Workbooks.Cast<Excel.Workbook>().ToList();
            foreach (var b in books)
                foreach (Excel.Worksheet ws in b.Worksheets)
                    foreach (Excel.Range c in ws.UsedRange.Cells)
                    {
                        // The "is true" test treats anything that is not the boolean true as no
                        // formula.
                        bool formula = c.HasFormula is true;
                        var v = c.Value2;
                        var nf = Convert.ToString(c.NumberFormat, CultureInfo.InvariantCulture);
                        var font = Rgb(c.Font.Color);
                        var fill = Convert.ToInt32(c.Interior.Pattern) == (int)Excel.XlPattern.xlPatternNone ? "none" : Rgb(c.Interior.Color);
                        // A cell with no formula, no value, General format, black font and no fill
                        // is left out, so only cells with content or formatting appear.
                        if (!formula && v == null && nf == "General" && font == "#000000" && fill == "none") continue;
                        // A workbook prefix is added only when more than one workbook is open, for
                        // example "[a.xlsx]Sheet1!B2" instead of "Sheet1!B2". The address is
                        // relative, with no dollar signs.
                        var key = (books.Count > 1 ? "[" + b.Name + "]" : "") + ws.Name + "!" + c.get_Address(false, false);
                        // A formula cell reads like "=B1*2 = 4  format 0.00  fill #FFFF00".
                        // Non-default parts are appended and defaults are omitted.
                        all[key] = (formula ? c.Formula + " = " : "") + Show(v, c) + (nf == "General" ? "" : "  format " + nf)
                            + (font == "#000000" ? "" : "  font " + font) + (fill == "none" ? "" : "  fill " + fill);
                    }
            return all;
        }

        static string Rgb(object bgr)
        {
            int n = Convert.ToInt32(bgr, CultureInfo.InvariantCulture);
            // Excel stores colours with red in the low byte. For example, 255 (0x0000FF) prints as
            // "#FF0000", and 0xFF0000 prints as "#0000FF".
            return $"#{n & 0xFF:X2}{(n >> 8) & 0xFF:X2}{(n >> 16) & 0xFF:X2}";
        }

        /// <summary>
        /// Value2 gives numbers as double and worksheet errors as int. An int read from a cell is
        /// therefore shown through the cell's Text, which holds the error as displayed.
        /// </summary>
        static string Show(object v, Excel.Range cell) => v switch
        {
            null => "(empty)",
            string s => "\"" + s + "\"",
            int _ when cell != null => Convert.ToString(cell.Text, CultureInfo.InvariantCulture),   // an error value
            bool b => b ? "TRUE" : "FALSE",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        // Windows opened, hidden or closed; a modal one nobody answers is closed after 5 s, as a user pressing Esc.
        static void WatchForms()
        {
            var open = Application.OpenForms.Cast<Form>().Where(f => f != _main).ToList();
            foreach (var f in open)
            {
                // This gives, for example, "\"Options\" shown (modal)". Any change to the title or
                // visibility counts as a new state and is printed.
                var state = $"\"{f.Text}\" {(f.Visible ? f.Modal ? "shown (modal)" : "shown" : "hidden")}";
                if (!_forms.TryGetValue(f, out var seen) || seen.State != state)
                {
                    Console.WriteLine("  window " + state + Message(f));
                    // The time is reset on every state change, so the 5-second limit counts from
                    // when the window became a shown modal.
                    _forms[f] = seen = (state, DateTime.Now);
                }
                if (f.Visible && f.Modal && DateTime.Now - seen.Since > TimeSpan.FromSeconds(5))
                {
                    Console.WriteLine($"  window \"{f.Text}\" got no answer: the host closes it");
                    f.Close();
                }
            }
            // Windows no longer in OpenForms are reported closed. The title is read back from the
            // stored state as the text between its first pair of quotes.
            foreach (var f in _forms.Keys.Except(open).ToList())
            {
                Console.WriteLine($"  window \"{_forms[f].State.Split('"')[1]}\" closed");
                _forms.Remove(f);
            }
        }

        // A message box's text (Mono keeps it in a field of its MessageBox form).
        static string Message(Form f) =>
            f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) is string s ? ": " + s : "";

        // The add-in's log lines written since the last look.
        static IEnumerable<string> NewLog()
        {
            if (!File.Exists(_logPath)) return Enumerable.Empty<string>();
            // ReadWrite and Delete sharing let the add-in keep writing to, or replace, the log
            // while it is read here.
            using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the saved offset has been truncated or replaced, so reading
            // starts again from its beginning.
            if (fs.Length < _logAt) _logAt = 0;
            fs.Position = _logAt;
            var text = new StreamReader(fs).ReadToEnd();
            _logAt = fs.Length;
            // CRLF and LF endings both work, and empty lines are dropped.
            return text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        }
    }
}
