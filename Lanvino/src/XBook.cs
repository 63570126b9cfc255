using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Json = System.Text.Json.Nodes.JsonObject;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // A link can name another BOOK. Navigation and value reading resolve the
    // sheet in that book, not in the traced one.
    internal static class XBook
    {
        // What a source's label says when there is no workbook to read it from.
        // A Protected View source must say what to do about it, not "Space
        // opens it" (which does nothing for a book already open).
        internal const string ClosedLabel = "workbook not open in this Excel — Space opens it";
        internal const string ProtectedLabel = "open in Protected View — enable editing to trace into it";

        private static int _nextId;

        // Null while the book answers; otherwise a sentence saying whether it is
        // closed or merely could not be read just now.
        internal static string Unavailable(Workbook wb, string what, string closedNext = "")
        {
            // Evaluating the name only probes whether the COM object still answers; the value is
            // discarded.
            switch (HeldRefs.Of(what, () => wb.Name, out var code))
            {
                case HeldRefs.Presence.Here: return null;
                case HeldRefs.Presence.Gone: return what + " is closed" + closedNext;
                default:
                    return $"{what} could not be read just now " +
                        $"(Excel refused 0x{code:X8}) - try again";
            }
        }

        // Workbook identity by full name. A book that went away is not the same
        // book; a read that failed is an unread answer, not a "no".
        internal static Answer<bool> SameBookAnswer(Workbook a, Workbook b)
        {
            // A missing book is a definite "no", not an unread answer.
            if (a == null || b == null) return Answer<bool>.Of(false);
            if (ReferenceEquals(a, b)) return Answer<bool>.Of(true);
            string fa = null, fb = null;
            var pa = HeldRefs.Of("a book's full name", () => fa = a.FullName, out var ca);
            // Each book is probed in turn; a book that is gone settles the answer as "no" even if
            // the other could not be read.
            if (pa == HeldRefs.Presence.Gone) return Answer<bool>.Of(false);
            var pb = HeldRefs.Of("a book's full name", () => fb = b.FullName, out var cb);
            if (pb == HeldRefs.Presence.Gone) return Answer<bool>.Of(false);
            if (pa != HeldRefs.Presence.Here || pb != HeldRefs.Presence.Here)
                return Answer<bool>.Unread("a book's full name could not be read " +
                    $"(Excel refused 0x{(pa != HeldRefs.Presence.Here ? ca : cb):X8})");
            return Answer<bool>.Of(string.Equals(fa, fb, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool SameBook(Workbook a, Workbook b)
        {
            return SameBookAnswer(a, b).Is(out var same) && same;
        }

        // The same SHEET of the same BOOK.
        internal static bool SameSheet(Worksheet a, Worksheet b)
        {
            try
            {
                if (ReferenceEquals(a, b)) return true;
                // Sheets match by index within the same book, so two sheets at one position in
                // different books never match.
                return a.Index == b.Index && SameBook((Workbook)a.Parent, (Workbook)b.Parent);
            }
            catch
            {
                // A sheet that had already died has nothing worth writing into.
                return false;
            }
        }

        // A stable ID for a workbook, assigned on first sight.
        internal static string IdOf(Workbook wb)
        {
            // A book already known keeps its ID; otherwise a new one is issued. IDs count up from
            // b1 and are never reused while the add-in runs, even after Forget.
            if (Lookup(wb) is Known k)
                return k.Id;
            string named = null;
            var presence = HeldRefs.Of("a book to name", () => named = wb.Name, out var code);
            if (presence != HeldRefs.Presence.Here || string.IsNullOrEmpty(named))
                throw new InvalidOperationException(presence == HeldRefs.Presence.Gone
                    ? "that workbook is closed"
                    : $"that workbook could not be read just now (Excel refused 0x{code:X8}) - try again");
            var id = "b" + (++_nextId).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            string path = null;
            // The path is best effort: a book that has never been saved may not give one, and the
            // ID does not depend on it.
            try { path = wb.FullName; } catch { }
            _known.Add(new Known(wb, id, named, path));
            return id;
        }

        internal static string KnownId(Workbook wb)
        {
            return Lookup(wb)?.Id;
        }

        // The Workbook a known ID refers to, or null - checked LIVE: a file the
        // user closed since it was traced must not still be reachable here.
        internal static Workbook BookOf(string id)
        {
            foreach (var k in _known)
                if (k.Id == id)
                    return Commands.LiveName(k.Book) == null ? null : k.Book;
            return null;
        }

        internal static string LiveNameOf(string id)
        {
            foreach (var k in _known)
                if (k.Id == id)
                    return Commands.LiveName(k.Book);
            return null;
        }

        // By workbook NAME, case-insensitively.
        internal static string IdByName(string name)
        {
            foreach (var k in _known)
                if (string.Equals(Commands.LiveName(k.Book), name,
                        StringComparison.OrdinalIgnoreCase))
                    return k.Id;
            return null;
        }

        internal static void Forget(string id)
        {
            _known.RemoveAll(k => k.Id == id);
        }

        internal static void ForgetAll()
        {
            _known.Clear();
        }

        // The IDs whose file was closed.
        internal static List<string> ClosedIds()
        {
            var closed = new List<string>();
            foreach (var k in _known)
            {
                // Only a definite "gone" counts as closed; a refused read is skipped, so a
                // momentary COM failure never reports a book as closed.
                if (HeldRefs.Of("a known book", () => k.Book.Name,
                    out var code) != HeldRefs.Presence.Gone)
                    continue;
                closed.Add(k.Id);
                // Each closure is logged once per known book, however often this is polled.
                if (!k.SaidClosed)
                {
                    k.SaidClosed = true;
                    Log.Info($"[books] {k.Id} ({k.SeenName}) closed: its object refuses 0x{code:X8}");
                }
            }
            return closed;
        }

        // Records a known book's current name and path; returns the previous
        // pair when either changed, otherwise null.
        internal static (string shown, string saved)? NoteSaved(Workbook wb)
        {
            // Lookup goes by reference only, so a renamed book is not matched to another entry by
            // its new name.
            var k = Lookup(wb, byName: false);
            if (k == null)
                return null;
            string name, path;
            try { name = wb.Name; }
            catch
            {
                // An unreadable name leaves the stored pair untouched and reports no change.
                return null;
            }
            try { path = wb.FullName; }
            catch { path = k.SeenFullName; }
            var prior = (shown: k.SeenName, saved: k.SeenFullName);
            k.SeenName = name; k.SeenFullName = path;
            if (string.Equals(name, prior.shown, StringComparison.OrdinalIgnoreCase)
                && string.Equals(path, prior.saved, StringComparison.OrdinalIgnoreCase))
                return null;
            return prior;
        }

        internal static bool IsModelBook(Workbook wb)
        {
            try { return !wb.IsAddin; }
            catch { return false; }
        }

        internal static string SeenNameOf(Workbook wb)
        {
            return Lookup(wb, byName: false)?.SeenName;
        }

        private static Known Lookup(Workbook wb, bool byName = true)
        {
            foreach (var k in _known)
                if (ReferenceEquals(k.Book, wb))
                    return k;
            if (!byName)
                return null;

            string name;
            try { name = wb.Name; }
            catch { return null; }

            // The fallback by live name re-binds a different COM reference to the same known entry
            // and refreshes the name it was seen under.
            foreach (var k in _known)
                if (string.Equals(Commands.LiveName(k.Book), name, StringComparison.OrdinalIgnoreCase))
                {
                    k.SeenName = name;
                    return k;
                }
            return null;
        }

        // A matching name, and when the link carried a path, that path too -
        // two open copies of a renamed template must not be confused.
        internal static Workbook Find(Application app, string name, string path = null)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                foreach (Workbook wb in app.Workbooks)
                {
                    if (!string.Equals(wb.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrEmpty(path) || string.Equals(wb.FullName, path, StringComparison.OrdinalIgnoreCase))
                        return wb;
                }
            }
            catch (Exception e)
            {
                Log.Error("Cross-workbook: could not list the open workbooks", e);
            }
            return null;
        }

        // Marks whether a link's book is open and, for a single-cell link with
        // budget left, reads the cell's displayed value into the node.
        internal static void Enrich(Application app, Json xref, Json node,
            Dictionary<string, Workbook> books, ref int budget)
        {
            var book = (string)xref["name"];
            var path = (string)xref["path"];
            var sheet = (string)xref["sheet"] ?? "";
            // The NUL separator keeps name and path apart in the cache key, so one lookup per book
            // and path is shared across all links in a pass.
            var key = (book ?? "") + "\0" + (path ?? "");
            if (!books.TryGetValue(key, out var other))
                books[key] = other = Find(app, book, path);

            // "open" is set even when no node is given, so callers that only want presence still
            // get it.
            xref["open"] = other != null;
            if (node == null)
                return;

            if (other == null)
            {
                node["label"] = InProtectedView(app, book) ? ProtectedLabel : ClosedLabel;
                return;
            }

            var target = Evaluator.FindSheetIn(other, sheet);
            if (target == null)
            {
                // The workbook is open and the LINK is broken.
                var why = $"{other.Name} has no sheet '{sheet}'";
                node["label"] = why;
                xref["why"] = why;
                return;
            }
            node.Remove("label");

            var row = (int?)xref["r1"] ?? 0;
            var col = (int?)xref["c1"] ?? 0;
            var r2 = (int?)xref["r2"] ?? 0;
            var c2 = (int?)xref["c2"] ?? 0;
            // Only single-cell links are read, and each read spends one unit of the shared budget;
            // ranges and links without coordinates are skipped without spending any.
            if (row < 1 || col < 1 || row != r2 || col != c2 || budget <= 0)
                return;
            budget--;
            try
            {
                var text = CellDisplay.Of(app, (Range)target.Cells[row, col]);
                if (text != null)
                {
                    node["value"] = text;
                    node["formatted"] = true;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Cross-workbook: could not read {other.Name}!{sheet}", e);
            }
        }

        internal static string GoTo(Application app, NavTarget nav)
        {
            var bookName = nav.Book ?? "that workbook";

            var bookId = nav.BookId;
            var byId = bookId != null ? BookOf(bookId) : null;
            // A book already known by ID is preferred over a name and path match, so a second open
            // copy with the same name is not chosen.
            var other = byId ?? Find(app, nav.Book, nav.Path);   // the known book wins
            if (other == null)
            {
                if (InProtectedView(app, nav.Book))
                    return $"{bookName} is in Protected View — enable editing to go there";
                return $"{bookName} is not open in this Excel — Space on its row opens it";
            }
            var sheet = Evaluator.FindSheetIn(other, nav.Sheet);
            if (sheet == null)
                return $"{other.Name} has no sheet '{nav.Sheet}'";

            var first = nav.First;
            if (first == null)
                return "no place to go to";
            var (row, col) = first.Value;

            return Reveal.ToWhy(app, (Range)sheet.Cells[row, col]);
        }

        // Opens a linked source of the traced book, with its macros disabled,
        // then goes to the target.
        internal static string Open(Application app, Workbook traced, OpenBook open)
        {
            var nav = open.Target;
            var book = open.Book;
            var path = nav.Path;
            if (book.Length == 0)
                return "the row names no workbook";
            // A source that is already open is navigated to, not opened again.
            if (Find(app, book, path) != null)
                return GoTo(app, nav);
            if (InProtectedView(app, book))
                return "it is open in Protected View — enable editing there first";
            if (traced == null)
                return "the traced workbook is closed";

            // Only files listed among the traced book's own links can be opened, so a name typed
            // on a row cannot open an arbitrary file.
            var file = LinkedFile(traced, book, path);
            if (file == null)
                return $"{path ?? book} is not one of {traced.Name}'s links (Data > Edit Links),"
                    + " so cymelor does not open it";

            // The security setting is changed only if its current value could be read, so the
            // finally block can put it back.
            var quiet = Late.TryGet(app, "AutomationSecurity", out var was) == LateOutcome.Value;
            try
            {
                try
                {
                    // The setting is lowered only for this one Open call; the finally block
                    // restores the earlier value even when Open throws.
                    if (quiet) Late.TrySet(app, "AutomationSecurity", 3);
                    var watch = Stopwatch.StartNew();
                    // The second argument, 0, asks Excel not to update links in the opened book.
                    // The 13th, false, keeps it off the recent-files list.
                    app.Workbooks.Open(file, 0, false, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, false, Type.Missing, Type.Missing);
                    Log.Info($"Cross-workbook: opened a linked source on request ({watch.ElapsedMilliseconds} ms)");
                }
                catch (Exception e)
                {
                    var why = e is COMException com ? com.Message : e.Message;
                    Log.Info($"Cross-workbook: open refused - {why}");
                    return "Excel could not open it: " + why;
                }
            }
            finally { if (quiet) Late.TrySet(app, "AutomationSecurity", was); }
            return GoTo(app, nav);
        }

        internal static bool InProtectedView(Application app, string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                foreach (ProtectedViewWindow p in app.ProtectedViewWindows)
                    if (string.Equals(p.SourceName, name, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch { }
            return false;
        }

        internal static string ActiveProtectedView(Application app)
        {
            try { return app.ActiveProtectedViewWindow?.SourceName; }
            catch { return null; }
        }

        // The file a name resolves to among the book's OWN links, for Open above.
        private static string LinkedFile(Workbook traced, string name, string path)
        {
            object raw;
            try { raw = traced.LinkSources(XlLink.xlExcelLinks); }
            catch (Exception e) { Log.Error("Cross-workbook: LinkSources failed", e); return null; }

            if (!(raw is Array arr)) return null;
            var links = arr.Cast<object>().Select(o => o?.ToString())
                .Where(s => !string.IsNullOrEmpty(s)).ToList();

            // An exact LINK path is the one that binds.
            if (path != null)
                return links.FirstOrDefault(s =>
                    string.Equals(s, path, StringComparison.OrdinalIgnoreCase));

            var byName = links.Where(s => string.Equals(FileName(s), name,
                StringComparison.OrdinalIgnoreCase)).ToList();
            // A bare name binds only when exactly one link has that file name; two or more are
            // ambiguous and none is opened.
            return byName.Count == 1 ? byName[0] : null;
        }

        internal static string FileName(string link)
        {
            // Both separators are handled, so URL-style links give their last segment too.
            int cut = link.LastIndexOfAny(new[] { '\\', '/' });
            return cut < 0 ? link : link.Substring(cut + 1);
        }

        private static readonly List<Known> _known = new List<Known>();
        /// <summary>
        /// Registered with Books, so every known book is forgotten together through ForgetAll.
        /// </summary>
        private static readonly bool HeldByBook = Books.Hold("XBook", ForgetAll, null);

        // One known workbook, with the name and path it was last seen under.
        private sealed class Known
        {
            internal string SeenName;
            internal string SeenFullName;
            internal bool SaidClosed;
            internal Known(Workbook book, string id, string name, string fullName)
            {
                Book = book; Id = id; SeenName = name; SeenFullName = fullName;
            }
            internal Workbook Book { get; }
            internal string Id { get; }
        }
    }
}
