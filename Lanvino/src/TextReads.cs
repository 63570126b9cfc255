/*
 * Sends cell texts to the engine as a "text_reads" request with no workbook and turns the JSON
 * reply into plain arrays. Totals and Numbers both send the same request shape, filling one half
 * and leaving the other empty, then read only their own reply property. MarkTotals collects a
 * grid's distinct texts, asks Totals once, and maps each answer back to every cell holding that
 * text. Ask disposes a refused reply and throws; a good reply goes back to the caller, which
 * disposes it through using.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>Asks the engine to read cell texts: which labels read as totals, and which texts read as numbers.</summary>
internal static class TextReads
{
	internal static bool[] Totals(IReadOnlyList<string> labels)
	{
		// An empty list returns at once, without calling the engine.
		if (labels.Count == 0) return System.Array.Empty<bool>();
		using var r = Ask(new { labels, columns = System.Array.Empty<object>() });
		var t = r.Root.GetProperty("totals");
		// The length comes from the reply, not from labels.Count; MarkTotals reads it by position
		// and relies on one answer per label, in order.
		var n = new bool[t.GetArrayLength()];
		for (var i = 0; i < n.Length; i++) n[i] = t[i].GetBoolean();
		return n;
	}

	internal static NumberRead[][] Numbers(IReadOnlyList<(IReadOnlyList<string> Texts, bool Kindred)> columns, bool scales = false)
	{
		if (columns.Count == 0) return System.Array.Empty<NumberRead[]>();
		// The single scales flag is copied into every column object.
		using var r = Ask(new { labels = System.Array.Empty<string>(), columns = columns.Select(c => new { texts = c.Texts, kindred = c.Kindred, scales }).ToArray() });
		var cols = r.Root.GetProperty("columns");
		var outer = new NumberRead[cols.GetArrayLength()][];
		for (var c = 0; c < outer.Length; c++)
		{
			var cells = cols[c];
			outer[c] = new NumberRead[cells.GetArrayLength()];
			for (var i = 0; i < outer[c].Length; i++)
			{
				var cell = cells[i];
				// A null outcome string becomes "none", which, like any unknown outcome, falls
				// through to NotNumber.
				var o = cell.GetProperty("o").GetString() ?? "none";
				var why = cell.TryGetProperty("why", out var w) ? w.GetString() : null;
				// For example, {"o":"number","v":-3,"dash":true} gives Number with value -3 and
				// LoneDash true; any flag left out reads as false.
				outer[c][i] = o switch
				{
					"number" => new NumberRead(NumberOutcome.Number, cell.GetProperty("v").GetDouble(), cell.TryGetProperty("dash", out var d) && d.GetBoolean(), cell.TryGetProperty("pct", out var p) && p.GetBoolean(), scaled: cell.TryGetProperty("scaled", out var s) && s.GetBoolean()),
					"ambiguous" => new NumberRead(NumberOutcome.Ambiguous, why: why),
					_ => new NumberRead(NumberOutcome.NotNumber),
				};
			}
		}
		return outer;
	}

	/// <summary>Marks the cells whose text reads as a total label.</summary>
	internal static void MarkTotals(CheckGrid g)
	{
		var labels = new List<string>();
		var index = new Dictionary<string, int>();
		for (var r = 0; r < g.Rows; r++)
			for (var c = 0; c < g.Cols; c++)
				if (g.Text[r, c] is { } t && !index.ContainsKey(t)) { index[t] = labels.Count; labels.Add(t); }
		var totals = Totals(labels);
		var m = new bool[g.Rows, g.Cols];
		for (var r = 0; r < g.Rows; r++)
			for (var c = 0; c < g.Cols; c++)
				if (g.Text[r, c] is { } t) m[r, c] = totals[index[t]];
		g.TotalLabel = m;
	}

	private static EngineAsk.Reply Ask(object args)
	{
		var r = EngineAsk.Ask((Workbook)null, "text_reads", args, true);
		if (r.Ok) return r;
		// Why is read before Dispose, since the reply is unusable afterwards.
		var why = r.Why ?? "the engine refused";
		r.Dispose();
		throw new System.InvalidOperationException("The engine could not read the text: " + why);
	}
}
