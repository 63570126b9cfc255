using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Lanvino;

/// <summary>
/// How the Add-in reads a reply the engine wrote. Every field is named by
/// path, so a reply that is shaped wrongly says WHERE it went wrong, and
/// requiredness is a constructor argument instead of an expectation.
/// </summary>
internal static partial class ReplyRead
{
    /// <summary>
    /// A reply can be a deep tree: deeper than the default would be a rejected
    /// reply, so the allowed depth is raised.
    /// </summary>
    internal static readonly JsonDocumentOptions Options = new() { MaxDepth = 4096 };

    /// <summary>The fields read while a golden is being generated (null outside
    /// a golden run): which paths a parser names, whether each field had to be
    /// there, and whether it was there.</summary>
    [ThreadStatic] internal static List<(string path, bool required, bool present)> Seen;

    /// <summary>A reply, or why it could not be read.</summary>
    internal static Answer<T> Parse<T>(string op, string json, Func<JsonElement, T> build)
    {
        // A null string would make JsonDocument.Parse throw ArgumentNullException, which is not
        // caught below, so null is turned into an Unread here first.
        if (json == null)
            return Answer<T>.Unread("the engine's " + op + " reply is null");
        JsonDocument document;
        try
        {
            // Only JsonException is caught; a reply nested deeper than Options.MaxDepth also
            // surfaces as a JsonException and so becomes an Unread, not a crash.
            document = JsonDocument.Parse(json, Options);
        }
        catch (JsonException ex)
        {
            return Answer<T>.Unread("the engine's " + op + " reply is not JSON (" + ex.Message + ")");
        }

        // The document owns pooled buffers and every JsonElement from it dies with it, so build
        // must copy out what it keeps before this returns.
        using (document)
            return Parse(op, document.RootElement, build);
    }

    /// <summary>Build over a reply element; a <see cref="Shape"/> (a mislabelled answer, a missing field) is an Unread naming the field.</summary>
    internal static Answer<T> Parse<T>(string op, JsonElement root, Func<JsonElement, T> build) =>
        ParseAs("the engine's " + op + " reply", root, build);

    /// <summary>Like <see cref="Parse"/> but says what was being read by its own name.</summary>
    internal static Answer<T> ParseAs<T>(string subject, JsonElement root, Func<JsonElement, T> build)
    {
        try
        {
            // A root that is an array, string or number is refused here, so build can assume an
            // object and any failure names the reply as a whole.
            if (root.ValueKind != JsonValueKind.Object)
                throw new Shape("the reply is " + Kind(root) + ", not an object");
            return Answer<T>.Of(build(root));
        }
        catch (Shape ex)
        {
            // Only Shape becomes an Unread; any other exception from build propagates, so a parser
            // bug is not disguised as a malformed reply.
            return Answer<T>.Unread(subject + " could not be read: " + ex.Message);
        }
    }

    /// <summary>The envelope convention, named once: "ok": true is the only
    /// disposition the Add-in recognises as success. Any other reply returns
    /// false with the engine's reason, if one was given.</summary>
    internal static bool Ok(JsonElement root, out string why)
    {
        why = null;
        // A missing "ok", or one that is not true or false, throws Shape rather than reading as
        // failure, so only a well-formed envelope reaches the reason lookup.
        if (Bool(root, "ok", ""))
            return true;
        // "error" wins over "reason" when both are present; why stays null when neither is, and a
        // non-string in either throws Shape.
        why = OptStr(root, "error", "") ?? OptStr(root, "reason", "");
        return false;
    }

    // ---- required fields: absence is an error, never a default ----

    internal static string Str(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind == JsonValueKind.String ? v.GetString() : throw Wrong(path, v, "a string");
    }

    /// <summary>Required and may be null: collapsing null into "absent" would
    /// strip the field from the round trip. Absence still throws.</summary>
    internal static string NullStr(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Null => null,
            _ => throw Wrong(path, v, "a string or null"),
        };
    }

    /// <summary>
    /// Absent reads as null, but an explicit JSON null throws; use OptNullStr where the engine may
    /// send null.
    /// </summary>
    internal static string OptStr(JsonElement o, string key, string at)
    {
        return Find(o, key, at, false, out var v, out var path)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() : throw Wrong(path, v, "a string")
            : null;
    }

    /// <summary>Absent, or null on the wire meaning "unset": both read as
    /// null.</summary>
    internal static string OptNullStr(JsonElement o, string key, string at)
    {
        // Find runs before the switch, so a non-object parent still throws even though the field
        // itself is optional.
        return Find(o, key, at, false, out var v, out var path)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Null => null,
                _ => throw Wrong(path, v, "a string or null"),
            }
            : null;
    }

    internal static int Int(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        // TryGetInt32 refuses fractions and values outside int range, so 2.5 or 3000000000 throws
        // instead of being truncated or wrapped.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : throw Wrong(path, v, "a whole number");
    }

    internal static int? OptInt(JsonElement o, string key, string at)
    {
        return Find(o, key, at, false, out var v, out var path)
            ? v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
                ? n
                : throw Wrong(path, v, "a whole number")
            : null;
    }

    /// <summary>
    /// Same rule as Int but over the long range: 3000000000 reads, 1.0e3 does not.
    /// </summary>
    internal static long Long(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n
            : throw Wrong(path, v, "a whole number");
    }

    internal static double Double(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        // Any JSON number passes, fractional or whole; a number string such as "3" is refused.
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : throw Wrong(path, v, "a number");
    }

    /// <summary>Required, kind unchecked: the value may legitimately be a
    /// string, a number, an array or an object. Absence still throws.</summary>
    internal static JsonElement Any(JsonElement o, string key, string at)
    {
        // Need sets both the return value and v to the same element; v is used so the path is not
        // needed.
        Need(o, key, at, out var v, out _);
        return v;
    }

    internal static bool Bool(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Wrong(path, v, "true or false"),
        };
    }

    /// <summary>Optional and defaults to false, for flags the engine emits only
    /// when set: absence is the common case, not an error.</summary>
    internal static bool Flag(JsonElement o, string key, string at)
    {
        // An explicit null is refused like any other non-boolean; only true, false or absence are
        // accepted.
        return Find(o, key, at, false, out var v, out var path)
            ? v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw Wrong(path, v, "true or false"),
            }
            : false;
    }

    internal static JsonElement Obj(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind == JsonValueKind.Object ? v : throw Wrong(path, v, "an object");
    }

    /// <summary>Required, and may be null: an unset reference is a key that is
    /// PRESENT and null, which is not the same thing as an absent key.</summary>
    internal static JsonElement? NullObj(JsonElement o, string key, string at)
    {
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind switch
        {
            JsonValueKind.Object => v,
            JsonValueKind.Null => null,
            _ => throw Wrong(path, v, "an object or null"),
        };
    }

    internal static JsonElement? OptObj(JsonElement o, string key, string at)
    {
        return Find(o, key, at, false, out var v, out var path)
            ? v.ValueKind == JsonValueKind.Object ? v : throw Wrong(path, v, "an object")
            : null;
    }

    // ---- arrays: a bad element is an Unread for that element, not a dead reply ----

    /// <summary>Yields each element with its path, so a caller can read the
    /// whole array and keep the good elements when some are malformed.</summary>
    internal static IEnumerable<(JsonElement item, string at)> Arr(JsonElement o, string key, string at)
    {
        // Items is built eagerly, so the kind check and the path of every element are fixed before
        // the caller starts enumerating.
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind == JsonValueKind.Array ? Items(v, path) : throw Wrong(path, v, "a list");
    }

    internal static IEnumerable<(JsonElement item, string at)> OptArr(JsonElement o, string key, string at)
    {
        // An absent list reads as empty, but a present null is refused as "null, not a list".
        return Find(o, key, at, false, out var v, out var path)
            ? v.ValueKind == JsonValueKind.Array ? Items(v, path) : throw Wrong(path, v, "a list")
            : Array.Empty<(JsonElement, string)>();
    }

    /// <summary>Reads every element of a list that must be present.</summary>
    internal static List<T> Each<T>(JsonElement o, string key, string at, Func<JsonElement, string, T> read, List<string> unread) where T : class =>
        EachOf(Arr(o, key, at), read, unread);

    /// <summary>As <see cref="Each"/>, but an absent list reads as empty.</summary>
    internal static List<T> OptEach<T>(JsonElement o, string key, string at, Func<JsonElement, string, T> read, List<string> unread) where T : class =>
        EachOf(OptArr(o, key, at), read, unread);

    /// <summary>A required list of strings, with a malformed element dropped as
    /// a per-item Unread rather than surviving as a null which the caller then
    /// assumes was validated.</summary>
    internal static List<string> EachString(JsonElement o, string key, string at, List<string> unread) =>
        Present(EachOf(Arr(o, key, at), StringItem, unread));

    /// <summary>An optional list of strings, as <see cref="EachString"/>.</summary>
    internal static List<string> OptEachString(JsonElement o, string key, string at, List<string> unread) =>
        Present(EachOf(OptArr(o, key, at), StringItem, unread));

    /// <summary>One element, or an Unread recorded against the list it broke a
    /// piece of: a <see cref="Shape"/> from a mislabelled element drops the
    /// element and reports the reason, because a malformed element MUST NOT end
    /// the list. Other exceptions are not swallowed.</summary>
    internal static T Item<T>(Func<T> read, List<string> unread) where T : class
    {
        // The read delegate is run here rather than in EachOf so callers reading one element by
        // hand get the same per-element recovery.
        try
        {
            return read();
        }
        catch (Shape ex)
        {
            unread.Add(ex.Message);
            // A dropped element leaves a null in the list to keep positions aligned with the
            // reply; the message carries the element's own path, e.g. "items[2].name is missing".
            return null;
        }
    }

    private static List<T> EachOf<T>(IEnumerable<(JsonElement item, string at)> items, Func<JsonElement, string, T> read, List<string> unread) where T : class
    {
        var list = new List<T>();
        // Every element is attempted, so three bad elements in ten give seven values, three nulls
        // and three messages.
        foreach (var (item, at) in items)
            list.Add(Item(() => read(item, at), unread));
        return list;
    }

    private static string StringItem(JsonElement item, string at) =>
        item.ValueKind == JsonValueKind.String ? item.GetString() : throw Wrong(at, item, "a string");

    /// <summary>The real names only: a null element was dropped as a per-item Unread already, so a caller that treats null as "all" must not see one.</summary>
    private static List<string> Present(List<string> items)
    {
        // Capacity is the input count, which is the upper bound once nulls are removed.
        var list = new List<string>(items.Count);
        foreach (var item in items)
            if (item != null)
                list.Add(item);
        return list;
    }

    /// <summary>
    /// Unlike EachString, one bad element here throws and fails the whole read.
    /// </summary>
    internal static List<string> Strings(JsonElement o, string key, string at) =>
        StringsOf(Arr(o, key, at));

    internal static List<string> OptStrings(JsonElement o, string key, string at) =>
        StringsOf(OptArr(o, key, at));

    // ---- fixed-count int lists: [x, y, width, height] and the like ----

    internal static int[] OptInts(JsonElement o, string key, string at, int count) =>
        Find(o, key, at, false, out var v, out var path) ? IntsOf(v, path, count) : null;

    /// <summary>Optional, and may be explicitly null: a key that is PRESENT and
    /// null means "unset"; both it and an absent key read as null.</summary>
    internal static int[] OptNullInts(JsonElement o, string key, string at, int count) =>
        Find(o, key, at, false, out var v, out var path) ? v.ValueKind == JsonValueKind.Null ? null : IntsOf(v, path, count) : null;

    /// <summary>Required, and may be null: an unset value is a key that is
    /// PRESENT and null, and an absent key still throws.</summary>
    internal static int[] NullInts(JsonElement o, string key, string at, int count)
    {
        var v = Need(o, key, at, out _, out var path);
        return v.ValueKind == JsonValueKind.Null ? null : IntsOf(v, path, count);
    }

    internal static int[] Ints(JsonElement o, string key, string at, int count)
    {
        var v = Need(o, key, at, out _, out var path);
        return IntsOf(v, path, count);
    }

    /// <summary>A required string from a known vocabulary: an unknown label is
    /// an Unread, not a silent drop.</summary>
    internal static string OneOf(JsonElement o, string key, string at, params string[] allowed)
    {
        // Matching is ordinal and case-sensitive, so "Row" is not "row".
        var value = Str(o, key, at);
        if (Array.IndexOf(allowed, value) < 0)
            throw new Shape((at.Length == 0 ? key : at + "." + key) + " is \"" + value + "\", not one of " + string.Join(", ", allowed));
        return value;
    }

    /// <summary>An optional one of a known vocabulary (absent stays absent; a
    /// label that is PRESENT but unrecognised is an Unread, never a default).</summary>
    internal static string OptOneOf(JsonElement o, string key, string at, params string[] allowed)
    {
        var value = OptStr(o, key, at);
        // The null check keeps absence as null; only a present string outside the vocabulary
        // throws.
        if (value != null && Array.IndexOf(allowed, value) < 0)
            throw new Shape((at.Length == 0 ? key : at + "." + key) + " is \"" + value + "\", not one of " + string.Join(", ", allowed));
        return value;
    }

    internal static int[] IntsOf(JsonElement v, string at, int count)
    {
        // Length must match exactly: with count 4, both [1, 2, 3] and [1, 2, 3, 4, 5] are refused
        // as a whole.
        if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() != count)
            throw Wrong(at, v, "a list of " + count + " whole numbers");
        var ints = new int[count];
        for (var i = 0; i < count; i++)
            ints[i] = v[i].ValueKind == JsonValueKind.Number && v[i].TryGetInt32(out var n)
                ? n
                : throw Wrong($"{at}[{i}]", v[i], "a whole number");
        return ints;
    }

    // ---- the walk: every field read here passes through these ----

    private static JsonElement Need(JsonElement o, string key, string at, out JsonElement v, out string path)
    {
        // Find records the lookup as required before absence throws, so a golden run logs missing
        // required fields too.
        if (!Find(o, key, at, true, out v, out path))
            throw new Shape(path + " is missing");
        return v;
    }

    /// <returns>true if the key is present; false if absent and not required.</returns>
    private static bool Find(JsonElement o, string key, string at, bool required, out JsonElement v, out string path)
    {
        // A top-level key has no leading dot: key "ok" at "" gives "ok", at "a[0]" gives
        // "a[0].ok".
        path = at.Length == 0 ? key : at + "." + key;
        // The parent is checked before every lookup because TryGetProperty throws
        // InvalidOperationException on a non-object, which would escape as a crash instead of an
        // Unread.
        if (o.ValueKind != JsonValueKind.Object)
            throw new Shape((at.Length == 0 ? "the reply" : at) + " is " + Kind(o) + ", not an object");
        var found = o.TryGetProperty(key, out v);
        // Recorded only while a golden run has set Seen; being thread-static, a run on one thread
        // does not see lookups from another.
        Seen?.Add((path, required, found));
        return found;
    }

    private static IEnumerable<(JsonElement item, string at)> Items(JsonElement arr, string path)
    {
        var list = new List<(JsonElement, string)>(arr.GetArrayLength());
        var i = 0;
        foreach (var item in arr.EnumerateArray())
            list.Add((item, $"{path}[{i++}]"));
        return list;
    }

    private static List<string> StringsOf(IEnumerable<(JsonElement item, string at)> items)
    {
        var list = new List<string>();
        foreach (var (v, at) in items)
            list.Add(v.ValueKind == JsonValueKind.String ? v.GetString() : throw Wrong(at, v, "a string"));
        return list;
    }

    private static Shape Wrong(string path, JsonElement v, string want) =>
        new(path + " is " + Kind(v) + ", not " + want);

    /// <summary>An Unread against a field the caller already read: the bad
    /// shape reported is the field's, the path its original one.</summary>
    internal static Exception Broken(string key, string at, JsonElement v, string want) =>
        Wrong(at.Length == 0 ? key : at + "." + key, v, want);

    /// <summary>As <see cref="Broken"/> for a field the caller already
    /// classified, with the caller's own description of what it got.</summary>
    internal static Exception Broken(string key, string at, string got, string want) =>
        new Shape((at.Length == 0 ? key : at + "." + key) + " is " + got + ", not " + want);

    /// <summary>
    /// Undefined, the kind of a default JsonElement, reads as "nothing".
    /// </summary>
    private static string Kind(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Null => "null",
        JsonValueKind.String => "a string",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "true or false",
        JsonValueKind.Array => "a list",
        JsonValueKind.Object => "an object",
        _ => "nothing",
    };

    /// <summary>An element path with the text inside each pair of brackets
    /// erased, so every element of a list shares one path.</summary>
    internal static string Golden(string path)
    {
        // Each '[' is copied and everything after it up to the next ']' skipped, so
        // "rows[12].cells[3]" becomes "rows[].cells[]"; an unclosed '[' drops the rest of the
        // path.
        var one = new StringBuilder(path.Length);
        for (var i = 0; i < path.Length; i++)
        {
            one.Append(path[i]);
            if (path[i] == '[')
                while (i + 1 < path.Length && path[i + 1] != ']')
                    i++;
        }

        return one.ToString();
    }

    /// <summary>A reply that is shaped but not as promised (a wrong kind, a missing field). Internal: every parser's errors are named by path.</summary>
    private sealed class Shape : Exception
    {
        /// <summary>
        /// Private, so no code outside this class can throw or catch it; a parser signals shape
        /// errors only through Broken and the readers here.
        /// </summary>
        internal Shape(string why) : base(why) { }
    }
}
