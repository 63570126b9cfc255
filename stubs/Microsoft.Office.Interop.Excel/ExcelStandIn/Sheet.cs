// Stands in for Excel: a worksheet (with its protection, outline and page header/footer) over a ClosedXML worksheet.
using System.Collections;
using System.Reflection;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelStandIn
{
    public sealed class Sheet : Worksheet, Outline, Protection, PageSetup
    {
        internal readonly Book Bk;
        internal readonly IXLWorksheet W;
        internal XRange Selection, ActiveCell;
        private bool _uiOnly;

        internal Sheet(Book bk, IXLWorksheet w) { Bk = bk; W = w; }

        public Application Application => Bk.App;
        public object Parent => Bk;
        public string Name
        {
            // A deleted sheet answers nothing, as Excel's object for it does.
            get => Bk.X.Worksheets.TryGetWorksheet(W.Name, out var w) && w == W ? W.Name : throw U.Refuse("Object required");
            set { if (!string.Equals(W.Name, value, StringComparison.Ordinal)) { CheckBook(); W.Name = value; Bk.Saved = false; } }
        }
        public int Index => W.Position;
        /// <summary>
        /// CodeName follows the sheet's current name in this stub, unlike Excel, where the code
        /// name stays as it was (such as Sheet1) after the sheet is renamed.
        /// </summary>
        public string CodeName => W.Name;
        public XlSheetType Type => XlSheetType.xlWorksheet;
        // Late-bound callers read and set Visible as a number, as COM hands it out.
        public object Visible { get => (int)Vis; set => Vis = (XlSheetVisibility)Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        XlSheetVisibility _Worksheet.Visible { get => Vis; set => Vis = value; }
        internal XlSheetVisibility Vis
        {
            get => W.Visibility == XLWorksheetVisibility.Visible ? XlSheetVisibility.xlSheetVisible : W.Visibility == XLWorksheetVisibility.Hidden ? XlSheetVisibility.xlSheetHidden : XlSheetVisibility.xlSheetVeryHidden;
            set
            {
                CheckBook();
                if (value != XlSheetVisibility.xlSheetVisible && Bk.SheetList.Count(s => s != this && s.Vis == XlSheetVisibility.xlSheetVisible) == 0) throw U.Refuse("the last visible sheet cannot be hidden");
                W.Visibility = value == XlSheetVisibility.xlSheetVisible ? XLWorksheetVisibility.Visible : value == XlSheetVisibility.xlSheetHidden ? XLWorksheetVisibility.Hidden : XLWorksheetVisibility.VeryHidden;
            }
        }

        public Range Cells => new XRange(this, Box.All);
        public Range Rows => new XRange(this, Box.All, 1);
        public Range Columns => new XRange(this, Box.All, 2);

        /// <summary>An A1 reference, a defined name, a Range, or the box spanning two of them.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            var a = Resolve(Cell1);
            if (U.Omitted(Cell2)) return a;
            var b = Resolve(Cell2);
            return new XRange(this, new Box(Math.Min(a.B.R1, b.B.R1), Math.Min(a.B.C1, b.B.C1), Math.Max(a.B.R2, b.B.R2), Math.Max(a.B.C2, b.B.C2)));
        }

        private XRange Resolve(object o)
        {
            if (o is XRange r) return r.Sh == this ? r : throw U.Refuse("range on another sheet");
            var found = Bk.App.Find(Convert.ToString(o, CultureInfo.InvariantCulture), Bk, this);
            return found != null && found.Sh == this ? found : throw U.Refuse("Method 'Range' of object '_Worksheet' failed");
        }

        public Range UsedRange
        {
            get
            {
                // Values, formulas and cell formats widen it; conditional formats don't.
                var u = W.RangeUsed(XLCellsUsedOptions.All & ~XLCellsUsedOptions.ConditionalFormats);
                return u == null ? new XRange(this, new Box(1, 1, 1, 1)) : new XRange(this, Cond.BoxOf(u));
            }
        }

        // The rows and columns ClosedXML holds, read without W.Row/W.Column: those make the line, and a cell where it crosses each held line.
        private ICollection<int> Held(string which)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var inner = W.GetType().GetProperty("Internals", Any).GetValue(W);
            var lines = inner.GetType().GetProperty(which, Any).GetValue(inner);
            return (ICollection<int>)lines.GetType().GetProperty("Keys", Any).GetValue(lines);
        }
        internal ICollection<int> HeldRows => Held("RowsCollection");
        internal ICollection<int> HeldCols => Held("ColumnsCollection");
        // Rows (columns) from the tail to the sheet's end that ClosedXML doesn't hold are hidden, so a hidden band to the end holds no line each; 0 for none.
        internal int TailRow, TailCol;
        internal Func<int, bool> Hides(bool cols)
        {
            var held = cols ? HeldCols : HeldRows; int t = cols ? TailCol : TailRow;
            var hid = new HashSet<int>(held.Where(i => cols ? W.Column(i).IsHidden : W.Row(i).IsHidden));
            return i => hid.Contains(i) || t > 0 && i >= t && !held.Contains(i);
        }

        public Names Names => new NameList(Bk, this);
        public ListObjects ListObjects => new Coll(W.Tables.Select(t => (object)new XList(this, t)));
        public Comments Comments => new Coll(W.CellsUsed(XLCellsUsedOptions.Comments, c => c.HasComment).Select(c => (object)new XComment(new XRange(this, new Box(c.Address.RowNumber, c.Address.ColumnNumber, c.Address.RowNumber, c.Address.ColumnNumber)))));
        public Hyperlinks Hyperlinks => new Coll(W.Hyperlinks.Select(h => (object)new XHyperlink(this, h)));
        // The drawing layer ClosedXML keeps is the sheet's pictures.
        public Shapes Shapes => new Coll(W.Pictures.Select(p => (object)new XShape(this, p)));
        public PageSetup PageSetup => this;
        public Outline Outline => this;
        public AutoFilter AutoFilter => W.AutoFilter.IsEnabled ? new XAutoFilter(this, W.AutoFilter) : null;
        public bool AutoFilterMode
        {
            get => W.AutoFilter.IsEnabled;
            set { if (!value && W.AutoFilter.IsEnabled) { CheckFormat(); W.AutoFilter.Clear(); W.AutoFilter.IsEnabled = false; } else if (value) throw U.Refuse("AutoFilterMode can only be cleared"); }
        }
        public bool FilterMode => W.AutoFilter.IsEnabled && W.AutoFilter.HiddenRows.Any();

        public Protection Protection => this;
        public bool ProtectContents => W.Protection.IsProtected;
        public bool ProtectDrawingObjects => W.Protection.IsProtected && !W.Protection.AllowedElements.HasFlag(XLSheetProtectionElements.EditObjects);
        public bool ProtectScenarios => W.Protection.IsProtected && !W.Protection.AllowedElements.HasFlag(XLSheetProtectionElements.EditScenarios);
        public bool ProtectionMode => W.Protection.IsProtected && _uiOnly;
        public XlEnableSelection EnableSelection { get; set; } = XlEnableSelection.xlNoRestrictions;
        public bool DisplayPageBreaks { get; set; }
        public bool DisplayRightToLeft { get => W.RightToLeft; set => W.RightToLeft = value; }
        public double StandardWidth { get => W.ColumnWidth; set => W.ColumnWidth = value; }
        public double StandardHeight => W.RowHeight;

        private bool Allowed(XLSheetProtectionElements e) => !W.Protection.IsProtected || W.Protection.AllowedElements.HasFlag(e);
        public bool AllowFormattingCells => Allowed(XLSheetProtectionElements.FormatCells);
        public bool AllowFormattingColumns => Allowed(XLSheetProtectionElements.FormatColumns);
        public bool AllowFormattingRows => Allowed(XLSheetProtectionElements.FormatRows);
        public bool AllowInsertingColumns => Allowed(XLSheetProtectionElements.InsertColumns);
        public bool AllowInsertingRows => Allowed(XLSheetProtectionElements.InsertRows);
        public bool AllowInsertingHyperlinks => Allowed(XLSheetProtectionElements.InsertHyperlinks);
        public bool AllowDeletingColumns => Allowed(XLSheetProtectionElements.DeleteColumns);
        public bool AllowDeletingRows => Allowed(XLSheetProtectionElements.DeleteRows);
        public bool AllowSorting => Allowed(XLSheetProtectionElements.Sort);
        public bool AllowFiltering => Allowed(XLSheetProtectionElements.AutoFilter);
        public bool AllowUsingPivotTables => Allowed(XLSheetProtectionElements.PivotTables);

        /// <summary>
        /// The Contents argument is ignored here, so protecting always locks the contents, unlike
        /// Excel, where Contents set to False leaves the cells editable.
        /// </summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null,
            object AllowFormattingCells = null, object AllowFormattingColumns = null, object AllowFormattingRows = null, object AllowInsertingColumns = null,
            object AllowInsertingRows = null, object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            string pwd = U.Or(Password, "");
            var allow = XLSheetProtectionElements.SelectEverything;
            // An omitted Allow* keeps what the sheet allowed before, as Excel does on a re-protect.
            void Flag(object v, XLSheetProtectionElements e, bool now) { if (U.Or(v, now)) allow |= e; }
            Flag(AllowFormattingCells, XLSheetProtectionElements.FormatCells, W.Protection.IsProtected && this.AllowFormattingCells);
            Flag(AllowFormattingColumns, XLSheetProtectionElements.FormatColumns, W.Protection.IsProtected && this.AllowFormattingColumns);
            Flag(AllowFormattingRows, XLSheetProtectionElements.FormatRows, W.Protection.IsProtected && this.AllowFormattingRows);
            Flag(AllowInsertingColumns, XLSheetProtectionElements.InsertColumns, W.Protection.IsProtected && this.AllowInsertingColumns);
            Flag(AllowInsertingRows, XLSheetProtectionElements.InsertRows, W.Protection.IsProtected && this.AllowInsertingRows);
            Flag(AllowInsertingHyperlinks, XLSheetProtectionElements.InsertHyperlinks, W.Protection.IsProtected && this.AllowInsertingHyperlinks);
            Flag(AllowDeletingColumns, XLSheetProtectionElements.DeleteColumns, W.Protection.IsProtected && this.AllowDeletingColumns);
            Flag(AllowDeletingRows, XLSheetProtectionElements.DeleteRows, W.Protection.IsProtected && this.AllowDeletingRows);
            Flag(AllowSorting, XLSheetProtectionElements.Sort, W.Protection.IsProtected && this.AllowSorting);
            Flag(AllowFiltering, XLSheetProtectionElements.AutoFilter, W.Protection.IsProtected && this.AllowFiltering);
            Flag(AllowUsingPivotTables, XLSheetProtectionElements.PivotTables, W.Protection.IsProtected && this.AllowUsingPivotTables);
            if (!U.Or(DrawingObjects, true)) allow |= XLSheetProtectionElements.EditObjects;
            if (!U.Or(Scenarios, true)) allow |= XLSheetProtectionElements.EditScenarios;
            if (W.Protection.IsProtected) Unprotect(pwd);
            W.Protect(pwd).AllowedElements = allow;
            _uiOnly = U.Or(UserInterfaceOnly, false);
        }

        public void Unprotect(object Password = null)
        {
            if (!W.Protection.IsProtected) return;
            try { W.Unprotect(U.Or(Password, "")); }
            catch (Exception e) when (!(e is COMException)) { throw U.Refuse("The password you supplied is not correct."); }
        }

        /// <summary>A write into locked cells of a protected sheet is refused (code in UserInterfaceOnly mode may write).</summary>
        internal void CheckEdit(XRange r)
        {
            if (!W.Protection.IsProtected || _uiOnly) return;
            if (r.Sample().Any(c => c.Style.Protection.Locked)) throw U.Refuse("The cell or chart you're trying to change is on a protected sheet.");
        }

        internal void CheckFormat()
        {
            if (W.Protection.IsProtected && !_uiOnly && !W.Protection.AllowedElements.HasFlag(XLSheetProtectionElements.FormatCells)) throw U.Refuse("The sheet is protected.");
        }

        internal void CheckStructure()
        {
            if (W.Protection.IsProtected && !_uiOnly) throw U.Refuse("The sheet is protected.");
        }

        private void CheckBook()
        {
            if (Bk.ProtectStructure) throw U.Refuse("The workbook structure is protected.");
        }

        internal void Changed(XRange r)
        {
            Bk.Saved = false;
            Bk.App.Changed(this, r);
        }

        public void Activate() => Bk.App.ActivateSheet(this);
        public void Select(object Replace = null) => new SheetList(Bk, () => new List<Sheet> { this }).Select(Replace);
        public void Calculate() { W.RecalculateAllFormulas(); Bk.App.Calculated(this); }

        public void Delete()
        {
            CheckBook();
            if (Bk.SheetList.Count(s => s != this && s.Vis == XlSheetVisibility.xlSheetVisible) == 0) throw U.Refuse("A workbook must contain at least one visible worksheet.");
            Bk.RemoveSheet(this);
        }

        public void Copy(object Before = null, object After = null) => Bk.CopySheets(new List<Sheet> { this }, Before, After);

        public void Move(object Before = null, object After = null)
        {
            CheckBook();
            if (Before is Sheet b && b.Bk != Bk || After is Sheet a && a.Bk != Bk) throw U.Refuse("move to another workbook not supported");
            // With neither Before nor After this stub refuses, unlike Excel, which moves the sheet
            // into a new workbook; a target sheet in another workbook is refused as well, which
            // Excel allows.
            int to = Before is Sheet bs ? bs.Index : After is Sheet asx ? asx.Index + 1 : throw U.Refuse("move to a new workbook not supported");
            W.Position = to > Index ? to - 1 : to;
            Bk.Saved = false;
        }

        public object Evaluate(object Name) => Bk.App.Eval(Name, this);

        /// <summary>
        /// This stub never lists a chart and refuses any index, unlike Excel, which lists the
        /// sheet's embedded charts.
        /// </summary>
        public object ChartObjects(object Index = null) => U.Omitted(Index) ? new Coll(Enumerable.Empty<object>()) : throw U.Refuse("no such chart");
        // ClosedXML keeps no ActiveX controls: the list is empty.
        public object OLEObjects(object Index = null) => U.Omitted(Index) ? new Coll(Enumerable.Empty<object>()) : throw U.Refuse("no such object");

        public object ShowLevels(object RowLevels = null, object ColumnLevels = null)
        {
            if (!U.Omitted(RowLevels) && U.Or(RowLevels, 0) > 0)
            {
                int n = U.Or(RowLevels, 0);
                foreach (var r in HeldRows.Select(r => W.Row(r)).Where(r => r.OutlineLevel > 0).ToList()) { if (r.OutlineLevel >= n) r.Hide(); else r.Unhide(); }
            }
            if (!U.Omitted(ColumnLevels) && U.Or(ColumnLevels, 0) > 0)
            {
                int n = U.Or(ColumnLevels, 0);
                foreach (var c in HeldCols.Select(c => W.Column(c)).Where(c => c.OutlineLevel > 0).ToList()) { if (c.OutlineLevel >= n) c.Hide(); else c.Unhide(); }
            }
            return true;
        }

        private static string HF(IXLHFItem item) => item.GetText(XLHFOccurrence.OddPages);
        /// <summary>
        /// Setting a header or footer part writes it for first, odd and even pages alike in this
        /// stub, unlike Excel, where LeftHeader and the like set only the default text and a
        /// distinct first or even page keeps its own.
        /// </summary>
        private void HF(IXLHFItem item, string text) { item.Clear(XLHFOccurrence.AllPages); if (!string.IsNullOrEmpty(text)) item.AddText(text, XLHFOccurrence.AllPages); }
        public string LeftHeader { get => HF(W.PageSetup.Header.Left); set => HF(W.PageSetup.Header.Left, value); }
        public string CenterHeader { get => HF(W.PageSetup.Header.Center); set => HF(W.PageSetup.Header.Center, value); }
        public string RightHeader { get => HF(W.PageSetup.Header.Right); set => HF(W.PageSetup.Header.Right, value); }
        public string LeftFooter { get => HF(W.PageSetup.Footer.Left); set => HF(W.PageSetup.Footer.Left, value); }
        public string CenterFooter { get => HF(W.PageSetup.Footer.Center); set => HF(W.PageSetup.Footer.Center, value); }
        public string RightFooter { get => HF(W.PageSetup.Footer.Right); set => HF(W.PageSetup.Footer.Right, value); }
    }

    /// <summary>The defined names of a workbook (all scopes) or of one sheet.</summary>
    public sealed class NameList : Names
    {
        private readonly Book _bk;
        private readonly Sheet _scope;
        internal NameList(Book bk, Sheet scope) { _bk = bk; _scope = scope; }

        private List<DefName> All => (_scope == null ? _bk.X.DefinedNames.Select(n => new DefName(_bk, null, n)) : Enumerable.Empty<DefName>())
            .Concat(_bk.SheetList.Where(s => _scope == null || s == _scope).SelectMany(s => s.W.DefinedNames.Select(n => new DefName(_bk, s, n)))).ToList();

        public int Count => All.Count;
        public IEnumerator GetEnumerator() => All.GetEnumerator();

        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            var key = U.Omitted(Index) ? IndexLocal : Index;
            var all = All;
            if (key is string s) return all.FirstOrDefault(n => string.Equals(n.Name, s, StringComparison.OrdinalIgnoreCase))
                ?? all.FirstOrDefault(n => n.Scope == _scope && string.Equals(n.Bare, s, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("no name " + s);
            if (!U.Omitted(key)) { int i = Convert.ToInt32(key, CultureInfo.InvariantCulture); return i >= 1 && i <= all.Count ? all[i - 1] : throw U.Refuse("no such name"); }
            var to = Convert.ToString(RefersTo, CultureInfo.InvariantCulture);
            return all.FirstOrDefault(n => string.Equals(n.RefersTo as string, to, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("no name refers to " + to);
        }

        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null, object Category = null,
            object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            string name = Convert.ToString(U.Omitted(Name) ? NameLocal : Name, CultureInfo.InvariantCulture);
            string to = !U.Omitted(RefersTo) ? Convert.ToString(RefersTo, CultureInfo.InvariantCulture) : !U.Omitted(RefersToLocal) ? Convert.ToString(RefersToLocal, CultureInfo.InvariantCulture)
                : _bk.App.FromR1C1(Convert.ToString(U.Omitted(RefersToR1C1) ? RefersToR1C1Local : RefersToR1C1, CultureInfo.InvariantCulture), 1, 1);
            if (string.IsNullOrEmpty(name) || to == null) throw U.Refuse("a name needs text and a reference");
            var scope = _scope;
            var (sheet, bare) = U.SplitSheet(name);
            if (sheet != null) scope = _bk.SheetList.FirstOrDefault(s => string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("no sheet " + sheet);
            if (to.StartsWith("=", StringComparison.Ordinal)) to = to.Substring(1);
            to = _bk.LinkStored(to);
            var names = scope == null ? _bk.X.DefinedNames : scope.W.DefinedNames;
            IXLDefinedName made;
            try
            {
                made = names.TryGetValue(bare, out var old) ? old : names.Add(bare, to);
                _bk.Define(made, to);
            }
            catch (Exception e) when (!(e is COMException)) { throw U.Refuse("The name that you entered is not valid. " + e.Message); }
            made.Visible = U.Or(Visible, true);
            _bk.Saved = false;
            _bk.X.RecalculateAllFormulas();
            return new DefName(_bk, scope, made);
        }
    }

    public sealed class DefName : Name
    {
        private readonly Book _bk;
        internal readonly Sheet Scope;
        private readonly IXLDefinedName _n;
        internal DefName(Book bk, Sheet scope, IXLDefinedName n) { _bk = bk; Scope = scope; _n = n; }

        internal string Bare => _n.Name;
        public object Parent => (object)Scope ?? _bk;
        public string Name
        {
            get => Scope == null ? _n.Name : U.Quote(Scope.Name) + "!" + _n.Name;
            set
            {
                var was = _n.Name;
                _n.Name = U.SplitSheet(value).Addr;
                _bk.Saved = false;
                // Formulas and definitions that used the name follow its new spelling, as in Excel.
                foreach (var s in _bk.SheetList.Where(s => Scope == null || s == Scope)) U.Rewrite(_bk, s.W, f => U.Respell(f, was, _n.Name));
                if (Scope == null) foreach (var n in _bk.X.DefinedNames) _bk.Define(n, U.Respell(Book.Text(n), was, _n.Name));
            }
        }
        public object RefersTo { get => "=" + _bk.LinkShown(Book.Text(_n)); set { _bk.Define(_n, _bk.LinkStored(Convert.ToString(value, CultureInfo.InvariantCulture).TrimStart('='))); _bk.Saved = false; _bk.X.RecalculateAllFormulas(); } }
        public object RefersToR1C1
        {
            get => _bk.App.ToR1C1((string)RefersTo, 1, 1);
            set => RefersTo = _bk.App.FromR1C1(Convert.ToString(value, CultureInfo.InvariantCulture), 1, 1);
        }
        public Range RefersToRange => _bk.App.Find(_n.RefersTo, _bk, Scope ?? (_bk.ActiveSheet as Sheet)) ?? throw U.Refuse("the name does not refer to a range");
        public bool Visible { get => _n.Visible; set => _n.Visible = value; }
        public string Comment { get => _n.Comment ?? ""; set => _n.Comment = value; }
        public void Delete() { _n.Delete(); _bk.Saved = false; _bk.X.RecalculateAllFormulas(); }
    }
}
