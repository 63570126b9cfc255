// Stands in for Excel: the Application - open workbooks, state flags, selection, events, keys and macros, Evaluate.
using System.Diagnostics;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelStandIn
{
    public sealed class ExcelApp : Application
    {
        internal readonly List<Book> Books = new List<Book>();
        internal Book ActiveBook;
        internal XRange Clip;
        internal int BookCounter;
        private readonly XLWorkbook _scratch = new XLWorkbook();
        private int _styleCells;

        /// <summary>Runs a macro by name with its arguments; the host plugs in its macro registry here.</summary>
        public Func<string, object[], object> Macros { get; set; }

        /// <summary>Keys bound with OnKey: key text to macro name ("" = key disabled).</summary>
        public Dictionary<string, string> Keys { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What OnUndo / OnRepeat last offered: menu text and macro.</summary>
        public (string Text, string Macro) Undo { get; private set; }
        public (string Text, string Macro) Repeat { get; private set; }

        public CommandBars CommandBars { get; } = new CommandBars();
        public int AutomationSecurity { get; set; } = 1;

        /// <summary>Presses a key: runs the macro OnKey bound to it; false when nothing is bound.</summary>
        public bool Press(string key)
        {
            // Ctrl+Z that no OnKey takes runs what OnUndo offered, as Excel's Undo does.
            if ((!Keys.TryGetValue(key, out var macro) || macro.Length == 0) && (key != "^z" || string.IsNullOrEmpty(macro = Undo.Macro))) return false;
            RunMacro(macro, new object[0]);
            return true;
        }

        public Application Application => this;
        public Workbook ActiveWorkbook => ActiveBook;
        public object ActiveSheet => ActiveBook?.Active;
        public Window ActiveWindow => ActiveBook?.Wins[0];
        public Range ActiveCell => ActiveBook == null ? null : Cursor(ActiveBook.Active).Cell;
        public object Selection => ActiveBook == null ? null : Cursor(ActiveBook.Active).Sel;
        public Workbooks Workbooks => new BookList(this);
        public Windows Windows => new WinList(Books.SelectMany(b => b.Wins).ToList());
        public bool Ready => true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        /// <summary>
        /// CalculationState is fixed at xlDone; Excel reports xlCalculating or xlPending while a
        /// recalculation is under way or due.
        /// </summary>
        public XlCalculationState CalculationState => XlCalculationState.xlDone;
        public bool EnableEvents { get; set; } = true;
        public bool PrintCommunication { get; set; } = true;
        public WorksheetFunction WorksheetFunction => new XFunctions();
        public object StatusBar { get; set; } = false;
        public bool Visible { get; set; }
        /// <summary>
        /// Iteration is only stored: Calculate never reads it, whereas Excel iterates circular
        /// references while it is on.
        /// </summary>
        public bool Iteration { get; set; }
        public XlCutCopyMode CutCopyMode
        {
            get => Clip == null ? 0 : _cutCopy;
            set { _cutCopy = value; if (value == 0) Clip = null; }
        }
        private XlCutCopyMode _cutCopy;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public ProtectedViewWindows ProtectedViewWindows => new Coll(Enumerable.Empty<object>());
        public ProtectedViewWindow ActiveProtectedViewWindow => null;
        public Dialogs Dialogs => new XDialogs();
        /// <summary>
        /// Version is fixed at "16.0" and Build at 0; Excel reports its own version and build
        /// number.
        /// </summary>
        public string Version => "16.0";
        public int Build => 0;
        /// <summary>
        /// This gives .NET's description of the operating system, whose wording differs from the
        /// string Excel returns.
        /// </summary>
        public string OperatingSystem => Environment.OSVersion.ToString();
        public bool Interactive { get; set; } = true;
        public bool UserControl { get; set; }
        /// <summary>The main window handle; the host sets it to its own window.</summary>
        public int Hwnd { get; set; }
        public string DecimalSeparator { get; set; } = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        public string ThousandsSeparator { get; set; } = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
        public bool UseSystemSeparators { get; set; } = true;

        public object get_International(object Index = null)
        {
            var nf = CultureInfo.CurrentCulture;
            switch ((XlApplicationInternational)U.Or(Index, 0))
            {
                case XlApplicationInternational.xlListSeparator: return nf.TextInfo.ListSeparator;
                case XlApplicationInternational.xlDecimalSeparator: return UseSystemSeparators ? nf.NumberFormat.NumberDecimalSeparator : DecimalSeparator;
                case XlApplicationInternational.xlThousandsSeparator: return UseSystemSeparators ? nf.NumberFormat.NumberGroupSeparator : ThousandsSeparator;
                // Only the list, decimal and thousands separators are answered and any other index
                // throws, whereas Excel answers every XlApplicationInternational index.
                default: throw U.Refuse("international setting not kept");
            }
        }

        public void OnKey(string Key, object Procedure = null)
        {
            if (U.Omitted(Procedure)) Keys.Remove(Key);
            else Keys[Key] = Convert.ToString(Procedure, CultureInfo.InvariantCulture);
        }

        private object RunMacro(object Macro, object[] args)
        {
            var name = Convert.ToString(Macro, CultureInfo.InvariantCulture) ?? throw U.Refuse("no macro");
            int bang = name.LastIndexOf('!');
            // The workbook qualifier before the last '!' is dropped and the bare name goes to the
            // host's registry, unlike Excel, which looks the macro up in the named workbook.
            if (bang >= 0) name = name.Substring(bang + 1);
            if (Macros == null) throw U.Refuse("The macro '" + name + "' cannot be run.");
            return Macros(name, (args ?? new object[0]).TakeWhile(a => !U.Omitted(a)).ToArray());
        }

        // The PIA's Run takes 30 optional arguments.
        public object Run(object Macro = null, object Arg1 = null, object Arg2 = null, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null,
            object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null) =>
            RunMacro(Macro, new[] { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 });

        public Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null,
            object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var all = Ranges(Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30);
            return new XRange(all[0].Sh, all.SelectMany(r => r.Boxes));
        }

        public Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null,
            object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var all = Ranges(Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30);
            IEnumerable<Box> acc = all[0].Boxes;
            foreach (var r in all.Skip(1)) acc = acc.SelectMany(a => r.Boxes.Select(b => a.Meet(b))).Where(m => m.HasValue).Select(m => m.Value).ToList();
            var list = acc.ToList();
            return list.Count == 0 ? null : new XRange(all[0].Sh, list);
        }

        private static List<XRange> Ranges(params object[] args)
        {
            var all = args.Where(a => !U.Omitted(a)).Cast<XRange>().ToList();
            if (all.Any(r => r.Sh != all[0].Sh)) throw U.Refuse("ranges on different sheets");
            return all;
        }

        public object Evaluate(object Name) => Eval(Name, ActiveBook?.Active);

        /// <summary>A reference or defined name gives its Range; any other text is evaluated as a formula.</summary>
        internal object Eval(object name, Sheet on)
        {
            var text = Convert.ToString(name, CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (text.StartsWith("=", StringComparison.Ordinal)) text = text.Substring(1);
            if (on == null) throw U.Refuse("no workbook open");
            var r = Find(text, on.Bk, on);
            if (r != null) return r;
            try
            {
                // References to another workbook are valued as a typed formula's are held (Book.Held), leaving no link behind.
                var v = U.Com(on.W.Evaluate(Book.BookPart.IsMatch(text) ? on.Bk.Valued(text).Text : text), true);
                return v is DateTime d ? d.ToOADate() : v;
            }
            catch (Exception e) when (!(e is COMException)) { return U.CvErr(XLError.NameNotRecognized); }
        }

        /// <summary>Resolves A1 areas (optionally sheet-qualified) or a defined name; null when the text is neither.</summary>
        internal XRange Find(string text, Book bk, Sheet on)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            Sheet sheet = null; var boxes = new List<Box>();
            foreach (var part in U.SplitTop(text))
            {
                var (sn, addr) = U.SplitSheet(part.Trim());
                // "[Book]Sheet!A1" reads another open workbook.
                var owner = System.Text.RegularExpressions.Regex.Match(part.Trim(), @"^'?\[([^\]]+)\]") is var m && m.Success
                    ? Books.FirstOrDefault(b => string.Equals(b.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) : bk;
                var s = sn == null ? on : owner?.SheetList.FirstOrDefault(x => string.Equals(x.Name, sn, StringComparison.OrdinalIgnoreCase));
                var box = U.ParseArea(addr);
                if (s == null || box == null) { boxes = null; break; }
                if (sheet != null && sheet != s) return null;
                sheet = s; boxes.Add(box.Value);
            }
            if (boxes != null && sheet != null) return new XRange(sheet, boxes);
            var (scopeName, bare) = U.SplitSheet(text);
            var scope = scopeName == null ? on : bk.SheetList.FirstOrDefault(x => string.Equals(x.Name, scopeName, StringComparison.OrdinalIgnoreCase));
            IXLDefinedName dn = null;
            if (scope != null && scope.W.DefinedNames.TryGetValue(bare, out var local)) dn = local;
            else if (scopeName == null && bk.X.DefinedNames.TryGetValue(bare, out var global)) dn = global;
            return dn == null || string.Equals(dn.RefersTo, text, StringComparison.OrdinalIgnoreCase) ? null : Find(bk.LinkShown(Book.Text(dn)), bk, scope ?? on);
        }

        public void OnUndo(string Text, string Procedure) => Undo = (Text, Procedure);
        public void OnRepeat(string Text, string Procedure) => Repeat = (Text, Procedure);

        // The user's answers to the boxes, queued by the host: a Range for a Type 8 pick, False for Cancel (as Excel
        // returns); with none queued the box is cancelled.
        public readonly Queue<object> InputBoxAnswers = new Queue<object>();
        public object InputBox(string Prompt, object Title = null, object Default = null, object Left = null, object Top = null, object HelpFile = null, object HelpContextID = null, object Type = null) =>
            InputBoxAnswers.Count > 0 ? InputBoxAnswers.Dequeue() : false;

        public object ConvertFormula(object Formula, XlReferenceStyle FromReferenceStyle, object ToReferenceStyle = null, object ToAbsolute = null, object RelativeTo = null)
        {
            // ToAbsolute is refused here, whereas Excel uses it to convert references between
            // relative and absolute forms.
            if (!U.Omitted(ToAbsolute)) throw U.Refuse("ToAbsolute is not supported");
            var f = Convert.ToString(Formula, CultureInfo.InvariantCulture) ?? "";
            if (f.Length > 255) throw U.Refuse("formula longer than 255 characters");
            var to = (XlReferenceStyle)U.Or(ToReferenceStyle, (int)FromReferenceStyle);
            var at = RelativeTo as XRange ?? (XRange)ActiveCell;
            if (to == FromReferenceStyle) return f;
            return FromReferenceStyle == XlReferenceStyle.xlA1 ? ToR1C1(f, at?.Row ?? 1, at?.Column ?? 1) : FromR1C1(f, at?.Row ?? 1, at?.Column ?? 1);
        }

        // Reference style conversion through ClosedXML's formula parser, on a cell of a private scratch book.
        private IXLCell Scratch(int r, int c) => (_scratch.Worksheets.Count == 0 ? _scratch.AddWorksheet("S") : _scratch.Worksheet(1)).Cell(r, c);

        internal string ToR1C1(string a1, int r, int c) => Recast(a1, r, c, (x, f) => x.FormulaA1 = f, x => x.FormulaR1C1);
        internal string FromR1C1(string rc, int r, int c) => rc == null ? null : Recast(rc, r, c, (x, f) => x.FormulaR1C1 = f, x => x.FormulaA1);

        // A reference to another workbook parses only as stored, "[n]Sheet!A1": its books are numbered for the parse and put back.
        private string Recast(string f, int r, int c, Action<IXLCell, string> put, Func<IXLCell, string> get)
        {
            bool eq = f.StartsWith("=", StringComparison.Ordinal);
            var cell = Scratch(r, c);
            var books = new List<string>();
            try
            {
                put(cell, Book.BookPart.Replace(eq ? f.Substring(1) : f, m => { books.Add(m.Groups[1].Value); return "[" + books.Count + "]"; }));
                var back = Book.BookPart.Replace(U.Shown(get(cell)), m => "[" + books[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1] + "]");
                return eq ? back : back.Substring(1);
            }
            catch (Exception e) when (!(e is COMException)) { throw U.Refuse("not a formula: " + e.Message); }
            finally { cell.Clear(); }
        }

        internal XStyle NewStyle(string name) => new XStyle(name, Scratch(1, 1 + ++_styleCells).Style);

        public void Calculate()
        {
            foreach (var b in Books) b.X.RecalculateAllFormulas();
            foreach (var s in Books.SelectMany(b => b.SheetList)) Raise(SheetCalculate, h => h(s));
            Raise(AfterCalculate, h => h());
        }

        public void Quit()
        {
            // Each book is closed without saving and with no prompt, whatever DisplayAlerts says;
            // Excel asks about unsaved changes while alerts are on.
            foreach (var b in Books.ToList()) b.Close(false);
        }

        // ----- selection, activation and events -----

        internal (XRange Sel, XRange Cell) Cursor(Sheet s)
        {
            if (s.Selection == null) s.Selection = s.ActiveCell = new XRange(s, new Box(1, 1, 1, 1));
            return (s.Selection, s.ActiveCell);
        }

        internal void Select(Sheet s, XRange sel, XRange cell)
        {
            ActivateSheet(s);
            s.Selection = sel; s.ActiveCell = cell;
            Raise(SheetSelectionChange, h => h(s, sel));
        }

        internal void ActivateSheet(Sheet s)
        {
            ActivateBook(s.Bk);
            var old = s.Bk.Active;
            if (old == s) return;
            if (s.Vis != XlSheetVisibility.xlSheetVisible) throw U.Refuse("a hidden sheet cannot be activated");
            s.Bk.Active = s;
            foreach (var w in s.Bk.X.Worksheets) w.TabActive = w == s.W;
            if (old != null) Raise(SheetDeactivate, h => h(old));
            Raise(SheetActivate, h => h(s));
        }

        internal void ActivateBook(Book b)
        {
            var old = ActiveBook;
            if (old == b) return;
            ActiveBook = b;
            if (old != null)
            {
                Raise(WorkbookDeactivate, h => h(old));
                Raise(WindowDeactivate, h => h(old, old.Wins[0]));
            }
            Raise(WorkbookActivate, h => h(b));
        }

        internal void Opened(Book b, bool made)
        {
            Books.Add(b);
            if (made) Raise(NewWorkbook, h => h(b));
            ActivateBook(b);
        }

        internal bool BeforeClose(Book b)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(b, ref cancel);
            return cancel;
        }

        internal void Closed(Book b)
        {
            Books.Remove(b);
            if (Clip?.Sh.Bk == b) Clip = null;
            if (ActiveBook == b)
            {
                ActiveBook = null;
                if (Books.Count > 0) ActivateBook(Books[Books.Count - 1]);
            }
            b.X.Dispose();
        }

        internal void AfterSave(Book b, bool ok) => Raise(WorkbookAfterSave, h => h(b, ok));

        /// <summary>After a write: SheetChange, then (when calculation is automatic and the book has formulas) the calculation events.</summary>
        internal void Changed(Sheet s, XRange target)
        {
            Raise(SheetChange, h => h(s, target));
            if (Calculation == XlCalculation.xlCalculationAutomatic && s.Bk.X.Worksheets.Any(w => w.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula).Any()))
                Calculated(s);
        }

        internal void Calculated(Sheet s)
        {
            Raise(SheetCalculate, h => h(s));
            Raise(AfterCalculate, h => h());
        }

        private void Raise<T>(T handler, Action<T> call) where T : Delegate
        {
            if (EnableEvents && handler != null) call(handler);
        }

        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetCalculateEventHandler SheetCalculate;
        public event AppEvents_AfterCalculateEventHandler AfterCalculate;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetDeactivateEventHandler SheetDeactivate;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_WindowDeactivateEventHandler WindowDeactivate;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
    }

    /// <summary>The ribbon command surface reached by late binding: commands are logged, every id but Undo answers enabled.</summary>
    public sealed class CommandBars
    {
        public List<string> Executed { get; } = new List<string>();
        public void ExecuteMso(string idMso)
        {
            Executed.Add(idMso);
            // The command is only recorded and traced and no ribbon action runs, whereas Excel
            // performs the control's action.
            Trace.WriteLine("Excel stand-in: ExecuteMso " + idMso);
        }
        // The stand-in keeps no undo list of its own, so Excel's Undo control is greyed out.
        public bool GetEnabledMso(string idMso) => idMso != "Undo";
        /// <summary>
        /// No image is made: null comes back, whereas Excel returns a picture of the control.
        /// </summary>
        public object GetImageMso(string idMso, int width, int height) => null;
        /// <summary>
        /// This always gives null, whatever control is asked for; Excel returns a matching command
        /// bar control when one exists.
        /// </summary>
        public object FindControl(object Type = null, object Id = null) => null;
    }
}
