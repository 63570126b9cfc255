using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// One edit first looked at after it was made. The undo entry for everything
/// captured after the fact: the <b>before form</b> is whatever was captured
/// when that target was touched, the <b>after form</b> is read at seal time
/// (when this edit is no longer on top). Undo puts the before form back,
/// redo the after — each only where the sheet still shows what was left.
/// </summary>
internal sealed class CapturedEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach, IStructuralAction, IRebasableAction
{
  /// <summary>The sheets this covers ride along for the undo pass.</summary>
  public IReadOnlyList<Excel.Worksheet> ReachedSheets => SnapshotReach.Union(_targets);
  private readonly List<ICaptured> _targets;
  private readonly HashSet<ICaptured> _unsealed = new();
  private readonly Func<string>? _resolve;
  private bool _sealed;
  /// <summary>What the last run could not put back, kept so it can be moved
  /// out into its own entry by <see cref="SplitOffFailedRemainder"/>.</summary>
  private List<ICaptured>? _lastFailed;

  internal CapturedEdit(string label, string where, List<ICaptured> targets,
      Func<string>? resolve)
  {
    Label = label;
    Where = where;
    _targets = targets;
    _resolve = resolve;
  }

  public string Label { get; }
  public string Where { get; }
  internal IReadOnlyList<ICaptured> Targets => _targets;

  /// <summary>Something the last run was to restore had changed since or
  /// was gone, and was left as it is.</summary>
  internal bool LastRunLeftTargets { get; private set; }

  /// <summary>Rough retained size: a fixed overhead plus every target's own.</summary>
  public long ApproxBytes => 256 + _targets.Sum(t => t.ApproxBytes);

  public void SealAfter()
  {
    // Sealing runs once; a target that throws is remembered in _unsealed instead of failing the
    // whole edit.
    if (_sealed) return;
    _sealed = true;
    foreach (var t in _targets)
      try { t.Seal(); }
      catch (Exception ex)
      {
        _unsealed.Add(t);
        Log.Error($"{Label}: the after-state of {t.What} could not be sealed", ex);
      }
  }

  public bool Resolve(out string why)
  {
    var gone = _resolve?.Invoke();
    // A non-null reason from the resolver overrides every target: the entry counts as gone
    // whatever its targets say.
    if (gone != null) { why = gone; return false; }
    foreach (var t in _targets)
      if (t.Alive(out why)) return true;
    // With a single dead target its own reason is more useful than the generic one.
    why = _targets.Count == 1 && !_targets[0].Alive(out var w)
        ? w : "nothing it changed is still open";
    return false;
  }
  public bool OnSheet(string wbName, string wsName)
  {
    foreach (var t in _targets)
      try { if (t.OnSheet(wbName, wsName)) return true; } catch { }
    return false;
  }

  /// <summary>Whether any of these captures touch the sheet's rows (or
  /// columns) at <paramref name="index"/>. A capture that cannot tell counts
  /// as touching whenever it lies on that sheet.</summary>
  public bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
  {
    foreach (var t in _targets)
    {
      var s = t as IStructuralCapture;
      if (s != null
          ? s.Touches(wbName, wsName, wholeRows, index)
          : t.OnSheet(wbName, wsName))
        return true;
    }
    return false;
  }

  /// <summary>Slides <b>every</b> target by the same insert/delete — all or
  /// nothing, so the targets of one entry stay on the same frame.</summary>
  public bool Rebase(string wbName, string wsName, bool wholeRows, int index, int count,
      bool isInsert, bool dryRun)
  {
    foreach (var t in _targets)
    {
      // Any non-structural target cannot follow the shift, so the entry
      // stays as it was.
      if (t is not IStructuralCapture s
          || !s.Slide(wbName, wsName, wholeRows, index, count, isInsert, dryRun))
        return false;
    }
    return true;
  }

  /// <summary>Walk <b>into</b> the past: each target back to its before-form,
  /// its whole change undone as one step.</summary>
  public ActionResult Undo(Excel.Application app, out string note)
      => Run(Side.Before, out note);

  /// <summary>The other direction: each target back to its after-form.
  /// Unsealed targets are left where they are — there is no after-form to
  /// carry them to.</summary>
  public ActionResult Redo(Excel.Application app, out string note)
      => Run(Side.After, out note);

  /// <summary>A copy of this entry holding just what the last run could not
  /// put back — or <c>null</c> if everything went through. What moves into
  /// the copy is taken out of this entry.</summary>
  public IAction? SplitOffFailedRemainder()
  {
    if (_lastFailed == null || _lastFailed.Count == 0) return null;
    var f = _lastFailed;
    _lastFailed = null;
    // The moved targets leave this entry, so the original and the remainder never restore the same
    // capture twice.
    _targets.RemoveAll(f.Contains);
    // The remainder inherits the sealed flag so a later SealAfter does not re-read after-forms it
    // already holds.
    var rest = new CapturedEdit(Label + " (remainder)", Where, f, _resolve) { _sealed = _sealed };
    // Unsealed marks travel with their targets, so redo of the remainder still refuses those with
    // no after-form.
    foreach (var t in f) if (_unsealed.Remove(t)) rest._unsealed.Add(t);
    return rest;
  }

  /// <summary>Whether any target still has a restore pending.</summary>
  public bool HasPendingRestore => _targets.Any(t => t is IReplayCapture r && r.HasPendingRestore);

  /// <summary>The redo entry an interrupted undo leaves behind, or
  /// <c>null</c> if no target has one.</summary>
  public IAction? TakeUndoRecovery()
  {
    var recovery = new List<ICaptured>();
    foreach (var t in _targets)
      if (t is IReplayCapture r && r.TakeUndoRecovery() is { } c) recovery.Add(c);
    // The recovery's targets already carry both forms, so it is marked sealed and is never sealed
    // again.
    return recovery.Count == 0 ? null : new CapturedEdit(Label + " (redo recovery)", Where,
        recovery, _resolve) { _sealed = true };
  }

  /// <summary>How much of the edit a capture stands for:
  /// <see cref="CellsCapture.ReportAs"/>, one for everything else.</summary>
  private static long Counted(ICaptured t)
      => t is CellsCapture c && c.ReportAs > 0 ? c.ReportAs : 1;

  /// <summary>Shared by undo and redo: walk the targets on <paramref name="side"/>,
  /// partial results total up explicitly rather than collapse to all-or-nothing.</summary>
  /// <param name="attempting">Signalled just before each target's write is
  /// attempted.</param>
  internal ActionResult Run(Side side, out string note, Action? attempting = null)
  {
    // Cleared first so a remainder can only come from this run, never from an earlier one.
    _lastFailed = null;
    // Undo walks the targets newest first, so where two captures overlap the earliest before-form
    // is written last and wins; redo keeps capture order for the same reason.
    var order = side == Side.Before ? _targets.AsEnumerable().Reverse().ToList() : _targets;
    long did = 0, already = 0;
    var notes = new List<string>();
    // What is left (changed since or gone) is dropped once anything else was
    // attempted, so the next undo/redo does not walk the same thing forever.
    var failed = new List<ICaptured>();
    var left = new List<ICaptured>();
    foreach (var t in order)
    {
      Restored r;
      string w;
      if (!t.Alive(out var gone)) { r = Restored.Gone; w = gone; }
      else if (_unsealed.Contains(t) && side == Side.After) { r = Restored.Failed; w = $"{t.What}: the after-state was not sealed, so there is nothing to redo"; }
      else
      {
        // Exceptions from a restore are logged and turned into Failed, so one target cannot stop
        // the walk over the rest.
        try { r = t.Restore(side, out w, attempting); }
        catch (Exception ex)
        {
          Log.Error($"{Label}: {t.What} threw on the way back", ex);
          r = Restored.Failed;
          w = $"{t.What}: {NameDelete.FirstLine(ex.Message)}";
        }
      }
      switch (r)
      {
        case Restored.Done:
          did += Counted(t);
          // A target that went through only in part hands over what it
          // could not put back, so that part gets a remainder entry of its own.
          if (t is IReplayCapture replay && replay.SplitOffFailedRemainder() is { } f) failed.Add(f);
          break;
        case Restored.Already: already += Counted(t); break;
        case Restored.Diverged:
        case Restored.Gone: left.Add(t); break;
        default: failed.Add(t); break;
      }
      if (!string.IsNullOrEmpty(w)) notes.Add(w);
    }
    // A lone target that stands for a single edit reports its own note as is; anything larger gets
    // the summed summary, e.g. "3 put back · 1 already there".
    if (_targets.Count == 1 && Counted(_targets[0]) <= 1)
      note = notes.Count > 0 ? notes[0] : "";
    else
    {
      note = $"{did} put back" + (already > 0 ? $" · {already} already there" : "");
      if (failed.Count > 0)
        note += $" · {failed.Sum(Counted)} could NOT be put back ({string.Join("; ", failed.Take(3).Select(f => f.What))})";
      if (left.Count > 0)
        note += $" · {left.Sum(Counted)} changed since or gone, left as they are ({string.Join("; ", left.Take(3).Select(f => f.What))})";
    }
    LastRunLeftTargets = left.Count > 0;
    // Changed-since or gone targets are dropped only when something else was attempted; if every
    // target was left, the entry keeps them all so its Skip is reported without losing what it
    // covers.
    if (did > 0 || failed.Count > 0) _targets.RemoveAll(left.Contains);
    // Nothing put back means the entry did not move: Failed if any write failed, otherwise Skip,
    // which the wrapping capture reads together with LastRunLeftTargets.
    if (did == 0) return failed.Count > 0 ? ActionResult.Failed : ActionResult.Skip;
    // Failures are kept only alongside a Done result, so a split-off remainder always comes from a
    // run that moved at least part of the edit.
    if (failed.Count > 0) _lastFailed = failed;
    return ActionResult.Done;
  }
}

/// <summary>The cells of a range, captured area by area and sealed by the
/// wrapped <see cref="CapturedEdit"/> later. Restoring writes the captured
/// before- or after-form back into each area.</summary>
internal sealed class CellsCapture : ICaptured, IReplayCapture, ISnapshotReach
{
  private readonly CapturedEdit _edit;
  /// <summary>The sheets this area lives on — the undo pass covers all of them.</summary>
  public IReadOnlyList<Excel.Worksheet> ReachedSheets => _edit.ReachedSheets;

  private CellsCapture(CapturedEdit edit) => _edit = edit;

  /// <summary>How many edits this capture counts for when the wrapping
  /// entry reports what it put back. Zero means one.</summary>
  internal long ReportAs { get; private set; }

  /// <summary>The same as <see cref="Of(Excel.Range)"/>, counted as
  /// <paramref name="reportAs"/>.</summary>
  internal static CellsCapture Of(Excel.Range range, long reportAs)
  {
    var cap = Of(range);
    cap.ReportAs = reportAs;
    return cap;
  }

  /// <summary>One capture per <b>area</b> of <paramref name="range"/> — one
  /// Areas collection enumerated once, whatever <paramref name="range"/>
  /// refers to afterwards.</summary>
  internal static CellsCapture Of(Excel.Range range)
  {
    var ws = range.Worksheet;
    var caps = new List<ICaptured>();
    // Areas are enumerated once here, so later changes to what range refers to do not change the
    // captured set.
    foreach (Excel.Range area in range.Areas)
      caps.Add(new AreaCapture(ws, area));
    var what = caps.Count == 1
        ? caps[0].What
        : $"{caps.Count} areas on '{ActionScope.NameOf(ws, "sheet")}'";
    // The resolver is null, so this inner entry is alive exactly while one of its areas is.
    return new CellsCapture(new CapturedEdit(what, what, caps, null));
  }

  public string What => _edit.Label;
  public long ApproxBytes => _edit.ApproxBytes;
  public bool Alive(out string why) => _edit.Resolve(out why);
  public void Seal() => _edit.SealAfter();
  /// <summary>The edit's before- or after-form is in place if every one of
  /// its targets is.</summary>
  public bool Holds(Side side) => _edit.Targets.All(t => t.Holds(side));
  public bool OnSheet(string wbName, string wsName) => _edit.OnSheet(wbName, wsName);

  /// <summary>Whether the wrapped edit still has a restore pending.</summary>
  public bool HasPendingRestore => _edit.HasPendingRestore;

  public ICaptured? TakeUndoRecovery()
      => _edit.TakeUndoRecovery() is CapturedEdit c ? new CellsCapture(c) : null;

  public ICaptured? SplitOffFailedRemainder()
      => _edit.SplitOffFailedRemainder() is CapturedEdit c ? new CellsCapture(c) : null;

  public Restored Restore(Side side, out string note, Action? attempting = null)
  {
    // Same contract as every other capture kind — a run that changed nothing
    // is Already and a run that could not put back is Failed.
    return _edit.Run(side, out note, attempting) switch
    {
      ActionResult.Skip when !_edit.LastRunLeftTargets => Restored.Already,
      // Nothing went through because what it would restore changed since or
      // is gone: leave this edit where it is.
      ActionResult.Skip => Restored.Diverged,
      ActionResult.Done => Restored.Done,
      _ => Restored.Failed,
    };
  }

  /// <summary>One area of one sheet: the only range-level capture kind.</summary>
  private sealed class AreaCapture : ICaptured, IReplayCapture, ISnapshotReach
  {
    private readonly Excel.Worksheet _ws;
    /// <summary>This area, kept as the range it was captured from.</summary>
    private readonly Excel.Range _area;
    private readonly string _wbName;
    private readonly string _wsName;
    /// <summary>The sheets this area lives on — the set the undo pass covers.</summary>
    public IReadOnlyList<Excel.Worksheet> ReachedSheets => new[] { _ws };

    private readonly List<TypedCells> _before;
    private List<TypedCells>? _after;
    private bool _sealAttempted;
    /// <summary>What happened across attempts at this one capture.</summary>
    private readonly BlockReplay<TypedCells> _replay = new();

    internal AreaCapture(Excel.Worksheet ws, Excel.Range area)
    {
      _ws = ws;
      _area = area;
      _wsName = ActionScope.NameOf(ws, "sheet");
      _wbName = ActionScope.NameOf(
          () => ((Excel._Workbook)((Excel._Worksheet)ws).Parent).Name, "workbook");
      What = "'" + _wsName + "'!" + TypedCells.SafeAddr(area);
      // The before-form is read at construction; the caller must build this before the edit it
      // records is made.
      _before = new List<TypedCells> { TypedCells.Read(area) };
    }

    /// <summary>A copy keeping the original capture's identity — range,
    /// workbook and sheet names, address-based label.</summary>
    private AreaCapture(AreaCapture source, List<TypedCells> before,
        List<TypedCells>? after, BlockReplay<TypedCells> replay)
    {
      _ws = source._ws;
      _area = source._area;
      _wbName = source._wbName;
      _wsName = source._wsName;
      What = source.What;
      _before = before;
      _after = after;
      _replay = replay;
      // A copy already has its forms, so it must never read the sheet again on Seal.
      _sealAttempted = true;
    }

    public string What { get; }
    public long ApproxBytes =>
        128 + _before.Sum(t => t.Bytes) + (_after?.Sum(t => t.Bytes) ?? 0)
          // What the replay retains counts too.
          + _replay.RetryBytes(t => t.Bytes);

    public bool Alive(out string why)
    {
      // Reading the name of a deleted sheet throws, which is taken as the sheet being gone.
      try { _ = _ws.Name; why = ""; return true; }
      catch { why = $"the sheet '{_wsName}' is no longer there"; return false; }
    }

    public void Seal()
    {
      if (_sealAttempted) return;
      _sealAttempted = true;
      _after = new List<TypedCells> { TypedCells.Read(_area) };
    }

    public bool Holds(Side side)
    {
      var want = side == Side.Before ? _before : _after;
      // Without exactly one stored block there is nothing to compare, so the form counts as not in
      // place.
      if (want == null || want.Count != 1) return false;
      try { return TypedCells.Same(TypedCells.Read(_area), want[0]); }
      catch { return false; }
    }

    public bool OnSheet(string wbName, string wsName) =>
        string.Equals(wbName, _wbName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(wsName, _wsName, StringComparison.OrdinalIgnoreCase);

    public Restored Restore(Side side, out string note, Action? attempting = null)
    {
      note = "";
      // Undo before sealing first reads the current cells as the after-form, so a later redo has
      // something to carry back.
      if (!_sealAttempted && side == Side.Before) Seal();
      if (_after == null
          && side == Side.After)
      {
        note = $"{What}: the after-state was not sealed, so there is nothing to redo";
        return Restored.Failed;
      }
      // After-form unknown on an undo: if the sheet already holds the before-form there is nothing
      // to write.
      if (_after == null && Holds(side)) return Restored.Already;

      // With no after-form the before-form stands in for both sides, so the replay compares the
      // sheet against the before-form only.
      var did = _replay.Run(_before, _after ?? _before, side == Side.Before,
          _ => What, _ => TypedCells.Read(_area), TypedCells.Same,
          (target, _) =>
          {
            // Signalled just before the write, so a caller can tell an interrupted write from one
            // never attempted.
            attempting?.Invoke();
            target.Write(_area);
          },
          out note);

      // A negative count from the replay means failure; zero means the sheet already matched.
      return did > 0 ? Restored.Done : did == 0 ? Restored.Already : Restored.Failed;
    }

    /// <summary>Whether the replay still has a restore pending.</summary>
    public bool HasPendingRestore => _replay.HasPendingRestore;

    /// <summary>Splits off the redo half of an interrupted undo as a copy of
    /// this capture, or <c>null</c> if there is none.</summary>
    public ICaptured? TakeUndoRecovery()
    {
      if (_after == null) return null;
      var r = _replay.TakeUndoRecovery(_before, _after,
          out var undoAfter, out var redoBefore);
      return r == null
          ? null
          : new AreaCapture(this, undoAfter, redoBefore, r);
    }

    /// <summary>
    /// One area is written as one block, so it never splits off a partial remainder.
    /// </summary>
    public ICaptured? SplitOffFailedRemainder() => null;
  }
}
