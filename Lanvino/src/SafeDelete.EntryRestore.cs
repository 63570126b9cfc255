/*
 * Moves the names, chart series formulas and dropdown lists recorded by a safe-delete Entry back
 * to their earlier text on undo (Thaw, PutNames) and forward to frozen literal text on redo
 * (FreezeAgain). Each name, series and dropdown is first read and classed by SafeDeletePlan.Of as
 * unchanged, unreadable, changed since, or writable, and only writable ones are written. The rest
 * go to the problems, kept or uncovered lists. LeftAtRedo carries a redo-time verdict into the
 * next undo, so an item flagged at redo is reported rather than overwritten. A small guard class
 * and parsers for a JSON series_args reply sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
  internal static partial class SafeDelete
  {
    /// <summary>
    /// Holds one ExcelQuiet guard over the application for the life of a using block; only the
    /// events flag is left to the caller, every other setting is fixed here.
    /// </summary>
    internal sealed class Quiet : IDisposable
    {
      private readonly ExcelQuiet _guard;
      internal Quiet(Excel.Application app, bool events = true)
      {
        _guard = new ExcelQuiet(app, true, true, events, false, "Stash", true);
      }
      public void Dispose()
      {
        _guard.Dispose();
      }

    }

    private sealed partial class Entry
      : IAction, IActionSize, ISealableAction, IDiscardable, IStashHolder, IPendingAction, IStructuralAction
    {
      /// <summary>
      /// Reads each recorded name and decides whether it can be written, without writing anything.
      /// back selects undo (write the old formula, expect After) or redo (write After, expect the
      /// old formula). Returns null when there are no names or the name list cannot be read;
      /// otherwise the live name keys and the names to write with their text. Reports go to
      /// uncovered or kept when given, else to problems.
      /// </summary>
      private (ICollection<string> live, List<(NameRec rec, Excel.Name bound, string to)>)? PlanNames(
        bool back, List<string> problems, List<string> kept = null, List<string> uncovered = null)
      {
        if (_names.Count == 0) return null;
        Dictionary<string, Excel.Name> live;
        try { live = NameDelete.LiveByName(_wb); }
        catch (Exception getErr)
        {
          (uncovered ?? problems).Add(SafeDeletePlan.UnreadAtUndo(string.Format("{0:N0} frozen name(s)", _names.Count),
            "the name list could not be read: " + NameDelete.FirstLine(getErr.Message)));
          // On redo a failed list read marks every name Unread, so a later undo that reaches them
          // treats them as unread.
          if (!back) foreach (var rec in _names) rec.LeftAtRedo = SafeDeletePlan.Restore.Unread;
          return null;
        }
        var planned = new List<(NameRec rec, Excel.Name bound, string to)>();
        foreach (var rec in _names)
        {
          // now is the text this pass would write and was the text expected to be there; in this
          // file Of always takes the reading, then the text to write, then the expected text.
          string now = back ? rec.Old.formula : rec.After, was = back ? rec.After : rec.Old.formula;
          // On undo, a name whose frozen text could not be read at redo time is reported and
          // skipped.
          if (back && rec.AfterUnread != null)
          {
            (uncovered ?? problems).Add(SafeDeletePlan.UnreadAtUndo("name '" + rec.Full + "'", rec.AfterUnread));
            continue;
          }
          // Preset on redo so a name missing from the list keeps the Unread verdict; the check
          // below overwrites it once the name is read.
          if (!back) rec.LeftAtRedo = SafeDeletePlan.Restore.Unread;
          Excel.Name bound;
          if (!live.TryGetValue(rec.Full, out bound))
            (uncovered ?? problems).Add(SafeDeletePlan.UnreadAtUndo("name '" + rec.Full + "'", "it is not in the name list"));
          else
          {
            string at; string reading = NameText(bound, out at);
            var state = SafeDeletePlan.Of(reading, now, was);
            // Redo keeps only a Changed verdict and clears LeftAtRedo for Write or Unchanged; an
            // Unread reading leaves the preset Unread in place.
            if (!back && state != SafeDeletePlan.Restore.Unread) rec.LeftAtRedo = state == SafeDeletePlan.Restore.Changed ? state : (SafeDeletePlan.Restore?)null;
            if (state == SafeDeletePlan.Restore.Unchanged) continue;
            // On undo a verdict saved at redo wins, so a name that redo found changed or
            // unreadable is reported, not written back.
            if (back) state = rec.LeftAtRedo ?? state;
            if (state == SafeDeletePlan.Restore.Unread) (uncovered ?? problems).Add(SafeDeletePlan.UnreadAtUndo("name '" + rec.Full + "'", at));
            else if (state == SafeDeletePlan.Restore.Changed) { if (kept != null) kept.Add("name '" + rec.Full + "'"); else problems.Add("name '" + rec.Full + "' was changed since (it reads " + reading + ")"); }
            else
            {
              if (!back)
              {
                // Redo freezes the name to its current literal: the text ReadLiteral returns
                // through write becomes both After and the text to set, and a non-null return is
                // the reason it failed.
                string write, afterReading = ReadLiteral(bound, out write);
                if (afterReading != null) { problems.Add("name '" + rec.Full + "' could not be read again (" + afterReading + "), so it was not frozen"); continue; }
                rec.After = now = write;
              }
              planned.Add((rec, bound, now));
            }
          }
        }
        return (live.Keys, planned);
      }

      /// <summary>
      /// Writes a PlanNames result through SetNames. Only undo passes the old local-sheet flag;
      /// redo always passes false. After a redo each name is sealed from the capture SetNames
      /// returned for it, or from the bound Name when none came back.
      /// </summary>
      private void SetPlanned(Excel.Application app, bool back, (ICollection<string> live, List<(NameRec, Excel.Name, string)> recs)? plan, List<string> problems)
      {
        if (plan == null) return;
        var current = SetNames(app, _wb, plan.Value.recs.Select(t =>
        {
          return (t.Item1.Full, t.Item2, t.Item3, back && t.Item1.Old.localSheet);
        }).ToList(), problems);
        if (!back)
          foreach (var t in plan.Value.recs)
          {
            NameRec rec = t.Item1;
            Excel.Name bound = t.Item2;
            NameCapture cur;
            if (current.TryGetValue(rec.Full, out cur)) SealName(rec, cur);
            else SealName(rec, bound);
          }
      }

      /// <summary>
      /// Undo for the names kept in _readers: a listed, readable name is set back to its old
      /// formula and local flag when its reading still matches Seal. Names already at the old
      /// formula are skipped, changed ones go to kept and unreadable ones to uncovered.
      /// </summary>
      private void PutNames(Excel.Application app, List<string> problems, List<string> kept, List<string> uncovered)
      {
        if (_readers.Names.Count == 0) return;
        Dictionary<string, Excel.Name> live;
        try { live = NameDelete.LiveByName(_wb); }
        catch (Exception getErr)
        {
          // A failed list read reports all these names as one uncovered entry with a count.
          uncovered.Add(SafeDeletePlan.UnreadAtUndo(string.Format("{0:N0} name(s) kept for the undo", _readers.Names.Count),
            "the name list could not be read: " + NameDelete.FirstLine(getErr.Message)));
          return;
        }
        var planned = new List<(string full, Excel.Name bound, string back, bool local)>();
        foreach (var rec in _readers.Names)
        {
          // Names that could not be read when recorded have nothing to restore.
          if (rec.Unread) continue;
          Excel.Name bound;
          if (!live.TryGetValue(rec.Full, out bound))
          { uncovered.Add(SafeDeletePlan.UnreadAtUndo("name '" + rec.Full + "'", "it is not in the name list")); continue; }
          string at; string reading = NameText(bound, out at);
          var state = SafeDeletePlan.Of(reading, rec.Old.formula, rec.Seal);
          if (state == SafeDeletePlan.Restore.Unchanged) continue;
          if (state == SafeDeletePlan.Restore.Unread) uncovered.Add(SafeDeletePlan.UnreadAtUndo("name '" + rec.Full + "'", at));
          else if (state == SafeDeletePlan.Restore.Changed) kept.Add("name '" + rec.Full + "'");
          else planned.Add((rec.Full, bound, rec.Old.formula, rec.Old.localSheet));
        }
        SetNames(app, _wb, planned, problems);
      }

      /// <summary>
      /// Undo for one chart series: Before is written back only when the live formula still reads
      /// After and redo left no verdict. An unreadable series goes to uncovered, a changed one to
      /// kept, and any exception to problems with its first line.
      /// </summary>
      private static void SetFormula(SeriesRec s, List<string> problems, List<string> kept, List<string> uncovered)
      {
        try
        {
          var now = SafeDeletePlan.Of(SeriesText(s.Series), s.Before, s.After);
          if (now == SafeDeletePlan.Restore.Unchanged) return;
          // A redo verdict overrides this reading, so a series redo saw as changed stays in kept
          // even if it now reads After.
          now = s.LeftAtRedo ?? now;
          if (now == SafeDeletePlan.Restore.Unread) uncovered.Add(SafeDeletePlan.UnreadAtUndo("chart series " + s.Where, null));
          else if (now != SafeDeletePlan.Restore.Write) kept.Add("chart series " + s.Where);
          else s.Series.Formula = s.Before;
        }
        catch (Exception setErr) { problems.Add("chart series " + s.Where + ": " + NameDelete.FirstLine(setErr.Message)); }
      }

      /// <summary>
      /// Redo check for one series, run before any write. true means the formula still reads Before
      /// and the cached Values, XValues and Title were refreshed, so Freeze may run. A null After
      /// is compared as empty text. A series already at After returns false with no report.
      /// </summary>
      private static bool Reread(SeriesRec s, List<string> problems)
      {
        var now = SafeDeletePlan.Of(SeriesText(s.Series), s.After ?? "", s.Before);
        if (now == SafeDeletePlan.Restore.Unchanged) return false;
        if (now != SafeDeletePlan.Restore.Write)
        {
          s.LeftAtRedo = now;
          problems.Add("chart series " + s.Where + " " + (now == SafeDeletePlan.Restore.Unread ? "could not be read" : "was changed since"));
          return false;
        }
        try
        {
          // Only the caches captured originally are refreshed; null ones stay null.
          if (s.Values != null) s.Values = s.Series.Values;
          if (s.XValues != null) s.XValues = s.Series.XValues;
          if (s.Title != null) s.Title = s.Series.Name;
        }
        catch (Exception getErr)
        {
          // Clearing the verdict lets the next undo judge the series from its reading alone.
          s.LeftAtRedo = null;
          problems.Add("chart series " + s.Where + " could not be read again, so it was not frozen (" + NameDelete.FirstLine(getErr.Message) + ")");
          return false;
        }
        s.LeftAtRedo = null;
        return true;
      }

      /// <summary>
      /// Redo: re-reads every unit, name, series and dropdown first and writes afterwards, so each
      /// read sees the workbook as it stood before this pass wrote anything. Whole units are read
      /// without a prefix, the rest with TextPrefix.HideFormula.
      /// </summary>
      private void FreezeAgain(Excel.Application app, List<string> problems)
      {
        foreach (Unit u in _units)
        {
          try
          {
            u.Values = TypedCells.ReadValues(u.Range, u.Whole ? null : (TextPrefix?)TextPrefix.HideFormula);
          }
          catch (Exception getErr)
          {
            // A null Values drops the unit from both write loops below.
            u.Values = null;
            problems.Add(TypedCells.SafeAddr(u.Range) + ": its values could not be read again, so it was not frozen (" + NameDelete.FirstLine(getErr.Message) + ")");
          }
        }
        var namePlan = PlanNames(false, problems);

        // ToList makes Reread run now, before the writes, instead of lazily inside the Freeze
        // loop; the same holds for the list reads below.
        List<SeriesRec> back = _series.Where(delegate(SeriesRec s) { return Reread(s, problems); }).ToList();
        var listBacks = _lists.Select(delegate(ListRec l)
        {
          string literal; string fault = ListLiteralNow(l, out literal);
          return (l, fault, literal);
        }).ToList();

        int written = 0, scratched = 0;
        // Whole units are written before partial ones, with written and scratched counted across
        // both loops.
        foreach (Unit u in _units.Where(delegate(Unit u) { return u.Whole && u.Values != null; })) WriteUnit(u, ref written, ref scratched, problems);
        foreach (Unit u in _units.Where(delegate(Unit u) { return !u.Whole && u.Values != null; })) WriteUnit(u, ref written, ref scratched, problems);
        SetPlanned(app, false, namePlan, problems);
        foreach (SeriesRec s in back) Freeze(s, problems);
        // Each dropdown gets the fault and literal read before the writes, so SetList does not
        // read it again.
        foreach (var part in listBacks) { var l = part.l; string from = part.Item2, to = part.Item3; SetList(l, false, problems, null, null, (from, to)); }
      }

      /// <summary>
      /// Undo: names, then replayed edits, then series and dropdowns. Write errors land in problems
      /// as they happen; changed-since items follow with a suffix, and unread ones come last, e.g.
      /// an edited series ends up as "chart series X (changed since)" after any write errors.
      /// </summary>
      private void Thaw(Excel.Application app, List<string> problems)
      {
        var kept = new List<string>(); var uncovered = new List<string>();
        WriteNames(app, true, problems, kept, uncovered);
        ReplayEdits(app, problems, uncovered);
        foreach (SeriesRec s in _series) SetFormula(s, problems, kept, uncovered);
        foreach (ListRec l in _lists) SetList(l, true, problems, kept, uncovered);
        problems.AddRange(kept.Select(delegate(string k) { return k + " (changed since)"; }));
        problems.AddRange(uncovered);
      }

      /// <summary>
      /// Moves one dropdown's list source. Undo writes Before and expects Seal; redo writes After
      /// and expects Before, first replacing After with the current literal and then recording Seal
      /// from what the list reads after the write. readNow, when given, is a (fault, literal) pair
      /// read earlier.
      /// </summary>
      private static void SetList(ListRec l, bool back, List<string> problems, List<string> kept = null, List<string> uncovered = null, (string fault, string literal)? readNow = null)
      {
        string was = back ? l.Before : l.After;
        string now = back ? l.Seal : l.Before;
        try
        {
          string at = ListText(l);
          var state0 = SafeDeletePlan.Of(at, was, now);
          if (state0 == SafeDeletePlan.Restore.Unchanged)
          {
            // Already at the target on redo: this reading becomes the seal the next undo compares
            // against.
            if (!back) l.Seal = at;
            return;
          }
          // On undo a verdict saved at redo wins over the current reading.
          if (back) state0 = l.LeftAtRedo ?? state0;
          if (!back && state0 == SafeDeletePlan.Restore.Write)
          {
            string literalNow;
            (string fault, string literal) part = readNow ?? (ListLiteralNow(l, out literalNow), literalNow);
            string fault = part.fault, literal = part.literal;
            if (fault != null) { l.LeftAtRedo = null; problems.Add(fault + " could not be read again, so it was not frozen"); return; }
            l.After = was = literal;
          }
          if (state0 != SafeDeletePlan.Restore.Write)
          {
            bool unread = state0 == SafeDeletePlan.Restore.Unread;
            // On redo, and on undo without the matching list, the verdict goes to problems and is
            // saved in LeftAtRedo for the next undo.
            if (back && unread && uncovered != null) uncovered.Add(SafeDeletePlan.UnreadAtUndo("dropdown " + l.Where, null));
            else if (back && kept != null) kept.Add("dropdown " + l.Where);
            else { problems.Add("dropdown " + l.Where + " " + (unread ? "could not be read" : "was changed since")); l.LeftAtRedo = state0; }
            return;
          }
          // Rewrites the validation as a list with the stored alert style, using was as its
          // source.
          l.Cells.Validation.Modify(Excel.XlDVType.xlValidateList, l.Alert, Excel.XlFormatConditionOperator.xlBetween, was);
          if (!back) { l.Seal = ListText(l); l.LeftAtRedo = null; }
        }
        catch (Exception setErr) { problems.Add("dropdown " + l.Where + ": " + NameDelete.FirstLine(setErr.Message)); }
      }
    }

    /// <summary>
    /// Parses a series_args reply through ReplyRead, either from text or from an already parsed
    /// element.
    /// </summary>
    internal sealed class SeriesArgsReply { internal bool Ok; internal string Why; internal List<SeriesArgs> Answers = new List<SeriesArgs>(); internal List<string> Unread = new List<string>();
      internal static Answer<SeriesArgsReply> Read(string json) { return ReplyRead.Parse("series_args", json, Build); }
      internal static Answer<SeriesArgsReply> Read(JsonElement root) { return ReplyRead.Parse("series_args", root, Build); }
      private static SeriesArgsReply Build(JsonElement r)
      {
        // A reply that is not ok keeps its reason in Why and an empty Answers list.
        var reply = new SeriesArgsReply { Ok = ReplyRead.Ok(r, out string why), Why = why };
        if (!reply.Ok) return reply;
        // Each answers element is read by SeriesArgs.Read, with Unread handed to ReplyRead.Each as
        // the list it may fill.
        reply.Answers = ReplyRead.Each(r, "answers", "", SeriesArgs.Read, reply.Unread);
        return reply;
      }
    }
    /// <summary>
    /// One answer: whether it succeeded, its argument strings and an optional reason, read from the
    /// ok, args and reason fields.
    /// </summary>
    internal sealed class SeriesArgs
    {
      internal SeriesArgs(bool ok, List<string> args, string reason) { Ok = ok; Args = args; Reason = reason; }
      internal bool Ok { get; } internal List<string> Args { get; } internal string Reason { get; }
      internal static SeriesArgs Read(JsonElement a, string at) { return new SeriesArgs(ReplyRead.Bool(a, "ok", at), ReplyRead.Strings(a, "args", at), ReplyRead.OptStr(a, "reason", at)); }
    }
  }
}
