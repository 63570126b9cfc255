using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// One engine question about one cell — its books' snapshots synced, the ask
/// served across books, and one reply.
/// </summary>
internal static class EngineAsk
{
    /// <summary>
    /// Trace replies nest deeply. The library default depth of 64 would reject them.
    /// </summary>
    internal static readonly JsonDocumentOptions TraceDocumentOptions =
        new() { MaxDepth = 4096 };
    internal static readonly JsonSerializerOptions TraceSerializerOptions =
        new() { MaxDepth = 4096 };

    /// <summary>
    /// How many times the books an answer reaches are loaded and the question
    /// asked again.
    /// </summary>
    private const int MaxRounds = 3;

    /// <summary>
    /// What gets evaluated: the traced cell and a window of the block (or of
    /// one side of the trace), in the book the read names (null = active).
    /// </summary>
    internal sealed record TraceQuery
    {
        internal string Op = "trace"; // "trace" | "range_children"
        internal string Book;
        internal string Sheet = "";
        internal int Row, Col;                 // range_children: the window's top-left
        internal int? R2, C2;                  //   trace with a window: the selection's far corner
        internal string Direction = "precedents"; // trace only: "precedents" | "dependents"
        internal int? Offset, Limit;           // trace only: which slice of the children count toward its cap
        internal bool Narrow;                  // dependents from the seed's own sheet: stay in it

        /// <summary>The direct ask for one cell, in the book the reference names (null = the held book).</summary>
        internal static TraceQuery Cell(string sheet, int row, int col,
            int? r2 = null, int? c2 = null, string direction = null, string book = null) =>
            new() { Sheet = sheet, Row = row, Col = col, R2 = r2, C2 = c2, Direction = Dir(direction), Book = book };

        internal string ToJson(string home = null)
        {
            var o = new JsonObject { ["op"] = Op };
            if (Book is { Length: > 0 }) o["book"] = Book;
            if (home is { Length: > 0 }) o["home"] = home;
            o["sheet"] = Sheet;
            if (Op == "range_children")
            {
                o["r1"] = Row; o["c1"] = Col;
                // A missing far corner collapses the window to the top-left cell.
                o["r2"] = R2 ?? Row; o["c2"] = C2 ?? Col;
            }
            else
            {
                o["row"] = Row; o["col"] = Col;
                if (R2 is int r && C2 is int c) { o["r2"] = r; o["c2"] = c; }
                o["direction"] = Direction;
                // Narrow is sent only for a dependents trace from a single cell, never with a
                // window.
                if (Narrow && Direction == "dependents" && R2 == null) o["narrow"] = true;
            }
            if (Offset is int off) o["offset"] = off;
            // Limit is sent only for a trace. Offset is sent for both ops.
            if (Limit is int lim && Op == "trace") o["limit"] = lim;
            return o.ToJsonString(TraceSerializerOptions);
        }

        internal static TraceQuery From(JsonElement q)
        {
            if (q.ValueKind != JsonValueKind.Object) return null;
            var op = JsonRead.Str(q, "op") ?? "trace";
            if (op != "trace" && op != "range_children") return null;

            var sheet = JsonRead.Str(q, "sheet");
            if (string.IsNullOrEmpty(sheet)) return null;
            int? Int(string name) => q.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var n) ? n : null;

            // Offset, limit and narrow are read for both ops, even though ToJson drops those that
            // do not apply.
            var tq = new TraceQuery
            {
                Op = op,
                Sheet = sheet,
                Book = JsonRead.Str(q, "book"),
                Offset = Int("offset"),
                Limit = Int("limit"),
                Narrow = q.TryGetProperty("narrow", out var narrow) && narrow.ValueKind == JsonValueKind.True,
            };
            if (op == "range_children")
            {
                tq.Row = Int("r1") ?? 0; tq.Col = Int("c1") ?? 0;
                tq.R2 = Int("r2"); tq.C2 = Int("c2");
                // A range_children ask needs both corners and a top-left of at least row 1 and
                // column 1. Any other shape is refused as null.
                if (tq.Row < 1 || tq.Col < 1 || tq.R2 == null || tq.C2 == null) return null;
            }
            else
            {
                tq.Row = Int("row") ?? 0; tq.Col = Int("col") ?? 0;
                tq.R2 = Int("r2"); tq.C2 = Int("c2");
                // Any direction other than "dependents", including none, becomes "precedents".
                tq.Direction = Dir(JsonRead.Str(q, "direction"));
                if (tq.Row < 1 || tq.Col < 1) return null;
            }
            return tq;
        }

        /// <summary>
        /// Text that is not JSON gives null, the same as a malformed query.
        /// </summary>
        internal static TraceQuery From(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return From(doc.RootElement);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Dir(string d) => d == "dependents" ? "dependents" : "precedents";
    }

    /// <summary>
    /// One answer. The engine's reply is held as a parsed node or as its text;
    /// the text is produced from the node on first access.
    /// </summary>
    internal sealed class Answer
    {
        internal JsonObject Node;
        private string _json;
        internal string Json
        {
            // The text is built once from the node and cached. An absent node yields an empty
            // string.
            get => _json ??= Node?.ToJsonString(TraceSerializerOptions) ?? "";
            // Setting the text drops the node, so the text becomes the only form held.
            set { _json = value; Node = null; }
        }

        /// <summary>The node in text, without a round-trip when the text is all there is.</summary>
        internal string Text() => Node?.ToJsonString(TraceSerializerOptions) ?? Json;
        internal string Stats = "";
        internal bool Refreshed;
        /// <summary>
        /// How the workbook in front of the answer was established current
        /// (the Freshness notes).
        /// </summary>
        internal string Note;
        /// <summary>
        /// The workbook the question was asked in.
        /// </summary>
        internal required Excel.Workbook Book;
        /// <summary>False when the question was asked in a book other than the home one.</summary>
        internal bool InHome;
        /// <summary>The versions and tokens of every book this answer names,
        /// as they stood when it was made.</summary>
        internal TraceBaseline Baseline;
    }

    /// <summary>
    /// A single reply of the engine to a plain request, parsed once.
    /// </summary>
    internal sealed class Reply : IDisposable
    {
        private static readonly JsonDocumentOptions ReplyOptions = new() { MaxDepth = 4096 };
        private readonly JsonDocument _doc;

        internal Reply(string text)
        {
            Text = text;
            _doc = JsonDocument.Parse(text, ReplyOptions);
        }

        internal string Text { get; }

        internal JsonElement Root => _doc.RootElement;

        /// <summary>
        /// Only a literal true counts as ok. A missing field or a non-boolean value is not ok.
        /// </summary>
        internal bool Ok =>
            Root.ValueKind == JsonValueKind.Object
            && Root.TryGetProperty("ok", out var ok)
            && ok.ValueKind == JsonValueKind.True;

        /// <summary>The reply's error text, or else its reason text.</summary>
        internal string Why
        {
            get
            {
                if (Root.ValueKind != JsonValueKind.Object) return null;
                // The error text wins when both error and reason are present.
                if (Root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                    return error.GetString();
                if (Root.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String)
                    return reason.GetString();
                return null;
            }
        }

        public void Dispose() => _doc.Dispose();
    }

    /// <summary>
    /// Ask the engine the trace question in the book it names, then load the
    /// books and sheets its answer reaches and ask again, up to
    /// <see cref="MaxRounds"/> times. Returns null when the gate closes or the
    /// baseline is no longer current.
    /// </summary>
    internal static Answer Trace(
        Excel.Workbook home,
        TraceQuery q,
        bool freshness = true,
        Action onRefreshed = null,
        Func<bool> gate = null)
    {
        var snap = SnapshotBuilder.Instance;
        var hid = SnapshotBuilder.BookId(home, true);
        var wb = home;
        var id = hid;
        // A book id equal to the home id is treated as the home book, not looked up again.
        if (q.Book is { Length: > 0 } && q.Book != hid)
        {
            wb = XBook.BookOf(q.Book) ?? throw new InvalidOperationException(
                "That workbook is no longer open in this Excel; trace again.");
            id = q.Book;
        }

        // InHome is decided by id, so a home book named explicitly still counts as home.
        var answer = new Answer { Book = wb, InHome = id == hid };

        // A stale snapshot would hide exactly the formulas this is meant to
        // reveal: fix any newer books the path may reach, then the home one.
        foreach (var bid in ExplorerSession.TouchedBooks)
            if (bid != id && bid != hid && snap.HasPending(bid)
                && XBook.BookOf(bid) is { } tb)
                snap.Resync(tb);
        // A question asked in another book names the home book, so the home snapshot must be
        // current too.
        if (id != hid && snap.HasPending(hid)) answer.Stats = snap.Sync(home);

        if (!answer.InHome)
        {
            // A dependents trace syncs the whole asked book; anything else
            // only the queried sheet.
            if (q.Op == "trace" && q.Direction == "dependents")
                snap.Sync(wb);
            else
                snap.SyncSheets(wb, new[] { q.Sheet });
        }
        else
        {
            // In the home book the whole book is synced, whatever the direction.
            answer.Stats = snap.Sync(home);
        }

        // Bring in what changed since the engine last saw the book before
        // the first answer.
        var fresh = freshness
            ? Freshness.Refresh(wb, q.Sheet,
                q.Op == "trace" ? q.Row : 0, q.Op == "trace" ? q.Col : 0,
                Rects(q))
            : new Freshness.Result(false, Array.Empty<string>());
        answer.Note = fresh.Note;
        // A refresh that resynced makes the earlier home sync out of date, so the home book is
        // synced again.
        if (fresh.Resynced)
        {
            answer.Refreshed = true;
            onRefreshed?.Invoke();
            if (answer.InHome)
                answer.Stats = snap.Sync(home);
        }

        // A closed gate stops the work before the engine is asked.
        if (gate?.Invoke() == false) return null;

        // Asked outside the home book, the question names the home book.
        var home0 = q.ToJson(answer.InHome ? null : hid);
        // Text is kept beside the node so a reply that does not parse can still be returned.
        var root = Parse(Ask(wb, id, home0), out var text);
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var round = 0; round < MaxRounds; round++)
        {
            // The loop ends early once a reply reaches nothing new. Because tried keys are never
            // collected twice, each round can only add books or sheets.
            var need = Needs(wb.Application, root, id, tried);
            if (need.Count == 0) break;
            foreach (var (ob, sheets) in need)
            {
                Log.Info(
                    $"[books] the answer reached {Commands.LiveName(ob)}:" +
                    $" loading {(sheets.Count == 0 ? "its changes" : string.Join(", ", sheets))}");
                if (sheets.Count == 0) snap.Resync(ob);
                else snap.SyncSheets(ob, sheets);
            }
            // Loading the books the answer reached can leave the asked book with pending changes.
            // It is brought current before the question is asked again.
            if (snap.HasPending(id))
            {
                if (answer.InHome) answer.Stats = snap.Sync(home);
                else snap.Resync(wb);
            }
            root = Parse(Ask(wb, id, home0), out text);
        }
        // The note applies only to dependents, which other books may hold without this one
        // knowing.
        if (q.Op == "trace" && q.Direction == "dependents")
            WithUncheckedNote(wb.Application, root, id);
        // The touched books are recorded before capture so later traces resync them first.
        var touched = TraceBaseline.BooksTouched(root);
        ExplorerSession.NoteTouched(touched);
        answer.Baseline = TraceBaseline.Capture(
            hid, touched,
            snap.VersionOf,
            snap.TokenOf,
            snap.OmissionsOf);
        // Something may have changed a book's token while the rounds ran. An answer made on
        // snapshots that are no longer current is dropped, not returned.
        if (!answer.Baseline.IsCurrent(snap.TokenOf)
            || gate?.Invoke() == false) return null;
        // A null root means the reply would not parse as a JSON object, so the raw text is kept
        // instead.
        if (root != null) answer.Node = root; else answer.Json = text;
        return answer;
    }

    /// <summary>
    /// Parse a reply document. A text the parser cannot handle is returned
    /// without one.
    /// </summary>
    private static JsonObject Parse(string reply, out string text)
    {
        text = reply;
        try { return JsonNode.Parse(reply, documentOptions: TraceDocumentOptions) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static string Str(JsonNode n, string key) =>
        n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    internal static bool IsOk(JsonObject reply) =>
        reply?["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok;

    /// <summary>
    /// Ask the engine about <paramref name="id"/>'s snapshot. A book the engine no
    /// longer holds (`book_not_held`) is released, resupplied in full, and asked again.
    /// </summary>
    private static string Ask(Excel.Workbook wb, string id, string json)
    {
        // The first ask assumes the engine still holds the book.
        var reply = NativeCore.QueryBook(id, json);
        if (!NotHeld(reply)) return reply;
        Log.Info($"[books] the engine no longer holds {id}; re-reading it in full");
        // The book is released first so that the resync re-reads it in full, not as a delta on
        // state the engine has dropped.
        SnapshotBuilder.Instance.Release(id);
        SnapshotBuilder.Instance.Resync(wb);
        return NativeCore.QueryBook(id, json);
    }

    /// <summary>That refusal, and nothing that merely mentions the code.</summary>
    private static bool NotHeld(string reply)
    {
        // The substring check lets most replies skip a second parse. Only a reply with ok false
        // and exactly this code counts as not held.
        if (reply.IndexOf("book_not_held", StringComparison.Ordinal) < 0) return false;
        try
        {
            using var doc = JsonDocument.Parse(reply, TraceDocumentOptions);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.False
                && root.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && code.GetString() == "book_not_held";
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Ask the engine one request. Without a workbook the ask is stateless;
    /// otherwise the workbook's snapshot is synced first unless told not to.
    /// </summary>
    internal static Reply Ask(Excel.Workbook wb, string op, object args = null, bool sync = true)
    {
        // Without a workbook there is no snapshot to sync or name.
        if (wb == null) return new Reply(NativeCore.QueryStateless(Request(op, args)));
        if (sync) SnapshotBuilder.Instance.Sync(wb);
        // The id is taken as the sync left it.
        return AskBook(SnapshotBuilder.BookId(wb, true), op, args);
    }

    internal static Reply AskBook(string bookId, string op, object args = null) =>
        new Reply(NativeCore.QueryBook(bookId, Request(op, args)));

    internal static Reply AskHeld(string bookId, string op, object args = null) =>
        new Reply(NativeCore.QueryHeld(bookId, Request(op, args)));

    /// <summary>
    /// The request text: the op, then every member of the arguments (a JSON
    /// object, its text, or any serialisable object) except an own "op".
    /// </summary>
    private static string Request(string op, object args)
    {
        var o = new JsonObject { ["op"] = op };
        var extra = args switch
        {
            null => null,
            JsonObject j => j,
            string s => JsonNode.Parse(s) as JsonObject,
            _ => JsonSerializer.SerializeToNode(args) as JsonObject,
        };
        if (extra != null)
            foreach (var kv in extra)
                if (kv.Key != "op") o[kv.Key] = kv.Value?.DeepClone();
        return o.ToJsonString();
    }

    /// <summary>
    /// The window the trace is actually about: the whole selection's bounds,
    /// not its top-left cell.
    /// </summary>
    private static IEnumerable<(string Sheet, int R1, int C1, int R2, int C2)> Rects(TraceQuery q)
    {
        // A null result means the trace has no window, only its cell.
        if (q.R2 is not int r2 || q.C2 is not int c2) return null;
        return new[] { (q.Sheet, q.Row, q.Col, r2, c2) };
    }

    private struct NeedState
    {
        public Dictionary<string, (Excel.Workbook Book, List<string> Sheets)> want;
        /// <summary>The book and sheet keys already collected on this path.</summary>
        public HashSet<string> tried;
        /// <summary>The book the question was asked in.</summary>
        public string id;
        public SnapshotBuilder snap;
        public Excel.Application app;
    }

    /// <summary>
    /// Walk an answer's cross-book references and collect the books and sheets a
    /// reply pointed at that the snapshot still lacks. A book and sheet the path
    /// already collected (`tried`) is never collected again.
    /// </summary>
    private static List<(Excel.Workbook, List<string>)> Needs(
        Excel.Application app, JsonObject root, string id, HashSet<string> tried)
    {
        // Every field is set before the first use, as a local struct requires.
        NeedState n;
        n.tried = tried;
        n.id = id;
        n.app = app;
        n.snap = SnapshotBuilder.Instance;
        // Books are keyed by exact id, while sheets within a book match case-insensitively.
        n.want = new(StringComparer.Ordinal);
        // A reply that is not ok asks for nothing, which ends the rounds.
        if (!IsOk(root)) return new();

        // Books the path walked through that have pending changes.
        if (root["books_touched"] is JsonObject visited)
            foreach (var kv in visited)
            {
                // The asked book is left out here because the caller brings it current after each
                // round.
                if (kv.Key == n.id || !n.snap.HasPending(kv.Key)) continue;
                if (XBook.BookOf(kv.Key) is { } book)
                    NeedNode(book, kv.Key, null, ref n);
            }
        NeedCell(root["root"], ref n);
        if (root["children"] is JsonArray children)
            foreach (var c in children) NeedCell(c, ref n);
        if (root["structure"] is JsonArray structure)
            foreach (var s in structure) NeedStruct(s, ref n);
        // Each book appears once. An empty sheet list means resync the whole book.
        return n.want.Values.Select(w => (w.Book, w.Sheets)).ToList();
    }

    /// <summary>
    /// The one sentence every surface uses for not checking another book.
    /// </summary>
    internal static string BoundarySentence(string what, IEnumerable<string> books)
        => $"{what} in other open workbooks not checked: {string.Join(", ", books)}";

    /// <summary>
    /// The boundary note over the other visible open model workbooks. Empty when
    /// there are none.
    /// </summary>
    internal static string OtherBooksNote(Excel.Workbook home)
    {
        try
        {
            var books = new List<string>();
            foreach (Excel.Workbook other in home.Application.Workbooks)
            {
                if (other == home || !XBook.IsModelBook(other) || !Visible(other)) continue;
                books.Add(other.Name);
            }
            if (books.Count == 0) return "";
            // With five books this shows two names and "+3 more".
            var shown = books.Count <= 2 ? books : books.Take(2).Append($"+{books.Count - 2} more").ToList();
            return " · " + BoundarySentence("Formulas", shown);
        }
        catch (Exception ex) { Log.Error("could not list the open workbooks", ex); return ""; }
    }

    /// <summary>
    /// The boundary note over the other visible open model workbooks whose
    /// snapshot is missing, partial or still pending after a sync attempt; their
    /// ids are added to <paramref name="unreadIds"/>. Empty when there are none.
    /// </summary>
    internal static string UnreadBooksNote(
        Excel.Workbook home, HashSet<string> unreadIds)
    {
        var others = new List<string>();
        try
        {
            var snap = SnapshotBuilder.Instance;
            foreach (Excel.Workbook other in home.Application.Workbooks)
            {
                if (other == home || !XBook.IsModelBook(other) || !Visible(other)) continue;
                var oid = SnapshotBuilder.BookId(other, false);
                // Only a book held in full with pending changes is synced here. A book that is
                // unheld or partial is named without a sync attempt.
                if (oid is not null && snap.Holds(oid) && !snap.IsPartial(oid)
                    && snap.HasPending(oid))
                    try { snap.Sync(other); }
                    catch (Exception ex)
                    {
                        Log.Info(
                            $"'{other.Name}' could not be synced before the check" +
                            $" - it is named as not checked ({ex.Message})");
                    }
                // The state is checked again after the sync. A sync that threw leaves the book
                // pending, so it is named as not checked.
                if (oid is null || !snap.Holds(oid) || snap.IsPartial(oid) || snap.HasPending(oid))
                {
                    if (oid is not null) unreadIds.Add(oid);
                    others.Add(other.Name);
                }
            }
        }
        catch (Exception ex)
        {
            // Nothing could be listed, so the note names the other books as a whole.
            Log.Error("could not list the open workbooks - the other books are named as not checked", ex);
            // When the listing itself fails, the note names the other books as a whole instead of
            // claiming there are none.
            return $" · {BoundarySentence("Formulas", new[] { "the other open workbooks (they could not be listed)" })}";
        }
        // An empty result means every other visible model book was current.
        if (others.Count == 0) return "";
        var shown = others.Count <= 2 ? others : others.Take(2).Append($"+{others.Count - 2} more").ToList();
        return $" · {BoundarySentence("Formulas", shown)}";
    }

    private static bool Visible(Excel.Workbook wb)
    {
        // A book whose windows cannot be read counts as visible, so it is still named instead of
        // silently skipped.
        try
        {
            foreach (Excel.Window window in wb.Windows)
                if (window.Visible) return true;
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// On a dependents reply, name the visible open model workbooks the engine does
    /// not hold in full, in "books_note".
    /// </summary>
    private static void WithUncheckedNote(Excel.Application app, JsonObject reply, string id)
    {
        if (!IsOk(reply)) return;
        var unread = new List<string>();
        try
        {
            foreach (Excel.Workbook other in app.Workbooks)
            {
                if (!XBook.IsModelBook(other) || !Visible(other)) continue;
                var oid = SnapshotBuilder.BookId(other, false);
                // The asked book is skipped. A null id never equals it, so an unidentified book is
                // still named.
                if (oid == id) continue;
                if (oid is null || !SnapshotBuilder.Instance.Holds(oid)
                    || SnapshotBuilder.Instance.IsPartial(oid)) unread.Add(other.Name);
            }
        }
        catch (Exception ex) { Log.Error("Dependents: could not list the open workbooks", ex); return; }
        if (unread.Count == 0) return;
        // The note goes into the reply itself, so it travels with the answer's node.
        reply["books_note"] = BoundarySentence("Dependents", unread)
            + " (trace into them to include them)";
    }

    private static void NeedNode(Excel.Workbook wb, string bookId, string sheet, ref NeedState n)
    {
        // The key pairs book and sheet with a NUL between them. A null sheet gives a key of the
        // book alone, which stands for resyncing the whole book. Because the set is
        // case-insensitive, a sheet that differs only in case counts as already tried.
        var key = bookId + "\0" + sheet;
        // A key already in the set means this path collected it in an earlier round or in this
        // one. Skipping it stops the same book from being reloaded every round.
        if (!n.tried.Add(key)) return;
        if (!n.want.TryGetValue(bookId, out var ws))
            n.want[bookId] = ws = (wb, new List<string>());
        if (sheet != null &&
            !ws.Sheets.Contains(sheet, StringComparer.OrdinalIgnoreCase))
            ws.Sheets.Add(sheet);
    }

    private static void NeedCell(JsonNode n, ref NeedState need)
    {
        var sheet = Str(n, "sheet");
        if (string.IsNullOrEmpty(sheet)) return;
        // A cell without a book belongs to the book the question was asked in.
        var bookId = Str(n, "book") ?? need.id;
        // Only where the held snapshot is still missing the cell's sheet.
        if (need.snap.HasSheet(bookId, sheet)) return;
        // A book that is not open here cannot be loaded, so it is left out.
        if (XBook.BookOf(bookId) is not { } wb) return;
        // A sheet the live book does not hold cannot be loaded.
        if (Evaluator.FindSheetIn(wb, sheet) is null) return;
        NeedNode(wb, bookId, sheet, ref need);
    }

    private static void NeedStruct(JsonNode sn, ref NeedState n)
    {
        if (sn is not JsonObject o) return;
        NeedCell(o["node"], ref n);
        if (o["refs"] is JsonArray refs)
            foreach (var r in refs) NeedCell(r, ref n);
        // A reference into an opaque external book that is open here: its named
        // sheet is loaded when the snapshot lacks it or the book has changes.
        if (o["xref"] is JsonObject xref)
        {
            // Only an opaque external node leads to loading its target book here.
            var kind = Str(o["node"], "kind");
            if (kind == "opaque_external")
            {
                var wb = XBook.Find(n.app, Str(xref, "name"), Str(xref, "path"));
                // Only a model workbook is loaded.
                if (wb != null && XBook.IsModelBook(wb))
                {
                    var target = Str(xref, "sheet");
                    if (!string.IsNullOrEmpty(target)
                        && Evaluator.FindSheetIn(wb, target) is not null)
                    {
                        var tid = XBook.IdOf(wb);
                        // The sheet is loaded when it is missing, when the book is not held, or
                        // when the book has pending changes.
                        if (!n.snap.HasSheet(tid, target) || !n.snap.Holds(tid)
                            || n.snap.HasPending(tid))
                            NeedNode(wb, tid, target, ref n);
                    }
                }
            }
        }
        // The structure nests, so its children are walked the same way.
        if (o["children"] is JsonArray children)
            foreach (var c in children) NeedStruct(c, ref n);
    }
}
