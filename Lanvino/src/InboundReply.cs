/*
 * Turns a "sheet_inbound" reply, given as JSON text or an already parsed element, into typed
 * values: InboundReply holds the counts and lists, while InboundSheet, InboundBook and InboundName
 * each read one array entry at the path label they are handed. The sheets, unchecked and names
 * arrays are each read alongside their own unread list, and UnreadItems joins those three lists in
 * that order, tagged by part. On a refusal only Ok and Why are filled in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Range = Microsoft.Office.Interop.Excel.Range;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace Lanvino;

/// The module's own account of a read, as a typed value.
internal sealed class InboundReply
{
    /// <summary>
    /// Set from ReplyRead.Ok in Build; when false, every later field keeps its initial value: empty
    /// lists and zero counts.
    /// </summary>
    internal bool Ok;

    /// The message on a refusal.
    internal string Why;

    internal bool Held;
    internal int Cells;
    internal int UncheckedCells;
    internal int NamesUnresolved;

    internal List<InboundSheet> Sheets = new();
    internal List<InboundSheet> Unchecked = new();
    internal List<InboundName> Names = new();
    internal List<string> SheetsUnread = [];
    internal List<string> UncheckedUnread = [];
    internal List<string> NamesUnread = [];
    internal List<InboundBook> OtherBooks = new();
    internal List<string> OtherBooksUnread = [];

    internal string OtherBooksNote;

    /// Every unread entry, tagged with the part it came from.
    internal IEnumerable<(InboundPart Part, string Word)> UnreadItems =>
        SheetsUnread.Select(w => (InboundPart.Sheets, w))
            .Concat(UncheckedUnread.Select(w => (InboundPart.Unchecked, w)))
            .Concat(NamesUnread.Select(w => (InboundPart.Names, w)));

    /// The label-only projection of `UnreadItems`.
    internal List<string> Unread => [.. UnreadItems.Select(u => u.Word)];

    /// <summary>
    /// Both overloads pass the same "sheet_inbound" label and the same Build, so text and a parsed
    /// element are read alike.
    /// </summary>
    internal static Answer<InboundReply> Read(string json) =>
        ReplyRead.Parse("sheet_inbound", json, Build);

    internal static Answer<InboundReply> Read(JsonElement root) =>
        ReplyRead.Parse("sheet_inbound", root, Build);

    static InboundReply Build(JsonElement r)
    {
        // Why is taken before the Ok check, so a refusal still carries its message while the rest
        // of the reply stays at its defaults.
        InboundReply reply = new() { Ok = ReplyRead.Ok(r, out var why), Why = why };
        if (!reply.Ok) return reply;

        // These fields are read only after the Ok check has passed.
        reply.Held = ReplyRead.Bool(r, "held", "");
        reply.Cells = ReplyRead.Int(r, "cells", "");
        reply.UncheckedCells = ReplyRead.Int(r, "unchecked_cells", "");
        reply.NamesUnresolved = ReplyRead.Int(r, "names_unresolved", "");
        reply.Sheets = ReplyRead.Each(r, "sheets", "", InboundSheet.Read, reply.SheetsUnread);
        reply.Unchecked = ReplyRead.Each(r, "unchecked", "", InboundSheet.Read, reply.UncheckedUnread);
        reply.Names = ReplyRead.Each(r, "names", "", InboundName.Read, reply.NamesUnread);
        // Other books use the optional readers, so a reply without them still reads; their unread
        // list is kept apart and is not part of UnreadItems or Unread.
        reply.OtherBooks = ReplyRead.OptEach(r, "other_books", "", InboundBook.Read, reply.OtherBooksUnread);
        reply.OtherBooksNote = ReplyRead.OptStr(r, "other_books_note", "");
        return reply;
    }
}

/// One work section: the sheet name and the cell ranges to inspect.
internal sealed class InboundSheet
{
    internal InboundSheet(string sheet, List<(int, int, int, int)> rects)
    {
        Sheet = sheet;
        Rects = rects;
    }

    internal string Sheet { get; }
    internal List<(int R1, int C1, int R2, int C2)> Rects { get; }

    internal static InboundSheet Read(JsonElement s, string at)
    {
        var rects = new List<(int, int, int, int)>();
        foreach (var (elem, ea) in ReplyRead.Arr(s, "rects", at))
        {
            // Each rect entry is read as four integers and kept in order as R1, C1, R2, C2, so an
            // entry of [2, 1, 10, 4] becomes (2, 1, 10, 4).
            var d = ReplyRead.IntsOf(elem, ea, 4);
            rects.Add((d[0], d[1], d[2], d[3]));
        }
        // The sheet name is read after the rects, so both must be present in the entry.
        return new(ReplyRead.Str(s, "sheet", at), rects);
    }
}

/// A sibling workbook's work, grouped like the sheets.
internal sealed class InboundBook
{
    internal InboundBook(string book, string workbook, List<InboundSheet> sheets, int cells, List<InboundSheet> unchecked_, int uncheckedCells)
    {
        Book = book;
        Workbook = workbook;
        Sheets = sheets;
        Cells = cells;
        Unchecked = unchecked_;
        UncheckedCells = uncheckedCells;
    }

    internal string Book { get; }
    internal string Workbook { get; }
    internal List<InboundSheet> Sheets { get; }
    internal int Cells { get; }
    internal List<InboundSheet> Unchecked { get; }
    internal int UncheckedCells { get; }

    /// <summary>
    /// Sheets and cells are required here, while unchecked and unchecked_cells are optional; a
    /// missing unchecked_cells reads as 0.
    /// </summary>
    internal static InboundBook Read(JsonElement b, string at) =>
        new(
            ReplyRead.Str(b, "book", at),
            ReplyRead.Str(b, "workbook", at),
            ReplyRead.Arr(b, "sheets", at).Select(x => InboundSheet.Read(x.Item1, x.Item2)).ToList(),
            ReplyRead.Int(b, "cells", at),
            ReplyRead.OptArr(b, "unchecked", at).Select(x => InboundSheet.Read(x.Item1, x.Item2)).ToList(),
            ReplyRead.OptInt(b, "unchecked_cells", at) ?? 0
        );
}

/// One defined name the ask reads.
internal sealed class InboundName
{
    internal InboundName(string name, string scope, string refersTo)
    {
        Name = name;
        Scope = scope;
        RefersTo = refersTo;
    }

    internal string Name { get; }
    internal string Scope { get; }
    internal string RefersTo { get; }

    /// <summary>
    /// Only the scope is optional; name and refers_to are required.
    /// </summary>
    internal static InboundName Read(JsonElement n, string at) =>
        new(ReplyRead.Str(n, "name", at), ReplyRead.OptStr(n, "scope", at), ReplyRead.Str(n, "refers_to", at));
}
