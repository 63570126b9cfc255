using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    /// <summary>
    /// Which answers Safe Delete proceeds on, and which it refuses.
    /// No Excel here: every row is a pure function.
    /// </summary>
    internal static class SafeDeletePlan
    {
        /// <summary>Ok, or why the book will not take a delete.</summary>
        internal static string Refusal(bool structureLocked, int visibleSheetsLeft)
        {
            if (structureLocked)
                return "the workbook's structure is protected - unprotect it first";
            return visibleSheetsLeft == 0 ? "a workbook needs one visible sheet left" : null;
        }

        /// <summary>
        /// Does <paramref name="block"/> meet what is deleted, and is each part of it the delete
        /// should take covered by the deleted areas? With <paramref name="whole"/>, only the parts
        /// it shares with the kept areas have to be covered.
        /// </summary>
        internal static bool FreezeInPart(
            (int L, int T, int R, int B) block,
            bool whole,
            IReadOnlyList<(int L, int T, int R, int B)> gone,
            IReadOnlyList<(int L, int T, int R, int B)> kept)
        {
            // A block that touches nothing being deleted is never frozen, whatever the kept areas
            // are.
            if (!Meets(block, gone)) return false;
            if (!whole) return Covered(block, gone);
            // For a whole block, only the parts shared with the kept areas must be covered by the
            // deleted areas. The rest of the block does not matter here.
            foreach (var b in kept)
            {
                var shared = Intersect(block, b);
                // A kept area that misses the block yields null and imposes nothing.
                if (shared is { } both && !Covered(both, gone)) return false;
            }
            return true;
        }

        internal static bool Meets(
            (int L, int T, int R, int B) rect, IReadOnlyList<(int L, int T, int R, int B)> rects)
            => rects.Any(o => Intersect(rect, o) != null);

        private static (int L, int T, int R, int B)? Intersect(
            (int L, int T, int R, int B) a, (int L, int T, int R, int B) b)
        {
            // Bounds are inclusive, so touching edges still meet. Example: (1,1,3,3) and (3,3,5,5)
            // give (3,3,3,3), one cell.
            int l = Math.Max(a.L, b.L), t = Math.Max(a.T, b.T),
                r = Math.Min(a.R, b.R), bo = Math.Min(a.B, b.B);
            // Null means no overlap. A nullable tuple is used so callers can pattern-match the
            // shared area.
            return l > r || t > bo ? ((int, int, int, int)?)null : (l, t, r, bo);
        }

        /// <summary>
        /// Is <paramref name="rect"/> all covered by the union of <paramref name="rects"/>?
        /// </summary>
        private static bool Covered(
            (int L, int T, int R, int B) rect, IReadOnlyList<(int L, int T, int R, int B)> rects)
        {
            // Rectangle subtraction: each rectangle in rects is cut out of every remaining piece,
            // and whatever is left at the end is uncovered. The pieces stay disjoint, so nothing
            // is counted twice.
            var remaining = new List<(int L, int T, int R, int B)> { rect };
            foreach (var o in rects)
            {
                var next = new List<(int L, int T, int R, int B)>();
                foreach (var p in remaining)
                {
                    if (Intersect(p, o) is not {} shared) { next.Add(p); continue; }
                    // The left and right strips take the piece's full height. The top and bottom
                    // strips (the next two lines) take only the shared columns, so no two strips
                    // overlap. Example: (1,1,4,4) minus (2,2,3,3) leaves (1,1,1,4), (4,1,4,4),
                    // (2,1,3,1) and (2,4,3,4).
                    if (p.L < shared.L) next.Add((p.L, p.T, shared.L - 1, p.B));
                    if (shared.R < p.R) next.Add((shared.R + 1, p.T, p.R, p.B));
                    if (p.T < shared.T) next.Add((shared.L, p.T, shared.R, shared.T - 1));
                    if (shared.B < p.B) next.Add((shared.L, shared.B + 1, shared.R, p.B));
                }
                remaining = next;
                // Once nothing is left, no later rectangle can change the answer.
                if (remaining.Count == 0) break;
            }
            return remaining.Count == 0;
        }

        /// <summary>
        /// True when one copy can hold the delete's stash.
        /// </summary>
        internal static bool StashInOneCopy(
            int sheets, bool anyTable, bool anyTablesUnread, bool anyHidden)
            => sheets > 1 && !anyTable && !anyTablesUnread && !anyHidden;

        /// <summary>Links lost at the move: none when one copy held the stash.</summary>
        internal static int LinksLost(bool oneCopy, int cellsNotKept, int names)
            => oneCopy ? 0 : cellsNotKept + names;

        /// <summary>
        /// How one defined name is treated.
        /// </summary>
        internal enum NameStep
        {
            /// <summary>Leave it: it lives on a sheet that is going, or reads nothing that is going.</summary>
            Skip,

            /// <summary>Its definition could not be read, and nothing readable of it points at the sheet.</summary>
            Unread,

            /// <summary>Its definition could not be read, yet it reads the sheet.</summary>
            Lost,

            Candidate,
        }

        /// <summary>
        /// Excel's definition of a name first, else the engine's when it is a formula that
        /// <paramref name="cutWhy"/> accepts. <paramref name="fromEngine"/> is set when the
        /// answer came from the engine.
        /// </summary>
        internal static string Definition(
            string excel, string engine, Func<string, string> cutWhy, out bool fromEngine)
        {
            fromEngine = false;
            // Excel's own definition always wins, even when the engine also answered. fromEngine
            // stays false on that path.
            if (excel != null) return excel;
            // The engine's text is used only when it is a formula starting with "=" and cutWhy
            // returns null for it. Anything else gives null.
            if (engine == null || !engine.StartsWith("=", StringComparison.Ordinal) || cutWhy(engine) != null)
                return null;
            fromEngine = true;
            return engine;
        }

        internal static NameStep Name(
            string scope, string refersTo, string readablePart, bool listed,
            ISet<string> doomed, Func<string, bool> reads, Func<string, bool> partReads)
        {
            // A name scoped to a sheet that is being deleted goes with that sheet, so there is
            // nothing to freeze.
            if (scope != null && doomed.Contains(scope)) return NameStep.Skip;
            // No readable definition: the name is Lost when it is listed or its readable part
            // reads the sheet. Otherwise it is Unread. An empty readable part is never passed to
            // partReads.
            if (refersTo == null)
                return listed || readablePart.Length > 0 && partReads(readablePart)
                    ? NameStep.Lost : NameStep.Unread;
            // A name is skipped only when it is not listed and its definition reads nothing that
            // is going. Being listed alone makes it a Candidate.
            return !listed && !reads(refersTo) ? NameStep.Skip : NameStep.Candidate;
        }

        /// <summary>
        /// What keeps a defined name from freezing into an array constant - null when it can.
        /// </summary>
        internal static string NameShape(bool hasRange, int areas, string rangeSheet, ISet<string> doomed)
        {
            // The checks run in order, so the first reason that applies is the one reported.
            if (!hasRange) return "it is a formula, not a plain reference, so it has no single value to keep";
            if (areas != 1) return "it refers to several areas, which no array constant can hold";
            // A single-area range on a sheet that is not being deleted (or on no known sheet)
            // means the doomed sheet is reached through a formula. Only a direct reference into a
            // doomed sheet returns null.
            return rangeSheet == null || !doomed.Contains(rangeSheet)
                ? "it reads the sheet through a formula"
                : null;
        }

        /// <summary>
        /// Which parts of one series' formula read the doomed sheets.
        /// </summary>
        internal sealed class SeriesParts
        {
            /// <summary>The formula's arguments could not be told apart.</summary>
            internal bool Unread;

            /// <summary>Name, categories, values and bubble sizes, each on its own.</summary>
            internal bool Title, XValues, Values, BubblesLeft;
        }

        internal static SeriesParts Series(string formula, IReadOnlyList<string> args, Func<string, bool> reads)
        {
            // Null means the series does not read the doomed sheets at all. This is different from
            // Unread.
            if (!reads(formula)) return null;
            // Fewer than three arguments means name, categories and values cannot be told apart.
            if (args == null || args.Count < 3)
                return new SeriesParts { Unread = true };
            return new SeriesParts
            {
                Title = reads(args[0]), XValues = reads(args[1]), Values = reads(args[2]),
                BubblesLeft = args.Count > 4 && reads(args[4]),
            };
        }

        /// <summary>How a data-validation rule's source is treated at delete time.</summary>
        internal enum ListKind
        {
            /// <summary>No formula of the rule reads the doomed sheets.</summary>
            Skip,

            /// <summary>No defensible typed list: say which, and leave it.</summary>
            Keep,

            /// <summary>A source to freeze into a typed list.</summary>
            Source,
        }

        /// <summary>
        /// One list rule, told apart before any source is asked for: the kind to act on, a note
        /// why it is kept, whether its text is kept, and the source to read.
        /// </summary>
        internal readonly struct ListStep
        {
            internal ListStep(ListKind kind, string why = "", bool keepText = false, string source = "")
            { Kind = kind; Why = why; KeepText = keepText; Source = source; }

            internal ListKind Kind { get; }
            internal string Why { get; }
            internal bool KeepText { get; }
            internal string Source { get; }
        }

        internal static ListStep List(int type, string f1, string f2,
            bool sheetLocked, bool viaName, bool relative, Func<string> where, Func<string, bool> reads)
        {
            // keepText is worked out before any refusal, so a Keep step still records whether the
            // rule's own text reads the sheet.
            bool keepText = reads(f1) || reads(f2);
            // A rule that comes through a name is never skipped here, even when neither formula
            // reads the sheet.
            if (!viaName && !keepText) return new ListStep(ListKind.Skip);
            // 3 is Excel's list validation type. Any other kind of rule is kept and noted, never
            // frozen.
            if (type != 3) return new ListStep(ListKind.Keep,
                "validation rule " + where() + " (not a list: " + f1 + ")", keepText);
            if (sheetLocked) return new ListStep(ListKind.Keep, "dropdown " + where() + " (the sheet is protected)", keepText);
            // The relative-reference refusal applies only to a direct source. A source reached
            // through a name goes on.
            if (!viaName && relative) return new ListStep(ListKind.Keep,
                "dropdown " + where() + " (its source " + f1 + " is a relative reference)", keepText);
            // The leading "=" is dropped so the source can be asked for as a plain reference.
            string src = f1.StartsWith("=", StringComparison.Ordinal) ? f1.Substring(1).Trim() : f1;
            return new ListStep(ListKind.Source, "", keepText, src);
        }

        /// <summary>
        /// The frozen items joined with the book's list separator as one typed list, or null
        /// with <paramref name="why"/> naming what stood in the way.
        /// <paramref name="where"/> names the cells, for the note.
        /// </summary>
        internal static string ListLiteral(
            IReadOnlyList<string> items, bool separatorInItem, string separator, string where, out string why)
        {
            why = "";
            // Order matters: the separator check comes first, then emptiness, then length. The
            // first hit is the reason given.
            if (separatorInItem)
            {
                why = "dropdown " + where + " (an item holds the list separator \"" + separator + "\", which a typed list cannot)";
                return null;
            }
            if (items.Count == 0)
            {
                why = "dropdown " + where + " (its source is empty)";
                return null;
            }
            string literal = string.Join(separator, items);
            // The length counts separators as well as items. Example: three items of 84 characters
            // joined with "," make 254 characters, which fit.
            if (literal.Length > MaxListChars)
            {
                why = $"dropdown {where} (its items need more than the {MaxListChars} characters a typed list holds)";
                return null;
            }
            return literal;
        }

        /// <summary>
        /// Excel's cap on a typed data-validation list - 255 characters, items and separators
        /// together.
        /// </summary>
        internal const int MaxListChars = 255;

        /// <summary>
        /// Does one of a rule's formulas read a doomed sheet?
        /// </summary>
        internal static bool ReadsSheet(string a, string b, Func<string, bool> reads)
            => reads(a) || reads(b);

        /// <summary>
        /// The outcome line after commit.
        /// </summary>
        internal static string Line(string sheets, Done d, string otherBooksNote)
        {
            var frozen = new List<string>();
            if (d.Cells > 0) frozen.Add($"{d.Cells:N0} formula(s)");
            if (d.Names > 0) frozen.Add($"{d.Names:N0} name(s)");
            if (d.Series > 0) frozen.Add($"{d.Series:N0} chart series");
            if (d.Lists > 0) frozen.Add($"{d.Lists:N0} dropdown(s)");
            // Quiet means nothing at all was found. Only then does the line say "nothing pointed
            // at it" rather than "nothing was frozen".
            bool quiet = frozen.Count == 0 && d.Left == 0 && d.NotChecked == 0
                && d.RulesSeen == 0 && d.UncheckedCells == 0 && d.SeriesArgsUnread == 0
                && d.NotHeld.Count == 0 && d.OtherBooks.Count == 0
                && d.OtherBookNotes.Count == 0 && otherBooksNote.Length == 0;
            int frozenElsewhere = d.OtherBooks.Sum(b => b.Formulas);
            // At most two other books are named. The rest are summed into "+N more".
            var topBooks = d.OtherBooks.Take(2).Select(b => $"{b.Workbook} {b.Formulas:N0}").ToList();
            if (d.OtherBooks.Count > 2) topBooks.Add($"+{d.OtherBooks.Count - 2} more");
            return "Safe Delete: " + sheets + " deleted"
                + (d.Undoable ? (d.NotChecked == 0 ? " (Ctrl+Z brings it back until you save)"
                    : " (Ctrl+Z brings it back until you save, but not what could not be checked)") : "")
                + (frozen.Count == 0 ? (quiet ? " - nothing pointed at it" : " - nothing was frozen")
                    : " - " + string.Join(", ", frozen) + " frozen to values")
                + (frozenElsewhere == 0 ? ""
                    : $" · {frozenElsewhere:N0} formula(s) in other open books read it and now show #REF! ({string.Join(", ", topBooks)})")
                + (d.NotChecked == 0 ? "" : $" · {d.NotChecked:N0} place(s) could not be checked (see the log)")
                + (d.Left == 0 ? "" : $" · {d.Left:N0} could NOT be frozen (see the log)")
                + (d.RulesSeen == 0 ? "" : $" · {d.RulesSeen:N0} conditional format(s) will stop firing")
                + (d.NotHeld.Count == 0 ? "" : " · " + string.Join(", ",
                    d.NotHeld.Select(n => "'" + n + "'")) + " too large to check what points at it")
                + string.Concat(d.OtherBookNotes.Select(n => " · " + n))
                + otherBooksNote;
        }

        /// <summary>
        /// How Undo treats one item:
        /// <list type="bullet">
        ///   <item><c>Unread</c>: it cannot be read right now, so it is left.</item>
        ///   <item><c>Changed</c>: the user has edited it since the delete, so it is left as they made it.</item>
        ///   <item><c>Already</c>: it already holds what is wanted; nothing to write.</item>
        ///   <item><c>Write</c>: it is as Safe Delete left it, so writing it back does
        ///     not revert anything the user did.</item>
        /// </list>
        /// </summary>
        internal enum Restore { Already, Write, Changed, Unread, NoOp = Already, Unchanged = Already }

        internal static Restore Of(string now, string want, string seal)
        {
            // A value that cannot be read now is never written over.
            if (now == null) return Restore.Unread;
            // This is checked before the seal, so an item already back in place needs no seal.
            if (string.Equals(now, want, StringComparison.Ordinal)) return Restore.Already;
            // Without a seal there is no way to tell whether the user edited the item, so it is
            // left alone.
            if (seal == null) return Restore.Unread;
            // The write goes ahead only when the current value is exactly what Safe Delete left
            // (an ordinal match).
            return !string.Equals(now, seal, StringComparison.Ordinal) ? Restore.Changed : Restore.Write;
        }

        internal static string UnreadAtUndo(string what, string why = null)
            => what + " (it could not be read, so it was left" + (string.IsNullOrEmpty(why) ? "" : " - " + why) + ")";

        /// <summary>
        /// The notice out of one undo, worst fault first: a refused write wins over the counts
        /// below it.
        /// </summary>
        internal static string UndoNote(
            string sheets, IReadOnlyList<string> kept, IReadOnlyList<string> uncovered,
            IReadOnlyList<string> problems, int notKept, int notChecked,
            string uncoveredClause, out bool done)
        {
            string note = sheets + " restored";
            if (kept.Count > 0) note += $" - {kept.Count:N0} item(s) you changed since the delete were left as you made them ({kept[0]})";
            if (uncovered.Count > 0) note += uncoveredClause;
            // done depends on refused writes only. Kept, uncovered or unchecked items still count
            // as done.
            done = problems.Count == 0;
            if (problems.Count == 0 && notKept == 0 && notChecked == 0 && kept.Count == 0 && uncovered.Count == 0)
                return note + " with everything that pointed at it";
            // A refused write returns at once and hides the not-kept and not-checked counts, but
            // the kept and uncovered clauses added above stay in the note.
            if (problems.Count > 0) return note + $" - {problems.Count} item(s) could NOT be put back ({problems[0]})";
            if (notKept > 0) note += $" - {notKept:N0} thing(s) that pointed at it could not be kept at the delete and still read #REF! (see the log)";
            if (notChecked > 0) note += $" - {notChecked:N0} place(s) could not be checked (see the log)";
            return note;
        }

        /// <summary>A plain tally of items, the first few of them in full.</summary>
        /// <param name="what">The word for the list's kind.</param>
        /// <param name="items">One line each.</param>
        internal static string Tally(string what, IReadOnlyList<string> items, int shown = 3)
            => $"{items.Count:N0} {what} - the first: " + string.Join("; ", items.Take(shown))
                + (items.Count > shown ? "; ..." : "");

        /// <summary>The notice out of a redo.</summary>
        internal static string RedoNote(string sheets, IReadOnlyList<string> problems)
            => sheets + " deleted again"
                + (problems.Count == 0 ? "" : $" - {problems.Count} item(s) could not be frozen again ({problems[0]})");

        /// <summary>Everything one outbound sweep over the workbook's other books found.</summary>
        internal sealed class Reach
        {
            /// <summary>
            /// Sheet keys ignore case, like Excel sheet names. Name keys are ordinal.
            /// </summary>
            internal readonly Dictionary<string, HashSet<(int L, int T, int R, int B)>> Rects
                = new Dictionary<string, HashSet<(int, int, int, int)>>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly Dictionary<string, HashSet<(int L, int T, int R, int B)>> Unchecked
                = new Dictionary<string, HashSet<(int, int, int, int)>>(StringComparer.OrdinalIgnoreCase);
            internal int UncheckedCells;
            internal readonly List<string> NotHeld = new List<string>();

            /// <summary>Items of the engine's answers that could not be read, with the doomed sheet they were about.</summary>
            internal readonly List<(string Owner, InboundPart Where, string Formula)> Unread
                = new List<(string, InboundPart, string)>();

            internal readonly List<string> LargeUnread = new List<string>();

            /// <summary>Cells in other open books that read the doomed sheets, and cells there that could not be checked.</summary>
            internal readonly Dictionary<string, (HashSet<(string S, int L, int T, int R, int B)> Hit, HashSet<(string S, int L, int T, int R, int B)> Unknown)> OtherBooks
                = new Dictionary<string, (HashSet<(string, int, int, int, int)>, HashSet<(string, int, int, int, int)>)>(StringComparer.OrdinalIgnoreCase);

            /// <summary>Why the sweep of other books stopped short, one line each.</summary>
            internal readonly List<string> OtherBookNotes = new List<string>();

            /// <summary>Other books the engine could not read, with the doomed sheet asked about.</summary>
            internal readonly List<(string Book, string Note)> OtherBooksUnread = new List<(string, string)>();

            /// <summary>Books whose formulas read this workbook as the engine last held it.</summary>
            internal readonly List<string> OtherBooksStale = new List<string>();

            /// <summary>Ids of the books whose answers are stale.</summary>
            private readonly ISet<string> _staleBooks = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>Marks books whose answers are stale, before the first answer is folded in.</summary>
            internal void StaleBooks(IEnumerable<string> ids)
            {
                // This must run before the first Add: Add looks each book up in this set and never
                // goes back over books already merged.
                foreach (string id in ids) _staleBooks.Add(id);
            }

            private readonly ISet<string> _doomed;

            internal Reach(ISet<string> doomed) => _doomed = doomed;

            /// <summary>Fold one doomed sheet's reply in. Returns why it could not be read, or null.</summary>
            internal string Add(string doomedSheet, InboundReply r)
            {
                // A failed reply folds nothing in and returns its reason, or a fixed text when
                // there is none.
                if (!r.Ok) return r.Why ?? "the engine gave no reason";
                // This keeps the largest single reply's count rather than a sum across replies.
                // AddLarge later adds to it.
                UncheckedCells = Math.Max(UncheckedCells, r.UncheckedCells);
                if (!r.Held) NotHeld.Add(doomedSheet);

                foreach (var sheet in r.Unchecked)
                    if (sheet != null && !_doomed.Contains(sheet.Sheet)) Join(Unchecked, sheet.Sheet, sheet.Rects);

                foreach (var sheet in r.Sheets)
                {
                    if (sheet == null) continue;
                    // Hits on kept sheets are what must be frozen. Hits on another doomed sheet
                    // become links between doomed sheets. A doomed sheet's references to itself
                    // are dropped.
                    if (!_doomed.Contains(sheet.Sheet)) Join(Rects, sheet.Sheet, sheet.Rects);
                    else if (!string.Equals(sheet.Sheet, doomedSheet, StringComparison.OrdinalIgnoreCase))
                        AddLinks(sheet.Sheet, sheet.Rects);
                }

                foreach (var name in r.Names)
                {
                    if (name == null) continue;
                    var scope = name.Scope;
                    // A later reply for the same name overwrites the earlier definition.
                    if (scope == null || !_doomed.Contains(scope)) Names[name.Name] = name.RefersTo;
                    else if (!string.Equals(scope, doomedSheet, StringComparison.OrdinalIgnoreCase))
                        LinkNames.Add(name.Name);
                }

                foreach (var (where, detail) in r.UnreadItems)
                    Unread.Add((doomedSheet, where, detail));

                foreach (var book in r.OtherBooks)
                {
                    if (book == null) continue;
                    // A stale book: its formulas read this workbook as the engine last held
                    // it - counted only, its cells are not merged.
                    if (_staleBooks.Contains(book.Book))
                    {
                        OtherBooksStale.Add($"'{book.Workbook}' ({book.Cells:N0} formula(s) read '{doomedSheet}' as the engine last held it)");
                        continue;
                    }
                    // Books are keyed by display name ignoring case, and rectangles are keyed by
                    // sheet, so the same cell reported twice is held once.
                    if (!OtherBooks.TryGetValue(book.Workbook, out var entry))
                        OtherBooks[book.Workbook] = entry = (new HashSet<(string, int, int, int, int)>(),
                            new HashSet<(string, int, int, int, int)>());
                    foreach (var sheet in book.Sheets)
                        foreach (var rect in sheet.Rects)
                            entry.Hit.Add((sheet.Sheet, rect.R1, rect.C1, rect.R2, rect.C2));
                    foreach (var sheet in book.Unchecked)
                        foreach (var rect in sheet.Rects)
                            entry.Unknown.Add((sheet.Sheet, rect.R1, rect.C1, rect.R2, rect.C2));
                }
                foreach (string book in r.OtherBooksUnread)
                    OtherBooksUnread.Add((doomedSheet, book));
                string obNote = r.OtherBooksNote;
                // Each distinct note is kept once, however many replies carry it.
                if (!string.IsNullOrEmpty(obNote) && !OtherBookNotes.Contains(obNote)) OtherBookNotes.Add(obNote);
                return null;
            }

            /// <summary>
            /// One entry per other book, sorted by name, counting distinct cells within each
            /// book rather than the area of its rectangles.
            /// </summary>
            internal List<(string Workbook, int Hit, int Unknown)> OtherBookCounts()
                => OtherBooks.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kv => (kv.Key, Distinct(kv.Value.Hit), Distinct(kv.Value.Unknown)))
                    .Where(b => b.Item2 > 0 || b.Item3 > 0).ToList();

            private static int Distinct(HashSet<(string S, int L, int T, int R, int B)> rects)
            {
                // Above a million cells in total, the rectangles are not walked. The summed area,
                // which counts overlaps more than once, is returned, clamped to int.MaxValue.
                long sum = rects.Sum(q => (long)(q.R - q.L + 1) * (q.B - q.T + 1));
                if (sum > 1_000_000) return (int)Math.Min(sum, int.MaxValue);
                var cells = new HashSet<(string S, int R, int C)>();
                foreach (var q in rects)
                    for (int r = q.L; r <= q.R; r++)
                        for (int c = q.T; c <= q.B; c++)
                            cells.Add((q.S.ToUpperInvariant(), r, c));
                return cells.Count;
            }

            /// <summary>Fold in what a large sheet's scan found: cells that read the sheet, and cells it could not check.</summary>
            internal void AddLarge(string sheet,
                IReadOnlyCollection<(int R, int C)> hit, IReadOnlyCollection<(int R, int C)> unknown)
            {
                if (hit.Count > 0) Join(Rects, sheet, CellGeometry.Runs(hit));
                if (unknown.Count > 0)
                {
                    Join(Unchecked, sheet, CellGeometry.Runs(unknown));
                    // Unlike Add, this adds to the running count, because a large sheet's scan is
                    // counted cell by cell.
                    UncheckedCells += unknown.Count;
                }
            }

            /// <summary>
            /// Fold table hits into a sheet's hit rectangles, skipping cells already held.
            /// </summary>
            internal void AddTableHits(string sheet, IReadOnlyCollection<(int L, int T)> hits)
            {
                if (hits.Count == 0) return;
                if (!Rects.TryGetValue(sheet, out var set)) Rects[sheet] = set = new HashSet<(int, int, int, int)>();
                // held is a snapshot taken before any new runs are added, so new runs are not
                // tested against each other.
                var held = set.ToList();
                foreach (var rect in CellGeometry.Runs(hits.Where(h =>
                    !held.Any(q => h.L >= q.L && h.L <= q.R && h.T >= q.T && h.T <= q.B))))
                    set.Add(rect);
            }

            /// <summary>
            /// Add rectangles on another doomed sheet that the doomed sheet reaches, counting the
            /// cells of each new one in <see cref="Between"/>.
            /// </summary>
            internal void AddLinks(string sheet, IEnumerable<(int L, int T, int R, int B)> rects)
            {
                if (!Links.TryGetValue(sheet, out var set)) Links[sheet] = set = new HashSet<(int, int, int, int)>();
                foreach (var rect in rects)
                    if (set.Add(rect)) Between += (long)(rect.R - rect.L + 1) * (rect.B - rect.T + 1);
            }

            /// <summary>
            /// Table hits the same way, skipping cells already linked.
            /// </summary>
            internal void AddLinkTableHits(string sheet, IReadOnlyCollection<(int L, int T)> hits)
            {
                Links.TryGetValue(sheet, out var held);
                var wanted = hits.Where(h =>
                    held == null || !held.Any(q => h.L >= q.L && h.L <= q.R && h.T >= q.T && h.T <= q.B)).ToList();
                if (wanted.Count > 0) AddLinks(sheet, CellGeometry.Runs(wanted));
            }

            /// <summary>Distinct unchecked cells no hit covers; the running count when there are too many to walk.</summary>
            internal int UncheckedLeft() {
                // Past a million cells this falls back to the running count instead of walking
                // each cell.
                if (Unchecked.Values.Sum(set => set.Sum(q =>
                    (long)(q.R - q.L + 1) * (q.B - q.T + 1))) > 1_000_000) return UncheckedCells;
                int left = 0;
                foreach (var pair in Unchecked)
                {
                    var sheet = pair.Key;
                    var set = pair.Value;
                    Rects.TryGetValue(sheet, out var rs);
                    var seen = new HashSet<(int, int)>();
                    foreach (var (a, b, c, d) in set)
                        for (int r = a; r <= c; r++)
                            for (int k = b; k <= d; k++)
                                if (seen.Add((r, k))
                                    && (rs == null || !rs.Any(q => r >= q.L && r <= q.R && k >= q.T && k <= q.B))) left++;
                }
                return left;
            }

            /// <summary>Rectangles on other doomed sheets that the doomed sheet reaches.</summary>
            internal readonly Dictionary<string, HashSet<(int L, int T, int R, int B)>> Links
                = new Dictionary<string, HashSet<(int, int, int, int)>>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> LinkNames = new HashSet<string>(StringComparer.Ordinal);
            internal long Between;

            private static void Join(Dictionary<string, HashSet<(int, int, int, int)>> into, string sheet,
                IEnumerable<(int L, int T, int R, int B)> rects)
            {
                if (!into.TryGetValue(sheet, out var set)) into[sheet] = set = new HashSet<(int, int, int, int)>();
                foreach (var rect in rects) set.Add(rect);
            }
        }

        /// <summary>
        /// What could not be frozen or checked, for the log and the status line.
        /// </summary>
        internal sealed class Left
        {
            internal readonly List<string> Items = new List<string>();

            /// <summary>One short line per lost item.</summary>
            internal readonly List<string> NotKeptBrief = new List<string>();
            internal int NotKept;

            internal readonly List<string> Unchecked = new List<string>();
            internal int NotChecked;
            internal readonly List<string> Notes = new List<string>();

            /// <summary>Logs one item.</summary>
            internal void Add(string what) => Items.Add(what);

            /// <summary><see cref="Add"/> plus what the item costs: its readers count towards <see cref="NotKept"/>, and a brief line keeps it named.</summary>
            internal void Lost(string what, int readers = 1, string brief = null)
            {
                Add(what);
                // readers can be more than one, so NotKept counts readers, not logged lines.
                NotKept += readers;
                // The brief line falls back to the full text when none is given.
                NotKeptBrief.Add(brief ?? what);
            }

            internal void Unread(string what, int places = 1)
            {
                Unchecked.Add(what);
                // NotChecked counts places, so one logged line can stand for many.
                NotChecked += places;
            }

            /// <summary>Each way a formula list can come up empty because it was never read, not because it is empty.</summary>
            internal void Unread(IEnumerable<string> unreadTables,
                string nameListUnread, int namelessNames,
                IEnumerable<(string Name, string RefersTo)> unreadNames,
                IEnumerable<string> sheetsUnread, IEnumerable<string> largeUnread,
                IEnumerable<(string SheetSaid, InboundPart Where, string Formula)> inboundUnread)
            {
                foreach (string s in unreadTables)
                    Unread("formulas naming a table on '" + s + "' (its tables could not be read)");
                if (nameListUnread != null) Unread("defined names (the name list could not be read)");
                if (namelessNames > 0)
                    Unread($"{namelessNames:N0} defined name(s) whose name could not be read", namelessNames);
                foreach (var (name, reference) in unreadNames)
                    Unread("name '" + name + "' (" + reference + "; it may read the sheet)");
                foreach (string s in sheetsUnread) Unread("dropdowns, conditional formats or controls on '" + s + "' (a reader there failed)");
                foreach (string sheet in largeUnread)
                    Unread("formulas on '" + sheet + "', a large sheet not read in full");

                // One note per sheet the unread items were about.
                foreach (var g in inboundUnread.GroupBy(u => u.SheetSaid, StringComparer.OrdinalIgnoreCase))
                {
                    var names = g.Where(u => u.Where == InboundPart.Names).ToList();
                    var reads = g.Where(u => u.Where == InboundPart.Sheets).ToList();
                    var unchecked_ = g.Where(u => u.Where == InboundPart.Unchecked).ToList();
                    if (names.Count > 0)
                        Notes.Add($"{names.Count:N0} inbound name item(s) of '{g.Key}' could not be read (first: {names[0].Formula}) - each name's own text is still checked");
                    if (reads.Count > 0)
                        Lost($"the formulas {reads.Count:N0} item(s) of the engine's answer about '{g.Key}' list as reading it (first: {reads[0].Formula}) - they still read #REF! after Ctrl+Z",
                            reads.Count, $"the formulas {reads.Count:N0} unread item(s) of the engine's answer list as reading '{g.Key}'");
                    if (unchecked_.Count > 0)
                        Unread($"what {unchecked_.Count:N0} item(s) of the engine's answer about '{g.Key}' list (first: {unchecked_[0].Formula})", unchecked_.Count);
                }
            }
        }

        /// <summary>
        /// The counts of one finished delete, for the outcome line.
        /// </summary>
        internal sealed class Done
        {
            internal int Cells;
            internal int Names;
            internal int Series;
            internal int Lists;
            internal int Left;
            internal int NotChecked;
            internal int RulesSeen;
            internal int UncheckedCells;

            /// <summary>Series whose arguments could not be told apart.</summary>
            internal int SeriesArgsUnread;

            /// <summary>Doomed sheets too large to check what points at them.</summary>
            internal List<string> NotHeld = new List<string>();
            internal bool Undoable;
            internal List<(string Workbook, int Formulas)> OtherBooks = new List<(string, int)>();
            internal List<string> OtherBookNotes = new List<string>();
        }
    }
}
