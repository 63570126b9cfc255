using System.Collections.Generic;

namespace Lanvino;

/// <summary>
/// Reading certify_eval's answers. Rows are read independently: a row whose
/// structure cannot be read is recorded in Unread and left null among the results,
/// so its siblings keep their certificates.
/// </summary>
internal sealed class CertifyReply
{
    internal bool Ok;
    internal string? Why;

    internal static Answer<CertifyReply> Read(string json) => ReplyRead.Parse("certify_eval", json, Build);

    /// <summary>A reply already parsed.</summary>
    internal static Answer<CertifyReply> Read(System.Text.Json.JsonElement root) => ReplyRead.Parse("certify_eval", root, Build);

    private static CertifyReply Build(System.Text.Json.JsonElement r)
    {
        var reply = new CertifyReply { Ok = ReplyRead.Ok(r, out var why), Why = why };
        // A refused reply leaves Results empty, so a caller must check Ok before reading rows by
        // position.
        if (!reply.Ok) return reply; // a reply-level refusal: no results to shape
        // Unread collects the location of each row that failed to parse, while that row stays null
        // in its place.
        reply.Results = ReplyRead.Each(r, "results", "", Certified.Read, reply.Unread);
        return reply;
    }

    /// Rows whose structure could not be read.
    internal readonly List<string> Unread = new();
    /// The results, by position with the request; null where a row would not parse.
    internal List<Certified> Results = new();
}

/// <summary>
/// One certified result or refusal, with the workbooks it reads.
/// </summary>
internal sealed class Certified
{
    internal Certified(bool ok, string? expr, string? reason, List<(string Name, string? Path)> books)
    { Ok = ok; Expr = expr; Reason = reason; Books = books; }

    internal bool Ok { get; }
    internal string? Expr { get; }
    internal string? Reason { get; }
    internal List<(string Name, string? Path)> Books { get; }

    /// <summary>
    /// Reads one result: its ok flag, expression, reason, and each book's name
    /// (required) and path (optional).
    /// </summary>
    internal static Certified Read(System.Text.Json.JsonElement c, string at)
    {
        var books = new List<(string, string?)>();
        // A missing books array reads as none; inside one, a book's name is required and its path
        // is optional.
        foreach (var (el, eat) in ReplyRead.OptArr(c, "books", at))
            books.Add((ReplyRead.Str(el, "name", eat), ReplyRead.OptStr(el, "path", eat)));
        return new Certified(ReplyRead.Bool(c, "ok", at),
            ReplyRead.OptStr(c, "expr", at), ReplyRead.OptStr(c, "reason", at), books);
    }
}
