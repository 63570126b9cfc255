// Stands in for Excel: workbooks (a ClosedXML XLWorkbook each) and their sheet collections.
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class Book : Workbook
    {
        internal readonly ExcelApp App;
        internal readonly XLWorkbook X;
        private readonly Dictionary<IXLWorksheet, Sheet> _sheets = new Dictionary<IXLWorksheet, Sheet>();
        internal readonly List<Win> Wins = new List<Win>();
        internal readonly List<XStyle> NamedStyles = new List<XStyle>();
        internal readonly List<(Sheet Sh, Box[] Boxes, string Name)> Styled = new List<(Sheet, Box[], string)>();
        internal Sheet Active;
        internal List<Sheet> Group = new List<Sheet>();
        private string _path, _name;

        internal Book(ExcelApp app, XLWorkbook x, string path, string name, bool readOnly)
        {
            App = app; X = x; _path = path; _name = name; ReadOnly = readOnly;
            NamedStyles.Add(app.NewStyle("Normal"));
            Active = SheetList.FirstOrDefault(s => s.W.TabActive) ?? SheetList.First();
            Wins.Add(new Win(this));
        }

        internal Sheet Wrap(IXLWorksheet w)
        {
            if (!_sheets.TryGetValue(w, out var s)) _sheets[w] = s = new Sheet(this, w);
            return s;
        }

        internal List<Sheet> SheetList => X.Worksheets.OrderBy(w => w.Position).Select(Wrap).ToList();

        internal void RemoveSheet(Sheet s)
        {
            bool wasActive = Active == s;
            // What read the sheet decays to #REF!, as Excel leaves it.
            var gone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [s.W.Name] = null };
            foreach (var w in X.Worksheets.Where(w => w != s.W)) U.Rewrite(this, w, f => U.Retarget(f, gone));
            foreach (var n in X.DefinedNames) Define(n, U.Retarget(Text(n), gone));
            s.W.Delete();
            _sheets.Remove(s.W);
            Saved = false;
            if (wasActive) App.ActivateSheet(SheetList.First(x => x.Vis == XlSheetVisibility.xlSheetVisible));
        }

        /// <summary>The selected sheets: the group when it holds the active sheet, else the active sheet alone.</summary>
        internal List<Sheet> Selected => Group.Contains(Active) ? Group.Where(s => _sheets.ContainsKey(s.W)).OrderBy(s => s.Index).ToList() : new List<Sheet> { Active };

        /// <summary>Copies sheets as one group, so references among them go to the copies; with no Before or After into a new workbook.</summary>
        internal void CopySheets(List<Sheet> src, object Before, object After)
        {
            // Copying into a different open workbook is refused here, whereas Excel's Copy accepts
            // a Before or After sheet in any open workbook.
            if (Before is Sheet b && b.Bk != this || After is Sheet a && a.Bk != this) throw U.Refuse("copy to another workbook not supported");
            bool fresh = !(Before is Sheet) && !(After is Sheet);
            if (!fresh && ProtectStructure) throw U.Refuse("The workbook structure is protected.");
            var into = fresh ? new XLWorkbook() : X;
            int pos = Before is Sheet bs ? bs.Index : After is Sheet asx ? asx.Index + 1 : 1;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var made = new List<IXLWorksheet>();
            var order = src.OrderBy(s => s.Index).ToList();
            foreach (var s in order)
            {
                var name = s.Name;
                for (int n = 2; into.Worksheets.Contains(name); n++) name = (s.Name.Length > 26 ? s.Name.Substring(0, 26) : s.Name) + " (" + n + ")";
                made.Add(fresh ? s.W.CopyTo(into, name, pos++) : s.W.CopyTo(name, pos++));
                made[made.Count - 1].TabActive = false;
                map[s.Name] = name;
            }
            // In a new workbook a reference to a sheet left behind becomes a link to this one.
            var bk = fresh ? new Book(App, into, null, "Book" + ++App.BookCounter, false) : this;
            if (fresh) foreach (var s in SheetList.Where(s => !map.ContainsKey(s.Name))) map[s.Name] = "[" + Name + "]" + s.Name;
            foreach (var (w, s) in made.Zip(order, (w, s) => (w, s)))
            {
                foreach (var c in w.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula).ToList())
                    if (Written.TryGetValue(Key(s.W.Cell(c.Address.RowNumber, c.Address.ColumnNumber)), out var was) && was.Held == c.FormulaA1) Written[Key(c)] = (bk, was.F, was.Held);
                U.Rewrite(bk, w, f => bk.LinkStored(LinkShown(U.Retarget(f, map))));
            }
            if (fresh)
            {
                // The workbook names their formulas use come along, reading the copies or, through a link, the sheets left behind.
                var words = new HashSet<string>(made.SelectMany(w => w.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula))
                    .SelectMany(c => System.Text.RegularExpressions.Regex.Matches(Text(c), @"[\w.\\]+").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value)), StringComparer.OrdinalIgnoreCase);
                foreach (var n in X.DefinedNames.Where(n => words.Contains(n.Name)).ToList())
                    bk.Define(into.DefinedNames.Add(n.Name, "0"), bk.LinkStored(LinkShown(U.Retarget(Text(n), map))));
                App.Opened(bk, true);
                return;
            }
            Saved = false;
            var shown = made.Select(Wrap).Where(c => c.Vis == XlSheetVisibility.xlSheetVisible).ToList();
            if (shown.Count > 0) { App.ActivateSheet(shown[0]); Group = shown; }
        }

        internal object StyleOf(Sheet sh, int r, int c)
        {
            var hit = Styled.LastOrDefault(x => x.Sh == sh && x.Boxes.Any(b => b.Has(r, c)));
            return NamedStyles.FirstOrDefault(s => s.Name == (hit.Name ?? "Normal")) ?? NamedStyles[0];
        }

        public Application Application => App;
        // A closed workbook's object is detached: Excel answers "Object required" (0x800A01A8).
        private bool _shut;
        private static COMException Detached() => new COMException("Object required", unchecked((int)0x800A01A8));
        public string Name => _shut ? throw Detached() : _name;
        public string FullName => _shut ? throw Detached() : _path ?? _name;
        public string Path => _path == null ? "" : System.IO.Path.GetDirectoryName(_path);
        public Sheets Worksheets => new SheetList(this, () => SheetList);
        public Sheets Sheets => Worksheets;
        public Names Names => new NameList(this, null);
        public Windows Windows => new WinList(Wins);
        public Styles Styles => new StyleList(this);
        /// <summary>
        /// Connections is always empty here, whereas Excel lists the workbook's data connections.
        /// </summary>
        public Connections Connections => new Coll(Enumerable.Empty<object>());
        public object ActiveSheet => Active;
        public bool Saved { get; set; } = true;
        public bool IsAddin { get; set; }
        /// <summary>
        /// HasVBProject is fixed at false, even for a macro-enabled file; Excel answers true when
        /// the workbook holds a VBA project.
        /// </summary>
        public bool HasVBProject => false;
        public bool ProtectStructure => X.LockStructure || X.IsProtected;
        public bool ReadOnly { get; }
        public bool Date1904 => X.Use1904DateSystem;
        public bool AutoSaveOn { get; set; }

        // ClosedXML keeps no external link parts: a definition reading another workbook is kept as "[n]Sheet!A1", n
        // numbering the books in Links, and a workbook answers as one with no other links.
        internal readonly List<string> Links = new List<string>();
        internal static readonly System.Text.RegularExpressions.Regex BookPart = new System.Text.RegularExpressions.Regex(@"(?<![\w\]])\[([^\[\]]+)\](?=[^\[\]!]*!)");
        internal string LinkStored(string f) => BookPart.Replace(f, m => int.TryParse(m.Groups[1].Value, out _) ? m.Value : "[" + LinkNumber(m.Groups[1].Value) + "]");
        private int LinkNumber(string book)
        {
            int i = Links.FindIndex(l => string.Equals(l, book, StringComparison.OrdinalIgnoreCase));
            if (i < 0) { Links.Add(book); i = Links.Count - 1; }
            _linkPaths[book] = LinkFull(book);
            return i + 1;
        }
        internal string LinkShown(string f) => BookPart.Replace(f, m => int.TryParse(m.Groups[1].Value, out var k) && k >= 1 && k <= Links.Count ? "[" + Links[k - 1] + "]" : m.Value);
        // ClosedXML computes no reference to another workbook: a formula or definition reading one is kept here as written,
        // by its cell or name, and ClosedXML holds it with each such reference replaced by the source's values, read again
        // while the source is open; a closed source leaves the values it last gave.
        internal static readonly Dictionary<object, (Book Bk, string F, string Held)> Written = new Dictionary<object, (Book, string, string)>();
        private static readonly System.Text.RegularExpressions.Regex ExtRef = new System.Text.RegularExpressions.Regex(
            @"(?:'\[[^\[\]']+\](?:[^']|'')+'|\[[^\[\]]+\][^\W\d][\w.]*)!(?:\$?[A-Za-z]{1,3}\$?\d+(?::\$?[A-Za-z]{1,3}\$?\d+)?|\$?[A-Za-z]{1,3}:\$?[A-Za-z]{1,3}|\$?\d+:\$?\d+)");
        internal static object Key(IXLCell c) => (c.Worksheet, c.Address.RowNumber, c.Address.ColumnNumber);
        private static string Text(object key, string held) => Written.TryGetValue(key, out var w) && w.Held == held ? w.F : held;
        internal static string Text(IXLCell c) => Text(Key(c), c.FormulaA1);
        internal static string Text(IXLDefinedName n) => Text(n, n.RefersTo);
        internal string Held(object key, string f)
        {
            if (!BookPart.IsMatch(f)) { Written.Remove(key); return f; }
            var (now, shut) = Valued(f);
            var held = shut && Written.TryGetValue(key, out var was) && was.F == f ? was.Held : now;
            Written[key] = (this, f, held);
            return held;
        }
        /// <summary>f with each reference to another workbook ([n] of Links, or [Book] as typed) replaced by the values it reads now; #REF! where that book is closed.</summary>
        internal (string Text, bool Shut) Valued(string f)
        {
            bool shut = false;
            var parts = f.Split('"');
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = ExtRef.Replace(parts[i], m =>
                {
                    if (App.Find(LinkShown(m.Value), this, null) is XRange r) return Literal(r.Value2, false);
                    shut = true;
                    return "#REF!";
                });
            return (string.Join("\"", parts), shut);
        }
        internal void Put(IXLCell c, string f) => c.FormulaA1 = Held(Key(c), f);
        internal void Define(IXLDefinedName n, string f) => n.RefersTo = Held(n, f);
        private static string Literal(object v, bool inArray) => v is object[,] a
            ? "{" + string.Join(";", Enumerable.Range(1, a.GetLength(0)).Select(r => string.Join(",", Enumerable.Range(1, a.GetLength(1)).Select(c => Literal(a[r, c], true))))) + "}"
            : v is double d ? (d < 0 && !inArray ? "(" + d.ToString("R", CultureInfo.InvariantCulture) + ")" : d.ToString("R", CultureInfo.InvariantCulture))
            : v is bool b ? (b ? "TRUE" : "FALSE") : v is string s ? "\"" + s.Replace("\"", "\"\"") + "\"" : v is int e ? U.Errors.First(x => x.Code == e).Text : "0";
        private IEnumerable<string> Reading => SheetList.SelectMany(s => s.W.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula).Select(Text).Concat(s.W.DefinedNames.Select(Text)))
            .Concat(X.DefinedNames.Select(Text));
        // A linked book is named by its full name, as Excel lists it: the open book's, else the one it had when last linked open.
        private readonly Dictionary<string, string> _linkPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string LinkFull(string book) => App.Books.FirstOrDefault(b => string.Equals(b.Name, book, StringComparison.OrdinalIgnoreCase))?.FullName ?? (_linkPaths.TryGetValue(book, out var p) ? p : book);
        private List<int> LinksRead => Reading.SelectMany(f => BookPart.Matches(f).Cast<System.Text.RegularExpressions.Match>())
            .Select(m => int.TryParse(m.Groups[1].Value, out var k) ? k : 0).Where(k => k >= 1 && k <= Links.Count).Distinct().ToList();
        public object LinkSources(object Type = null)
        {
            var read = U.Or(Type, (int)XlLink.xlExcelLinks) == (int)XlLink.xlExcelLinks ? LinksRead : new List<int>();
            // Zero-based where Excel's is 1-based: Mono aborts on Enumerable.Cast over a 1-based array, and callers only enumerate it.
            return read.Count == 0 ? null : read.Select(k => (object)LinkFull(Links[k - 1])).ToArray();
        }
        /// <summary>Every formula reading the linked book becomes its value, and every name reading it the values it reads.</summary>
        public void BreakLink(string Name, XlLinkType Type)
        {
            int k = LinksRead.FirstOrDefault(i => string.Equals(Links[i - 1], Name, StringComparison.OrdinalIgnoreCase) || string.Equals(LinkFull(Links[i - 1]), Name, StringComparison.OrdinalIgnoreCase));
            if (k == 0 || Type != XlLinkType.xlLinkTypeExcelLinks) throw U.Refuse("no link " + Name);
            bool Reads(string f) => BookPart.Matches(f).Cast<System.Text.RegularExpressions.Match>().Any(m => m.Groups[1].Value == k.ToString(CultureInfo.InvariantCulture));
            foreach (var s in SheetList)
                foreach (var c in s.W.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula && !c.HasArrayFormula && Reads(Text(c))).ToList())
                    c.Value = XRange.Val(c);
            foreach (var n in X.DefinedNames.Concat(SheetList.SelectMany(s => s.W.DefinedNames)).Where(n => Reads(Text(n))).ToList())
            {
                n.RefersTo = Held(n, Text(n));
                Written.Remove(n);
            }
            Saved = false;
        }

        public void Activate() => App.ActivateBook(this);

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (App.BeforeClose(this)) return;
            // With SaveChanges omitted the book closes unsaved and without a prompt, whereas Excel
            // asks about unsaved changes; RouteWorkbook is ignored.
            if (U.Or(SaveChanges, false)) { if (!U.Omitted(Filename)) SaveAs(Convert.ToString(Filename, CultureInfo.InvariantCulture)); else Save(); }
            App.Closed(this);
            _shut = true;
        }

        public void Save()
        {
            if (_path == null) throw U.Refuse("the workbook has never been saved; use SaveAs");
            SaveAs(_path);
        }

        public void SaveAs(string path)
        {
            if (ReadOnly && string.Equals(path, _path, StringComparison.OrdinalIgnoreCase)) throw U.Refuse("the workbook is read-only");
            bool ok = false;
            try { X.SaveAs(path); ok = true; }
            catch (Exception e) when (!(e is COMException)) { throw U.Refuse("cannot save: " + e.Message); }
            finally { App.AfterSave(this, ok); }
            _path = System.IO.Path.GetFullPath(path);
            _name = System.IO.Path.GetFileName(path);
            Saved = true;
        }

        /// <summary>
        /// PivotCaches is always empty, whatever pivot tables the file holds, whereas Excel lists
        /// the workbook's caches.
        /// </summary>
        public PivotCaches PivotCaches() => new Coll(Enumerable.Empty<object>());

        public Window NewWindow()
        {
            var w = new Win(this);
            Wins.Add(w);
            return w;
        }
    }

    public sealed class BookList : Workbooks
    {
        private readonly ExcelApp _app;
        internal BookList(ExcelApp app) { _app = app; }
        public int Count => _app.Books.Count;
        [IndexerName("_Default")]
        public Workbook this[object Index] => Index is string s
            ? _app.Books.FirstOrDefault(b => string.Equals(b.Name, s, StringComparison.OrdinalIgnoreCase) || string.Equals(System.IO.Path.GetFileNameWithoutExtension(b.Name), s, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("Subscript out of range")
            : Convert.ToInt32(Index, CultureInfo.InvariantCulture) is var i && i >= 1 && i <= Count ? _app.Books[i - 1] : throw U.Refuse("Subscript out of range");
        public IEnumerator GetEnumerator() => _app.Books.ToList().GetEnumerator();

        public Workbook Add(object Template = null)
        {
            // Template is read only as a file path; Excel also takes an XlWBATemplate constant
            // such as xlWBATWorksheet, which this conversion turns into a path that fails to load.
            var x = U.Omitted(Template) ? new XLWorkbook() : Load(Convert.ToString(Template, CultureInfo.InvariantCulture));
            if (x.Worksheets.Count == 0) x.AddWorksheet("Sheet1");
            var bk = new Book(_app, x, null, "Book" + ++_app.BookCounter, false);
            _app.Opened(bk, true);
            return bk;
        }

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null,
            object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null,
            object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            var full = System.IO.Path.GetFullPath(Filename);
            var open = _app.Books.FirstOrDefault(b => string.Equals(b.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) { open.Activate(); return open; }
            // A non-empty Password is refused, whereas Excel uses it to open a protected file;
            // apart from ReadOnly, every option such as UpdateLinks, Format, Delimiter, Editable
            // or CorruptLoad is ignored.
            if (!U.Omitted(Password) && U.Or(Password, "").Length > 0) throw U.Refuse("password-protected workbooks are not supported");
            var bk = new Book(_app, Load(full), full, System.IO.Path.GetFileName(full), U.Or(ReadOnly, false));
            _app.Opened(bk, false);
            return bk;
        }

        private static XLWorkbook Load(string path)
        {
            try { return new XLWorkbook(path); }
            catch (Exception e) when (!(e is COMException)) { throw U.Refuse("'" + path + "' cannot be opened: " + e.Message); }
        }
    }

    public sealed class SheetList : Sheets
    {
        private readonly Book _bk;
        private readonly Func<List<Sheet>> _list;
        internal SheetList(Book bk, Func<List<Sheet>> list) { _bk = bk; _list = list; }
        public int Count => _list().Count;
        [IndexerName("_Default")]
        public object this[object Index] => get_Item(Index);
        public object get_Item(object Index)
        {
            var all = _list();
            if (Index is Array names) { var picked = names.Cast<object>().Select(get_Item).Cast<Sheet>().Distinct().ToList(); return new SheetList(_bk, () => picked.OrderBy(x => x.Index).ToList()); }
            if (Index is string s) return all.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("Subscript out of range");
            int i = Convert.ToInt32(Index, CultureInfo.InvariantCulture);
            return i >= 1 && i <= all.Count ? all[i - 1] : throw U.Refuse("Subscript out of range");
        }
        public IEnumerator GetEnumerator() => _list().GetEnumerator();

        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            if (_bk.ProtectStructure) throw U.Refuse("The workbook structure is protected.");
            // Only worksheets can be added, whereas Excel's Type argument also adds chart sheets
            // and other kinds.
            if (!U.Omitted(Type) && Convert.ToInt32(Type, CultureInfo.InvariantCulture) != (int)XlSheetType.xlWorksheet) throw U.Refuse("only worksheets can be added");
            int pos = Before is Sheet b ? b.Index : After is Sheet a ? a.Index + 1 : _bk.Active?.Index ?? 1;
            Sheet made = null;
            for (int k = 0; k < U.Or(Count, 1); k++)
            {
                int n = 1;
                while (_bk.X.Worksheets.Contains("Sheet" + n)) n++;
                made = _bk.Wrap(_bk.X.AddWorksheet("Sheet" + n, pos));
            }
            _bk.Saved = false;
            _bk.App.ActivateSheet(made);
            return made;
        }

        public void Delete()
        {
            foreach (var s in _list()) s.Delete();
        }

        public void Copy(object Before = null, object After = null) => _bk.CopySheets(_list(), Before, After);

        public void Select(object Replace = null)
        {
            var list = _list();
            if (list.Any(s => s.Vis != XlSheetVisibility.xlSheetVisible)) throw U.Refuse("Select method of Sheets class failed");
            var keep = U.Or(Replace, true) ? new List<Sheet>() : _bk.Selected;
            if (!keep.Contains(_bk.Active)) _bk.App.ActivateSheet(list[0]);
            _bk.Group = keep.Concat(list).Distinct().ToList();
        }
    }
}
