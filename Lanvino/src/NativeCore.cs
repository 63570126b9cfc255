using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Lanvino
{
    /// <summary>
    /// Binds the native core that does the add-in's thinking: building the model, the go-to rule,
    /// and qualifying a location. C# keeps only the I/O. The wire is plain JSON text in, plain JSON
    /// text out.
    /// </summary>
    internal static class NativeCore
    {
        const string Dll = "lanvino_core.dll";

        // Set once any update reached the engine in this session.
        static bool _anyUpdate;

        static IntPtr _module = IntPtr.Zero;

        /// <summary>
        /// Ordinal, so book ids match exactly as the engine spells them.
        /// </summary>
        static readonly HashSet<string> _accepted = new(StringComparer.Ordinal);

        /// <summary>
        /// The books this add-in accepted that the engine may still hold, registered so they can be
        /// released one by one or all at once.
        /// </summary>
        static readonly bool HeldByBook = Books.HoldById("Engine", ReleaseAll, Release);

        internal readonly struct UpdateReply(string json, bool ok, bool refusedBeforeMutation = false,
            IReadOnlyList<string>? evicted = null, string? contentVersion = null, string? workbook = null,
            string? unread = null)
        {
            /// <summary>
            /// Ok is true for an answer the engine accepted, even when its shape could not be read;
            /// Unread then carries why.
            /// </summary>
            internal string Json { get; } = json;
            internal bool Ok { get; } = ok;
            internal string? Unread { get; } = unread;

            // The content_version this update settled; null on a refusal.
            internal string? ContentVersion { get; } = contentVersion;

            // The engine's own short name for the workbook its answer was computed for; null on a refusal.
            internal string? Workbook { get; } = workbook;

            // True when the engine refused without changing anything it was holding.
            internal bool RefusedBeforeMutation { get; } = refusedBeforeMutation;
            /// <summary>
            /// Never null, so callers can enumerate evictions without a check.
            /// </summary>
            internal IReadOnlyList<string> Evicted { get; } =
                evicted ?? (IReadOnlyList<string>)Array.Empty<string>();
        }

        // Load the native core by absolute path, from the add-in's own folder.
        internal static void Install(string addinDirectory)
        {
            // A second install keeps the first handle; the path is not compared, so a different
            // directory on a later call is ignored.
            if (_module != IntPtr.Zero)
            {
                return;
            }
            // LoadLibrary (kernel32), not NativeLibrary: NativeLibrary is .NET Core 3.0+, and on .NET
            // Framework it does not exist.
            var path = Path.Combine(addinDirectory, Dll);
            // Once the module is loaded by this path, the DllImport declarations naming the DLL
            // bind to it instead of searching for another copy.
            _module = LoadLibrary(path);
            // A failed load is loud, never a handle the next call trusts.
            if (_module == IntPtr.Zero)
            {
                throw new FileNotFoundException(
                    "lanvino_core.dll not found/loadable beside the add-in (error " +
                    Marshal.GetLastWin32Error() + ")", path);
            }
        }

        // Load a core copy (or any DLL) by absolute path before anything else loads it by name.
        internal static void Preload(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // The handle is not kept: the point is only that a module of this name is
                    // already loaded before anything loads it by name.
                    LoadLibrary(path);
                }
            }
            catch
            {
                // Best effort: if this copy will not load, the regular load stays in charge.
            }
        }

        // Forget every book this add-in has accepted.
        internal static void Invalidate()
        {
            _accepted.Clear();
        }

        // Forget one book.
        internal static void Invalidate(string book) => _accepted.Remove(book);

        internal static bool IsAccepted(string book) => _accepted.Contains(book);

        // Mark a book accepted again with an answer already known.
        internal static UpdateReply Reaccept(string book, string json, string contentVersion, string workbook)
        {
            // Nothing is sent to the engine; the caller vouches that it still holds this book with
            // the given answer.
            _accepted.Add(book);
            return new UpdateReply(json, true, false, null, contentVersion, workbook);
        }

        internal static UpdateReply Update(string json)
        {
            if (!TryEncode(json, out var bytes, out var refusal))
            {
                // The single-argument update always addresses the book with the empty id; a text
                // that cannot be encoded never reaches the engine, so only that book is forgotten
                // and the refusal is marked as changing nothing.
                _accepted.Remove("");
                return new UpdateReply(refusal, false, true);
            }
            return Update("", bytes, bytes.Length);
        }

        // An update names its book, and a completed book replaces only its own id.
        internal static UpdateReply Update(string book, byte[] bytes, int length)
        {
            // The book is forgotten before the call, so a throw from the core, or any refusal,
            // leaves it unaccepted rather than answering from a model the engine may have
            // replaced.
            _accepted.Remove(book);
            _anyUpdate = true;
            var reply = Call((bytes, n) => lanvino_update(bytes, n), bytes, length);
            var acceptedReply = UpdateAnswer.Read(reply);
            if (!acceptedReply.Is(out var accepted))
            {
                // Never acknowledged - but a newer shape may mean the boundary moved, not that the
                // core refused: only announce that when the engine said ok.
                if (UpdateAnswer.EngineOk(reply).Is(out var engineOk) && engineOk)
                {
                    _accepted.Add(book); // mirror the engine: it accepted, this read could not say so
                    return new UpdateReply(reply, true, false, null, null, null, acceptedReply.Why);
                }
                // A refusal whose shape could not be read says nothing about what the engine still
                // holds, so every book is forgotten and each must be refreshed again before a
                // question is asked of it.
                _accepted.Clear();
                return new UpdateReply(reply, false);
            }
            if (!accepted.Ok)
            {
                _accepted.Clear(); // the engine refused the book: never ask it that question
                return new UpdateReply(reply, false, accepted.RefusedBeforeMutation);
            }
            _accepted.Add(book);
            // Evictions are applied after adding this book, so an update that evicts its own id
            // leaves it unaccepted.
            foreach (var gone in accepted.Evicted) _accepted.Remove(gone);
            // Unreadable evicted ids cannot be removed from the accepted set, so those books stay
            // accepted until a later reply or release names them.
            if (accepted.Unread.Count > 0)
            {
                Log.Info("[books] " + accepted.Unread.Count + " evicted book id(s) in the engine's update reply could not be read - " +
                         "each stays held here until the engine says it is not held; the first: " + accepted.Unread[0]);
            }
            return new UpdateReply(reply, true, false, accepted.Evicted, accepted.ContentVersion,
                accepted.Workbook);
        }

        // Refuses a question about a book whose replacement was not accepted.
        internal static string QueryBook(string book, string json)
        {
            if (!_accepted.Contains(book))
            {
                throw new InvalidOperationException("cymelor needs a successful workbook refresh before answering.");
            }
            return Call((bytes, n) => lanvino_query(bytes, n), WithBook(json, book));
        }

        // A question addressed to a book this add-in may hold, asked without the accepted check.
        internal static string QueryHeld(string book, string json)
        {
            return Call((bytes, n) => lanvino_query(bytes, n), WithBook(json, book));
        }

        // Release one book and clear local question state only after the engine refuses no release.
        internal static void Release(string book)
        {
            var reply = Call((bytes, n) => lanvino_query(bytes, n),
                JsonSerializer.Serialize(new { op = "release", book }));
            // The book stays accepted when the release is refused or its answer is unreadable, so
            // a caller that catches this can still query it.
            if (ReleaseRefused(reply) is { } why)
            {
                throw new InvalidOperationException(
                    "the engine did not release book " + book + ": " + why);
            }
            _accepted.Remove(book);
            Log.Info("[books] released " + book + ": " + reply);
        }

        // Every book the engine holds, released one by one; what could not be released is said in
        // the teardown line.
        static void ReleaseAll()
        {
            // _anyUpdate is set before the first update call, so even an update that threw counts;
            // only a session with no update attempt at all skips the book list.
            if (!_anyUpdate)
            {
                // No update reached the engine in this session, so it holds nothing this add-in
                // ever acknowledged.
                _accepted.Clear();
                return;
            }
            // The accepted set is left untouched when the list cannot be read or is refused, so a
            // failed teardown never claims books were released.
            var listReply = BooksAnswer.Read(Call((bytes, n) => lanvino_query(bytes, n), "{\"op\":\"books\"}"));
            if (!listReply.Is(out var listed))
            {
                throw new InvalidOperationException(
                    "the engine's book list was not read: " + listReply.Why + " - every book stays accepted");
            }
            if (!listed.Ok)
            {
                throw new InvalidOperationException(
                    "the engine refused its book list: " + (listed.Why ?? "no reason given") + " - every book stays accepted");
            }
            var done = 0;
            // Entries the list reply could not read start the not-released list, since they have
            // no id to release.
            var notDone = new List<string>(listed.Unread);
            foreach (var id in listed.Ids)
            {
                if (id is not null)
                {
                    var reply = string.Empty;
                    // One failing release must not stop the rest: each failure is recorded and the
                    // loop moves on, and only released books leave the accepted set.
                    try
                    {
                        reply = Call((bytes, n) => lanvino_query(bytes, n),
                            JsonSerializer.Serialize(new { op = "release", book = id }));
                        if (ReleaseRefused(reply) is { } why)
                        {
                            notDone.Add(id + ": " + why);
                            continue;
                        }
                        done++;
                        _accepted.Remove(id);
                    }
                    catch (Exception exception)
                    {
                        notDone.Add(id + ": " + exception.GetType().Name + ": " + exception.Message);
                    }
                }
            }
            Log.Info($"[books] teardown: released {done} engine book(s)" +
                     (notDone.Count > 0 ? "; not released: " + string.Join("; ", notDone) : string.Empty) +
                     (_accepted.Count > 0 ? "; still accepted here: " + string.Join(", ", _accepted) : string.Empty));
        }

        // Parse a release answer. Null means released; otherwise the reason it was not.
        static string? ReleaseRefused(string reply)
        {
            var parsed = ReleaseAnswer.Read(reply);
            if (!parsed.Is(out var release))
            {
                return parsed.Why;
            }
            return release.Ok ? null : "refused: " + (release.Why ?? "no reason given");
        }

        static string BookIn(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                // Null means the request names no book: not an object, no "book" property, a
                // non-string value, or text that is not JSON.
                return document.RootElement.ValueKind == JsonValueKind.Object &&
                       document.RootElement.TryGetProperty("book", out var book) &&
                       book.ValueKind == JsonValueKind.String
                    ? book.GetString()!
                    : null!;
            }
            catch (JsonException)
            {
                return null!;
            }
        }

        // A request names its book at most once, and it must be the requested one.
        static string WithBook(string json, string book)
        {
            var asked = BookIn(json);
            if (asked != null)
            {
                // Ordinal comparison, as in the accepted set: names differing only by case are
                // different books.
                if (!string.Equals(asked, book, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "a request naming book '" + asked + "' was asked of book '" + book + "'");
                }
                return json;
            }
            // The empty book id is never written into a request; such a request goes out without a
            // "book" property.
            if (book.Length == 0)
            {
                return json;
            }
            var brace = json.IndexOf('{');
            // Text with no object brace is passed through unchanged for the engine to refuse.
            if (brace < 0)
            {
                return json;
            }
            // "book" becomes the first property of the request object.
            var head = "\"book\":" + JsonSerializer.Serialize(book);
            // The comma is needed only when the object already has a property: "{}" with book "a"
            // becomes {"book":"a"}, while {"op":"x"} becomes {"book":"a","op":"x"}.
            var rest = json.Substring(brace + 1).TrimStart();
            return json.Substring(0, brace + 1) + head + (rest.StartsWith("}", StringComparison.Ordinal) ? "" : ",")
                 + json.Substring(brace + 1);
        }

        internal static string QueryStateless(string json) =>
            Call((bytes, n) => lanvino_query(bytes, n), json);

        // Ask the core how a specific range would be spelled; null when it cannot say.
        internal static string Qualify(string sheet, int r1, int c1, int r2 = 0, int c2 = 0, string? book = null)
        {
            try
            {
                var cell = new Dictionary<string, object?>
                {
                    ["sheet"] = sheet, ["r1"] = r1, ["c1"] = c1,
                };
                // An end corner is sent only when both r2 and c2 are positive; otherwise the
                // request is a single cell at r1, c1.
                if (r2 > 0 && c2 > 0)
                {
                    cell["r2"] = r2;
                    cell["c2"] = c2;
                }
                if (!string.IsNullOrEmpty(book))
                {
                    cell["book"] = book;
                }
                var asked = new
                {
                    op = "qualify",
                    cells = new[] { cell },
                };
                var r = QualifyAnswer.Read(QueryStateless(JsonSerializer.Serialize(asked)));
                string? reading;
                if (r.Is(out var q))
                {
                    // Exactly one spelling is required for the one cell asked; a refusal, an
                    // unreadable entry, or zero or several spellings are logged and give null.
                    reading = !q.Ok
                        ? "refused: " + (q.Why ?? "no reason given")
                        : q.Unread.Count > 0
                            ? q.Unread[0]
                            : q.At.Count != 1
                                ? q.At.Count + " spellings for one place"
                                : null;
                }
                else reading = r.Why;
                if (reading == null)
                {
                    // Reaching here with a null reading means the answer was read, so q is
                    // assigned and holds exactly one spelling.
                    return q.At[0];
                }
                Log.Info("qualify: the engine could not spell " + sheet + " R" + r1 + "C" + c1 + " (" + reading + ")");
            }
            catch (Exception exception)
            {
                Log.Info("qualify: the engine could not spell " + sheet + " R" + r1 + "C" + c1 +
                         " (" + exception.GetType().Name + ": " + exception.Message + ")");
            }
            // Every failure, including an exception from the core call, is logged and becomes
            // null; callers never see a throw from this method.
            return null!;
        }

        // The bridge's version marker.
        internal static string Version()
        {
            var ptr = lanvino_version();
            try { return GetString(ptr) ?? "?"; }
            finally { lanvino_free_string(ptr); }
        }

        // The core answers with a UTF-8 string it allocated; it is copied here and freed. A null
        // answer becomes a refusal.
        static string Call(Func<byte[], nuint, nint> fn, byte[] bytes, int length)
        {
            // length may be shorter than the buffer so a caller can pass a reused array; a length
            // past its end would let the core read beyond it.
            if (length < 0 || length > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            var ptr = fn(bytes, (nuint)length);
            if (ptr == IntPtr.Zero)
            {
                // Null and invalid text are answered in the same {"ok":false,"error":...} shape as
                // an engine refusal, so readers handle one form.
                return "{\"ok\":false,\"error\":\"null from core\"}";
            }
            // The string is copied to managed memory before it is freed, and freed even when the
            // copy throws, since the core allocated it.
            try { return GetString(ptr) ?? "{\"ok\":false,\"error\":\"bad utf8\"}"; }
            finally { lanvino_free_string(ptr); }
        }

        // Query text is valid UTF-8 or a refusal - never a substituted byte.
        static readonly UTF8Encoding StrictUtf8 =
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        static string Call(Func<byte[], nuint, nint> fn, string json)
        {
            if (!TryEncode(json, out var bytes, out var refusal))
            {
                return refusal;
            }
            return Call(fn, bytes, bytes.Length);
        }

        static bool TryEncode(string json, out byte[] bytes, out string refusal)
        {
            try
            {
                bytes = StrictUtf8.GetBytes(json);
                refusal = null!;
                return true;
            }
            catch (EncoderFallbackException)
            {
                bytes = Array.Empty<byte>();
                var at = FirstUnpairedSurrogate(json);
                var near = "?";
                if (at >= 0)
                {
                    // The excerpt keeps up to 40 characters before the surrogate and 10 after it:
                    // at 100 in a 200-character text, characters 60 to 110 with the surrogate
                    // replaced by a marker.
                    var start = Math.Max(0, at - 40);
                    var stop = Math.Min(json.Length, at + 11);
                    near = (json.Substring(start, at - start) + "<unpaired surrogate>" +
                            json.Substring(at + 1, stop - at - 1)).Replace("\"", "");
                    near = new string(near.Where(c => !char.IsSurrogate(c)).ToArray());
                }
                refusal = JsonSerializer.Serialize(new
                {
                    ok = false,
                    refused_before_mutation = true,
                    error = "text holding an unpaired UTF-16 surrogate cannot reach the engine unchanged, " +
                            "so cymelor refuses rather than read a different name: near \"" + near + "\"",
                });
                return false;
            }
        }

        // The index of the first unpaired UTF-16 surrogate, or -1.
        static int FirstUnpairedSurrogate(string s)
        {
            for (var i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]))
                {
                    // A high surrogate followed by a low one is a valid pair; the low half is
                    // skipped so it is not reported as unpaired.
                    if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    {
                        i++;
                    }
                    else
                    {
                        return i;
                    }
                }
                else if (char.IsLowSurrogate(s[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        static string GetString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
            {
                return null!;
            }
            // lstrlenA counts bytes up to the first zero, so this relies on the core returning
            // zero-terminated UTF-8; an embedded zero would cut the answer short.
            var len = lstrlenA(ptr);
            var buf = new byte[len];
            Marshal.Copy(ptr, buf, 0, len);
            // Reading uses the default decoder, which replaces invalid bytes rather than throwing,
            // so the "bad utf8" fallback in Call is reached only on a null result.
            return Encoding.UTF8.GetString(buf);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int lstrlenA(IntPtr ptr);

        [DllImport("lanvino_core.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr lanvino_update(byte[] json, UIntPtr len);

        [DllImport("lanvino_core.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr lanvino_query(byte[] json, UIntPtr len);

        [DllImport("lanvino_core.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void lanvino_free_string(IntPtr ptr);

        [DllImport("lanvino_core.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr lanvino_version();
    }

    // The engine's reply to an update.
    internal sealed class UpdateAnswer
    {
        internal bool Ok;
        internal string? Why;

        // Set on a refusal: the engine changed nothing it was holding.
        internal bool RefusedBeforeMutation;

        // Minted by the engine; C# only holds it.
        internal string ContentVersion = "";

        // The engine's short name for the workbook this answer was computed for.
        internal string Workbook = "";

        // This update's own book id, as the engine reports it.
        internal string? Book;

        // The books this update evicted - read from the reply's `evicted` key.
        internal List<string> Evicted = new();

        // An `evicted` entry that could not be read - counted here, logged by the caller.
        internal List<string> Unread = new();

        // The counts of what the refresh built.
        internal int SheetsTotal, Cells, SheetsUpdated, SheetsResolved, ParseErrors;

        internal static Answer<UpdateAnswer> Read(string json) => ReplyRead.Parse("update", json, Build);

        // Only whether the engine itself said ok, read without the shape this add-in expects.
        internal static Answer<bool> EngineOk(string json) =>
            ReplyRead.Parse("update", json, r => ReplyRead.Bool(r, "ok", ""));

        static UpdateAnswer? Build(System.Text.Json.JsonElement r)
        {
            // Fields past ok are read only on success, so a refusal reply needs nothing but ok and
            // its reason.
            var a = new UpdateAnswer { Ok = ReplyRead.Ok(r, out var why), Why = why };
            if (!a.Ok)
            {
                a.RefusedBeforeMutation = ReplyRead.Flag(r, "refused_before_mutation", "");
                return a;
            }
            a.ContentVersion = ReplyRead.Str(r, "content_version", "");
            a.Workbook = ReplyRead.Str(r, "workbook", "");
            a.Book = ReplyRead.OptStr(r, "book", "");
            a.Evicted = ReplyRead.OptEachString(r, "evicted", "", a.Unread);
            a.SheetsTotal = ReplyRead.Int(r, "sheets_total", "");
            a.Cells = ReplyRead.Int(r, "cells", "");
            a.SheetsUpdated = ReplyRead.Int(r, "sheets_updated", "");
            a.SheetsResolved = ReplyRead.Int(r, "sheets_resolved", "");
            a.ParseErrors = ReplyRead.Int(r, "parse_errors", "");
            return a;
        }
    }

    // `books` - every book the engine holds, enumerated so a teardown can release them all.
    internal sealed class BooksAnswer
    {
        internal bool Ok;
        internal string? Why;
        internal List<string> Ids = new();
        internal List<string> Unread = new();

        internal static Answer<BooksAnswer> Read(string json) => ReplyRead.Parse("books", json, Build);

        static BooksAnswer? Build(System.Text.Json.JsonElement r)
        {
            var a = new BooksAnswer { Ok = ReplyRead.Ok(r, out var why), Why = why };
            if (!a.Ok)
            {
                return a;
            }
            a.Ids = ReplyRead.Each(r, "books", "", (b, at) => ReplyRead.Str(b, "book", at), a.Unread);
            return a;
        }
    }

    // `release` - the engine unloads one book's state.
    internal sealed class ReleaseAnswer
    {
        internal bool Ok;
        internal string? Why;
        internal bool Released;
        internal int Books;

        internal static Answer<ReleaseAnswer> Read(string json) => ReplyRead.Parse("release", json, Build);

        static ReleaseAnswer? Build(System.Text.Json.JsonElement r)
        {
            var a = new ReleaseAnswer { Ok = ReplyRead.Ok(r, out var why), Why = why };
            if (!a.Ok)
            {
                return a;
            }
            a.Released = ReplyRead.Bool(r, "released", "");
            a.Books = ReplyRead.Int(r, "books", "");
            return a;
        }
    }

    // `qualify` - the engine spelling explicit ranges.
    internal sealed class QualifyAnswer
    {
        internal bool Ok;
        internal string? Why;
        internal List<string> At = new();
        internal List<string> Unread = new();

        internal static Answer<QualifyAnswer> Read(string json) => ReplyRead.Parse("qualify", json, Build);

        static QualifyAnswer? Build(System.Text.Json.JsonElement r)
        {
            var a = new QualifyAnswer { Ok = ReplyRead.Ok(r, out var why), Why = why };
            if (!a.Ok)
            {
                return a;
            }
            a.At = ReplyRead.EachString(r, "at", "", a.Unread);
            return a;
        }
    }
}
