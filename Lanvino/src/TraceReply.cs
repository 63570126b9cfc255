using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{

  // The engine's answer to a trace request, decoded.
  // Every field is held as the engine wrote it.
  internal sealed class TraceReply
  {
    internal bool Ok;
    internal string Why;
    internal Node Root;
    internal List<Node> Children = new List<Node>();
    internal List<StructRow> Structure = new List<StructRow>();
    internal List<string> Unread = new List<string>();

    internal static Answer<TraceReply> Read(string json) =>
      ReplyRead.Parse("trace", json, r =>
      {
        var reply = new TraceReply { Ok = ReplyRead.Ok(r, out var why), Why = why };
        if (!reply.Ok) return reply;
        if (ReplyRead.NullObj(r, "root") is { } root) reply.Root = Node.Of(root, "root");
        // A row that fails to read is added to Unread as null, then dropped, so the lists hold
        // only readable rows.
        reply.Children = Readable(ReplyRead.Each(r, "children", "", Node.Of, reply.Unread));
        reply.Structure = Readable(ReplyRead.OptEach(r, "structure", "", (JsonElement s, string at) =>
          StructRow.Of(s, at, reply.Unread), reply.Unread));
        return reply;
      });

    // A row that could not be read is left out; it is already counted in Unread.
    static List<T> Readable<T>(List<T> items) where T : class
    {
      var kept = new List<T>(items.Count);
      foreach (var item in items) if (item is not null) kept.Add(item);
      return kept;
    }

    // The dependency a click in the formula bar is read as: one whose span in the engine's source text covers it.
    // Descends to the deepest enclosing row: the rule is the same at every level, and two rows can name the same source text once a leading operator has been stripped.
    internal static (string Sheet, int Row, int Col, int Start, int End, string Book)? SpanTarget(IReadOnlyList<StructRow> rows, int index)
    {
      // Searches depth-first and in order: the first row whose half-open span [start, end) covers
      // the index wins, unless a descendant is deeper. Spans are in engine source positions, not
      // box positions.
      foreach (var row in rows)
      {
        if (SpanTarget(row.Children, index) is { } deeper) return deeper;
        if (row.Span is { } span && index >= span[0] && index < span[1])
        {
          int s = span[0], t = span[1];
          // A span with no usable reference, such as a zero row or column or a blank sheet, does
          // not match; the search goes on to the next row.
          if ((row.Node ?? row.Refs.FirstOrDefault()) is { } node)
          {
            // For a range, the reference points at its top-left cell.
            int row0 = node.Extent is { } e ? e[0] : node.Row;
            int col0 = node.Extent is { } c ? c[1] : node.Col;
            if (row0 > 0 && col0 > 0 && node.Sheet.Length > 0) return (node.Sheet, row0, col0, s, t, node.Book);
          }
        }
      }
      return null;
    }

    internal sealed class Node
    {
      internal string Kind = "", Address = "", Sheet = "";
      internal string Label, Value, Formula;
      internal int Row, Col;
      internal int[] Extent;
      internal string Book;
      internal bool Expandable;

      internal static Node Of(JsonElement n, string at) => new Node
      {
        Kind = ReplyRead.Str(n, "kind", at),
        Address = ReplyRead.Str(n, "address", at),
        Sheet = ReplyRead.Str(n, "sheet", at),
        Row = ReplyRead.Int(n, "row", at),
        Col = ReplyRead.Int(n, "col", at),
        Label = ReplyRead.NullStr(n, "label", at),
        Value = ReplyRead.NullStr(n, "value", at),
        Formula = ReplyRead.NullStr(n, "formula", at),
        // An absent extent marks a cell node.
        Extent = ReplyRead.OptInts(n, "extent", at, 4),
        Book = ReplyRead.OptStr(n, "book", at),
        Expandable = ReplyRead.Bool(n, "expandable", at)
      };
    }

    internal sealed class StructRow
    {
      internal string Kind = "", Text = "", Token = "";
      internal Node Node;
      internal List<Node> Refs = new List<Node>();
      internal bool Dynamic;
      internal int[] SourceSpan;
      /// <summary>
      /// SourceSpan locates the row's text within the traced cell's formula, for the formula box;
      /// Span is where the click lookup in SpanTarget is matched.
      /// </summary>
      internal int[] Span;
      internal string EvalSheet;
      internal string Display;
      internal List<StructRow> Children = new List<StructRow>();

      internal static StructRow Of(JsonElement s, string at, List<string> unread) => new StructRow
      {
        Kind = ReplyRead.Str(s, "kind", at),
        Text = ReplyRead.Str(s, "text", at),
        Token = ReplyRead.Str(s, "token", at),
        Node = ReplyRead.OptObj(s, "node", at) is { } node ? Node.Of(node, at + ".node") : null,
        Refs = Readable(ReplyRead.OptEach(s, "refs", at, Node.Of, unread)),
        Dynamic = ReplyRead.Flag(s, "dynamic", at),
        SourceSpan = ReplyRead.OptInts(s, "source_span", at, 2),
        Span = ReplyRead.OptInts(s, "span", at, 2),
        EvalSheet = ReplyRead.OptStr(s, "eval_sheet", at),
        Display = ReplyRead.OptObj(s, "display_hint", at) is { } hint
          ? ReplyRead.Str(hint, "display", at + ".display_hint") : null,
        Children = Readable(ReplyRead.Each(s, "children", at, (c, childAt) => Of(c, childAt, unread), unread))
      };
    }
  }
}
