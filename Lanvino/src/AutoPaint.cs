/*
 * Follows trace settles and paints the selected cell's same-sheet precedents and dependents as two
 * colour layers through Painting, inside silent ActionHistory scopes. OnSettle skips a repeated
 * sequence number, then builds the layers with AddCells from the parsed precedent tree and the
 * dependents JSON. The earlier sheet is cleared when the selection leaves it, when there is
 * nothing to show, or when tracing is switched off. _painted holds the one sheet last painted, and
 * Clear removes colours only while Trace Paint still owns that sheet's paint.
 */
using System.Collections.Generic;
using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

// Trace Paint: after each settled move the selected cell's precedents are painted blue
// and its dependents red on its own sheet, inside a silent history scope so Ctrl+Z
// skips the colours.
internal sealed class AutoPaint : ITraceFollower
{
	internal static void Install() => TraceFollow.Register(TraceWay.AutoPaint, Instance);
	static readonly AutoPaint Instance = new();

	const string Label = "Trace Paint";
	static readonly Dictionary<string, int> Colours = new()
	{
		["precedent"] = Painting.Rgb(189, 215, 238),
		["dependent"] = Painting.Rgb(248, 203, 173),
	};

	/// <summary>
	/// Starts at -1 so the first settle is never skipped, and returns to -1 on switch-off.
	/// </summary>
	int _seenSeq = -1;
	Worksheet? _painted;

	/// <summary>
	/// Reads the setting "trace.precedent" or "trace.dependent", falling back to Colours, and for
	/// any other class to a third default colour.
	/// </summary>
	static int ColorFor(string cls) => Settings.Color("trace." + cls, Colours.TryGetValue(cls, out var c) ? c : Painting.Rgb(255, 235, 156));

	public bool WantsTrace() => true;
	public string? OnSwitchedOn(TraceWay way) => "cymelor: Trace Paint on - the selected cell's precedents blue, its dependents red, as you move. Ctrl+Z skips the colours.";
	public void OnMotion() { }

	public void OnSwitchedOff()
	{
		_seenSeq = -1;
		Clear((Application)ExcelDnaUtil.Application);
	}

	public void OnSettle(TraceFollow.Settled s)
	{
		if (s.Seq == _seenSeq) return;
		_seenSeq = s.Seq;
		var app = (Application)ExcelDnaUtil.Application;
		// An abstained trace, no book, or a row or column of 0 gives no sheet, and any earlier
		// colours are removed.
		var ws = s.Abstain is null && s.Book is not null && s.Row > 0 && s.Col > 0 ? Evaluator.FindSheetIn(s.Book, s.Sheet) : null;
		if (ws is null) { Clear(app); return; }
		var pre = new Painting.Layer(ColorFor("precedent"));
		var dep = new Painting.Layer(ColorFor("dependent"));
		if (s.Show.Precedents && s.Parsed is { } parsed) AddCells(pre, parsed.Root, s.Sheet);
		if (s.Show.Dependents && s.Dependents.Json is { } dj)
		{
			using var doc = JsonDocument.Parse(dj, EngineAsk.TraceDocumentOptions);
			AddCells(dep, doc.RootElement, s.Sheet);
		}
		// With nothing to paint, the old colours are cleared rather than left stale.
		if (pre.Rects.Count + dep.Rects.Count == 0) { Clear(app); return; }
		// On a move to another sheet, the old sheet is cleared first; Clear also resets _painted.
		if (_painted is not null && !XBook.SameSheet(_painted, ws)) Clear(app);
		var held = Painting.FeatureOn(s.Book!, ws);
		// While another feature's paint holds this sheet, nothing is painted or cleared.
		if (held != null && held != TracePainter.Feature)
		{
			TraceFollow.Say($"cymelor: Trace Paint skipped - {held} is painted here", false, TraceFollow.Part.Reason);
			return;
		}
		var record = Painting.PaintRecord.Of(new Dictionary<string, int> { ["precedent"] = pre.Rects.Count, ["dependent"] = dep.Rects.Count }, ColorFor, "cymelor Trace Paint: precedents and dependents of " + s.Address);
		using var tx = ActionHistory.BeginSilent(app, Label);
		tx.Attempting();
		if (Painting.PaintSheet(app, s.Book!, ws, TracePainter.Feature, new List<Painting.Layer> { pre, dep }, "cymelor Trace Paint [" + s.Sheet + "]", out var refusal, replaceCurrent: true, record: record))
		{
			_painted = ws;
			TraceFollow.Say($"Trace Paint: {s.Address} - {pre.Rects.Count} precedent(s), {dep.Rects.Count} dependent(s) on this sheet", true, TraceFollow.Part.Summary);
		}
		else
		{
			// When painting failed without writing, the silent scope is told that nothing was
			// written.
			if (!Painting.LastPaintWrote) tx.WroteNothing();
			if (refusal != null) TraceFollow.Say("Trace Paint: " + refusal, false, TraceFollow.Part.Problem);
		}
	}

	// The cells of a trace reply's children on the traced sheet, in this book.
	static void AddCells(Painting.Layer layer, JsonElement reply, string sheet)
	{
		// Children carrying a "book" property lie in another book and are skipped, as are children
		// on another sheet. A four-number extent is added as one rectangle. A lone cell such as
		// {"sheet":"Data","row":3,"col":2} becomes Add(3,2,3,2).
		if (!reply.TryGetProperty("children", out var kids) || kids.ValueKind != JsonValueKind.Array) return;
		foreach (var n in kids.EnumerateArray())
		{
			if (n.TryGetProperty("book", out _) || !n.TryGetProperty("sheet", out var sh) || !string.Equals(sh.GetString(), sheet, System.StringComparison.OrdinalIgnoreCase)) continue;
			if (n.TryGetProperty("extent", out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 4)
				layer.Add(e[0].GetInt32(), e[1].GetInt32(), e[2].GetInt32(), e[3].GetInt32());
			else if (n.TryGetProperty("row", out var r) && n.TryGetProperty("col", out var c) && r.GetInt32() > 0 && c.GetInt32() > 0)
				layer.Add(r.GetInt32(), c.GetInt32(), r.GetInt32(), c.GetInt32());
		}
	}

	// The last sheet's colours taken off, silently for Ctrl+Z.
	void Clear(Application app)
	{
		var ws = _painted;
		// _painted is cleared before the checks, so a sheet that cannot be reached or cleared is
		// not tried again.
		_painted = null;
		if (ws is null) return;
		try
		{
			var wb = (Workbook)((_Worksheet)ws).Parent;
			// Colours are taken off only while Trace Paint is still the sheet's painting feature.
			if (Painting.FeatureOn(wb, ws) != TracePainter.Feature) return;
			using var tx = ActionHistory.BeginSilent(app, Label);
			tx.Attempting();
			if (Painting.ClearSheet(app, wb, ws, out _, out var why) == Painting.ClearResult.Failed)
				TraceFollow.Say("Trace Paint: the previous colours could not be taken off - " + (why ?? "Excel refused"), false, TraceFollow.Part.Problem);
		}
		catch (System.Exception ex) { Log.Info($"{Label}: the previous sheet could not be reached ({ex.GetType().Name})"); }
	}
}
