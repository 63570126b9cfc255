using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;
using Threading = System.Threading;
using WinForms = System.Windows.Forms;

namespace Lanvino
{
    /// <summary>
    /// The workbook's names in a window of their own, in the Excel Name Manager's layout,
    /// with duplicate detection and removal added.
    /// The list, the editor and the dialogs are the page's (namemanager.html); every read
    /// and every write goes through Excel on the thread that owns it.
    /// One window, hidden instead of closed: the sort and the filter survive the hide.
    /// </summary>
    internal sealed class NameManagerForm : WebDialog
    {
        /// <summary>
        /// The single instance. It is cleared only in OnFormClosed or Shutdown, so a hidden window
        /// stays reachable and is reused by ShowOrFocus.
        /// </summary>
        private static NameManagerForm _open;

        /// <summary>Name Manager, shown fresh, or brought forward and refreshed if it is already open.</summary>
        internal static void ShowOrFocus()
        {
            var open = _open;
            // A window whose page could not be shown has a non-null Unavailable and is never
            // reused; a fresh one is built instead.
            if (open != null && !open.IsDisposed && open.Unavailable == null)
            {
                open.Reopen();
            }
            else
            {
                var form = new NameManagerForm();
                // This must be set before Show. Page callbacks posted with BeginInvoke can run
                // during Show, and anything that looks up the instance has to find this form, not
                // the previous one or null.
                _open = form;            // before Show: BeginInvoke callbacks from the page arrive on this thread
                // The clock starts here, not in OnPageReady, so the logged time includes the
                // browser's start.
                form._opening.Restart();
                form.Show(ExcelOwner.Active());
            }
        }

        /// <summary>The add-in is going away - the window does not outlive it.</summary>
        internal static void Shutdown()
        {
            var open = _open;
            _open = null;
            // There is nothing to close. Note that _open has already been cleared above, so a
            // disposed window cannot be found again.
            if (open == null || open.IsDisposed)
            {
                return;
            }
            // This must be set before Close. Without it, OnFormClosing would treat the close as
            // the user's and only hide the window, leaving it alive after the add-in has gone.
            open._ending = true;
            open.Close();
            open.Dispose();
        }

        /// <summary>Used to hand the foreground back to Excel when the window hides.</summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

        /// <summary>
        /// This can return false when Windows refuses the foreground change. HandForegroundToOwner
        /// logs that case rather than treating it as an error.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// GW_OWNER for GetWindow: it returns the owner window, which here is the Excel window
        /// passed to Show.
        /// </summary>
        private const uint GW_OWNER = 4;

        // The text shown when a name is refused as invalid.
        private const string InvalidNameText =
            "The name that you entered is not valid.\n\nReasons for this can include:\n" +
            "• The name begins with a space or a number\n" +
            "• The name contains a space or other invalid characters\n" +
            "• The name conflicts with an Excel built-in name or the name of another object in the workbook";

        private readonly List<NameRow> _all = new List<NameRow>();   // in the Name Manager's own sort order
        private List<NameRow> _view = new List<NameRow>();           // the current sort + filter, for the value paging
        /// <summary>
        /// This is bumped on every Reload. The page echoes it back with view and want, and any
        /// message carrying an older number is dropped, so ids from a previous read never index the
        /// new _all.
        /// </summary>
        private int _gen;                                            // anything computed from _all carries this number
        private bool _ascending = true;
        /// <summary>
        /// TickCount wraps, but the subtraction in the Activated handler stays correct across the
        /// wrap because it is done in int arithmetic.
        /// </summary>
        private int _lastReload = Environment.TickCount;

        // The model: ONE sort and ONE filter, both per window, and both survivors of the hide.
        private string _book;         // the workbook the current _all was read from
        private NameFilter _filter;
        private NameColumn _sortColumn;

        // The range picker.
        private bool _picking;
        private bool _inRangePick;
        private bool _reloading;

        /// <summary>
        /// This is true only when the window must really close: Shutdown, or a page that is
        /// unavailable. Otherwise a user's close is turned into a hide.
        /// </summary>
        private bool _ending;

        // This opening's own clock, measured from the command that opened it.
        private readonly Stopwatch _opening = new Stopwatch();

        // The selection watch while the window is up.
        private EventSubscription _gridPick;

        // The workbook in the editor, for Scope's sheet list.
        private List<string> _editorSheets = new List<string>();

        // Duplicate analysis awaiting the page's confirm.
        private (NameDedupe.Analysis Analysis, List<DedupeGroup> Chosen)? _dedupe;

        private NameManagerForm()
            : base("Name Manager", "namemanager.html",
                   BaseSize, true, ExplorerWindow.ExplorerUsesDarkMode())
        {
            MinimumSize = new Size(700, 420);
            // Activation re-reads the workbook, so names changed in Excel while the window was
            // behind show up. Several guards stop that re-read. It never runs before the page is
            // ready. It never runs inside a reload, because Reload posts to the page and can
            // itself cause activation. It never runs while the range picker's InputBox moves
            // focus. It never runs within 400 ms of the last reload, so a write's own reload
            // followed by the reactivation does not read twice.
            Activated += delegate { if (PageReady && !_reloading && !_inRangePick && Visible
                && (Environment.TickCount - _lastReload) > 400) { Reload(false); } };
            // The grid watch only while the window is in use.
            Shown += delegate { WatchGrid(); };
        }

        /// <summary>Close is the hide; only Shutdown really closes.</summary>
        protected override void OnFormClosing(WinForms.FormClosingEventArgs e)
        {
            // Only a user close of a working window becomes a hide. Closes from Windows shutdown,
            // the task manager or the owner closing, and any close after _ending is set, go
            // through normally.
            if (!_ending && Unavailable == null && e.CloseReason == WinForms.CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideWindow();
                return;
            }
            // A close that gets here really closes. OnFormClosed then drops the watch, the rows
            // and the static reference.
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(WinForms.FormClosedEventArgs e)
        {
            Unwatch();
            ReleaseRows();
            // Only this window clears _open. If a newer window has replaced this one, its
            // reference must survive this window's late close.
            if (ReferenceEquals(_open, this))
            {
                _open = null;
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The page could not be shown: the window is closed, so the next command shows a
        /// fresh one; when it was on display, Excel's own Name Manager is opened instead.
        /// </summary>
        protected override void OnUnavailable(string why)
        {
            bool wasVisible = Visible;
            // This is set before Close, so OnFormClosing lets the close through instead of hiding.
            // _open is then cleared in OnFormClosed.
            _ending = true;   // ours: the next open builds another
            Close();
            // Excel's own Name Manager replaces ours only when the user was looking at the window.
            // A hidden window that loses its page is closed silently.
            if (wasVisible)
            {
                Log.Info("Name Manager: the page could not be shown (" + why + ") - opening Excel's own Name Manager");
                // This is queued as a macro because the native dialog has to open from Excel's
                // macro context, not from inside this window's callback.
                ExcelAsyncUtil.QueueAsMacro(delegate
                {
                    try { NameManager.OpenNative(); }
                    catch (Exception e) { Log.Error("Name Manager: Excel's own Name Manager could not open after ours failed", e); }
                });
            }
            else
            {
                // Nobody saw it - closing it is the whole cost.
                Log.Info("Name Manager: the hidden window's page was lost (" + why + "); the next open starts a new one");
            }
        }

        void Reopen()
        {
            if (Visible)
            {
                // When the window is already up, the list is only refreshed. The sort and filter
                // the user set are kept.
                Reload(false);
                if (WindowState == WinForms.FormWindowState.Minimized)
                {
                    WindowState = WinForms.FormWindowState.Normal;
                }
                Activate();
                return;
            }
            _opening.Restart();
            ApplyGround(ExplorerWindow.ExplorerUsesDarkMode());
            // A warm reopen resets the view to what a fresh window would show. The sort and filter
            // survive only the time the window is hidden with nothing asking for it.
            _filter = NameFilter.None;          // the Name Manager's dialog opens clear
            _sortColumn = NameColumn.Name;
            _ascending = true;
            // The reload runs before Show, so the first frame shows the current workbook rather
            // than the rows from before the hide.
            Reload(true);
            Show(ExcelOwner.Active());
            Activate();
            FocusPage();
            WatchGrid();
            Log.Info("Name Manager reopened (warm): " + _all.Count.ToString("N0")
                     + " name(s) in " + _opening.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Close's handler: the watches gone, the page cleared, the foreground handed back
        /// to Excel, then the window hidden and its rows released.
        /// </summary>
        void HideWindow()
        {
            Unwatch();
            // A pending dedupe plan is dropped on hide. After reopening, a dedupeRun finds nothing
            // to act on and does nothing.
            _dedupe = null;
            // This clears the page before the hide, so the old rows never flash when the window
            // shows again.
            Post(new { type = "clear" });
            // The foreground is handed back while this window is still visible. Once it hides,
            // Windows may already have given the foreground to some other application.
            HandForegroundToOwner();
            Hide();
            // The rows hold live COM objects (Live), so they are let go while hidden rather than
            // kept until the next open.
            ReleaseRows();
        }

        void ReleaseRows()
        {
            _all.Clear();
            // This is a new list rather than Clear, so a list already handed out elsewhere is not
            // emptied under it.
            _view = new List<NameRow>();
        }

        /// <summary>Gives the owning Excel window the foreground, and logs when Windows declines.</summary>
        void HandForegroundToOwner()
        {
            try
            {
                var owner = GetWindow(Handle, GW_OWNER);
                if (owner != IntPtr.Zero && !SetForegroundWindow(owner))
                    Log.Info("Name Manager: Windows declined to hand Excel the foreground before the window hid");
            }
            catch (Exception e) { Log.Error("Name Manager: handing Excel the foreground failed", e); }
        }

        // --- the grid as the picker while the window is up -------------------------

        void WatchGrid()
        {
            // Only one subscription ever exists. Shown and Reopen both call this, and a second Add
            // would deliver every selection twice.
            if (_gridPick != null) return;
            try { _gridPick = ExcelEvents.SheetSelectionChange.Add(EventOrder.Watch, "Name Manager", (e) => OnGridSelection(e.Sheet, e.Target)); }
            catch (Exception e) { Log.Warn("Name Manager: grid picking is off - " + e.Message); }
        }

        void Unwatch()
        {
            if (_gridPick != null) { _gridPick.Dispose(); _gridPick = null; }
            // Pick mode is reset here so a window shown again does not start by sending grid
            // selections to an editor that is no longer open.
            _picking = false;   // a pick-mode grid belongs to a window that is going
        }

        protected override void OnPageReady()
        {
            Reload(true);
            Log.Info("Name Manager window opened: " + _all.Count.ToString("N0")
                     + " name(s) listed " + _opening.ElapsedMilliseconds + " ms after the command "
                     + "(the browser's start included; values are read only for the rows on screen)");
        }

        protected override void OnPageMessage(string type, JsonElement m)
        {
            switch (type)
            {
                case "close":       HideWindow(); break;
                case "view":        OnView(m); break;
                case "want":        OnWant(m); break;
                // Only a JSON true turns pick mode on. A missing property or any other value turns
                // it off.
                case "picking":     _picking = m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True; break;
                // Writes are checked against the workbook the page's rows came from. Reads such as
                // view, want and edit are guarded by gen or by key lookup instead.
                case "commitRefers": if (SameBook(m)) OnCommitRefers(Str(m, "key"), Str(m, "text")); break;
                case "pickRange":   OnPickRange(Str(m, "target"), Str(m, "text")); break;
                case "new":         OnNew(); break;
                case "edit":        OnEdit(Str(m, "key")); break;
                case "saveName":    if (SameBook(m, editor: true)) OnSaveName(m); break;
                case "delete":      if (SameBook(m)) OnDelete(Strs(m, "keys")); break;
                case "breakNames":  if (SameBook(m)) OnBreakNames(m.TryGetProperty("workbook", out var wb) && wb.ValueKind == JsonValueKind.True); break;
                case "dedupe":      OnDeduplicate(); break;
                // A refused run also discards the plan, because its group indices belong to the
                // other workbook.
                case "dedupeRun":   if (SameBook(m)) OnDedupeRun(Ints(m, "ids")); else _dedupe = null; break;
                case "dedupeCancel": _dedupe = null; break;
                case "openExcels":  OnOpenExcels(); break;
                default:            Log.Info("Name Manager: page message '" + type + "' is not one this host knows - ignored"); break;
            }
        }

        /// <summary>The page's handler failed outright: lift its busy wash and say so - nothing ran or changed.</summary>
        protected override void OnPageMessageFailed(string json)
        {
            // This lifts any busy wash the failed handler may have put up. Otherwise the page
            // would stay blocked.
            Post(new { type = "busy", text = (string)null });
            Alert("Something went wrong in the Name Manager; the log has the reason.");
        }

        /// <summary>
        /// Which workbook the model is about; null when it could not be read, which
        /// refuses every write until it can.
        /// </summary>
        static string BookStamp(Excel.Workbook wb)
        {
            // A null result is what makes SameBook refuse. An unreadable identity never matches
            // anything, not even another null.
            try { return XBook.IdOf(wb); }
            catch (Exception e)
            {
                Log.Info("Name Manager: which workbook is active could not be read ("
                         + e.GetType().Name + ": " + e.Message + ") - writes are refused until it can");
                return null;
            }
        }

        /// <summary>
        /// A message stamped with the workbook the page's model came from is refused - and the
        /// list redrawn - when another one is active now: a delayed message about the old
        /// book must not touch the new one's names. The editor's refusal is also posted to
        /// the editor when the active workbook could not be confirmed.
        /// </summary>
        bool SameBook(JsonElement m, bool editor = false)
        {
            var stamped = Str(m, "book");
            // The active workbook is read now, not the one recorded in _book, because the write
            // would act on whatever is active.
            var now = App.ActiveWorkbook is Excel.Workbook wb ? BookStamp(wb) : null;
            // An empty stamp is refused too. It means the page sent a write before any rows from a
            // workbook reached it.
            if (stamped.Length > 0 && now != null && string.Equals(stamped, now, StringComparison.Ordinal))
            {
                return true;
            }
            Log.Info("Name Manager: a write shown for '" + stamped + "' refused - the active workbook is '"
                     + (now ?? "unread") + "'");
            StatusBarSafe.Set(App, "Name Manager: the active workbook changed since that edit was opened, so nothing was written.");
            // The refused page is redrawn from the workbook that is active now, with its new
            // stamp, so the user's next action can pass.
            Reload(true);
            // The editor is told only when the identity could not be read, or when it matched
            // after all. A real change of workbook is reported through the status bar and the
            // reload.
            if (editor && (now == null || string.Equals(stamped, now, StringComparison.Ordinal)))
            {
                Post(new { type = "editorRefused", field = "", text = "cymelor could not confirm which workbook is active, so nothing was written." });
            }
            return false;
        }

        void OnOpenExcels()
        {
            // This window hides first, then Excel's own Name Manager opens.
            BeginInvoke((Action)(() =>
            {
                // The check is made when the queued turn runs, not when the message arrived. The
                // window may have hidden or closed in between.
                if (IsDisposed || !Visible) return;   // a click that lost the race was meant for a window that is gone
                HideWindow();
                // Opening comes after HideWindow, so Excel's dialog is not opened underneath a
                // window that is still on top.
                NameManager.OpenNative();
            }));
        }

        // --- reading the page's messages ------------------------------------------

        static string Str(JsonElement m, string name)
        { return m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : ""; }

        static List<string> Strs(JsonElement m, string name)
        {
            var list = new List<string>();
            if (m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in v.EnumerateArray()) { if (e.ValueKind == JsonValueKind.String) list.Add(e.GetString() ?? ""); }
            }
            return list;
        }

        static List<int> Ints(JsonElement m, string name)
        {
            var list = new List<int>();
            if (m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
            {
                // Numbers outside int, and fractions, fail TryGetInt32 and are skipped. The ids
                // that remain are range-checked again by their users.
                foreach (var e in v.EnumerateArray()) { if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i)) list.Add(i); }
            }
            return list;
        }

        static int Int(JsonElement m, string name, int fallback)
        { return m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback; }

        void Alert(string text, bool revert = false, string kind = "warn")
        {
            Post(new { type = "alert", text, revert, kind });
        }

        // --- reading the workbook --------------------------------------------------

        /// <summary>What is true about the active workbook, read fresh.</summary>
        void Reload(bool reset)
        {
            // Reload can be re-entered through the Post and activation path. A nested call does
            // nothing, and the outer call's read stands.
            if (_reloading) return;
            _reloading = true;
            try
            {
                var timer = Stopwatch.StartNew();
                Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
                // The old rows are dropped before anything is read. If ReadNames throws partway,
                // the page gets only the rows read so far, never a mix with stale ones.
                ReleaseRows();   // the prior read leaves BEFORE the reads of the new one - a failed reload must not leave the old rows paging
                // This is bumped before the read, so any page message still holding the old number
                // is rejected from here on.
                _gen++;          // whatever is sorting or computing now is for the last reader

                string read_error = null;
                // When no workbook is active, _book stays null. The page's stamp is then null, and
                // every write is refused.
                _book = null;
                if (app.ActiveWorkbook is Excel.Workbook wb)
                {
                    _book = BookStamp(wb);   // the identity of the book the rows belong to
                    try { ReadNames(wb); }
                    catch (Exception e) { Log.Error("Name Manager: the names could not be read", e); read_error = "The defined names could not be read - see the log."; }
                }

                // The time is measured before PrepareView, so the logged load time is only the
                // reading of names and tables, not the value reads a value sort triggers.
                var load_ms = timer.ElapsedMilliseconds;
                // The activation debounce starts from the end of the read, not its start, so a
                // slow read is not followed at once by another.
                _lastReload = Environment.TickCount;
                PrepareView();
                Post(new
                {
                    type = "rows", gen = _gen, book = _book, reset, error = read_error,
                    theme = ExplorerWindow.ExplorerUsesDarkMode() ? "dark" : "light",
                    filterMenu = FilterMenu,
                    rows = _all.Select(r => new { full = r.Full, name = r.Name, scope = r.Scope, refersTo = r.RefersTo, isTable = r.IsTable, unread = r.Unread }).ToList(),
                    order = Order(), sort = (int)_sortColumn, ascending = _ascending, filter = (int)_filter, values = ReadValues()
                });

                // Only slow reads are logged, so normal opens stay quiet.
                if (load_ms > 250)
                {
                    Log.Info("Name Manager: " + _all.Count.ToString("N0") + " name(s) listed in " + load_ms + " ms");
                }
            }
            finally { _reloading = false; }
        }

        void ReadNames(Excel.Workbook wb)
        {
            var unread_names = new List<(string Name, string Reason)>();

            foreach (Excel.Name entry in wb.Names)
            {
                string spelled;
                try
                {
                    // Visible is read before Name inside the same try, so a name whose properties
                    // throw is skipped as a whole and never half-added.
                    if (!entry.Visible) { continue; }   // hidden names are not listed
                    spelled = entry.Name;
                }
                catch (Exception e)
                {
                    Log.Info("Name Manager: a name whose spelling or visibility could not be read is not listed ("
                             + e.GetType().Name + ")");
                    continue;
                }
                // A definition that could not be read in full is still listed, with its reason.
                // Edits and commits later refuse to change it.
                var unread = NameDefinition.Read(entry, out var refers);
                if (unread != null) { unread_names.Add((spelled, unread)); }
                // For a sheet-scoped name, sheet comes back non-null and bare is the part after
                // it. A workbook name gives a null sheet and gets Scope "Workbook".
                LinkedNames.Split(spelled, out var sheet, out var bare);
                _all.Add(new NameRow {
                    Full = spelled, Name = bare,
                    SheetScoped = sheet != null, Scope = sheet ?? "Workbook",
                    RefersTo = refers, Unread = unread, Live = entry });
            }

            if (unread_names.Count > 0)
            {
                Log.Info("Name Manager: " + unread_names.Count.ToString("N0") + " definition(s) not read in full, "
                         + "shown read-only; first: '" + unread_names[0].Name + "' (" + unread_names[0].Reason + ")");
            }

            foreach (Excel.Worksheet sheet in wb.Worksheets)
            {
                Excel.ListObjects list_objects;
                try
                {
                    list_objects = sheet.ListObjects;
                    // Count is read inside the try, so a sheet whose tables throw is skipped
                    // without stopping the other sheets.
                    if (list_objects.Count == 0) { continue; }
                }
                catch (Exception e)
                {
                    Log.Info("Name Manager: a sheet's tables could not be read, so none of them are listed ("
                             + e.GetType().Name + ")");
                    continue;
                }
                foreach (Excel.ListObject list in list_objects)
                {
                    try
                    {
                        // An absolute address is used so that the RefersTo shown matches what
                        // Excel displays for a table, for example $A$1:$C$10.
                        string address = list.Range.get_Address(RowAbsolute: true, ColumnAbsolute: true);
                        _all.Add(new NameRow {
                            Full = list.Name, Name = list.Name, Scope = "Workbook", IsTable = true,
                            RefersTo = "=" + NameRows.SheetRef(sheet.Name, address), Live = list });
                    }
                    catch (Exception e) { Log.Warn("Name Manager: a table could not be listed - " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Builds the view from the current filter and sort. The error filters and the
        /// value sort need every value first, so those read all of them under a busy wash.
        /// </summary>
        void PrepareView()
        {
            // Both the error filters and the value sort compare every row's value. Rows never
            // scrolled into view would otherwise have none, and they would sort or filter wrongly.
            bool need_all = NameRows.NeedsErrors(_filter) || _sortColumn == NameColumn.Value;
            if (need_all && _all.Count > 0)
            {
                Post(new { type = "busy", text = "Reading every name's value..." });
                foreach (var r in _all) { EnsureRead(r); }
                // The wash is lifted before the view is built, even when reading was quick.
                Post(new { type = "busy", text = (string)null });
            }
            // The view is a separate list, so _all keeps the order ids refer to while the view is
            // sorted.
            _view = NameRows.Apply(_all, _filter);
            NameRows.Sort(_view, _sortColumn, _ascending);
            if (NameRows.NeedsErrors(_filter))
            {
                // A name whose value could not be read is in NEITHER error filter - the count is logged.
                var unknown = _all.Count(r => !r.IsTable && r.Error == null);
                if (unknown > 0) { Log.Info("Name Manager: " + unknown.ToString("N0") + " name(s) whose value could not be read are in neither error filter (unknown)"); }
            }
        }

        /// <summary>The view's current order, by position in _all - the page pages the same dataset the sort built.</summary>
        List<int> Order()
        {
            // This maps each row to its position in _all, using reference identity because NameRow
            // is a class. For example, with _all [A, B, C] and a view of [C, A], the result is [2,
            // 0].
            var index = new Dictionary<NameRow, int>();
            for (int i = 0; i < _all.Count; i++) { index[_all[i]] = i; }
            return _view.Select(r => index[r]).ToList();
        }

        /// <summary>The values already read - metadata only is shown until a row's value arrives.</summary>
        List<object> ReadValues()
        {
            var list = new List<object>();
            // Only the values already read are sent. Rows never on screen get theirs through want.
            for (int i = 0; i < _all.Count; i++) { if (_all[i].Value != null) { list.Add(ValueItem(i)); } }
            return list;
        }

        object ValueItem(int i)
        {
            var r = _all[i];
            // Error is a nullable flag, so an unknown value is sent as false rather than left out.
            return new { id = i, value = r.Value ?? "", comment = r.Comment ?? "", error = r.Error == true };
        }

        // --- the page asks ----------------------------------------------------------

        /// <summary>A sort or a filter change: resort, refilter, and send the new order with the values read so far.</summary>
        void OnView(JsonElement m)
        {
            // A view change built on an older list is dropped. The page will receive the new rows
            // and order from the reload anyway.
            if (Int(m, "gen", -1) != _gen) return;
            var sort = Int(m, "sort", -1);
            var filter = Int(m, "filter", -1);
            // Values 0 to 4 are the sortable columns. Anything else, including the -1 default,
            // leaves the sort as it is.
            if (sort >= 0 && sort <= 4)   // only the page's sortable columns
            {
                var column = (NameColumn)sort;
                // Clicking the current column flips the direction. A new column always starts
                // ascending.
                if (column == _sortColumn) { _ascending = !_ascending; }
                else { _sortColumn = column; _ascending = true; }
            }
            // A negative value means no filter change. Otherwise the flag is toggled into the
            // current filter set.
            if (filter >= 0) { _filter = NameRows.Toggle(_filter, (NameFilter)filter); }
            PrepareView();
            // Values are sent again because the value sort or an error filter may just have read
            // all of them.
            Post(new { type = "order", gen = _gen, order = Order(), sort = (int)_sortColumn, ascending = _ascending, filter = (int)_filter, values = ReadValues() });
        }

        /// <summary>The page's visible rows only - values off-screen come on scroll, not all at once.</summary>
        void OnWant(JsonElement m)
        {
            // Ids from an older read are dropped whole. Indexing the new _all with them would
            // fetch the wrong rows.
            if (Int(m, "gen", -1) != _gen) return;
            var out_rows = new List<object>();
            foreach (var id in Ints(m, "ids"))
            {
                // Bad ids are skipped one by one. The rest of the batch is still answered.
                if (id < 0 || id >= _all.Count) continue;
                EnsureRead(_all[id]);
                out_rows.Add(ValueItem(id));
            }
            Post(new { type = "values", gen = _gen, values = out_rows });
        }

        /// <summary>
        /// One row's value and comment, read from Excel once and kept - sort, filter and
        /// re-read all use the kept ones. Tables and long or partly read definitions are
        /// read as a block of their range; other definitions are evaluated.
        /// </summary>
        static void EnsureRead(NameRow r)
        {
            // The value is read only once for each reading of the list. A Reload builds new rows,
            // so values are fresh after every reload.
            if (r.Value != null) return;
            object content = null;
            bool truncated = false;
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                if (r.Live is Excel.ListObject lo) { content = BlockOf(lo.Range, out truncated); }
                else
                {
                    // Evaluate takes the formula without its leading "=".
                    var text = r.RefersTo.StartsWith("=", StringComparison.Ordinal) ? r.RefersTo.Substring(1) : r.RefersTo;
                    // Formulas over 255 characters are not passed to Evaluate. They, and
                    // definitions that were not read in full, fall back to the name's range.
                    if (text.Length <= 255 && r.Unread == null) { content = app.Evaluate(text); }
                    else if (r.Live is Excel.Name nm) { content = BlockOf(nm.RefersToRange, out truncated); }
                    // Evaluate can return a Range for a reference. It is turned into a block of
                    // values, so a COM range is never formatted as a value.
                    if (content is Excel.Range rg) { content = BlockOf(rg, out truncated); }
                }
            }
            catch (Exception e)
            {
                Log.Info("Name Manager: the value of '" + r.Full + "' was not read (" + NameDelete.FirstLine(e.Message) + ")");
                // Setting Value here means the formatting below is skipped. Error stays null,
                // which marks the row as unknown for the error filters.
                r.Value = "(could not be read)";
            }
            if (r.Value == null)
            {
                r.Value = NameRows.FormatValue(content, truncated);
                r.Error = NameRows.IsError(content);
            }
            // The comment, once per reading; tables have none. A comment the read FAILED on
            // is shown blank but STAYS UNREAD, so it is never written back as a blank.
            if (r.Comment == null && r.CommentUnread == null)
            {
                if (r.Live is Excel.Name nm)
                {
                    // A null comment is stored as "", so only a failed read can leave Comment
                    // null.
                    try { r.Comment = nm.Comment ?? ""; }
                    catch (Exception e)
                    {
                        // A failed comment read is remembered, so this method does not retry it on
                        // every scroll. OnSaveName uses it to avoid writing a blank over the real
                        // comment.
                        r.CommentUnread = e.GetType().Name;
                        Log.Info("Name Manager: the comment on '" + r.Full + "' could not be read, shown blank and left as it is ("
                                 + e.GetType().Name + ")");
                    }
                }
                else { r.Comment = ""; }
            }
        }

        // The first area's top-left block of at most 8 x 8 cells; truncated when there is more.
        static object BlockOf(Excel.Range range, out bool truncated)
        {
            // Areas is 1-based. Only the first area's values are shown, and later areas only set
            // truncated.
            var area = range.Areas[1];
            const int cap = 8;
            var rows = Math.Min(area.Rows.Count, cap);
            var cols = Math.Min(area.Columns.Count, cap);
            // For example, a 20 x 3 single-area range gives an 8 x 3 block with truncated true. A
            // 5 x 5 range gives the whole block with truncated false.
            truncated = (range.Areas.Count > 1) || (area.Rows.Count > rows) || (area.Columns.Count > cols);
            // Value2 of a one-cell block is a scalar. A larger block is a 1-based two-dimensional
            // array, which FormatValue has to handle.
            return ((Excel.Range)area.Cells[1, 1]).Resize[rows, cols].Value2;
        }

        NameRow RowByKey(string key)
        {
            return _all.FirstOrDefault(r => string.Equals(r.Full + "\u0001" + r.Scope, key, StringComparison.Ordinal));
        }

        // --- the editor's Refers to button and grid picking -----------------------

        /// <summary>One selection change while the window is up: while the editor asked, the range goes to it.</summary>
        void OnGridSelection(object sh, Excel.Range target)
        {
            // Selections are ignored when the editor did not ask for them, while the InputBox
            // picker is up, or when the window is not showing.
            if (!_picking || _inRangePick || !Visible || IsDisposed) return;
            // The add-in's own reads and writes can move the selection. Those moves must not land
            // in the editor as picks.
            if (ShadowRecorder.IsSelfReading || ShadowRecorder.IsSelfWriting) return;   // never the add-in's own reads or writes
            try { Post(new { type = "pick", text = "=" + RangeText(target) }); }
            catch (Exception e) { Log.Info("Name Manager: the grid pick was not read - " + e.Message); }
        }

        /// <summary>The sheet-qualified absolute A1 text of a (possibly multi-area) selection.</summary>
        internal static string RangeText(Excel.Range target)
        {
            var san = ((Excel.Worksheet)target.Worksheet).Name;
            var areas = new List<string>();
            foreach (Excel.Range area in target.Areas)
            {
                areas.Add(NameRows.SheetRef(san, area.Address[RowAbsolute: true, ColumnAbsolute: true]));
            }
            // A multi-area selection becomes a parenthesised union. For example, two areas give
            // (Sheet1!$A$1,Sheet1!$C$3).
            return areas.Count == 1 ? areas[0] : "(" + string.Join(",", areas) + ")";
        }

        /// <summary>The range picker: hide, InputBox on the thread that owns Excel, re-show the very same window, answer.</summary>
        void OnPickRange(string target, string current)
        {
            BeginInvoke((Action)(() =>
            {
                // by the time the turn comes around the window may be gone.
                if (IsDisposed || !Visible) return;
                string refersTo = null;
                // This is set before Hide and the InputBox. Both change activation, and the
                // Activated handler would otherwise reload under the picker and wipe the editor's
                // state.
                _inRangePick = true;   // the InputBox's activation is not a reason to reload
                try
                {
                    // Excel has to be in the foreground for the InputBox to take selections. The
                    // foreground is handed over while this window is still visible so Windows lets
                    // it happen.
                    HandForegroundToOwner();   // before this window hides
                    Hide();
                    var picked = ((Excel.Application)ExcelDnaUtil.Application)
                        .InputBox("Refers to:", "Name Manager", current, Type: 8) as Excel.Range;
                    if (picked != null) { refersTo = "=" + RangeText(picked); }
                }
                catch (Exception e)
                {
                    // Cancel and a refused selection both land here: no new text.
                    Log.Info("Name Manager: the range picker was cancelled or refused - " + e.Message);
                }
                finally
                {
                    // The window is shown again even when the picker threw, so a failed pick never
                    // leaves it hidden. _inRangePick is cleared only after Show and Activate, so
                    // their activation is still ignored.
                    if (!IsDisposed) { Show(); Activate(); FocusPage(); }
                    _inRangePick = false;
                }
                // A null refersTo tells the page nothing was picked, so the editor keeps its text.
                Post(new { type = "picked", target, refersTo });
            }));
        }

        // --- dispatching the writes ------------------------------------------------

        Excel.Application App => (Excel.Application)ExcelDnaUtil.Application;

        /// <summary>
        /// One write, dispatched as a command, with this window's own result. Reloads AFTER
        /// the write, whatever it did, then hands the outcome on.
        /// </summary>
        void Write(Func<Excel.Workbook, NameManagerWrites.Outcome> write, Action<NameManagerWrites.Outcome> then, string label = "Name Manager")
        {
            var wb = App.ActiveWorkbook;
            // With no workbook, then runs with a failure at once, and nothing is dispatched or
            // reloaded.
            if (wb == null) { then(new NameManagerWrites.Outcome(false, "No workbook is open.")); return; }
            // This failure stands if the command never runs the write, for example when the
            // dispatch is refused. The callback always reports an outcome.
            var result = new NameManagerWrites.Outcome(false, "cymelor could not run the write.");
            DispatchThenReload(label, reset: true, then: () => then(result), dispatch: settle =>
                CommandRegistry.Dispatch("name_manager_write", label,
                    AndThen(() => result = write(wb), settle), settle));
        }

        /// <summary>
        /// The window's one refresh after a write: when the command settles before its
        /// dispatch returns, the list is re-read right away; when it settles later, the
        /// re-read is posted to the window's own thread.
        /// </summary>
        void DispatchThenReload(string label, bool reset, Action then, Action<Action> dispatch)
        {
            // Both flags are captured by the lambdas below. Their order decides whether the reload
            // runs inline after dispatch returns or is posted once the command settles later.
            bool settled = false, returned = false;
            Action reload = () =>
            {
                // When the window was hidden or closed meanwhile, then is skipped too. A pending
                // alert has no page to go to.
                if (IsDisposed || !Visible) return;   // the window hid meanwhile: no reload, no then
                Reload(reset: reset);
                then();
            };
            dispatch(() =>
            {
                // The settle callback can be reached from more than one path, for example both the
                // run and the failure handler. Only the first counts.
                if (settled) return;      // once
                settled = true;
                // A command that settled synchronously is reloaded by the code after dispatch
                // returns, not here, so that reload happens exactly once.
                if (!returned) return;    // settled inside the dispatch: reloaded below
                Log.Info("Name Manager: " + label + " ran after the refresh it waited for - the list is re-read now");
                // A late settle may come from elsewhere than this window's thread, so the reload
                // is marshalled through BeginInvoke. It is skipped when there is no handle to post
                // to.
                if (!IsDisposed && IsHandleCreated) { BeginInvoke(reload); }
            });
            // This is set only after dispatch returns. A settle seen before this point was
            // synchronous.
            returned = true;
            if (settled)
            {
                reload();
                return;
            }
            Log.Info("Name Manager: " + label + " waits for a refresh in flight - the list is re-read once it has run");
        }

        /// <summary>Runs first, then settles, whatever first did.</summary>
        static Action AndThen(Action first, Action settle)
        {
            // The finally means settle runs even when first throws, so DispatchThenReload always
            // gets its reload.
            return () => { try { first?.Invoke(); } finally { settle(); } };
        }

        void OnCommitRefers(string key, string typed)
        {
            var row = RowByKey(key);
            // Tables are not redefined here, and a vanished key reverts the page's cell edit.
            if (row == null || row.IsTable) { Alert("That name is no longer in the list.", revert: true); return; }
            if (row.Unread != null)
            {
                // The definition was not read in full, so there is nothing safe to write back.
                Post(new { type = "revert" });
                return;
            }
            var text = typed.Trim();
            if (text.Length == 0) { Alert("A name needs a definition.", revert: true); return; }
            if (!text.StartsWith("=", StringComparison.Ordinal)) { text = "=" + text; }
            // The comment is read first because Redefine writes the comment with the definition.
            // An unread comment would be blanked.
            EnsureRead(row);   // the comment rides along on every redefinition
            var full = row.Full; var comment = row.Comment;
            Write(w => NameManagerWrites.Redefine(App, w, full, text, comment),
                  o => { if (!o.Ok) Alert(o.Message, revert: true); });
        }

        /// <summary>The toolbar's New, from whatever is selected on the grid right now.</summary>
        void OnNew()
        {
            var wb = App.ActiveWorkbook;
            if (wb == null) { Alert("No workbook is open."); return; }
            string refersTo = "";
            // The selection is often not a Range, for example a chart or a shape. Then Refers to
            // starts empty.
            try { if (App.Selection is Excel.Range rng) { refersTo = "=" + RangeText(rng); } }
            catch (Exception e)
            {
                Log.Info("Name Manager: the selection could not be read for New, so Refers to starts empty ("
                         + e.GetType().Name + ")");
            }
            // The sheets are kept as the editor's scope list. Scope index 0 is Workbook, and index
            // n is _editorSheets[n - 1].
            _editorSheets = SheetNames(wb);
            Post(new { type = "editor", mode = "new", key = "", name = "", scope = 0, comment = "", refersTo, unread = (string)null,
                       scopes = new[] { "Workbook" }.Concat(_editorSheets).ToList() });
        }

        void OnEdit(string key)
        {
            // An unknown key or a table opens no editor and shows no message.
            if (RowByKey(key) is not NameRow row || row.IsTable) return;
            if (App.ActiveWorkbook is not Excel.Workbook wb) return;
            EnsureRead(row);
            _editorSheets = SheetNames(wb);
            // For example, with sheets ["S1", "S2"] and a row scoped to S2, the index is 2. A
            // sheet not found gives -1 + 1 = 0, so the editor shows Workbook.
            int scopeIndex = row.SheetScoped ? Math.Max(0, _editorSheets.FindIndex(s => string.Equals(s, row.Scope, StringComparison.Ordinal)) + 1) : 0;
            Post(new { type = "editor", mode = "edit", key, name = row.Name, scope = scopeIndex, comment = row.Comment ?? "", refersTo = row.RefersTo, unread = row.Unread,
                       scopes = new[] { "Workbook" }.Concat(_editorSheets).ToList() });
        }

        void OnSaveName(JsonElement m)
        {
            var name = Str(m, "name").Trim();
            var comment = Str(m, "comment");
            var refersToRaw = Str(m, "refers");

            // Everything Excel would refuse is refused here BEFORE anything is added.
            var reason = NameRows.InvalidName(name);
            // The reason is logged, but the page always gets Excel's own wording for an invalid
            // name.
            if (reason != null) { Log.Info("Name Manager: '" + name + "' refused - " + reason); Post(new { type = "editorRefused", field = "name", text = InvalidNameText }); return; }
            if (refersToRaw.Trim().Length == 0) { Post(new { type = "editorRefused", field = "refers", text = "A name needs a definition." }); return; }
            var refersText = NameRows.AsDefinition(refersToRaw);

            if (Str(m, "mode") == "new")
            {
                int scopeIndex = Int(m, "scope", 0);
                // An index out of range, including one from a scope list read earlier, falls back
                // to a null sheet, which means Workbook scope.
                string sheet = scopeIndex >= 1 && scopeIndex <= _editorSheets.Count ? _editorSheets[scopeIndex - 1] : null;
                Write(w => NameManagerWrites.Create(App, w, name, sheet, refersText, comment), Saved);
                return;
            }

            if (RowByKey(Str(m, "key")) is not NameRow row || row.IsTable)
            {
                Post(new { type = "editorRefused", field = "", text = "That name is no longer in the workbook." });
                return;
            }
            // A definition that was not read in full may be kept as it is, but not changed.
            if (row.Unread != null)
            {
                // Both sides are normalised before comparing. An unchanged definition that was not
                // read in full may still be saved for its name or comment.
                if (!string.Equals(refersText, NameRows.AsDefinition(row.RefersTo), StringComparison.Ordinal))
                {
                    Post(new { type = "editorRefused", field = "refers", text = "The definition of '" + row.Name + "' was not read in full (" + row.Unread
                               + "), so cymelor won't save a change to it. Change it in Excel's own Name Manager (the button on this window)." });
                    return;
                }
                // The definition is written back exactly as it was read, not the page's normalised
                // text.
                refersText = row.RefersTo;
            }
            // A comment that was not read is not written back as a blank.
            var full = row.Full;
            var bare = row.Name;
            var text = refersText;
            // An empty comment on a row whose comment could not be read becomes null. The write
            // then leaves the existing comment alone. A non-empty comment typed by the user is
            // still written.
            var kept_comment = (row.CommentUnread != null && comment.Length == 0) ? null : comment;
            // Redefine is used when the name is unchanged, and Rename when it differs. The
            // comparison is ordinal, so a change of case alone is a rename.
            Write(w => string.Equals(name, bare, StringComparison.Ordinal)
                        ? NameManagerWrites.Redefine(App, w, full, text, kept_comment)
                        : NameManagerWrites.Rename(App, w, full, name, text, kept_comment), Saved);
        }

        void Saved(NameManagerWrites.Outcome o)
        {
            if (o.Ok) { Post(new { type = "editorDone" }); }
            else { Post(new { type = "editorRefused", field = "", text = o.Message }); }
        }

        /// <summary>The chosen rows' names, deleted in ONE dispatch, however many rows were chosen.</summary>
        void OnDelete(List<string> keys)
        {
            // Later rows overwrite earlier ones under the same key, so a table and a workbook name
            // spelled alike resolve to the last row.
            var byKey = new Dictionary<string, NameRow>(StringComparer.Ordinal);
            foreach (var r in _all) { byKey[r.Full + "\u0001" + r.Scope] = r; }
            // Keys that are gone and table rows are dropped silently. The rest go to one Delete
            // call.
            var fulls = keys.Select(k => byKey.TryGetValue(k, out var r) ? r : null)
                            .Where(r => r != null && !r.IsTable).Select(r => r.Full).ToList();
            // When nothing is left to delete, nothing is dispatched and no reload happens.
            if (fulls.Count == 0) return;
            Write(w => NameManagerWrites.Delete(App, w, fulls), o => { if (!o.Ok) Alert(o.Message); });
        }

        /// <summary>Break Names, run as its registered command, then the list re-read.</summary>
        void OnBreakNames(bool wholeWorkbook)
        {
            var commandId = wholeWorkbook ? "break_names_workbook" : "break_names";
            var cmd = CommandRegistry.ById(commandId);
            if (cmd == null) { Log.Error("Name Manager: no command is registered as '" + commandId + "' - nothing ran", null); return; }
            DispatchThenReload(cmd.Label, reset: false, then: () => { }, dispatch: settle =>
                CommandRegistry.Dispatch(commandId, cmd.Label, AndThen(cmd.Run, settle), AndThen(cmd.OnFailed, settle)));
        }

        // --- Deduplicate -----------------------------------------------------------

        void OnDeduplicate()
        {
            if (App.ActiveWorkbook == null) { Alert("No workbook is open."); return; }
            Post(new { type = "busy", text = "Deduplicate: reading the workbook's names and formulas..." });
            // The turn after the busy post lets the page paint the wash before the analysis blocks
            // this thread.
            BeginInvoke((Action)RunDedupeAnalysis);   // a turn later, so the wash paints first
        }

        void RunDedupeAnalysis()
        {
            // The window may have closed between the post and this turn.
            if (IsDisposed) return;
            NameDedupe.Analysis analysis = null;
            string failure = null;
            try
            {
                var wb = App.ActiveWorkbook;
                if (wb != null) { analysis = NameDedupe.AnalyseLogged(App, wb); }
                else { failure = "No workbook is open."; }
            }
            catch (Exception e) { Log.Error("Deduplicate: the analysis failed", e); failure = "Deduplicate could not read the workbook: " + NameDelete.FirstLine(e.Message) + "\nNothing was changed."; }
            Post(new { type = "busy", text = (string)null });
            if (failure != null || analysis == null) { Alert(failure ?? "Deduplicate could not read the workbook.\nNothing was changed."); return; }
            if (analysis.Failure != null) { Alert("Deduplicate: " + analysis.Failure + "\nNothing was changed."); return; }

            if (analysis.Groups.Count == 0)
            {
                Alert("No name in this workbook is defined in more than one scope.", kind: "info");
                return;
            }
            // Groups marked Left are shown only as explanations. They never get an id and cannot
            // be run.
            var chosen = analysis.Groups.Where(g => g.Verdict != DedupeVerdict.Left).ToList();
            var left = analysis.Groups.Where(g => g.Verdict == DedupeVerdict.Left).ToList();
            // The plan is kept until the page confirms. Its group ids are positions in chosen.
            _dedupe = (analysis, chosen);
            Post(new
            {
                type = "dedupePlan",
                text = chosen.Count == 0
                     ? "Nothing here can be merged safely. The names below are left as they are."
                     : "Each ticked group keeps one name, in workbook scope, and removes the others. "
                       + "Formulas that spell a removed name are rewritten. A group marked 'other cells' has the "
                       + "same value but its definitions differ, so formulas read the kept name's cells afterwards; "
                       + "those are unticked.",
                groups = chosen.Select((g, id) =>
                 {
                     // A group with no work entry shows zero edits instead of failing the whole
                     // plan.
                     var w = analysis.Work.TryGetValue(g, out var found) ? found : new NameDedupe.GroupWork();
                     return new { id, name = g.Name,
                         keep = g.Survivor.Full + (g.Promote ? " (becomes workbook-scoped)" : ""),
                         remove = string.Join(", ", g.Losers.Select(l => l.Full)),
                         edits = w.Rewrites.Count + w.NameEdits.Count,
                         verdict = g.Verdict == DedupeVerdict.SafeDifferentCells ? "other cells" : "same cells",
                         safe = g.Verdict == DedupeVerdict.Safe };
                 }).ToList(),
                left = left.Select(g => new { name = g.Name, why = g.Why }).ToList()
            });
        }

        void OnDedupeRun(List<int> ids)
        {
            // A run without a pending plan does nothing. This covers a second confirm, or a plan
            // dropped by a hide.
            if (_dedupe == null) return;
            var (analysis, chosen) = _dedupe.Value;
            // The plan is used once: cleared before the write, so a repeated confirm cannot run it
            // twice.
            _dedupe = null;
            // Ids are bounded and deduplicated, so each chosen group runs at most once.
            var picked = ids.Where(i => i >= 0 && i < chosen.Count).Distinct().Select(i => chosen[i]).ToList();
            if (picked.Count == 0) return;
            Write(_ =>
            {
                var err = NameDedupe.ExecuteChosen(App, analysis, picked);
                return err == null ? new NameManagerWrites.Outcome(true, "") : new NameManagerWrites.Outcome(false, err);
            }, o => { if (!o.Ok) Alert(o.Message); }, label: "Deduplicate");
        }

        static List<string> SheetNames(Excel.Workbook wb)
        {
            var list = new List<string>();
            try { foreach (Excel.Worksheet s in wb.Worksheets) { list.Add(s.Name); } }
            catch (Exception e)
            {
                // Sheets read before the failure are kept, so the list may be partial rather than
                // empty.
                Log.Info("Name Manager: the scope list lost sheets it could not name (" + e.GetType().Name
                         + "); a write naming one is refused by name");
            }
            return list;
        }

        // --- the arrangement ---------------------------------------------------------

        static readonly Size BaseSize = new Size(900, 560);

        /// <summary>The filter menu's items, {label, flags}; the flags are NameFilter's bits.</summary>
        static readonly object[] FilterMenu = new object[]
        {
            new object[] { "Clear Filter", 0 },
            new object[] { "Names Scoped to Worksheet", 1 },
            new object[] { "Names Scoped to Workbook", 2 },
            new object[] { "Names with Errors", 4 },
            new object[] { "Names without Errors", 8 },
            new object[] { "Defined Names", 16 },
            new object[] { "Table Names", 32 },
        };
    }
}
