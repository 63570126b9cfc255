/*
 * Overloads of the ReplyRead reads that take only an element and a key. Each forwards both
 * unchanged to the three-argument read of the same name, with an empty string as the third
 * argument, so each read keeps a single implementation.
 */
using System.Text.Json;

namespace Lanvino;

// The reads that name no path: a faulty field is named by its key alone.
internal static partial class ReplyRead
{
    /// <summary>
    /// Each line below returns whatever its three-argument form returns, and passes on any
    /// exception it throws.
    /// </summary>
    internal static string Str(JsonElement o, string key) => Str(o, key, "");
    internal static string OptStr(JsonElement o, string key) => OptStr(o, key, "");
    internal static int Int(JsonElement o, string key) => Int(o, key, "");
    internal static int? OptInt(JsonElement o, string key) => OptInt(o, key, "");
    internal static long Long(JsonElement o, string key) => Long(o, key, "");
    internal static double Double(JsonElement o, string key) => Double(o, key, "");
    internal static JsonElement Any(JsonElement o, string key) => Any(o, key, "");
    internal static bool Bool(JsonElement o, string key) => Bool(o, key, "");
    internal static bool Flag(JsonElement o, string key) => Flag(o, key, "");
    internal static JsonElement? NullObj(JsonElement o, string key) => NullObj(o, key, "");
    internal static JsonElement? OptObj(JsonElement o, string key) => OptObj(o, key, "");
}
