using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvino
{
    /// <summary>
    /// Formula-reference reads delegated to the engine, so each consumer keeps
    /// its custom workflow while one resolver owns reference semantics.
    /// </summary>
    internal static class RefTokens
    {
        /// <summary>One reference in the engine's fixed wire form; <c>Span</c> is a UTF-16 code-unit
        /// <c>[start,end)</c> over the text handed to <see cref="Batch"/>.</summary>
        internal sealed class Reference
        {
            /// <summary>
            /// These JSON names are fixed by the engine's wire form; renaming one drops that field
            /// from every answer.
            /// </summary>
            [JsonPropertyName("kind")]
            public string Kind { get; set; } = "";

            [JsonPropertyName("sheet")]
            public string? Sheet { get; set; }

            [JsonPropertyName("sheet_last")]
            public string? SheetLast { get; set; }

            [JsonPropertyName("book")]
            public string? Book { get; set; }

            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("table")]
            public string? Table { get; set; }

            [JsonPropertyName("relative")]
            public bool Relative { get; set; }

            [JsonPropertyName("error")]
            public string? Error { get; set; }

            [JsonPropertyName("error_position")]
            public string? ErrorPosition { get; set; }

            [JsonPropertyName("spill")]
            public bool Spill { get; set; }

            [JsonPropertyName("intersect")]
            public string? Intersect { get; set; }

            [JsonPropertyName("span")]
            public int[] Span { get; set; } = Array.Empty<int>();

            [JsonPropertyName("text")]
            public string Text { get; set; } = "";
        }

        /// <summary>The engine's answer for one formula string. <c>Ok</c> false is an engine refusal.</summary>
        internal sealed class Answer
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("reason")]
            public string? Reason { get; set; }

            [JsonPropertyName("refs")]
            public List<Reference> Refs { get; set; } = new();

            [JsonPropertyName("functions")]
            public List<string> Functions { get; set; } = new();

            [JsonPropertyName("table_inputs")]
            public string[]? TableInputs { get; set; }

            [JsonPropertyName("decayed_reference")]
            public bool DecayedReference { get; set; }

            [JsonPropertyName("not_evaluable")]
            public string? NotEvaluable { get; set; }

            /// <summary>True when some reference's endpoint is <paramref name="sheet"/>; an unreadable
            /// answer counts as a match, so a caller's refusal stays the safe side of honest.</summary>
            internal bool UsesSheet(string sheet, ICollection<string>? order = null)
            {
                // An unreadable answer counts as using the sheet.
                if (!Ok)
                {
                    return true;
                }
                foreach (var r in Refs)
                {
                    // A reference into another workbook never uses a sheet of this one, even when
                    // the names match.
                    if (r.Kind == "external")
                    {
                        continue;
                    }
                    if (RefTokens.Equal(r.Sheet, sheet) || RefTokens.Equal(r.SheetLast, sheet))
                    {
                        return true;
                    }
                    // A 3D range such as Sheet1:Sheet3 covers the sheets between its endpoints,
                    // which only the workbook's sheet order can tell.
                    if (r.SheetLast == null || order == null)
                    {
                        continue;
                    }
                    var ordered = order.ToList();
                    int a = ordered.FindIndex(s => RefTokens.Equal(s, r.Sheet));
                    int b = ordered.FindIndex(s => RefTokens.Equal(s, r.SheetLast));
                    // An endpoint or the sheet missing from order gives -1, so the span test fails
                    // and the reference does not count.
                    int n = ordered.FindIndex(s => RefTokens.Equal(s, sheet));
                    // The endpoints may come in either order, hence the min and max.
                    if (a >= 0 && b >= 0 && n >= Math.Min(a, b) && n <= Math.Max(a, b))
                    {
                        return true;
                    }
                }
                return false;
            }

            internal bool UsesTable(string name)
            {
                // An unreadable answer counts as using the table; references into other workbooks
                // never do.
                return !Ok || Refs.Any(r => RefTokens.Equal(r.Table, name) && r.Kind != "external");
            }

            /// <summary>True when any reference is relative. An unreadable answer is treated as
            /// relative, the safe side of honest.</summary>
            internal bool Relative => !Ok || Refs.Any(r => r.Relative);

            /// <summary>True when some reference names the defined name <paramref name="full"/>
            /// ("Sheet!Name" or bare "Name"): a reference booked to a workbook counts only for a
            /// workbook-scoped name, a sheet-qualified one only for that sheet's name, and an
            /// unqualified one resolves to the <paramref name="home"/> sheet's own name when
            /// <paramref name="names"/> lists one there, else to the workbook-scoped name.
            /// Home unknown: every unqualified reference counts.</summary>
            internal bool UsesName(string full, string? home, ICollection<string> names)
            {
                // Unlike the other checks, an unreadable answer here counts as no use of the name.
                if (!Ok)
                {
                    return false;
                }
                LinkedNames.Split(full, out string? scope, out string bare);
                foreach (var r in Refs)
                {
                    if (r.Kind == "external" || !RefTokens.Equal(r.Name, bare))
                    {
                        continue;
                    }
                    // A reference booked to a workbook counts only for the workbook-scoped name.
                    if (r.Book != null)
                    {
                        if (scope != null)
                        {
                            continue;
                        }
                        return true;
                    }
                    if (r.Sheet != null)
                    {
                        if (!RefTokens.Equal(scope, r.Sheet))
                        {
                            continue;
                        }
                        return true;
                    }
                    if (home == null)
                    {
                        return true;
                    }
                    // A sheet-local name of the same bare name on the home sheet shadows the
                    // workbook-scoped one for unqualified references.
                    if (names.Any(n =>
                    {
                        LinkedNames.Split(n, out string? s, out string? x);
                        return RefTokens.Equal(s, home) && RefTokens.Equal(x, bare);
                    }) ? RefTokens.Equal(scope, home) : scope == null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private sealed class Reply
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("answers")]
            public List<Answer> Answers { get; set; } = new();

            [JsonPropertyName("error")]
            public string? Error { get; set; }
        }

        internal static bool Equal(string? a, string? b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Resolves each distinct formula string through one engine request. An answer
        /// list that misses a formula is a protocol violation and raises.</summary>
        internal static Dictionary<string, Answer> Batch(IEnumerable<string> formulas,
            ICollection<string>? sheets = null, string? book = null, string? home = null)
        {
            // Duplicates are dropped before the request, because the reply is matched to the
            // formulas by position.
            var list = formulas.Distinct(StringComparer.Ordinal).ToArray();
            if (list.Length == 0)
            {
                return new Dictionary<string, Answer>(StringComparer.Ordinal);
            }
            string request = JsonSerializer.Serialize(new
            {
                op = "formula_refs",
                formulas = list,
                sheets = sheets ?? Array.Empty<string>(),
                book = book ?? "",
                home = home ?? "",
            });
            string raw = NativeCore.QueryStateless(request);
            var reply = JsonSerializer.Deserialize<Reply>(raw);
            // A reply of the wrong length cannot be paired by index, so it is rejected as a whole
            // rather than partly mapped.
            if (reply == null || !reply.Ok || reply.Answers.Count != list.Length)
            {
                throw new InvalidOperationException(
                    "Formula references could not be read: " + (reply?.Error ?? "invalid engine reply"));
            }
            var result = new Dictionary<string, Answer>(StringComparer.Ordinal);
            for (int i = 0; i < list.Length; i++)
            {
                // The i-th answer belongs to the i-th distinct formula; the engine must keep the
                // order of the request.
                result.Add(list[i], reply.Answers[i]);
            }
            return result;
        }

        /// <summary>Batch with a per-thread memo for the life of a <c>using</c>: a sweep that asks a
        /// batch-resolved question of every cell in many sheets pays a batch per sheet. Any other
        /// sheet set or book falls through unmemoized.</summary>
        internal static Scope Prime(IEnumerable<string> formulas,
            ICollection<string>? sheets = null, string? book = null) =>
            new(formulas, sheets, book);

        /// <summary>
        /// Scopes nest per thread: each one saves the scope it replaced and puts it back on
        /// Dispose, so they must be disposed innermost first.
        /// </summary>
        internal sealed class Scope : IDisposable
        {
            private readonly Scope? _previous;
            internal readonly Dictionary<string, Answer> Answers;
            internal readonly ICollection<string>? Sheets;
            internal readonly string? Book;

            internal Scope(IEnumerable<string> formulas, ICollection<string>? sheets, string? book)
            {
                Sheets = sheets;
                Book = book;
                Answers = Batch(formulas, sheets, book);
                _previous = _scope;
                _scope = this;
            }

            public void Dispose() => _scope = _previous;
        }

        [ThreadStatic]
        private static Scope? _scope;

        /// <summary>One formula string's answer: the memo when the innermost Prime scope's set matches,
        /// else one single-formula batch. A formula the memo lacks is resolved and added to it.</summary>
        internal static Answer Read(string formula, ICollection<string>? sheets = null, string? book = null)
        {
            var cache = _scope;
            // Sheet sets are matched by reference identity, not content, so the caller must pass
            // the same collection instance it passed to Prime for the memo to apply.
            if (cache != null && (sheets == null || ReferenceEquals(sheets, cache.Sheets)) &&
                (book == null || Equal(book, cache.Book)))
            {
                if (!cache.Answers.TryGetValue(formula, out var hit))
                {
                    // A miss costs one single-formula batch under the scope's own sheet set and
                    // book, and the answer stays memoized for the rest of the scope.
                    cache.Answers.Add(formula, hit = Batch(new[] { formula }, cache.Sheets, cache.Book)[formula]);
                }
                return hit;
            }
            return Batch(new[] { formula }, sheets, book)[formula];
        }

        /// <summary>True when the formula carries the given error token; throws when the
        /// formula could not be read.</summary>
        internal static bool HasErrorToken(string refersTo, string token = "#REF!")
        {
            var answer = Read(refersTo);
            if (!answer.Ok)
            {
                throw new InvalidOperationException(answer.Reason ?? "Formula references unavailable");
            }
            return answer.Refs.Any(r => Equal(r.Error, token));
        }

        /// <summary>True when the formula names another workbook, carries an error reference
        /// booked to a workbook, or could not be parsed - the safe side of a deletion scan.
        /// <paramref name="localSheets"/> and <paramref name="ownBook"/>, when given, let the
        /// engine resolve spellings that name this workbook itself.</summary>
        internal static bool HasExternalBook(string refersTo,
            ICollection<string>? localSheets = null, string? ownBook = null)
        {
            var answer = Read(refersTo, localSheets, ownBook);
            if (!answer.Ok)
            {
                return true;
            }
            return answer.Refs.Any(r => r.Kind == "external" ||
                r.Kind == "error" && r.Book != null);
        }

        /// <summary>True when the formula carries the token and every occurrence of it sits in
        /// a reference's sheet part.</summary>
        internal static bool IsRebuildable(string refersTo, string token = "#REF!")
        {
            // Read does not throw on a refusal; Ok is checked in the result, so an unreadable
            // formula is never rebuildable.
            var answer = Read(refersTo);
            var occurrences = answer.Refs.Where(r => Equal(r.Error, token)).ToList();
            return answer.Ok && occurrences.Count > 0 &&
                occurrences.All(r => r.ErrorPosition == "sheet");
        }

        /// <summary>The formula with every occurrence of the token replaced by <c>sheetName + "!"</c>,
        /// right to left so the earlier spans stay valid. Throws when unreadable.</summary>
        internal static string SubstituteSheet(string refersTo, string sheetName, string token = "#REF!")
        {
            var answer = Read(refersTo);
            if (!answer.Ok)
            {
                throw new InvalidOperationException(answer.Reason);
            }
            var builder = new StringBuilder(refersTo);
            // Spans are offsets into the original text; editing from the rightmost span backwards
            // keeps the spans on the left valid after lengths change.
            foreach (var r in answer.Refs.Where(r => Equal(r.Error, token)).OrderByDescending(r => r.Span[0]))
            {
                // Each span covers only the error token, which is replaced by the sheet name and
                // "!".
                builder.Remove(r.Span[0], r.Span[1] - r.Span[0]);
                builder.Insert(r.Span[0], sheetName + "!");
            }
            return builder.ToString();
        }

        internal static bool Deletes(string refersTo)
        {
            return HasErrorToken(refersTo, "#REF!");
        }

        internal static bool Journals(string refersTo)
        {
            return IsRebuildable(refersTo, "#REF!");
        }
    }
}
