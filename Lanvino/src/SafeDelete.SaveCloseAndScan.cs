using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
	/// <summary>Safe Delete: deletes a sheet without breaking the sheets that point at it. Every cell that pointed at the
	/// doomed sheet is frozen to what it showed; then the sheet goes - undoable until the workbook is saved.</summary>
	internal static partial class SafeDelete
	{
		private static List<Microsoft.Office.Interop.Excel.Worksheet> Doomed(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Workbook wb)
		{
			var doomed = new List<Microsoft.Office.Interop.Excel.Worksheet>();
			try
			{
				// Only worksheets are collected; with the prompt on, chart sheets in the selection
				// are passed over silently.
				foreach (object o in app.ActiveWindow.SelectedSheets)
				{
					if (o is Microsoft.Office.Interop.Excel.Worksheet s) doomed.Add(s);
					else if (Settings.Current.SafeDeleteNoPrompt)
					{
						StatusBarSafe.Set(app, "Safe Delete: a chart sheet is in the selection - Safe Delete works on worksheets. Nothing was changed.");
						return null;
					}
				}
			}
			catch (Exception ex) { Log.Warn($"Safe Delete: the selected sheets could not all be read - the delete takes the ones read, or the active sheet ({ex.Message})"); }
			// If nothing could be read, the active sheet is used; this cast throws when the active
			// sheet is a chart.
			if (doomed.Count == 0) doomed.Add((Microsoft.Office.Interop.Excel.Worksheet)app.ActiveSheet);
			// With no prompt, the selection is deleted as it stands.
			if (Settings.Current.SafeDeleteNoPrompt) return doomed;
			var visible = new List<string>();
			foreach (Microsoft.Office.Interop.Excel.Worksheet s in ModelSheets.Of(wb, false))
				if (s != null && !StashSheets.IsStash(s) && s.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible) visible.Add(s.Name);
			var picked = SheetPicker.Pick("Safe Delete", "Tick the sheets to delete. Every formula, name, chart series and dropdown that points at them is frozen to its value first. Ctrl+Z brings them back until you save.",
				"Delete", visible, doomed.Select(d => d.Name).ToList(), "delete", out string pickError);
			if (picked == null)
			{
				// A null pickError means the user cancelled; anything else means the picker failed
				// to open.
				StatusBarSafe.Set(app, pickError == null ? "Safe Delete: cancelled. Nothing was changed."
					: "Safe Delete: the sheet picker could not open (" + pickError + "). Nothing was changed.");
				return null;
			}
			if (picked.Count == 0) { StatusBarSafe.Set(app, "Safe Delete: no sheet was ticked. Nothing was changed."); return null; }
			// The picker returns names, so each one is looked up again in this workbook.
			return picked.Select(n => (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[n]).ToList();
		}

		/// <summary>Counts the visible sheets that stay once the doomed ones are gone. A sheet whose visibility cannot be
		/// read counts as visible, so the delete is tried.</summary>
		private static int VisibleLeft(Microsoft.Office.Interop.Excel.Workbook wb, ISet<string> doomedNames)
		{
			int left = 0;
			foreach (object o in wb.Sheets)
			{
				try
				{
					if (o is Microsoft.Office.Interop.Excel.Worksheet s)
					{ if (!doomedNames.Contains(s.Name) && !StashSheets.IsStash(s) && s.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible) left++; }
					else if (o is Microsoft.Office.Interop.Excel.Chart c && c.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible) left++;
				}
				catch (Exception ex)
				{
					// Counting an unreadable sheet as visible errs towards trying the delete;
					// Excel itself refuses to delete the last visible sheet.
					left++;
					Log.Info("Safe Delete: a sheet's visibility could not be read - counted as visible, so the delete is tried (" + NameDelete.FirstLine(ex.Message) + ")");
				}
			}
			return left;
		}

		/// <summary>Reads the large sheets the snapshot skipped: the formula cells that point at the deleted sheets, and
		/// those that could not be checked, go to the reach.</summary>
		private static void ReadLargeSheets(Microsoft.Office.Interop.Excel.Workbook wb, SafeDeletePlan.Reach reach,
			HashSet<string> doomedNames, List<string> tableNames, ICollection<string> localSheets)
		{
			foreach (string name in SnapshotBuilder.Instance.SkippedNames.ToList())
			{
				// Doomed sheets are not scanned, since their own cells go with them.
				if (doomedNames.Contains(name)) continue;
				// A name that no longer resolves to a worksheet counts as unread, never as clear.
				if (!(SheetNamed(wb, name) is Microsoft.Office.Interop.Excel.Worksheet doomedSheet)) { reach.LargeUnread.Add(name); continue; }
				if (StashSheets.IsStash(doomedSheet)) continue;
				LargeSheets.Read scan;
				try { scan = LargeSheets.Scan(doomedSheet, localSheets, wb.Name, a => UsesAnySheet(a, doomedNames)); }
				catch (Exception ex) { reach.LargeUnread.Add(name); Log.Info("Safe Delete: large sheet '" + name + "' could not be read (" + NameDelete.FirstLine(ex.Message) + ")"); continue; }
				var captured = new List<(int, int)>(); var unreadCap = new List<(int, int)>();
				foreach (var b in scan.Unique)
				{
					// Blocks with no cells or no answer are skipped.
					if (b.Cells == null || b.Answer == null) continue;
					// A block whose formula does not reach a doomed sheet goes in unreadCap; both
					// lists are handed to AddLarge.
					if (UsesAnySheet(b.Answer, doomedNames)) captured.AddRange(b.Cells); else unreadCap.AddRange(b.Cells);
				}
				reach.AddLarge(name, captured, unreadCap);
				// A partial scan or formula cells without text mark the sheet as unread, even when
				// cells were already captured.
				if (!scan.Complete) { reach.LargeUnread.Add(name); Log.Info("Safe Delete: large sheet '" + name + "' was not read to the end - " + scan.Why); }
				else if (scan.UnreadCells > 0) { reach.LargeUnread.Add(name); Log.Info("Safe Delete: " + scan.UnreadCells.ToString("N0") + " formula cell(s) on large sheet '" + name + "' gave no formula text"); }
				Log.Info("Safe Delete: large sheet '" + name + "' read - " + captured.Count.ToString("N0") + " cell(s) point at the deleted sheet(s), " + unreadCap.Count.ToString("N0") + " could not be checked");
			}
		}

		/// <summary>The live undo holders whose stash is still placed in this workbook.</summary>
		private static List<IStashHolder> LiveIn(Microsoft.Office.Interop.Excel.Workbook wb)
		{
			var mine = new List<IStashHolder>();
			foreach (IStashHolder h in Live.ToList())
			{
				try
				{
					if (!h.HasStash) continue;
					// The name comparison catches the same workbook reached through a different
					// COM wrapper.
					if (h.Book == wb || h.Book.FullName == wb.FullName) mine.Add(h);
				}
				catch { Live.Remove(h); }
			}
			return mine;
		}

		/// <summary>Drops the undo stashes placed in the workbook once it has been saved, re-arms Ctrl+Z and queues a second
		/// save that writes the workbook without them.</summary>
		internal static void OnAfterSave(Microsoft.Office.Interop.Excel.Workbook wb)
		{
			// The second save raises this hook again; the flag stops it from dropping and queueing
			// once more.
			if (_resaving) return;
			var mine = LiveIn(wb);
			if (mine.Count == 0) return;
			// Every holder is asked to drop, even after one fails; one failure is enough to stop
			// the re-save.
			bool me = true;
			foreach (IStashHolder h in mine) me &= h.DropStashes(SavedWhy);
			if (!me) { Log.Error("An undo stash could not be dropped after the save - the saved file still holds a very-hidden Lanvino sheet", null); return; }
			// An empty silent action is begun so that Ctrl+Z is armed again once the stash behind
			// it is gone.
			try { using (WriteTx t = ActionHistory.BeginSilent((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, "Safe Delete (stash dropped)")) t.Attempting(); }
			catch (Exception ex) { Log.Warn($"Safe Delete: Ctrl+Z could not be re-armed after the stash was dropped ({ex.Message})"); }
			// The book is queued so that a close arriving before the macro runs can find it and do
			// the second save itself.
			Resaves.Add(wb);
			ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
			{
				// Remove returns false when OnBeforeClose has already taken the book, so the save
				// is never done twice.
				if (Resaves.Remove(wb)) SecondSave(wb);
			});
		}
		/// <summary>Saves the workbook again, with the after-save hook held off. Returns whether the save ran AND the book
		/// is clean afterwards.</summary>
		private static bool SecondSave(Microsoft.Office.Interop.Excel.Workbook wb)
		{
			// The flag is cleared in finally, so a failed save does not leave the after-save hook
			// switched off.
			_resaving = true;
			try
			{
				wb.Save();
				// Save can return while the book is still marked unsaved; only a clean book counts
				// as success.
				if (wb.Saved) { Log.Info("The workbook was saved once more, without the undo stash"); return true; }
				Log.Info("The second save (the one without the undo stash) left the workbook marked unsaved");
				return false;
			}
			catch (Exception ex) { Log.Error("The second save (the one without the undo stash) failed - the file on disk still holds a very-hidden Lanvino sheet until the next save", ex); return false; }
			finally { _resaving = false; }
		}

		/// <summary>On a close: a second save still queued for this book is done first; otherwise the undo stashes are
		/// dropped through a re-issued close, and a close that then does not go through is reported.</summary>
		internal static bool OnBeforeClose(Microsoft.Office.Interop.Excel.Workbook wb, ref bool cancel)
		{
			bool command = _closeCommand; _closeCommand = false;
			var resaved = Resaves.Select(b => XBook.SameBookAnswer(b, wb)).ToList();
			bool anyMine = resaved.Any(a => a.Is(out bool yes) && yes);
			int kept = resaved.FindIndex(a => !a.Known);
			if (kept >= 0 && !anyMine) Log.Info("Safe Delete: could not tell whether a queued second save is this closing book's (" + resaved[kept].Why + ") - it stays queued, and this close runs without it");
			// Resaves and resaved are index-aligned here, so the backward loop below can remove by
			// index; a queued second save that reaches this book after the close would find it
			// gone, so it is done now.
			if (anyMine) // the close overtook the second save - the queued task would find the book gone, so save here
			{
				// Walking from the end keeps the earlier indexes valid while entries are removed.
				for (int i = Resaves.Count - 1; i >= 0; i--) if (resaved[i].Is(out bool y) && y) Resaves.RemoveAt(i);
				// A second save that left the book clean lets the close go on untouched.
				if (SecondSave(wb)) return false;
				cancel = true;
				// The close is cancelled and re-issued from a queued macro, which tries the second
				// save again before closing.
				Reissue(wb, "the close held for the second save", command, () => SecondSave(wb));
				Log.Info("Safe Delete: the second save (the one without the undo stash) did not land in the close - the close is held to try it again");
				return true;
			}
			var mine = LiveIn(wb);
			if (mine.Count == 0) return false;
			// A Saved flag that cannot be read counts as unsaved, so the stashes are dropped
			// before the close rather than left in the file.
			bool clean = false; try { clean = wb.Saved; } catch { }
			// A clean book closes without a save prompt, so the stash is never written; its
			// holders are only forgotten.
			if (clean) { foreach (IStashHolder h in mine) Live.Remove(h); return false; }
			cancel = true;
			Reissue(wb, "the re-issued close", command, () => {
				// A holder whose stash could not be dropped is forgotten, so later hooks no longer
				// try it.
				foreach (IStashHolder h in mine) if (!h.DropStashes("the workbook was closing")) Live.Remove(h);
			}, () => CloseCancelled(mine));
			return true;
		}

		/// <summary>Closes the workbook again in a queued macro. A close that did not go through is followed up by
		/// cancelled; one that did goes on to FinishClose.</summary>
		private static void Reissue(Microsoft.Office.Interop.Excel.Workbook wb, string what, bool closeCommand, Action first, Action cancelled = null)
		{
			// The exit flag is read now, while the close event is running; the queued macro runs
			// later.
			bool exit = _exitCommand;
			// A close that came from the close command, or with Ctrl held down, closes only this
			// book, so FinishClose does not go on to close Excel.
			bool bookOnly = closeCommand || (GetKeyState(VK_CONTROL) & 0x8000) != 0;
			ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() => {
				bool closed = false;
				// The close runs only after first() has finished, so whatever first() writes or
				// drops happens before the book goes.
				try { first(); wb.Close(); closed = true; }
				catch (Exception e) { Log.Info("Safe Delete: " + what + " did not complete - " + NameDelete.FirstLine(e.Message)); }
				bool inScene;
				// Reading Name on a closed workbook throws, so a name that reads means the close
				// was turned away.
				try { _ = wb.Name; inScene = true; } catch { inScene = false; }
				if (inScene) { try { cancelled?.Invoke(); } catch (Exception e) { Log.Error("Safe Delete: the cancelled close could not be followed up", e); } return; }
				if (closed) FinishClose(wb, exit, bookOnly);
			});
		}

		/// <summary>Reports a close that was turned away after the undo copies were dropped for it. Holders that still
		/// have their stash are held.</summary>
		private static void CloseCancelled(List<IStashHolder> dropped)
		{
			foreach (IStashHolder h in dropped.Where(h => h.HasStash)) Hold(h);
			var labels = dropped.Where(h => !h.HasStash).Select(h => (h as IAction)?.Label ?? "an undo").ToList();
			if (labels.Count == 0) return;
			Log.Info("Safe Delete: the close was cancelled after the undo copy of " + string.Join(", ", labels) + " was dropped for it - Ctrl+Z can no longer bring that back");
			try { StatusBarSafe.Set((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application,
				"cymelor: the close was cancelled, but the undo copy of " + labels[0] + (labels.Count > 1 ? " (and " + (labels.Count - 1) + " more)" : "") + " was already dropped so a Save could not write it - Ctrl+Z can no longer bring it back"); }
			catch (Exception ex) { Log.Warn($"Safe Delete: the cancelled close could not be said on the status line ({ex.Message})"); }
		}

		/// <summary>After a re-issued close went through: goes on with Excel's Exit when the close was part of it, or
		/// closes Excel when no workbook is left on screen.</summary>
		private static void FinishClose(Microsoft.Office.Interop.Excel.Workbook closed, bool exit, bool bookOnly)
		{
			if (bookOnly && !exit) return;
			try
			{
				var app = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
				// A book that is still open means nothing is left to finish.
				try { _ = closed.Name; return; } // still open
				catch { }
				// The exit flag is set again before Quit so the close events raised by the exit
				// see it as part of the exit.
				if (exit) { Log.Info("Safe Delete: the re-issued close was part of Excel's Exit - going on with the exit"); _exitCommand = true; app.Quit(); return; }
				// Only a session the user controls is closed when no window is left.
				if (!app.UserControl) return;
				// An open Protected View window counts as a workbook on screen.
				if (app.ProtectedViewWindows.Count > 0) return;
				foreach (object o in app.Workbooks)
					foreach (object w in ((Microsoft.Office.Interop.Excel.Workbook)o).Windows)
						if (((Microsoft.Office.Interop.Excel.Window)w).Visible) return;
				Log.Info("Safe Delete: the re-issued close left no workbook on screen - closing Excel, as closing that window would have");
				// WM_CLOSE is posted to the main window, as the user closing the last window would
				// do, rather than calling Quit.
				PostMessage((IntPtr)app.Hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
			}
			catch (Exception e) { Log.Error("Safe Delete: could not finish what the re-issued close was part of", e); }
		}

		internal static void NoteCloseCommand(bool exit)
		{
			if (exit) { _exitCommand = true; return; }
			_closeCommand = true;
		}

		internal static void ForgetCloseCommand()
		{
			_closeCommand = false;
			_exitCommand = false;
		}

		/// <summary>The units to freeze on a sheet: every spill area and array block found in the rects whole, and the
		/// rest of the rects around them.</summary>
		private static List<Unit> UnitsOn(Microsoft.Office.Interop.Excel.Worksheet ws, HashSet<(int, int, int, int)> rects, ref int probes)
		{
			var units = new List<Unit>();
			var seen = new HashSet<string>(StringComparer.Ordinal);
			var holes = new List<(int, int, int, int)>();
			string sheet = ActionScope.NameOf(ws, "");
			Microsoft.Office.Interop.Excel.Range CellsRange(int r1, int c1, int r2, int c2) => r1 == r2 && c1 == c2
				? (Microsoft.Office.Interop.Excel.Range)ws.Cells[r1, c1]
				: ws.Range[(Microsoft.Office.Interop.Excel.Range)ws.Cells[r1, c1], (Microsoft.Office.Interop.Excel.Range)ws.Cells[r2, c2]];
			void AddBlock(Microsoft.Office.Interop.Excel.Range block)
			{
				if (block == null) return;
				int top = block.Row, left = block.Column;
				var rect = (top, left, top + block.Rows.Count - 1, left + block.Columns.Count - 1);
				// Overlapping rects can find the same block more than once; the rect string key
				// keeps it once.
				if (!seen.Add(rect.ToString())) return;
				holes.Add(rect);
				units.Add(new Unit { Range = block, Whole = true, Sheet = sheet, Rect = rect });
			}
			// Sorting the rects makes the unit order the same on every run.
			foreach (var (r1, c1, r2, c2) in rects.OrderBy(q => q))
			{
				Microsoft.Office.Interop.Excel.Range area;
				try { area = CellsRange(r1, c1, r2, c2); }
				catch { continue; }
				try
				{
					foreach (var hit in BlockScan.Find(area, r => TypedCells.Late(r, "HasSpill"),
						cell => TypedCells.Late(cell, "SpillParent") is Microsoft.Office.Interop.Excel.Range parent ? TypedCells.Late(parent, "SpillingToRange") as Microsoft.Office.Interop.Excel.Range : null,
						ref probes))
						AddBlock(hit.Item2);
					// Spill ranges are found before array blocks; a block already found as a spill
					// is not added again.
					foreach (var hit in BlockScan.Find(area, r => (object)r.HasArray, SheetRead.ArrayBlock, ref probes))
						AddBlock(hit.Item2);
				}
				catch (Exception ex) { Log.Info("Safe Delete: the array blocks in " + TypedCells.SafeAddr(area) + " could not all be found - " + ex.Message); }
			}
			foreach (var rect in rects.OrderBy(q => q))
			{
				// Minus cuts the whole blocks out of each rect, so no cell is frozen twice and no
				// block is split.
				foreach (var (r1, c1, r2, c2) in Painting.Minus(rect, holes))
				{
					try { units.Add(new Unit { Range = CellsRange(r1, c1, r2, c2), Sheet = sheet, Rect = (r1, c1, r2, c2) }); }
					catch (Exception ex) { Log.Warn($"Safe Delete: the block R{r1}C{c1}:R{r2}C{c2} on '{ActionScope.NameOf(ws, "a sheet")}' could not be addressed, so its formulas are not frozen ({ex.Message})"); }
				}
			}
			return units;
		}

		/// <summary>Every formula on the sheet with its row and column, read for table references. When the formula list
		/// cannot be read, the whole used range is read instead.</summary>
		private static List<(int row, int col, string formula)> ReadTableFormulas(Microsoft.Office.Interop.Excel.Worksheet ws)
		{
			var found = new List<(int, int, string)>();
			Answer<Microsoft.Office.Interop.Excel.Range> special = SheetRead.Special(ws, Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeFormulas);
			// A read that succeeds with no range means the sheet has no formulas; a failed read
			// falls back to the used range.
			if (special.Is(out Microsoft.Office.Interop.Excel.Range formulas) && formulas == null) return found;
			IEnumerable<Microsoft.Office.Interop.Excel.Range> areas;
			int untold = 0;
			if (formulas != null) areas = formulas.Areas.Cast<Microsoft.Office.Interop.Excel.Range>();
			else
			{
				string sheetName = ActionScope.NameOf(ws, "a sheet");
				try { areas = new[] { ws.UsedRange }; }
				catch (Exception ex)
				{
					Log.Info("Safe Delete: the formulas on '" + sheetName + "' could not be read for table references (" + special.Why + "; then the used range: " + NameDelete.FirstLine(ex.Message) + ")");
					return new List<(int, int, string)>();
				}
				Log.Info("Safe Delete: the formula list on '" + sheetName + "' is unread (" + special.Why + "), so its whole used range is read for table references instead");
			}
			foreach (Microsoft.Office.Interop.Excel.Range area in areas)
			{
				int row = area.Row, col = area.Column, rows = area.Rows.Count, cols = area.Columns.Count;
				// Every cell in an area of the formula list is a formula; a used-range area has to
				// be checked, and HasFormula can come back mixed, as null.
				object hasFormula = formulas != null ? (object)true : (object)area.HasFormula;
				if (hasFormula is bool any && !any) continue;
				object[,] text = SnapshotBuilder.As2D(FormulaAccessor.Read(area), rows, cols);
				if (text == null) continue;
				var isFormula = new bool[rows + 1, cols + 1];
				// HasFormula true marks the whole area as formulas; in other cases each cell is
				// classified below.
				if (hasFormula is bool all && all)
				{
					for (int r = 1; r <= rows; r++)
						for (int c = 1; c <= cols; c++)
							isFormula[r, c] = true;
				}
				else
				{
					var runs = new List<(int, int, int)>();
					SnapshotBuilder.ClassifyFormulas(text, SnapshotBuilder.As2D((object)area.Value2, rows, cols), isFormula, rows, cols,
						(c, r1, r2) => (object)((Microsoft.Office.Interop.Excel.Range)area.Range[area.Cells[r1, c], area.Cells[r2, c]]).HasFormula,
						out string why, runs);
					foreach (var (c, r1, r2) in runs)
						for (int r = r1; r <= r2; r++) { isFormula[r, c] = true; untold++; }
				}
				for (int r = 1; r <= rows; r++)
					for (int c = 1; c <= cols; c++)
						if (isFormula[r, c] && text[r, c] is string formula)
							found.Add((row + r - 1, col + c - 1, formula));
			}
			if (untold > 0) Log.Info("Safe Delete: " + untold.ToString("N0") + " cell(s) on '" + ActionScope.NameOf(ws, "a sheet") + "' could not be told formula from text - read as formulas for table references");
			return found;
		}

		/// <summary>The units joined into one range for the journal, or null when they cannot be joined.</summary>
		private static Microsoft.Office.Interop.Excel.Range UnionOf(Microsoft.Office.Interop.Excel.Application app, List<Unit> units)
		{
			try
			{
				Microsoft.Office.Interop.Excel.Range all = null;
				// A null result stands for an empty unit list; Union throws across sheets or on a
				// bad range, which returns null here as well.
				foreach (Unit u in units) all = all == null ? u.Range : app.Union(all, u.Range);
				return all;
			}
			catch (Exception ex)
			{
				Log.Info("Safe Delete: the inbound formulas could not be joined for the journal - " + ex.Message);
				return null;
			}
		}
	}
}
