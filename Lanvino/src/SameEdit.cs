using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using ExcelDna.Integration;
using ExcelField = Lanvino.FormulaAccessor;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Same Edit spreads a fix typed into one formula cell to the cells along its
/// row or column that held the same old formula. It previews the new values in
/// an overlay with a pill; Tab writes the new formulas in one recorded step,
/// and any other key leaves them as they are. Cells that are locked on a
/// protected sheet or hidden by a filter are skipped.
/// </summary>
internal static class SameEdit
{
	internal const string Label = "Same Edit";
	private const string AcceptId = "same_edit_accept";
	private const string Slot = "same_edit";
	private const string PillTarget = "same_edit:pill";
	private const int SlotZ = 32;
	private const int TabPriority = 20;
	private const int EnteredMs = 2000;
	private const int MaxRows = 1048576;
	private const int MaxCols = 16384;
	private const int MaxRun = 512;
	private const string Switch = "sheet, workbook or window switch";

	private sealed class Sib
	{
		internal int Row, Col;
		internal string OldA1 = "", NewA1 = "";
		internal SameEditGhost Ghost = new();
	}

	/// <summary>Everything the overlay and the accept command need to act on one entry.</summary>
	private sealed class Rec
	{
		internal required Excel.Workbook Wb;
		internal required Excel.Worksheet Ws;
		internal int Row, Col, ActiveRow, ActiveCol;
		internal string Where => "'" + SheetName + "'!" + CellGeometry.A1(Row, Col);
		internal string SheetName = "", Formula = "", Pill = "";
		internal string Before = "", NewFp = "";
		internal List<Sib> Sibs = new();
		// The declined neighbours, each with its reason.
		internal List<(string Cell, string Why)> Skipped = new();
	}

	private static TabOwner? _tabOwner;
	/// <summary>
	/// Built on first use so that the Tab owner's callbacks exist before it is claimed.
	/// </summary>
	private static TabOwner Owner => _tabOwner ??=
		new(Slot, Label, TabPriority, AcceptId, Displaced, EndFromInput);
	private static Rec? _rec;
	/// A cell held until another pending offer ends.
	private static Deferred? _deferred;
	private static readonly OfferLinger _linger = new(Label, () => Dismiss("timeout (3 s after moving on)"));
	private static int _gen;
	private static long _chipSerial = -1;
	private static readonly bool TestEnter =
		Environment.GetEnvironmentVariable("LANVINO_SAME_EDIT_ENTER") == "1";
	// The preview's pill rect, so a cell click landing on it can be told from one landing anywhere else.
	private static (nint host, OverlayRect pill)? _pill;

	/// The loaded build's own development override for this slot only.
	private static bool _gdevAllowed;

	/// The entry settle: a committed entry is looked at once Excel is ready.
	private static readonly ReadySettle<Entered>
		_settle = new(Label, EnteredMs, (app, e) =>
		{
			if (e is not null) Recommend(app, e.Ws, e.Row, e.Col);
		});

	private static Excel.Application App() => OfferApp.Get();

	private static readonly OfferEvents _events = new(Label,
		(sh, t) => OnSelection(sh, (Excel.Range)t),
		(sh, t) => OnChange(sh, (Excel.Range)t),
		() => Dismiss(Switch));

	internal static bool IsOn() => Settings.Current.SameEdit && _gdevAllowed;

	internal static bool OfferLive => _rec is not null;

	private sealed class Entered(Excel.Worksheet ws, int row, int col)
	{
		internal readonly Excel.Worksheet Ws = ws;
		internal readonly int Row = row, Col = col;
	}

	private sealed class Deferred(Excel.Workbook wb, Excel.Worksheet ws, int row, int col, string before, int activeRow, int activeCol)
	{
		internal readonly Excel.Workbook Wb = wb;
		internal readonly Excel.Worksheet Ws = ws;
		internal readonly int Row = row, Col = col, ActiveRow = activeRow, ActiveCol = activeCol;
		internal readonly string Before = before;
	}

	internal static void Install()
	{
		OverlayHost.RegisterOfferGuard(Label,
			(r, c) => OverlayHost.SlotVisible(Slot) || OverlayHost.SlotPending(Slot));
		// The host dropped the preview after the grid moved: dismiss rather than wait for the next selection event.
		OverlayHost.OnSlotDropped(Slot, why => Dismiss("not drawn after the grid moved: " + why));
		OfferRefusal.RegisterLive(Label, () => OfferLive);
		// A held offer comes back once Smart Anchor's offer ends.
		OfferHandoff.Ended -= ResumeAfterAnchor;
		OfferHandoff.Ended += ResumeAfterAnchor;
		_gdevAllowed = DevAccess.Allows(Slot);
		if (IsOn())
		{
			_events.Attach(App());
			TypingWatch.WantTypedEdits(Label, true);
		}
	}

	internal static void Shutdown()
	{
		OverlayHost.UnregisterOfferGuard(Label);
		OfferHandoff.Ended -= ResumeAfterAnchor;
		Dismiss("unload");
		OfferStats.LogSummary(Label);
		_linger.Dispose();
		TabArm.Leave(Owner);
		var app = OfferApp.Known;
		if (app is not null) Detach(app);
		_settle.Dispose();
	}

	/// <summary>Ribbon, Lanvino tab: turn Same Edit on or off (the setting persists).</summary>
	internal static void Toggle()
	{
		var app = App();
		var on = !IsOn();
		// Switching from the ribbon always lifts the development gate, so IsOn follows the setting
		// from now on.
		_gdevAllowed = true;
		Log.Info("Same Edit " + (on ? "on" : "off"));
		Settings.Current.SameEdit = on;
		var note = Settings.Save() ? "" : " (the setting could not be saved; it lasts this session)";
		if (!on)
		{
			Dismiss("toggled off");
			TabArm.Unwatch(Owner);
			Detach(app);
			TypingWatch.WantTypedEdits(Label, false);
			StatusBarSafe.Set(app, "Same Edit off - Tab is Excel's own again" + note + ".");
		}
		else
		{
			_events.Attach(app);
			TypingWatch.WantTypedEdits(Label, true);
			StatusBarSafe.Set(app,
				"Same Edit on - type a fix into one cell of a copied row and cymelor" +
				" previews the same fix on the cells that held its old formula; Tab applies it to all of them," +
				" any other key leaves them as they are" + note + ".");
		}
	}

	private static void Detach(Excel.Application app)
	{
		_events.Detach(app);
		_settle.Clear();
	}

	// --- 1. The change, and the formula it makes ----------------------------------------------------------

	private static void OnSelection(object sh, Excel.Range target)
	{
		try
		{
			// Takes any entry queued by OnChange. A selection change is an entry only when one was
			// queued.
			var fresh = _settle.Take(null);
			// No new entry while an offer is live: the move is judged, not the offer dropped.
			if (fresh is null && _rec is { } live && !ShadowRecorder.IsSelfWriting)
			{
				MovedOn(live);
				return;
			}
			Dismiss("other edit");
			if (fresh is null || ShadowRecorder.IsSelfWriting)
			{
				OnceLog.Gate(Label, fresh is null
					? "selection change with no SheetChange entry record (not an entry)"
					: "selection change during cymelor's own write");
				return;
			}
			OnceLog.Gate(Label, "entry accepted at SelectionChange (SheetChange record trusted)");
			Recommend(App(), fresh.Ws, fresh.Row, fresh.Col);
		}
		catch (Exception ex)
		{
			Log.Info(Label + ": the selection could not be read (" + ex.GetType().Name + ")");
			Dismiss("error");
		}
	}

	/// <summary>A selection change while an offer is live: back on its cell cancels the countdown, anywhere else starts it.</summary>
	private static void MovedOn(Rec rec)
	{
		int ar = 0, ac = 0;
		try
		{
			var active = App().ActiveCell;
			ar = active?.Row ?? 0;
			ac = active?.Column ?? 0;
		}
		catch { /* keep the starting-cell check closed */ }
		// The offer stays on either its starting active cell or the edited cell. Moving to either
		// one cancels the countdown.
		if ((ar == rec.ActiveRow && ac == rec.ActiveCol) ||
			(ar == rec.Row && ac == rec.Col))
		{
			if (_linger.Cancel()) OfferStats.Note(Label, "countdown cancelled (back on the cell)");
		}
		else if (_linger.Start())
			OfferStats.Note(Label, "countdown started (3 s)", "moved off the offer's cell");
	}

	private static bool TouchesOffer(Rec rec, object sh, Excel.Range target)
	{
		try
		{
			if (sh is not Excel.Worksheet ws || !string.Equals(ws.Name, rec.SheetName, StringComparison.OrdinalIgnoreCase))
				return false;
			int r1 = target.Row, c1 = target.Column, r2 = r1 + target.Rows.Count - 1, c2 = c1 + target.Columns.Count - 1;
			bool Containing(int r, int c) => r >= r1 && r <= r2 && c >= c1 && c <= c2;
			return Containing(rec.Row, rec.Col) || rec.Sibs.Any(s => Containing(s.Row, s.Col));
		}
		catch { return true; }
	}

	private static void OnChange(object sh, Excel.Range target)
	{
		if (ShadowRecorder.IsSelfWriting) return; // cymelor's own Tab write re-enters every event until it unwinds
		try
		{
			// A null reason tears down without noting a dismissal when no offer was live.
			Dismiss(_rec is { } live ? TouchesOffer(live, sh, target) ? "stale target (its cells changed)" : "other edit" : null); // a new edit supersedes any earlier pending or staged offer
			var typed = TypingWatch.TypedCommit(sh, target, out var why, out var unclaimed);
			// CountLarge is read as Int64 because a whole-sheet range exceeds Int32.
			if (sh is not Excel.Worksheet ws || Convert.ToInt64(target.CountLarge, System.Globalization.CultureInfo.InvariantCulture) != 1 ||
				target.HasFormula is not true)
			{
				if (unclaimed) OnceLog.Miss(Label,
					"the edit was typed and committed but the cell holds no formula" +
					" (a value or text was entered - the = may not have reached the cell)");
				else OnceLog.Say(Label, "the edit was not a single formula cell");
				return;
			}
			if (!TestEnter && !typed)
			{
				if (unclaimed) OnceLog.Miss(Label, "entry not armed - " + why);
				else OnceLog.Say(Label, "entry not armed - " + why, true, "typed|" + why);
				return;
			}
			OnceLog.Gate(Label, TestEnter
				? "entry accepted at SheetChange (test switch)"
				: "entry accepted at SheetChange (a typed edit committed with Enter, an arrow or a click)");
			_settle.Queue(new Entered(ws, target.Row, target.Column));
		}
		catch (Exception ex)
		{
			Log.Info(Label + ": the edit could not be read (" + ex.GetType().Name + ")");
		}
	}

	private static void Recommend(Excel.Application app, Excel.Worksheet ws, int row, int col, string? knownBefore = null)
	{
		// An offer needs a writable workbook before any candidate or preview work.
		var where = CellGeometry.A1(row, col);
		var writeRefusal = AddIn.WriteRefusal();
		if (writeRefusal is not null)
		{
			Log.Info(Label + ": not armed - " + writeRefusal);
			OfferRefusal.Say(Label, ws.Name, where, "writes are refused right now (" + writeRefusal + ")", true);
			return;
		}
		var cell = (Excel.Range)ws.Cells[row, col];
		if (cell.HasFormula is not true)
		{
			OnceLog.Say(Label, "the cell is no longer a formula");
			return;
		}
		// An array or spilling cell cannot be copied across a row.
		if (cell.HasArray is not true && TypedCells.Spills(cell) is false) {}
		else
		{
			OfferRefusal.Say(Label, ws.Name, where,
				"it is an array or spilling formula, which a copy cannot rewrite");
			return;
		}
		if (FormulaAccessor.Read(cell) is not (string formula and not "")) return;
		var wb = (Excel.Workbook)ws.Parent;
		var sheet = ws.Name;
		string before, after;
		// A resumed offer brings the old formula it was held with.
		if (knownBefore is not null)
		{
			before = knownBefore;
			after = formula;
		}
		else if (ActionHistory.PeekTopUserEdit() is not { } edit ||
			!edit.TryFormulaEdit(wb, ws, where, out before, out after) || after != formula)
		{
			OnceLog.Say(Label,
				"no offer - the edit was not a formula-to-formula change (a new formula into a blank or value cell has no old formula to spread)",
				true, "not-formula-edit");
			return;
		}
		if (before == after)
		{
			OnceLog.Say(Label, "the edit did not change the formula");
			return;
		}
		// Another offer with a higher Tab priority is pending: hold this one until it ends.
		if (knownBefore is null &&
			TabArm.Owner is { } pending && !ReferenceEquals(pending, Owner) && pending.Priority > TabPriority)
		{
			var activeRange = app.ActiveCell;
			_deferred = new(wb, ws, row, col, before,
				activeRange?.Row ?? row, activeRange?.Column ?? col);
			Log.Info(Label + ": waiting for " + pending.Label + "'s offer on '" + sheet + "'!" + where);
			return;
		}
		// The old and the new formula, each as its relative identity at the edited cell.
		var edited = Ids(app, ws, new[] { new RelocateItem(before, row, col), new RelocateItem(formula, row, col) });
		var beforeFp = edited[0];
		var newFp = edited[1];
		if (beforeFp is null || newFp is null)
		{
			Log.Info(Label + ": not armed - '" + sheet + "'!" + where + "'s formula: " +
				"neither the engine nor Excel could read it in relative form (over 255 characters and not parsed?)");
			OfferRefusal.Say(Label, ws.Name, where,
				"the formula could not be read in relative form - neither the engine nor Excel" +
				" could read it in relative form (over 255 characters and not parsed?)");
			return;
		}
		// An equal identity means the new formula is the old one in relative terms, so there is
		// nothing different to spread.
		if (beforeFp == newFp) return;
		var rec = new Rec { Wb = wb, Ws = ws, Row = row, Col = col, SheetName = sheet, Formula = formula, NewFp = newFp, Before = before };
		var cur = app.ActiveCell;
		rec.ActiveRow = cur?.Row ?? row;
		rec.ActiveCol = cur?.Column ?? col;
		if (!FindSiblings(app, rec, beforeFp) || rec.Sibs.Count == 0)
		{
			Log.Info(Label + ": nothing to offer for " + rec.Where + " - no other cell holds its old formula");
			return;
		}
		DropLocked(rec);
		DropFiltered(rec); // a hidden sibling changes nothing the window can show
		if (rec.Sibs.Count == 0)
		{
			OfferRefusal.Say(Label, ws.Name, where,
				"every cell that shares the old formula is locked on a protected sheet or hidden by a filter");
			return;
		}
		Preview(app, rec);
		Arm(app, rec);
		OnceLog.Say(Label, $"first fix offered at {rec.Where} for {rec.Sibs.Count} cell(s)", true, "offer");
	}

	// --- 2. The siblings ----------------------------------------------------------------------------------

	/// <summary>Along one axis from the edited cell, then the other: cells whose formula has the old identity, each with its new formula.</summary>
	private static bool FindSiblings(Excel.Application app, Rec rec, string beforeFp)
	{
		// The column (alongRow false) is tried first. The row is tried only when the column gives
		// no other cell, because the first axis with any result returns.
		foreach (var alongRow in new[] { false, true })
		{
			// A sorted set gives Stretches its required order and merges the runs found from both
			// neighbours. Each cell appears only once.
			var found = new SortedDictionary<(int R, int C), bool>();
			var truncated = false;
			foreach (var step in new[] { -1, +1 })
			{
				// A neighbour one step each way must itself carry the old identity before the
				// engine is asked for its run.
				int r = rec.Row + (alongRow ? step : 0), c = rec.Col + (alongRow ? 0 : step);
				if (r < 1 || c < 1 || r > MaxRows || c > MaxCols) continue;
				if (((Excel.Range)rec.Ws.Cells[r, c]).HasFormula is not true) continue;
				if (FormulaAccessor.Read(((Excel.Range)rec.Ws.Cells[r, c])) is not string f ||
					Ids(app, rec.Ws, new[] { new RelocateItem(f, r, c) })[0] != beforeFp) continue;
				// The engine returns the run of cells sharing the neighbour's formula.
				using var json = Painting.RunOp(rec.Wb, Label, new { op = "family", sheet = rec.SheetName, cell = CellGeometry.A1(r, c), max = MaxRun });
				if (json is null) continue;
				var axis = json.RootElement.GetProperty(alongRow ? "col" : "row");
				// A capped run still offers the cells it did return; the cap only adds one skip
				// reason later.
				if (axis.TryGetProperty("truncated", out var capped) && capped.ValueKind == JsonValueKind.True)
					truncated = true;
				if (!axis.TryGetProperty("rc", out var rcs) || rcs.ValueKind != JsonValueKind.Array) continue;
				foreach (var rc in rcs.EnumerateArray())
				{
					int rr = rc[0].GetInt32(), cc = rc[1].GetInt32();
					// The edited cell also belongs to the run and is left out here.
					if (rr != rec.Row || cc != rec.Col) found[(rr, cc)] = true;
				}
			}
			if (found.Count == 0) continue;

			// Contiguous stretches of plain cells are read in one go; anything else cell by cell with its own reason.
			var works = new List<(int R, int C, string Before)>();
			var tableFacts = AnyTable(rec.Ws);
			foreach (var stretch in Stretches(found.Keys.ToList(), k => k))
			{
				var range = RangeOf(rec.Ws, stretch[0], stretch[stretch.Count - 1]);
				// A sheet with any table, or a stretch with merged, array or spilling cells, is
				// never bulk read. Each cell is then checked and keeps its own skip reason.
				var values = tableFacts || !AllPlain(range) ? null : ReadOrNull(range);
				for (var i = 0; i < stretch.Count; i++)
				{
					var (r, c) = stretch[i];
					// Offsets into the bulk read are relative to the stretch's first cell. For a
					// stretch starting at (5,3), cell (7,3) is at (2,0).
					if (values is not null && CellValues.At(values, r - stretch[0].R, c - stretch[0].C) is string fast)
					{
						works.Add((r, c, fast));
						continue;
					}
					var cell = (Excel.Range)rec.Ws.Cells[r, c];
					var at = CellGeometry.A1(r, c);
					if (Unwritable(cell) is { } blocked)
						rec.Skipped.Add((at, blocked));
					else if (FormulaAccessor.Read(cell) is not string cellFormula)
						rec.Skipped.Add((at, "it could not be read"));
					else works.Add((r, c, cellFormula));
				}
			}
			// One engine request covers every work item. When it fails, batch is null and each
			// cell falls back to Excel's own copy.
			var batch = works.Count == 0 ? null
				: Relocate(rec.SheetName, works.Select(k => new RelocateItem(rec.Formula, rec.Row, rec.Col, k.R, k.C)).ToList());
			// The engine's relocation, or else Excel's own copy through ConvertFormula.
			for (var i = 0; i < works.Count; i++)
			{
				var (r, c, before1) = works[i];
				// The engine's formula is preferred. Excel's copy is used only when the engine
				// gave none for this item.
				var formula1 = batch?[i].Formula
					?? ExcelCopy(app, rec.Formula, (Excel.Range)rec.Ws.Cells[rec.Row, rec.Col], (Excel.Range)rec.Ws.Cells[r, c]);
				if (formula1 is null)
					rec.Skipped.Add((CellGeometry.A1(r, c), "formula would not copy cleanly" + (batch?[i].Error is { } why ? " (" + why + ")" : "")));
				else
					rec.Sibs.Add(new Sib { Row = r, Col = c, OldA1 = before1, NewA1 = formula1 });
			}
			if (truncated) rec.Skipped.Add(("the run", $"longer than the {MaxRun} cells each way cymelor looks along"));
			return true;
		}
		return true;
	}

	// --- 3. Pre-checks ------------------------------------------------------------------------------------

	/// <summary>Why cymelor cannot safely write this cell (null when it can).</summary>
	private static string? Unwritable(Excel.Range cell)
	{
		try
		{
			if (cell.MergeCells is true) return "merged cell";
			if (cell.HasArray is not true && TypedCells.Spills(cell) is false) {}
			else return "array or spilling formula";
			if (InTable(cell)) return "in a table column"; // a ListObject column shares one formula, so "ours" is ambiguous
		}
		catch (Exception ex) { return "could not be checked (" + ex.GetType().Name + ")"; }
		return null;
	}

	private static bool InTable(Excel.Range cell)
	{
		try { return cell.ListObject is not null; }
		catch { return false; }
	}

	/// <summary>A sheet with any table reads each sibling on its own, so each keeps its own reason.</summary>
	private static bool AnyTable(Excel.Worksheet ws)
	{
		try { return ws.ListObjects.Count > 0; }
		catch { return true; }
	}

	/// <summary>Only a range with no merged, array or spilling cells is read in one go.</summary>
	private static bool AllPlain(Excel.Range range)
	{
		try
		{
			return range.MergeCells is false && range.HasArray is false
					&& TypedCells.Spills(range) is false;
		}
		catch { return false; }
	}

	/// <summary>The range's formulas, or null when that read fails.</summary>
	private static object? ReadOrNull(Excel.Range range)
	{
		try { return FormulaAccessor.Read(range); }
		catch { return null; }
	}

	/// <summary>Groups already-ordered keys into runs that are adjacent and one row or one column wide.</summary>
	private static List<List<T>> Stretches<T>(IReadOnlyList<T> items, Func<T, (int R, int C)> at)
	{
		var result = new List<List<T>>();
		for (var i = 0; i < items.Count; i++)
		{
			var (r, c) = at(items[i]);
			if (i > 0)
			{
				var (pr, pc) = at(items[i - 1]);
				var last = result[result.Count - 1];
				// Both flags are true only for the next cell of a one-cell step: same row and next
				// column, or same column and next row. Any gap starts a new stretch.
				var vertical = pr == r && pc + 1 == c;
				var horizontal = pc == c && pr + 1 == r;
				// A stretch's direction is fixed by its first two members. For (1,1),(1,2),(2,2)
				// the result is [(1,1),(1,2)] and [(2,2)], because (2,2) steps down a column while
				// the stretch runs along a row.
				if ((vertical || horizontal)
					&& (last.Count == 1 || vertical == (at(last[1]).R == at(last[0]).R)))
				{
					last.Add(items[i]);
					continue;
				}
			}
			result.Add(new() { items[i] });
		}
		return result;
	}

	/// <summary>A single cell, or the range from the first to the last cell of a stretch.</summary>
	private static Excel.Range RangeOf(Excel.Worksheet ws,
		(int r, int c) first, (int r, int c) last) =>
		first == last ? (Excel.Range)ws.Cells[first.r, first.c]
		: ws.Range[(Excel.Range)ws.Cells[first.r, first.c],
				   (Excel.Range)ws.Cells[last.r, last.c]];

	/// <summary>A cross check and its write always name the same one-dimensional Range expression.</summary>
	private static Excel.Range RangeOf(Excel.Worksheet ws, List<Sib> stretch) =>
		RangeOf(ws, (stretch[0].Row, stretch[0].Col),
			(stretch[stretch.Count - 1].Row, stretch[stretch.Count - 1].Col));

	/// <summary>Locked cells (on a protected sheet) cannot be written - one less "skipped" toast for nothing.</summary>
	private static void DropLocked(Rec rec)
	{
		// When the sheet-wide answer is Unlocked, no cell is checked one by one.
		if (Protection.ContentsAt(rec.Ws, null) == ProtectionAnswer.Allowed) return;
		var kept = new List<Sib>();
		foreach (var s in rec.Sibs)
			if (Protection.ContentsAt(rec.Ws, (Excel.Range)rec.Ws.Cells[s.Row, s.Col]) == ProtectionAnswer.Allowed)
				kept.Add(s);
			else
				rec.Skipped.Add((CellGeometry.A1(s.Row, s.Col), "locked on a protected sheet"));
		rec.Sibs = kept;
	}

	/// <summary>Rows a filter has hidden are skipped too: the preview and the block fill both only ever show what is shown.</summary>
	private static void DropFiltered(Rec rec)
	{
		if (rec.Sibs.Count == 0) return;
		var hidden = FilterView.HiddenRows(rec.Ws, rec.Sibs.Min(s => s.Row), rec.Sibs.Max(s => s.Row),
			out var unchecked_);
		if (hidden.Count == 0) return;
		var kept = new List<Sib>();
		foreach (var s in rec.Sibs)
			if (!hidden.Contains(s.Row))
				kept.Add(s);
			else
				rec.Skipped.Add((CellGeometry.A1(s.Row, s.Col),
					unchecked_ ? "hidden by a filter (or its row could not be read)" : "hidden by a filter"));
		rec.Sibs = kept;
	}

	// --- 4. The bulk reference services --------------------------------------------------------------------

	/// <summary>Each formula's relative identity at its own cell: the engine's fingerprint, or its R1C1 text through Excel where the engine gave none.</summary>
	private static List<string?> Ids(Excel.Application app, Excel.Worksheet ws,
		IReadOnlyList<RelocateItem> items)
	{
		var got = Relocate(ws.Name, items);
		var identities = new List<string?>(items.Count);
		for (var i = 0; i < items.Count; i++)
		{
			var identity = got?[i].Fingerprint;
			if (identity is null)
			{
				var rc = ToR1C1(app, items[i].Formula, (Excel.Range)ws.Cells[items[i].Row, items[i].Col]);
				// The prefix keeps an R1C1 identity apart from an engine fingerprint, so the two
				// never compare equal by accident.
				if (rc is not null) identity = "r1c1:" + rc;
			}
			identities.Add(identity);
		}
		return identities;
	}

	/// <summary>An A1 formula in R1C1 relative to its own cell; ConvertFormula takes no more than 255 characters, so a longer one is declined here.</summary>
	private static string? ToR1C1(Excel.Application app, string a1Formula, Excel.Range relativeTo)
	{
		// ConvertFormula takes at most 255 characters, so a longer or empty formula gets no R1C1
		// identity.
		if (a1Formula.Length == 0 || a1Formula.Length > 255) return null;
		try
		{
			return app.ConvertFormula(a1Formula, Excel.XlReferenceStyle.xlA1,
				Excel.XlReferenceStyle.xlR1C1, Type.Missing, relativeTo) as string;
		}
		catch { return null; }
	}

	/// <summary>Excel's own copy of the formula to the sibling: its R1C1 text at home turned back to A1 at the sibling, kept only when it reads back the same and names no #REF!.</summary>
	private static string? ExcelCopy(Excel.Application app, string formula,
		Excel.Range home, Excel.Range sibling)
	{
		if (ToR1C1(app, formula, home) is not { } rc) return null;
		try
		{
			var text = app.ConvertFormula(rc, Excel.XlReferenceStyle.xlR1C1,
				Excel.XlReferenceStyle.xlA1, Type.Missing, sibling) as string;
			if (string.IsNullOrEmpty(text) || text[0] != '=') return null;
			try
			{
				var copied = RefTokens.Read(text, null, null);
				// A parse failure here leaves the decision to the round trip below.
				if (copied is { Ok: true } && copied.Refs.Any(x => RefTokens.Equal(x.Error, "#REF!")))
					return null; // a broken copy cannot be kept
			}
			catch (Exception ex) { Log.Info(Label + ": the engine could not read Excel's copy (" + ex.GetType().Name + ") - the round trip decides"); }
			// The copy is kept only when its R1C1 form at the sibling equals the home R1C1 text,
			// meaning the references moved as a relative copy.
			return string.Equals(ToR1C1(app, text, sibling), rc, StringComparison.Ordinal) ? text : null;
		}
		catch { return null; }
	}

	private sealed class Relocated(string? fingerprint, string? formula, string? error)
	{
		internal readonly string? Fingerprint = fingerprint, Formula = formula, Error = error;
	}

	private sealed class RelocateItem(string formula, int row, int col, int toRow = 0, int toCol = 0)
	{
		internal readonly string Formula = formula;
		internal readonly int Row = row, Col = col, ToRow = toRow, ToCol = toCol;
	}

	internal static string? Str(JsonElement x, string n) =>
		x.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	/// <summary>One bulk "relocate" request for all items; null on any failure.</summary>
	private static List<Relocated>? Relocate(string sheet, IReadOnlyList<RelocateItem> items)
	{
		try
		{
			var request = new
			{
				sheet,
				items = items.Select(i => i.ToRow <= 0
					? (object)new { formula = i.Formula, cell = new[] { i.Row, i.Col } }
					: new { formula = i.Formula, cell = new[] { i.Row, i.Col }, toCell = new[] { i.ToRow, i.ToCol } }).ToList()
			};
			using var reply = EngineAsk.Ask(null, "relocate", request);
			var root = reply.Root;
			// A reply with a different item count cannot be matched to items by index, so the
			// whole batch is dropped.
			if (!reply.Ok || !root.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array ||
				arr.GetArrayLength() != items.Count)
			{
				Log.Info(Label + ": the engine declined to relocate (" + (root.TryGetProperty("error", out var e) ? e.GetString() : "no answer") + ")");
				return null;
			}
			return arr.EnumerateArray().Select(x => new Relocated(
				Str(x, "fingerprint"), Str(x, "formula"), Str(x, "error"))).ToList();
		}
		catch (Exception ex) { Log.Info(Label + ": the engine could not be asked to relocate (" + ex.GetType().Name + ")"); return null; }
	}

	// --- 5. The preview: one evaluation wave, plus the old value read back for the pill text -------------

	/// <summary>One reference reading for the whole set plus one predicted value per sibling; the "old" value comes from the cell's own cached Text.</summary>
	private static void Preview(Excel.Application app, Rec rec)
	{
		// These are the cells about to change. A prediction reading any of them would show a value
		// from before the write.
		var declined = rec.Sibs.Select(s => (s.Row, s.Col)).ToHashSet();
		var screens = VisiblePanes(app);
		Dictionary<string, RefTokens.Answer>? answers = null;
		try
		{
			answers = RefTokens.Batch(rec.Sibs.Select(s => s.NewA1), null, null, rec.SheetName);
		}
		catch (Exception ex)
		{
			Log.Info(Label + ": references could not be read (" + ex.GetType().Name + ") - previews show ?");
		}
		foreach (var s in rec.Sibs)
		{
			string old = "";
			try
			{
				var cell = ((Excel.Range)rec.Ws.Cells[s.Row, s.Col]);
				old = Convert.ToString(cell.Text, System.Globalization.CultureInfo.InvariantCulture) ?? "";
			}
			catch { /* keep "" */ }
			string ghost = "?";
			// A formula that reads a cell another sibling is about to
			// change cannot be predicted from the values on the sheet now.
			if (answers is not null && IsVisible(screens, s.Row, s.Col)
				&& answers.TryGetValue(s.NewA1, out var answer)
				&& ReadsOnlyFixedCells(rec, answer, declined))
			{
				string numberFormat = "";
				try { numberFormat = Convert.ToString(((Excel.Range)rec.Ws.Cells[s.Row, s.Col]).NumberFormat,
					System.Globalization.CultureInfo.InvariantCulture) ?? ""; }
				catch { /* general */ }
				var v = Evaluator.EvaluateSub(rec.SheetName,
					s.NewA1.StartsWith("=", StringComparison.Ordinal) ? s.NewA1.Substring(1) : s.NewA1,
					numberFormat == "" ? null : numberFormat, null, null, null, rec.Wb);
				// "unevaluated: ..." is the evaluator's admission of
				// failure, not a value to show.
				if (!v.StartsWith("unevaluated", StringComparison.Ordinal))
					ghost = v;
			}
			s.Ghost = new()
			{
				Row = s.Row,
				Col = s.Col,
				Old = old,
				New = ghost
			};
		}
	}

	/// <summary>Where the grid is on screen now, one rectangle per pane; null when any pane cannot be read, filtering nothing rather than guessing.</summary>
	private static List<(int R1, int C1, int R2, int C2)>? VisiblePanes(Excel.Application app)
	{
		try
		{
			var result = new List<(int R1, int C1, int R2, int C2)>();
			var panes = app.ActiveWindow.Panes;
			for (var i = 1; i <= panes.Count; i++)
			{
				var v = panes[i].VisibleRange;
				result.Add((v.Row, v.Column, v.Row + v.Rows.Count - 1, v.Column + v.Columns.Count - 1));
			}
			// An empty pane list is reported as null so that IsVisible filters nothing.
			return result.Count == 0 ? null : result;
		}
		catch { return null; }
	}

	private static bool IsVisible(List<(int R1, int C1, int R2, int C2)>? panes, int r, int c) =>
		panes is null || panes.Any(p => r >= p.R1 && r <= p.R2 && c >= p.C1 && c <= p.C2);

	/// <summary>A prediction is trusted only when the formula reads plain cell references that no sibling is about to change.</summary>
	private static bool ReadsOnlyFixedCells(Rec rec, RefTokens.Answer a, HashSet<(int Row, int Col)> siblings)
	{
		if (!a.Ok) return false;
		if (a.NotEvaluable is not null) return false;
		foreach (var x in a.Refs)
		{
			if (x.Kind is not ("cell" or "range")) return false;
			if (x.Spill) return false;
			if (x.Intersect is not null && x.Kind != "cell") return false; // a range intersection's value is evaluation order's to decide
			if (x.Sheet is { Length: > 0 } s && !string.Equals(s, rec.SheetName, StringComparison.OrdinalIgnoreCase)) continue; // another sheet holds no sibling
			if (x.SheetLast is { Length: > 0 }) return false; // a 3-D anchor's value is its first sheet's alone
			if (x.Book is { Length: > 0 }) return false; // a link has no value either path can give
			try
			{
				// The reference text is resolved on this sheet to get its rectangle. Any sibling
				// inside it makes the prediction untrusted.
				var cell = rec.Ws.Range[x.Text];
				var top = cell.Row; var left = cell.Column;
				var bottom = top + cell.Rows.Count - 1; var right = left + cell.Columns.Count - 1;
				foreach (var (r, c) in siblings)
					if (r >= top && r <= bottom && c >= left && c <= right) return false;
			}
			catch { return false; }
		}
		return true;
	}

	// --- 6. The offer -------------------------------------------------------------------------------------

	private static void Arm(Excel.Application app, Rec rec)
	{
		// Clears any earlier offer first. This also bumps nothing, so the _gen increment below
		// alone marks the new offer.
		Dismiss();
		_rec = rec;
		// Cleanup queued by End for an earlier offer compares against this number and does nothing
		// once it has moved on.
		_gen++;
		var tabNote = TabArm.Claim(Owner);
		rec.Pill = Pill(rec, tabNote);
		string reason = "";
		try
		{
			var ghosts = rec.Sibs.Select(s => s.Ghost).ToList();
			reason = OverlayHost.ShowStandalone(Slot, SlotZ, frame =>
			{
				var scene = SameEditView.Build(frame, rec.SheetName, rec.Row, rec.Col, ghosts, rec.Pill, pill =>
				{
					_pill = (frame.Grid, pill);
					OverlayHitTargets.Set(Slot, frame, new[] { (PillTarget, pill, (Action)Clicked) });
				});
				if (scene is null) OverlayHitTargets.Clear(Slot);
				return scene;
			}, true);
		}
		catch (Exception ex)
		{
			reason = "the preview could not be drawn (" + ex.GetType().Name + ")";
			Log.Error("Same Edit: the overlay failed", ex);
		}
		// A reason starting "n/a: " does not drop the offer. Any other reason, or a slot neither
		// visible nor pending, withdraws it before Tab stays taken with nothing on screen.
		if (!reason.StartsWith("n/a: ", StringComparison.Ordinal) &&
			(reason.Length > 0 || (!OverlayHost.SlotVisible(Slot) && !OverlayHost.SlotPending(Slot))))
		{
			var why = reason.Length > 0 ? reason : "neither the edited cell nor the cells it would change are on screen";
			Log.Info(Label + ": no preview for " + rec.Where + " - " + why + "; Tab not taken");
			OfferStats.Note(Label, "not shown: no preview on screen", rec.Where);
			Dismiss();
			StatusBarSafe.Set(app, "Same Edit: " + rec.Where + "'s old formula is also in " +
				Names(rec.Sibs) + ", but no preview could be shown (" + why + ") - Tab was not taken; nothing changed.");
			return;
		}
		Log.Info(Label + ": " + rec.Pill + " - " + rec.Where + "'s old formula is also in " +
			Names(rec.Sibs) + ". Any other key leaves them as they are.");
		OfferStats.Note(Label, "shown", rec.Where);
	}

	private static string Pill(Rec rec, string tabNote)
	{
		var skip = rec.Skipped.Count == 0 ? ""
			: $" ({rec.Skipped.Count} skipped: {string.Join(", ", rec.Skipped.Select(s => s.Why).Distinct().Take(2))})";
		// A non-empty Tab note means Tab was not fully claimed, so the pill points to the click
		// instead.
		return tabNote.Length == 0
			? $"Tab: apply to {rec.Sibs.Count} more{skip} · Esc: leave"
			: $"{rec.Sibs.Count} more share the old formula{skip} · click here to apply · Esc: leave{tabNote}";
	}

	private static string Names(List<Sib> sibs)
	{
		var names = sibs.Take(3).Select(s => CellGeometry.A1(s.Row, s.Col)).ToList();
		// With five siblings this reads "A1, A2, A3, 2 more".
		if (sibs.Count > 3) names.Add($"{sibs.Count - 3} more");
		return string.Join(", ", names);
	}

	/// <summary>A mouse button landed inside the preview's pill.</summary>
	private static void Clicked()
	{
		try { CommandRegistry.Invoke(AcceptId); }
		catch (Exception ex)
		{
			Log.Info(Label + ": the pill click could not be run (" + ex.GetType().Name + ")");
			Dismiss();
		}
	}

	internal static void AcceptRefused()
	{
		var active = _rec is not null || ReferenceEquals(TabArm.Owner, Owner);
		Dismiss("accept refused");
		if (active) Log.Info("Same Edit: the accept was refused - nothing written; Tab is Excel's own again");
	}

	internal static void ResumeAfterAnchor()
	{
		// Exchange takes the held cell exactly once, even if Ended fires again.
		if (Interlocked.Exchange(ref _deferred, null) is not { } held || !IsOn()) return;
		try
		{
			var app = App();
			// Preserve any live in-cell editor and its focus.
			if (TypingWatch.EditorOpen()) return;
			var active = app.ActiveCell;
			// Any move while the offer was held withdraws it.
			if (app.ActiveSheet is not Excel.Worksheet ws || ws.Name != held.Ws.Name ||
				active is null || active.Row != held.ActiveRow || active.Column != held.ActiveCol)
				return;
			Recommend(app, held.Ws, held.Row, held.Col, held.Before);
		}
		catch (Exception ex)
		{
			Log.Info(Label + ": could not arm after Smart Anchor (" + ex.GetType().Name + ")");
		}
	}

	private static void Displaced()
	{
		// Another offer took Tab: hold this one so it can come back when that one ends.
		var live = _rec;
		if (live is not null)
		{
			// Unlike Dismiss, this keeps the offer as _deferred so ResumeAfterAnchor can bring it
			// back.
			_deferred = new(live.Wb, live.Ws, live.Row, live.Col, live.Before,
				live.ActiveRow, live.ActiveCol);
			OfferStats.Note(Label, "dismissed: displaced by Smart Anchor's offer");
		}
		_rec = null;
		_linger.Cancel();
		_pill = null;
		try { OverlayHost.HideStandalone(Slot); }
		catch { }
		if (_chipSerial >= 0 && OfferApp.Known is { } app && _chipSerial == StatusBarSafe.Serial)
			StatusBarSafe.Clear(app);
		_chipSerial = -1;
		// Only stops watching. Tab itself now belongs to the displacing owner and is not released
		// here.
		TabArm.Unwatch(Owner);
	}

	/// <summary>Tear the offer down and give Tab back to Excel.</summary>
	internal static void Dismiss(string? why = null)
	{
		if (_rec is not null && why is not null) OfferStats.Note(Label, "dismissed: " + why);
		_linger.Cancel();
		_rec = null;
		// A dismissal also discards any held offer, so it will not resume later.
		_deferred = null;
		_pill = null;
		try { OverlayHost.HideStandalone(Slot); }
		catch { }
		try { OverlayHitTargets.Clear(Slot); }
		catch { }
		Cleanup();
	}

	private static void Cleanup()
	{
		// Give Tab back and clear this offer's status line.
		TabArm.Leave(Owner);
		if (_chipSerial >= 0 && OfferApp.Known is { } app && _chipSerial == StatusBarSafe.Serial)
			StatusBarSafe.Clear(app);
		_chipSerial = -1;
	}

	private static void EndFromInput(bool releaseNow)
	{
		if (_rec is null) return;
		// Navigation keys leave the offer up; movement is judged by the selection change instead.
		switch (TabArm.LastInput)
		{
			case OfferInput.NavKey:
				return;
			case OfferInput.Mouse:
				if (PressOnPill()) return;	// the pill's own click handles that
				QueueMovedCheck();			// other presses are judged by the selection change they cause
				return;
			case OfferInput.Esc:
				End("Esc", releaseNow);
				return;
			default:
				End("other edit (a key started an edit or a command)", releaseNow);
				return;
		}
	}

	/// <summary>End the offer and hand Tab back to Excel. Safe to call more than once.</summary>
	private static void End(string why, bool releaseNow)
	{
		if (_rec is null) return;
		OfferStats.Note(Label, "dismissed: " + why);
		_rec = null;
		_pill = null;
		_linger.Cancel();
		// The queued cleanup runs only if no new offer was armed in between and none is live.
		var gen = _gen;
		try { OverlayHost.HideStandalone(Slot); }
		catch { }
		// When releaseNow is false, Tab stays claimed until the queued Cleanup leaves it.
		if (releaseNow) TabArm.Release(Owner);
		// The rest of the cleanup is queued to run right after this
		// key callback returns.
		try
		{
			ExcelAsyncUtil.QueueAsMacro(() =>
			{
				try
				{
					if (_gen == gen && _rec is null)
					{
						try { OverlayHitTargets.Clear(Slot); } catch { }
						Cleanup();
					}
				}
				catch { }
			});
		}
		catch { }
	}

	/// <summary>A click elsewhere may move the selection: check the move once Excel has made it.</summary>
	private static void QueueMovedCheck()
	{
		var gen = _gen;
		try
		{
			ExcelAsyncUtil.QueueAsMacro(() =>
			{
				// Excel must be Ready before reading ActiveCell, and the offer must still be the
				// same generation.
				try { if (_gen == gen && _rec is { } live && App().Ready) MovedOn(live); }
				catch { }
			});
		}
		catch { }
	}

	/// <summary>Was this press a click landing inside the pill?</summary>
	private static bool PressOnPill()
	{
		try
		{
			// 0x01 is the left mouse button; the high bit 0x8000 means it is down now.
			if (_pill is not { } pill || (GetAsyncKeyState(0x01) & 0x8000) == 0) return false; // no preview, or the button is up
			var (host, r) = pill;
			// The cursor and window rectangle are read under per-monitor DPI awareness, so their
			// pixels match the pill rectangle.
			var native = OverlayGeometry.Native.SetThreadDpiPmV2();
			try
			{
				if (!GetCursorPos(out var p) || !OverlayGeometry.Native.GetWindowRect(host, out var rect)) return false;
				// The pill rectangle is relative to the host window's top-left corner.
				return r.Contains(p.X - rect.Left, p.Y - rect.Top);
			}
			finally { OverlayGeometry.Native.RestoreThreadDpi(native); }
		}
		catch { return false; }
	}

	[StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
	[DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
	[DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

	// --- 7. Tab: write the whole set, off the engine's reply, in one recorded step --------------------------

	/// <summary>Tab or the pill click: write the offer, or make Excel's own Tab move when the offer is gone or stale.</summary>
	internal static void Accept()
	{
		var app = App();
		var rec = _rec;
		// The offer is torn down before writing, so Tab is back to Excel whatever the write does.
		Dismiss();
		if (rec is null) { OfferStats.Note(Label, "Tab after the offer ended"); NativeTab(app, "the preview had already ended"); return; }
		if (Stale(app, rec) is { } why) { OfferStats.Note(Label, "dismissed: stale target", why); NativeTab(app, why); return; }
		Write(app, rec);
	}

	/// <summary>Why the offer no longer fits the sheet (null when it still does).</summary>
	private static string? Stale(Excel.Application app, Rec rec)
	{
		try
		{
			// Sheet name alone is not enough: the workbook's full path must match too.
			if (app.ActiveSheet is not Excel.Worksheet ws || ws.Name != rec.Ws.Name ||
				!string.Equals(((Excel.Workbook)ws.Parent).FullName, ((Excel.Workbook)rec.Wb).FullName, StringComparison.OrdinalIgnoreCase))
				return "another sheet is active";
			if (FormulaAccessor.Read((Excel.Range)ws.Cells[rec.Row, rec.Col]) is not string now || now != rec.Formula)
				return rec.Where + " changed";
			return null;
		}
		catch (Exception ex) { return rec.Where + " could not be read (" + ex.GetType().Name + ")"; }
	}

	private static void Write(Excel.Application app, Rec rec)
	{
		// Every decline so far - screening, the read-back, and a refusal - becomes one plain reason in the chip, grouped the way the overlay's own skip line is.
		var declined = rec.Skipped.Select(s => s.Why).ToList();
		// Each sibling must still hold the formula the preview was made from.
		var live = new List<Sib>();
		foreach (var stretch in Stretches(rec.Sibs, s => (s.Row, s.Col)))
		{
			var span = RangeOf(rec.Ws, stretch);
			object? cached = null;
			try
			{
				// A range's HasFormula is true only when every cell has a formula. A mixed or
				// single-cell stretch is read cell by cell.
				if (stretch.Count > 1 && span.HasFormula is true)
					cached = ReadOrNull(span);
			}
			catch { }
			foreach (var s in stretch)
			{
			string? onSheet = null;
			if (cached is not null)
				onSheet = CellValues.At(cached, s.Row - stretch[0].Row, s.Col - stretch[0].Col) as string;
			else
			{
				var cell = (Excel.Range)rec.Ws.Cells[s.Row, s.Col];
				try { if (cell.HasFormula is true) onSheet = FormulaAccessor.Read(cell) as string; }
				catch { /* read failure keeps the mismatch reason below */ }
			}
			// A cell that could not be read leaves onSheet null, which never matches and is
			// declined.
			if (onSheet != s.OldA1) declined.Add("changed since the preview");
			else live.Add(s);
		}
		}
		var plan1 = Stretches(live, s => (s.Row, s.Col))
			.Select(stretch => (stretch, span: RangeOf(rec.Ws, stretch))).ToList();
		var changed = 0;
		var detail = "";
		var undoClause = "";
		if (plan1.Count > 0)
		{
		using var tx = ActionHistory.Begin(app, Label);
		var caps = new CaptureSet(Label, true);
		// Undo capture is taken only when the whole set fits the journal limits. Otherwise no
		// journal step is added.
		if (caps.Fits(JournalCaps.Formulas, live.Count, plan1.Count))
			foreach (var (stretch, span) in plan1)
				caps.Take(TypedCells.SafeAddr(span),
					() => CellsCapture.Of(span, stretch.Count));
		if (caps.Entry(Label, ActionScope.NameOf(rec.Ws, "sheet")) is { } step) tx.Journal(step);
		var written = new List<Sib>();
		// A stretch is written in one go; a stretch that refuses is written cell by cell.
		using (new ExcelQuiet(app, true, false, false, true, Label, false))
		foreach (var (stretch, span) in plan1)
		{
		try
		{
			tx.Attempting();
			ExcelField.Write(span, NewFormulas(stretch));
			written.AddRange(stretch); changed += stretch.Count;
			continue;
		}
		catch (Exception ex) when (stretch.Count > 1)
		{
			Log.Info(Label + ": " + TypedCells.SafeAddr(span) + " refused its block write (" + NameDelete.FirstLine(ex.Message) + ") - cell by cell");
		}
		catch (Exception ex)
		{
			Refused(rec, stretch[0], span, ex, declined);
			continue;
		}
		foreach (var s in stretch)
		{
			var cell = (Excel.Range)rec.Ws.Cells[s.Row, s.Col];
			try
			{
				tx.Attempting();
				ExcelField.Write(cell, s.NewA1);
				written.Add(s); changed++;
			}
			catch (Exception ex)
			{
				Refused(rec, s, cell, ex, declined);
			}
		}
		}
		// This tells the recorded step that no cell was written.
		if (changed == 0) tx.WroteNothing(true);
		// Read each written cell's relocation back in its own row's frame: the same identity Ids gave its preview.
		var readB = new List<RelocateItem>();
		foreach (var stretch in Stretches(written, s => (s.Row, s.Col)))
		{
			var cached = ReadOrNull(RangeOf(rec.Ws, stretch));
			foreach (var s in stretch)
				readB.Add(new(CellValues.At(cached, s.Row - stretch[0].Row,
					s.Col - stretch[0].Col) as string ?? "", s.Row, s.Col, 0, 0));
		}
		var gotB = readB.Count == 0 ? null : Ids(app, rec.Ws, readB);
		// Each written cell should now have the identity the preview's new formula had; any other
		// identity is counted.
		var mismatch = gotB is null ? 0 : gotB.Count(x => x != rec.NewFp);
		if (mismatch > 0) detail = $" - but {mismatch} read back differently from the fix";
		undoClause = tx.UndoClause(" · Ctrl+Z undoes it");
		}
		var skipped = declined.Count == 0 ? ""
			: " (" + string.Join(", ", declined.GroupBy(x => x).Select(g => g.Count() == 1 ? g.Key : $"{g.Count()} {g.Key}").Take(3))
					+ (declined.GroupBy(x => x).Count() > 3 ? ", ..." : "") + ")";
		var overlay = $"skipped {declined.Count}{skipped}";
		// The zero-applied wording is used only when something was declined.
		var text = changed > 0 || declined.Count == 0
			? $"{Label}: applied to {changed} - {rec.Where}'s new formula{detail}"
			: $"Same Edit: applied to 0, {overlay} - {rec.Where}'s new formula{detail}";
		OfferStats.Note(Label, changed > 0 ? "applied" : "applied nothing (all skipped or refused)", rec.Where);
		StatusBarSafe.Set(app, text + undoClause);
		Log.Info(text);
		if (changed > 0 && declined.Count > 0)
			Log.Info(Label + ": " + overlay);
	}

	/// <summary>The new formulas of one stretch: a single formula, or a one-row or one-column array.</summary>
	private static object NewFormulas(List<Sib> stretch)
	{
		if (stretch.Count == 1) return stretch[0].NewA1;
		var first = stretch[0];
		var horizontal = stretch[1].Row == first.Row;
		// Three siblings along a row give object[1,3]; three down a column give object[3,1].
		var array = new object[horizontal ? 1 : stretch.Count,
			horizontal ? stretch.Count : 1];
		foreach (var s in stretch)
			array[s.Row - first.Row, s.Col - first.Col] = s.NewA1;
		return array;
	}

	private static void Refused(Rec rec, Sib s, Excel.Range cell, Exception ex, List<string> skipped)
	{
		// The refusal is classified by the cell's protection so the chip shows a plain reason.
		Log.Info(Label + ": " + CellGeometry.A1(s.Row, s.Col) + " refused the new formula (" + NameDelete.FirstLine(ex.Message) + ")");
		// The cell and its sheet's protection give the plain reason for the refusal.
		skipped.Add(Protection.Classify(rec.Ws, SheetPermission.Contents, ex, cell).Text);
	}

	private static void NativeTab(Excel.Application app, string why)
	{
		Log.Info(Label + ": Tab arrived after the preview ended (" + why + ") - nothing written; the active cell moves as Excel's Tab would");
		try
		{
			var active = app.ActiveCell;
			if (active is null || app.Selection is not Excel.Range sel) return;
			if (Convert.ToInt64(sel.CountLarge, System.Globalization.CultureInfo.InvariantCulture) <= 1 || sel.Areas.Count != 1)
			{
				// With a single cell or a multi-area selection, the move is one column right, and
				// nothing happens in the last column.
				if (active.Column < MaxCols) active.Offset[0, 1].Select();
				return;
			}
			var rows = sel.Rows.Count; var cols = sel.Columns.Count;
			// Row is zero-based inside the selection; col is already the next column, zero-based.
			var row = active.Row - sel.Row;
			var col = active.Column - sel.Column + 1;
			// Wraps like Excel's Tab inside a multi-cell selection. For B2:D3 with D2 active,
			// row=0 and col=3 reach cols=3, so the active cell becomes B3; from D3, row becomes
			// (1+1)%2=0, so it wraps back to B2.
			if (col >= cols)
			{
				col = 0;
				row = (row + 1) % rows;
			}
			((Excel.Range)sel.Cells[row + 1, col + 1]).Activate();
		}
		catch (Exception ex) { Log.Info(Label + ": the Tab move could not be made (" + ex.GetType().Name + ")"); }
	}
}
