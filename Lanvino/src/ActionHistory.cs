/*
 * Keeps the undo and redo timelines for actions made in Excel as two stacks of IAction entries,
 * newest last. It also decides when Excel's Ctrl+Z (OnUndo) and Ctrl+Y (OnRepeat) are pointed at
 * the add-in's macros. Record pushes a new entry and discards the redo branch. Walk pops entries
 * from one stack until one applies, pushes that one onto the other stack, and re-arms the keys
 * both at once and through a queued macro. Structural hints and NoteStructuralRebase let recorded
 * addresses follow row and column inserts and deletes; entries that cannot follow are put in a
 * stale set and skipped when a press reaches them. Push and EnforceBudget bound the history by
 * entry count and approximate bytes without evicting entries that hold a pending restore, and the
 * nested ViewKeep samples the window's scroll state on a timer so a press can put the view back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class ActionHistory
    {
        /// <summary>
        /// Floor for MaxEntries, and also the number of evictable undo entries EnforceBudget leaves
        /// in place when memory is over budget. A setting of 5 still keeps 10 entries.
        /// </summary>
        internal const int MinEntriesKept = 10;

        // Test-only crash injection. A journal test needs to *cause* the writer to die without also killing it.
        // The value is a ';'-separated list of "label:attempt" pairs, both matched exactly - the label so the two
        // halves of a header write can be distinguished, the attempt so the injection can hit the second write of a
        // pair rather than the first.
        private static readonly List<(string Label, int Attempt)> Faults =
            ParseFaults(Environment.GetEnvironmentVariable("LANVINO_TX_FAULT"));

        /// <summary>
        /// Both factories build a WriteTx for the label. The only difference is the final flag,
        /// which is true for the silent form.
        /// </summary>
        internal static WriteTx Begin(Application app, string label) => new WriteTx(app, label, false);

        internal static WriteTx BeginSilent(Application app, string label) => new WriteTx(app, label, true);

        /// <summary>
        /// Splits on ';' and cuts each pair at its last ':', so a label may itself contain a colon.
        /// Pairs with no colon, a leading colon, a non-integer attempt or an attempt below 1 are
        /// dropped silently. For example, "a:b:2; x:0" yields only ("a:b", 2). A null or blank
        /// variable gives an empty list, and nothing is logged.
        /// </summary>
        private static List<(string Label, int Attempt)> ParseFaults(string v)
        {
            var list = new List<(string Label, int Attempt)>();
            if (string.IsNullOrWhiteSpace(v)) return list;
            foreach (var pair in v.Split(';'))
            {
                var at = pair.LastIndexOf(':');
                if (at > 0 && int.TryParse(pair.Substring(at + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0)
                    list.Add((pair.Substring(0, at).Trim(), n));
            }
            if (list.Count > 0)
                Log.Info("LANVINO_TX_FAULT (test only): " + string.Join("; ", list.Select(f => $"'{f.Label}' at write {f.Attempt}")));
            return list;
        }

        /// <summary>
        /// Throws only on an ordinal label match together with an equal attempt number. With no
        /// faults configured it does nothing, and counting attempts is left to the caller.
        /// </summary>
        internal static void MaybeFault(string label, int attempt)
        {
            foreach (var (l, n) in Faults)
                if (n == attempt && string.Equals(l, label, StringComparison.Ordinal))
                    throw new InvalidOperationException($"LANVINO_TX_FAULT: injected fault in '{label}' at write {attempt}");
        }
        /// <summary>
        /// The end of each list is its top: Walk pops from [^1] and Push appends, so index 0 is the
        /// oldest entry and the first one eviction considers.
        /// </summary>
        private static readonly List<IAction> Undoable = new();
        private static readonly List<IAction> Redoable = new();
        // Actions whose range a row or column change has since moved under them. Held as a set rather than a flag
        // on the action because an action's range is read out of the workbook, not owned by cymelor.
        private static readonly HashSet<IAction> Stale = new();

        // Which undo entries came from a gesture of Excel's own rather than from cymelor.
        private static readonly ConditionalWeakTable<IAction, object> _nativeGestures = new();
        /// <summary>
        /// The stored value is never read. IsNativeGesture only tests whether the key is present,
        /// and the weak table does not keep a dropped action alive.
        /// </summary>
        private static readonly object _gestureMark = new();

        // How long a structural hint stays usable. If the event it was meant for never comes - Excel cancelled the
        // insert - it must not linger and pair with the next, unrelated edit.
        private static readonly TimeSpan HintFreshness = TimeSpan.FromSeconds(10);
        // How long a hint covering the event WE are about to make stays usable. Short - the undo is immediate.
        private static readonly TimeSpan AbsorbFreshness = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Multi-step hints set by HintStructuralMulti. HasStructuralHint and TakeStructuralHint
        /// consult it alongside the single _structHint, and each setter clears the other form.
        /// </summary>
        private static readonly StructuralHintQueue _structQueue = new();
        /// <summary>
        /// Entries popped by the current WalkCore press, including those dropped or skipped.
        /// TakePressReach reads them once and empties the list.
        /// </summary>
        private static readonly List<IAction> _pressed = new();
        /// <summary>
        /// Maps a workbook name as it appears in an entry's Where to the book's current name,
        /// compared case-insensitively. NoteBookRenamed maintains it and LiveWhere reads it.
        /// </summary>
        private static readonly Dictionary<string, string> _renamedBooks = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A single pending hint: the sheet, rows or columns, start index, count, insert or delete,
        /// when it was made and its own freshness window. It answers only while UtcNow - Made &lt;=
        /// Fresh.
        /// </summary>
        private static (string Wb, string Ws, bool WholeRows, int Index, int Count, bool IsInsert,
                        DateTime Made, TimeSpan Fresh)? _structHint;

        // Remaining bands behind the one at the head of _structHint - one extra insert or delete, folded into a
        // single press (see _hintFollowOn). Null in every other case, so the common path allocates nothing.
        private static List<(bool IsRows, int Index, int Count, bool IsInsert)> _structHintRest;

        // True only while a hint that grows the range is live; every gesture that does not grow the range stops at
        // one acknowledgement.
        private static bool _structHintAbsorbNext;

        /// <summary>
        /// Bands left over once a hint has been taken. NoteStructuralRebase applies them right
        /// after the head band on the same sheet, then clears them, so the whole set rebases as
        /// part of one event.
        /// </summary>
        private static (string Wb, string Ws, List<(bool IsRows, int Index, int Count, bool IsInsert)> Bands)? _hintFollowOn;

        /// <summary>
        /// Switches to the queued form: the single hint, its rest and the absorb flag are cleared
        /// so the two forms never answer for the same event. Freshness defaults to 10 seconds.
        /// </summary>
        internal static void HintStructuralMulti(IEnumerable<StructuralHintQueue.Step> steps,
                                                 TimeSpan? freshness = null)
        {
            _structHint = null;
            _structHintRest = null;
            _structHintAbsorbNext = false;
            _structQueue.Set(steps, DateTime.UtcNow, freshness ?? HintFreshness);
        }

        /// <summary>
        /// One band with the standard freshness. Any queued steps and any pending rest or absorb
        /// flag are cleared.
        /// </summary>
        internal static void HintStructural(string wbName, string wsName, bool wholeRows, int index, int count, bool isInsert)
        {
            _structQueue.Clear();
            _structHint = (wbName, wsName, wholeRows, index, count, isInsert, DateTime.UtcNow, HintFreshness);
            _structHintRest = null;
            _structHintAbsorbNext = false;
        }

        /// <summary>
        /// Several events from one apply, lined up behind the one in flight - an auto-fill macro settling to a head+bands
        /// shape is twenty-plus individual inserts and deletes, and one press has to revert the lot or the rest land as
        /// steps of their own with blank cells standing between (4e run 5). The head gets the normal freshness;
        /// <paramref name="absorbNextEvent"/> covers, for ONE event and briefly, the second step a grow-then-shrink is
        /// undone with - during a gesture Excel counts that one as its own step and leaves the growth standing.
        /// </summary>
        internal static void HintStructuralSequence(string wbName, string wsName,
            IReadOnlyList<(bool IsRows, int Index, int Count, bool IsInsert)> bands, TimeSpan? freshness = null,
            bool absorbNextEvent = false)
        {
            // An empty sequence behaves exactly like ClearStructuralHint.
            if (bands.Count == 0) { ClearStructuralHint(); return; }
            var (r, i, c, ins) = bands[0];
            _structQueue.Clear();
            _structHint = (wbName, wsName, r, i, c, ins, DateTime.UtcNow, freshness ?? HintFreshness);
            // The bands after the head are copied, so later changes to the caller's list do not
            // reach the hint. With three bands the head goes into _structHint and two go into the
            // rest; with one band the rest is null.
            _structHintRest = bands.Count > 1 ? bands.Skip(1).ToList() : null;
            _structHintAbsorbNext = absorbNextEvent;
        }

        /// <summary>
        /// Clears every pending hint form but leaves _hintFollowOn, which belongs to a hint already
        /// taken; ReleaseAll clears that separately.
        /// </summary>
        internal static void ClearStructuralHint()
        {
            _structHint = null; _structHintRest = null; _structHintAbsorbNext = false;
            _structQueue.Clear();
        }
        /// <summary>
        /// Only asks, never consumes. A stale single hint answers false here but is left in place.
        /// </summary>
        internal static bool HasStructuralHint(string wbName, string wsName)
        {
            if (_structHint is { } h && h.Wb == wbName && h.Ws == wsName && DateTime.UtcNow - h.Made <= h.Fresh)
                return true;
            return _structQueue.Has(wbName, wsName, DateTime.UtcNow);
        }

        /// <summary>
        /// The queue is tried first; its head band is returned and any later bands become the
        /// follow-on. Otherwise a fresh single hint on the same sheet is consumed and its rest
        /// becomes the follow-on. A hint for another sheet, or one past its freshness, yields null
        /// and stays stored.
        /// </summary>
        internal static (bool WholeRows, int Index, int Count, bool IsInsert)? TakeStructuralHint(string wbName, string wsName)
        {
            var q = _structQueue.Take(wbName, wsName, DateTime.UtcNow);
            if (q != null)
            {
                _hintFollowOn = q.Bands.Count > 1 ? (wbName, wsName, q.Bands.GetRange(1, q.Bands.Count - 1)) : null;
                return q.Bands[0];
            }
            if (_structHint is { } h && h.Wb == wbName && h.Ws == wsName && DateTime.UtcNow - h.Made <= h.Fresh)
            {
                _structHint = null;
                var rest = _structHintRest;
                _hintFollowOn = rest is { Count: > 0 } ? (wbName, wsName, rest) : null;
                _structHintRest = null;
                // With the absorb flag, taking (rows, 5, 3, insert) returns that band and leaves
                // (rows, 5, 0, insert) live for one second. A zero count makes
                // NoteStructuralRebase return (0, 0) at once. The flag is cleared below, so the
                // zero-count hint cannot spawn another.
                if (_structHintAbsorbNext && h.Count > 0)
                    _structHint = (wbName, wsName, h.WholeRows, h.Index, 0, h.IsInsert, DateTime.UtcNow, AbsorbFreshness);
                _structHintAbsorbNext = false;
                return (h.WholeRows, h.Index, h.Count, h.IsInsert);
            }
            return null;
        }

        /// <summary>
        /// Settings value floored at MinEntriesKept, so 0 gives 10 and 50 gives 50.
        /// </summary>
        internal static int MaxEntries
            => Math.Max(MinEntriesKept, Settings.Current.UndoMaxEntries);

        /// <summary>
        /// Megabytes floored at 32, then turned into bytes in long arithmetic so a large setting
        /// cannot overflow int. For example, 20 gives 32 * 1024 * 1024 = 33,554,432, and 100 gives
        /// 104,857,600.
        /// </summary>
        internal static long MaxTotalBytes
            => Math.Max(32, Settings.Current.UndoMemoryBudgetMB) * 1024L * 1024L;

        /// <summary>
        /// Looks only at the undo side; a non-empty redo side still counts as empty here.
        /// </summary>
        internal static bool IsEmpty => Undoable.Count == 0;

        // Bumped on every change to the stack - a push, an undo, a redo, a structural change and a drop.
        private static int _worldSeq;
        /// <summary>
        /// QueueArm captures this number and treats Excel's native stack as dead only if the number
        /// has not moved by the time the queued macro runs.
        /// </summary>
        internal static void BumpWorldSeq() => _worldSeq++;
        internal static int WorldSeq => _worldSeq;
        /// <summary>
        /// Counts every entry WalkCore pops, including unresolvable, stale and skipped ones, so a
        /// single press can add more than one.
        /// </summary>
        internal static int Walks { get; private set; }
        /// <summary>
        /// Counts UserEdit entries on the undo side, plus UserEdit parts inside composites recorded
        /// as native gestures; other composites are not looked into. For example, [UserEdit, native
        /// {UserEdit, FormatEdit}, plain {UserEdit}] gives 2.
        /// </summary>
        internal static int UserEditsHeld
        {
            get
            {
                var n = 0;
                foreach (var a in Undoable)
                {
                    if (a is UserEdit) n++;
                    else if (a is CompositeAction c && IsNativeGesture(a))
                        n += c.Parts.Count(p => p is UserEdit);
                }
                return n;
            }
        }
        // How many of the user edits the memory bound pushed off across the whole session, and how many more
        // the stale-range mechanism then invalidated.
        internal static int UserEditsEvicted => _evictedUserEdits;
        /// <summary>
        /// The eviction count rises only in EvictOldest, for a UserEdit on the undo side. The
        /// invalidation count rises in WalkCore when a stale UserEdit is skipped or a twice-refused
        /// one is stepped over.
        /// </summary>
        internal static int UserEditsInvalidated => _invalidatedUserEdits;
        private static int _evictedUserEdits;
        private static int _invalidatedUserEdits;

        // Set while a redo step is being applied, so what it writes is not recorded as a new edit.
        internal static bool Replaying { get; private set; }

        // Anything new the user does after an undo starts a fresh timeline.
        internal static void Record(IAction action)
        {
            // While a redo replays, the writes it makes reach Record. Recording them would push a
            // new entry and discard the rest of the redo branch being walked.
            if (Replaying)
                return;

            // Seal the prefix this edit verified, per action rather than on a stopwatch, and do it BEFORE
            // anything else: the budget eviction below reads it.
            SealDeep(action);
            // The new entry starts a fresh timeline. Redo entries are released, although abandoned
            // partial redos leave their recovery on the undo side, before Push measures the
            // budget.
            DiscardRedoBranch();
            Push(Undoable, action);
            // A new edit resets the refused-twice rule, so the next refusal of any entry counts as
            // a first.
            _lastRefused = null;
            BumpWorldSeq();
        }

        /// <summary>
        /// Recurses through composites down to the sealable leaves. An action that is itself
        /// sealable ends the descent for its branch, even if it has parts.
        /// </summary>
        private static void SealDeep(IAction a)
        {
            if (a is ISealableAction s) { s.SealAfter(); return; }
            if (a is CompositeAction comp) foreach (var p in comp.Parts) SealDeep(p);
        }

        /// <summary>
        /// An approximation. Actions that do not report a size count as 4096 bytes, and a composite
        /// counts 4096 plus its parts. For example, parts reporting 10,000 bytes and no size give
        /// 4096 + 10,000 + 4096 = 18,192.
        /// </summary>
        private static long BytesOf(IAction a) =>
            a is IActionSize s ? s.ApproxBytes
                : a is CompositeAction comp ? SumParts(comp) : 4096L;

        private static long SumParts(CompositeAction comp)
        {
            var n = 4096L;
            foreach (var p in comp.Parts) n += BytesOf(p);
            return n;
        }

        /// <summary>
        /// Recomputed in full on every pass of the eviction loop, so each removal is measured again
        /// against the budget.
        /// </summary>
        private static long TotalBytes()
        {
            var n = 0L;
            foreach (var a in Undoable) n += BytesOf(a);
            foreach (var a in Redoable) n += BytesOf(a);
            return n;
        }

        private static void Push(List<IAction> stack, IAction a)
        {
            stack.Add(a);
            // Entries holding a pending restore are kept even above the entry limit.
            while (EvictableCount(stack) > MaxEntries && EvictOldest(stack));
            // After the loop, the stack can exceed the limit only because of pending entries. For
            // example, with a limit of 10, eleven entries of which one is pending leave 10
            // evictable, so none is evicted and this logs.
            if (stack.Count > MaxEntries)
                Log.Info("Undo history: entry limit exceeded while retaining pending recovery: " + string.Join("; ",
                    stack.Where(b => b is IPendingAction p && p.HasPendingRestore).Select(d => d.Label + " on " + d.Where)));
            // The byte budget spans both stacks, so pushing onto one side can evict from the
            // other.
            EnforceBudget();
        }

        /// <summary>
        /// Entries Trim may remove: items still holding a pending restore must not be evicted, so the count can
        /// exceed the floor while recovery is pending.
        /// </summary>
        private static int EvictableCount(List<IAction> stack)
            => stack.Count(a => a is not IPendingAction { HasPendingRestore: true });

        /// <summary>
        /// An entry the history has stopped rewinding, but one that may be holding something worth releasing first.
        /// </summary>
        private static void Dropped(IAction a)
        {
            // A failed release is logged and swallowed so that it cannot interrupt the eviction,
            // walk or forget in progress.
            try { (a as IDiscardable)?.Discarded(); }
            catch (Exception ex) { Log.Error($"Undo history: {a.Label} could not release what it held", ex); }
        }

        /// <summary>
        /// Removes the lowest-index entry without a pending restore. It returns false only when the
        /// stack is empty or every entry is pending, which is what ends the loops in Push and
        /// EnforceBudget. The entry also leaves Stale, so that set holds no dropped actions.
        /// </summary>
        private static bool EvictOldest(List<IAction> stack)
        {
            var oldest = stack.FindIndex(a => a is not IPendingAction p || !p.HasPendingRestore);
            if (oldest < 0)
            {
                if (stack.Count > 0)
                    Log.Info("Undo history: retaining pending recovery beyond the history limit: " +
                        string.Join("; ", stack.Select(a => a.Label + " on " + a.Where)));
                return false;
            }
            var a = stack[oldest];
            if (stack == Undoable && a is UserEdit) _evictedUserEdits++;
            Stale.Remove(a);
            stack.RemoveAt(oldest);
            Dropped(a);
            return true;
        }

        // Undo first, redo second. The redo side is work lost to nobody - the worst that happens is that Ctrl+Y
        // stops reaching it and falls through to Excel's own redo.
        private static void EnforceBudget()
        {
            // Read once per call, so a settings change takes effect at the next push or discard.
            var budget = MaxTotalBytes;
            while (TotalBytes() > budget)
            {
                // Each pass removes one entry and measures again, taking the whole redo side
                // before touching the undo side.
                if (Redoable.Count > 0 && EvictOldest(Redoable)) continue;
                // Stops shrinking the undo side once 10 evictable entries are left, even when
                // still over budget.
                if (EvictableCount(Undoable) > MinEntriesKept && EvictOldest(Undoable)) continue;
                // Nothing removable remains: what is left holds recovery evidence that must not be dropped.
                var pending = Undoable.Concat(Redoable).Where(a => a is IPendingAction p && p.HasPendingRestore).ToList();
                // With nothing removable left, the loop ends in any case. It logs only when the
                // excess is held by entries with a pending restore.
                if (pending.Count <= 0) break;
                Log.Info("Undo history: memory limit exceeded while retaining pending recovery: " +
                         string.Join("; ", pending.Select(a => a.Label + " on " + a.Where)));
                break;
            }
        }

        /// <summary>
        /// The two macro names alternate between arms. UndoKeyToArm picks the one that did not run
        /// last, and UndoKeyRan compares against the one armed, which tells a fresh press apart
        /// from Excel's Repeat re-running the previous macro.
        /// </summary>
        internal const string UndoKeyMacro = "LanvinoUndoKey";
        internal const string UndoKeyMacroAlt = "LanvinoUndoKeyB";
        /// <summary>
        /// Kept in the process environment rather than in a static field, so it outlives this
        /// class's static state within the same process.
        /// </summary>
        private const string RanLastVariable = "CYMELOR_UNDO_KEY_RAN_LAST";
        /// <summary>
        /// Also used by RepeatTakenByRead to recognise the add-in's own entries at the top of
        /// Excel's undo list.
        /// </summary>
        private const string OwnUndoPrefix = "Undo cymelor ";

        /// <summary>
        /// The macro name last passed to OnUndo, or null after a clear.
        /// </summary>
        private static string _undoKeyArmed;
        /// <summary>
        /// The redo entry Ctrl+Y was last bound to. It is forgotten when that entry leaves the redo
        /// top.
        /// </summary>
        private static IAction _repeatBoundTo;
        /// <summary>
        /// Whether the undo side held entries when Ctrl+Y was bound; RepeatTakenByRead uses it when
        /// Excel's own list is empty.
        /// </summary>
        private static bool _repeatBoundOverOwnUndo;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked so that at most one re-bind macro is queued at a
        /// time.
        /// </summary>
        private static int _repeatKeepQueued;
        /// <summary>
        /// Makes the recalculation timing be logged only once per session.
        /// </summary>
        private static bool _recalcTimed;

        /// <summary>
        /// ArmGate turns the top entry, its kind, the dead-native flag and the takeover setting
        /// into a verdict. The Excel undo-enabled query is passed as a delegate, so it runs only if
        /// the gate asks for it.
        /// </summary>
        internal static void Arm(Application app, bool nativeKnownDead = false, bool afterPress = false)
        {
            ViewKeep.Watch();
            try
            {
                var top = Undoable.Count > 0 ? Undoable[^1] : null;
                var verdict = ArmGate.Decide(top != null, top is UserEdit, nativeKnownDead,
                    Settings.Current.ShadowUndoTakeover, () => ComMso.Enabled(app, "Undo"));
                // Any verdict that arms or clears cancels the deferred arm the view sampler would
                // otherwise make.
                if (verdict is not (ArmVerdict.LeaveForUserEdit or ArmVerdict.LeaveForExcel))
                    _armWhenExcelEmpty = false;
                switch (verdict)
                {
                    case ArmVerdict.LeaveForUserEdit:
                        // The newest step is one of the user's own edits, and they take precedence over cymelor's
                        // stack.
                        _armWhenExcelEmpty = true;
                        if (afterPress) ArmRepeatAfterPress(app);
                        Log.Info("OnUndo NOT armed — the newest entry is one of the user's own edits, nothing says Excel's native stack is dead, and ShadowUndoTakeover is off. If Excel still holds a native entry it keeps Ctrl+Z; either way the edit stays recorded, and reversible with Undo cymelor Paint if it has a shortcut.");
                        return;
                    case ArmVerdict.LeaveForExcel:
                        if (!_armWhenExcelEmpty)
                            Log.Info($"OnUndo left with Excel — it still has an undo step, and arming would spend it on '{top.Label}'; cymelor's entries follow once Excel's own steps run out");
                        _armWhenExcelEmpty = true;
                        if (afterPress) ArmRepeatAfterPress(app);
                        return;
                    case ArmVerdict.Arm:
                        ((_Application)app).OnUndo(OwnUndoPrefix + top.Label, UndoKeyToArm);
                        _undoKeyArmed = UndoKeyToArm;
                        ShadowRecorder.NoteArmed();
                        break;
                    case ArmVerdict.Clear:
                        ((_Application)app).OnUndo("", "");
                        _undoKeyArmed = null;
                        ShadowRecorder.NoteDisarmed();
                        break;
                }

                // After a press, Ctrl+Y is bound whenever there is something to redo. Otherwise it
                // is bound only when Excel's native stack is known dead or takeover is on.
                if (afterPress)
                    ArmRepeatAfterPress(app);
                else if (Redoable.Count > 0
                    && (nativeKnownDead || Settings.Current.ShadowUndoTakeover))
                    BindRepeat(app);
            }
            catch (Exception ex) { Log.Error("OnUndo registration failed (Undo cymelor Paint still runs from a shortcut given to it in Settings; Erase cymelor still works from the ribbon)", ex); }
        }

        // A write that is not held on either timeline still changes the world the bindings belong to.
        internal static void NoteToolWrite(Application app, bool nativeKnownDead = true)
        {
            // The bump alone is enough for a queued arm captured before this write to stop
            // treating the native stack as dead.
            BumpWorldSeq();
            if (!nativeKnownDead)
                return;
            ShadowRecorder.NoteDisarmed();
            // Re-arms only when something is left on either side.
            if (!IsEmpty || Redoable.Count > 0) Arm(app, nativeKnownDead: true);
        }

        // The newest user edit on either timeline, for the merge check while a cell is being typed into.
        internal static UserEdit PeekTopUserEdit(bool redoSide = false)
        {
            // Returns null when the top is not a UserEdit, even if a UserEdit lies deeper in the
            // stack.
            var list = redoSide ? Redoable : Undoable;
            return list.Count > 0 ? list[^1] as UserEdit : null;
        }

        /// <summary>The newest entry on the undo side, or nothing.</summary>
        internal static IAction TopEntry => Undoable.Count > 0 ? Undoable[^1] : null;

        /// <summary>
        /// The user's own edit at the top of the undo side, when it is not <paramref name="top"/>.
        /// </summary>
        internal static UserEdit UserEditNewerThan(IAction top)
        {
            var up = TopEntry as UserEdit;
            return up != null && !ReferenceEquals(up, top) ? up : null;
        }

        private static bool IsNativeGesture(IAction a) => _nativeGestures.TryGetValue(a, out _);

        /// <summary>
        /// An entry can be marked only once: ConditionalWeakTable.Add throws ArgumentException for
        /// a key already present. Marking comes before Record so the entry counts as a gesture as
        /// soon as it is pushed.
        /// </summary>
        internal static void RecordNativeGesture(IAction entry)
        {
            _nativeGestures.Add(entry, _gestureMark);
            Record(entry);
        }

        // Excel undoes the user's edit and the formats that followed it with one Ctrl+Z, so they are one step here.
        internal static void RecordWithContents(UserEdit edit, IAction formats)
        {
            // When the edit is no longer on top, the formats are recorded as a native gesture on
            // their own.
            if (!ReferenceEquals(TopEntry, edit))
            { RecordNativeGesture(formats); return; }
            // The edit leaves the stack without Dropped because it lives on as the first part of
            // the composite.
            Undoable.RemoveAt(Undoable.Count - 1);
            var pair = new List<IAction> { edit, formats };
            RecordNativeGesture(new CompositeAction("Your change", formats.Where, pair, true, false));
        }

        /// <summary>
        /// Walks down from the top and returns the first UserEdit, or the first native composite
        /// holding one, with that UserEdit. Native gestures without a UserEdit are passed over, and
        /// the walk stops at -1 on any other entry. For example, [UserEdit A, native FormatEdit]
        /// gives 0 and A, while [UserEdit A, CellEdit] gives -1.
        /// </summary>
        private static int ShadowedIndex(List<IAction> stack, out UserEdit edit)
        {
            edit = null;
            for (var i = stack.Count - 1; i >= 0; i--)
            {
                var a = stack[i];
                if (a is UserEdit u) { edit = u; return i; }
                if (!IsNativeGesture(a)) return -1;
                if (a is CompositeAction c && c.Parts.OfType<UserEdit>().FirstOrDefault() is { } pe)
                { edit = pe; return i; }
            }
            return -1;
        }

        internal static UserEdit PeekShadowedEdit(bool redoSide)
        {
            ShadowedIndex(redoSide ? Redoable : Undoable, out var e);
            return e;
        }

        /// <summary>
        /// Excel has undone Lanvino's edit itself (native Undo): move the entry over to the redo side.
        /// </summary>
        internal static bool TryRetireTopUserEdit(Func<UserEdit, bool> matches)
        {
            // The whole entry at that index moves, composite included. Native gestures stacked
            // above it stay on the undo side.
            var i = ShadowedIndex(Undoable, out var edit);
            if (i < 0 || edit == null || !matches(edit))
                return false;
            edit.AcceptNativeCompletion();
            var a = Undoable[i];
            Undoable.RemoveAt(i);
            Redoable.Add(a);
            _lastRefused = null;
            BumpWorldSeq();
            Log.Info($"Shadow: native undo of {a.Where} recognised — entry moved to the redo side");
            // If cymelor was waiting for Excel's stack to empty, a native undo is a chance to
            // arm, so an arm is queued.
            if (_armWhenExcelEmpty) QueueArm(nativeKnownDead: false);
            return true;
        }

        /// <summary>
        /// Excel has made Lanvino's edit current again (native Redo). Mirror of <see cref="TryRetireTopUserEdit"/>.
        /// </summary>
        internal static bool TryUnretireTopUserEdit(Func<UserEdit, bool> matches)
        {
            int i;
            UserEdit edit;
            // Same search on the redo side; the entry found goes back onto the undo top.
            i = ShadowedIndex(Redoable, out edit);
            if (i < 0 || edit == null || !matches(edit))
                return false;
            edit.AcceptNativeCompletion();
            var a = Redoable[i];
            Redoable.RemoveAt(i);
            Undoable.Add(a);
            BumpWorldSeq();
            Log.Info($"Shadow: native redo of {edit.Where} recognised — entry moved back to the undo side");
            return true;
        }

        // Excel redid something Lanvino never recorded, so whatever was on the redo side is no longer reachable.
        internal static void InvalidateRedo()
        {
            // EnforceBudget runs because the discard can append recovery entries to the undo side
            // without going through Push.
            DiscardRedoBranch();
            EnforceBudget();
            BumpWorldSeq();
        }

        /// <summary>Native Ctrl+Shift+Z re-applied the model top: drop deeper Redoable.</summary>
        internal static void EndRedoBranch()
        {
            // Leaves the world sequence and the repeat binding untouched when there is nothing to
            // discard.
            if (Redoable.Count == 0) return;
            DiscardRedoBranch();
            EnforceBudget();
        }

        // Deliberately not BumpWorldSeq(): invalidating the redo branch does not change what Ctrl+Z restores.
        private static void DiscardRedoBranch()
        {
            // An abandoned partial redo still owns the snapshot that reverts what it already did: keep it on the
            // undo side as recovery.
            foreach (var a in Redoable)
            {
                // Recovery entries are appended straight onto the undo top, outside Push's entry
                // limit. A stale partial redo passes its stale mark on, so the recovery is not
                // applied at moved addresses.
                if (a is IPendingAction p && p.TakeUndoRecovery() is { } r)
                {
                    Undoable.Add(r);
                    if (Stale.Contains(a)) Stale.Add(r);
                    Log.Info("Undo history: retained abandoned partial redo as recovery for " + r.Where);
                }
                // Every redo entry is released, whether or not it yielded recovery.
                Stale.Remove(a);
                Dropped(a);
            }
            Redoable.Clear();
            // The entry Ctrl+Y was bound to is gone with the branch.
            _repeatBoundTo = null;
        }

        // Structural changes (an insert or delete of whole rows or columns) rewrite addresses without going through
        // any action, so nothing would otherwise know the recorded ones are stale.
        internal static int NoteStructuralChange(string wbName, string wsName, bool wholeRows, int index)
        {
            // Marks entries rather than rebasing them. Entries already stale are not counted
            // again, and the return value is the number newly marked. The world sequence is bumped
            // even when that number is 0.
            var n = 0;
            // Both timelines: an action left on the redo branch is just as stale.
            foreach (var stack in new[] { Undoable, Redoable })
                foreach (var a in stack)
                    if (!Stale.Contains(a) && Affected(a, wbName, wsName, wholeRows, index)) { Stale.Add(a); n++; }
            if (n > 0) Log.Info($"Structural change on {wbName}/{wsName} ({(wholeRows ? "row" : "column")} {index}) — {n} undo entr(ies) marked stale; they will be skipped by name, not misapplied");
            BumpWorldSeq();
            return n;
        }

        /// <summary>
        /// Rebase every affected cymelor entry on both timelines. An entry that can follow the change slides with
        /// it; one that cannot is marked stale instead.
        /// </summary>
        internal static (int Rebased, int MarkedStale) NoteStructuralRebase(string wbName, string wsName,
            bool wholeRows, int index, int count, bool isInsert)
        {
            // A zero or negative count does nothing and drops any follow-on bands. This is how a
            // zero-count absorb hint is acknowledged.
            if (count <= 0) { _hintFollowOn = null; return (0, 0); }
            var rebased = 0; var staled = 0;
            foreach (var stack in new[] { Undoable, Redoable })
                foreach (var a in stack)
                {
                    if (Stale.Contains(a) || !Affected(a, wbName, wsName, wholeRows, index)) continue;
                    // An entry counts as rebased only when Rebase returns true with the final flag
                    // true and then with it false. If the first call returns false, the second is
                    // never made and the entry goes stale.
                    if (a is IRebasableAction r && r.Rebase(wbName, wsName, wholeRows, index, count, isInsert, true)
                        && r.Rebase(wbName, wsName, wholeRows, index, count, isInsert, false)) rebased++;
                    else { Stale.Add(a); staled++; }
                }
            if (rebased > 0 || staled > 0)
                Log.Info($"Structural change on {wbName}/{wsName} ({(wholeRows ? "row" : "column")} {index}, {(isInsert ? "+" : "-")}{count}) — {rebased} undo entr(ies) slid to follow it, {staled} marked stale");
            // The follow-on is cleared before recursing, so the inner calls see none and the
            // recursion stays one level deep. For example, after a head of rows 5 +3, a follow-on
            // of rows 10 -2 is rebased next and the counts are summed. Bands for another sheet are
            // discarded.
            if (_hintFollowOn is { } f)
            {
                _hintFollowOn = null;
                if (f.Wb == wbName && f.Ws == wsName)
                    foreach (var (r2, i2, c2, in2) in f.Bands)
                    {
                        var (r2r, s2) = NoteStructuralRebase(wbName, wsName, r2, i2, c2, in2);
                        rebased += r2r; staled += s2;
                    }
            }
            BumpWorldSeq();
            return (rebased, staled);
        }

        /// <summary>
        /// Known action types decide for themselves, composites ask each part, and any other action
        /// is affected whenever it is on the sheet.
        /// </summary>
        private static bool Affected(IAction a, string wbName, string wsName, bool wholeRows, int index)
        {
            try
            {
                // The actions' own answer, because the index alone cannot say whether an entry moved.
                return a switch
                {
                    UserEdit u => u.TouchesStructurally(wbName, wsName, wholeRows, index),
                    CellEdit c => c.TouchesStructurally(wbName, wsName, wholeRows, index),
                    FormatEdit f => f.TouchesStructurally(wbName, wsName, wholeRows, index),
                    IStructuralAction s => s.TouchesStructurally(wbName, wsName, wholeRows, index),
                    CompositeAction comp => AnyPartAffected(comp, wbName, wsName, wholeRows, index),
                    _ => a.OnSheet(wbName, wsName)
                };
            }
            catch { return true; } // cannot ask about it - fall back to the old, conservative behaviour
        }

        private static bool AnyPartAffected(CompositeAction comp, string wbName, string wsName, bool wholeRows, int index)
        {
            foreach (var p in comp.Parts)
                if (Affected(p, wbName, wsName, wholeRows, index)) return true;
            return false;
        }

        internal static bool AddrReaches(string a1, bool wholeRows, int index)
        {
            return AddrMath.Reaches(a1, wholeRows, index);
        }

        // A workbook close or a whole-sheet delete: drop every entry on that sheet.
        internal static void Forget(Workbook wb, Worksheet ws, Func<IAction, bool> only = null)
        {
            // If either name cannot be read, the call does nothing at all.
            string wbName, wsName;
            try { wbName = wb.Name; wsName = ws.Name; }
            catch { return; }

            bool Drop(IAction a)
            {
                if (only != null && !only(a)) return false;
                // Safe answers true when the sheet test throws, so an entry of uncertain location
                // is dropped with the sheet.
                if (!Safe(a, wbName, wsName)) return false;
                Stale.Remove(a);
                Dropped(a);
                return true;
            }
            Undoable.RemoveAll(Drop);
            Redoable.RemoveAll(Drop);
            // Ctrl+Y must not stay bound to an entry this call removed.
            UnbindDroppedRepeat();
            BumpWorldSeq();
        }

        // A workbook gone or a sheet deleted.
        internal static void ForgetUnresolvable()
        {
            var n = 0;
            bool DropUnresolvable(IAction a)
            {
                bool ok;
                // An entry whose Resolve throws is treated as unresolvable and dropped.
                try { ok = a.Resolve(out _); }
                catch { ok = false; }
                if (ok) return false;
                Stale.Remove(a);
                Dropped(a);
                n++;
                return true;
            }
            Undoable.RemoveAll(DropUnresolvable);
            Redoable.RemoveAll(DropUnresolvable);
            UnbindDroppedRepeat();
            // Returns before the sequence bump and the log when nothing was dropped.
            if (n == 0) return;
            // A refusal remembered so the next attempt could be recognised as deliberate must not survive the
            // action it names.
            if (_lastRefused is { } g && !Undoable.Contains(g) && !Redoable.Contains(g)) _lastRefused = null;
            Log.Info($"Undo history: dropped {n} entr{(n == 1 ? "y" : "ies")} that can no longer resolve (workbook closed or sheet deleted)");
            BumpWorldSeq();
        }

        private static bool Safe(IAction a, string wbName, string wsName)
        {
            try { return a.OnSheet(wbName, wsName); }
            catch { return true; }
        }

        // The ranges union into one so ONE Select highlights every block. Area count is bounded to the first 32.
        internal static Microsoft.Office.Interop.Excel.Range UnionOf(Microsoft.Office.Interop.Excel.Worksheet ws, List<string> addrs)
        {
            // Only the first 32 addresses are unioned; with 40 the loop stops at the 33rd. An
            // empty list, a bad address or any COM failure gives null.
            try
            {
                Microsoft.Office.Interop.Excel.Range u = null;
                var areas = 0;
                foreach (var addr in addrs)
                {
                    if (++areas > 32) break;
                    var r = ws.Range[addr];
                    u = u == null ? r : ws.Application.Union(u, r);
                }
                return u;
            }
            catch { return null; }
        }

        // Selecting what was just restored puts the view where the user is looking. One sheet only: an action
        // restored here can span several sheets.
        private static void FollowSelection(Application app, IAction a)
        {
            try
            {
                // Counting stops at two sheets, which is all the test needs. A composite whose
                // parts are on one sheet still follows the selection.
                if (SheetsOf(a, stopAt: 2) > 1) { Log.Info($"Undo: {a.Label} restored more than one sheet - the selection stays where it is"); return; }
                var target = TargetOf(a);
                if (target != null) Reveal.To(app, target);
            }
            catch (Exception ex) { Log.Error("selection-follow after undo failed (harmless)", ex); }
        }

        /// <summary>
        /// A composite follows its first part, recursively; an empty composite gives null.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range TargetOf(IAction x) => x switch
        {
            UserEdit u => u.TargetRange(),
            CellEdit c => c.TargetRange(),
            FormatEdit f => f.TargetRange(),
            IActionTarget t => t.TargetRange(),
            CompositeAction c => c.Parts.Count > 0 ? TargetOf(c.Parts[0]) : null,
            _ => null
        };

        // Settles as soon as the second sheet is known.
        private static int SheetsOf(IAction a, int stopAt)
        {
            // Keys are "[book]sheet", compared case-insensitively. Entries whose target cannot be
            // read are ignored, so the count can be lower than the sheets the action really
            // touched.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Visit(IAction x)
            {
                if (seen.Count >= stopAt) return;
                if (x is CompositeAction c) { foreach (var p in c.Parts) Visit(p); return; }
                try
                {
                    var r = TargetOf(x);
                    if (r?.Worksheet is not { } ws) return;
                    if (ws.Parent is not Workbook sheetWb) return;
                    seen.Add($"[{sheetWb.Name}]{ws.Name}");
                }
                catch { }
            }
            Visit(a);
            return seen.Count;
        }

        /// <summary>
        /// True when the action, or any part at any depth, restores the view itself; WalkCore then
        /// leaves the view hold alone.
        /// </summary>
        private static bool RestoresView(IAction a)
            => a is IRestoresView || (a is CompositeAction c && c.Parts.Any(RestoresView));

        internal static void Undo() => Walk(true);

        internal static void Redo() => Walk(false);

        private static string UndoKeyRanLast
        {
            get => Environment.GetEnvironmentVariable(RanLastVariable);
            set => Environment.SetEnvironmentVariable(RanLastVariable, value);
        }

        /// <summary>
        /// When the last macro run was LanvinoUndoKey, the other name is armed; after any other
        /// value, including none, LanvinoUndoKey is armed.
        /// </summary>
        private static string UndoKeyToArm => UndoKeyRanLast == UndoKeyMacro ? UndoKeyMacroAlt : UndoKeyMacro;

        /// <summary>
        /// A Repeat re-run of the undo macro is turned into a redo: Walk(false).
        /// </summary>
        internal static void UndoFromExcel(string ranAs, bool repeat)
        {
            if (repeat)
                Log.Info($"Undo macro {ranAs} run again by Excel's Repeat (Ctrl+Y / F4): it ran it before the re-arm bound Ctrl+Y - redoing");
            Walk(!repeat);
        }

        /// <summary>
        /// True when ranAs is the macro that ran last or is not the one currently armed. For
        /// example, with B armed and A last run, B gives false; if Repeat then runs B again, B
        /// matches the last run and gives true. The name is stored either way.
        /// </summary>
        internal static bool UndoKeyRan(string ranAs)
        {
            var ran = ranAs == UndoKeyRanLast || ranAs != _undoKeyArmed;
            UndoKeyRanLast = ranAs;
            return ran;
        }

        /// <summary>
        /// Binds only when the redo side is non-empty; a failure is logged as information.
        /// </summary>
        private static void ArmRepeatAfterPress(Application app)
        {
            try
            {
                if (Redoable.Count > 0) BindRepeat(app);
            }
            catch (Exception ex) { Log.Info("Ctrl+Y could not be bound after the press (Repeat may re-run the last macro) - " + ex.Message); }
        }

        /// <summary>
        /// Requires a non-empty redo side. It records whether the undo side held entries at the
        /// moment of binding.
        /// </summary>
        private static void BindRepeat(Application app)
        {
            var top = Redoable[^1];
            ((_Application)app).OnRepeat("Redo cymelor " + top.Label, "LanvinoRedo");
            _repeatBoundTo = top;
            _repeatBoundOverOwnUndo = Undoable.Count > 0;
        }

        private static void UnbindDroppedRepeat()
        {
            var bound = _repeatBoundTo;
            if (bound != null && !Redoable.Contains(bound)) _repeatBoundTo = null;
        }

        /// <summary>
        /// Re-binds Ctrl+Y after a read took Excel's Repeat. It gives up when the bound entry is no
        /// longer the redo top, and the exchange keeps a second call from queueing another macro.
        /// </summary>
        internal static void RepeatTakenByRead()
        {
            var bound = _repeatBoundTo;
            if (bound == null) return;
            if (Redoable.Count == 0 || !ReferenceEquals(Redoable[^1], bound))
            {
                _repeatBoundTo = null;
                return;
            }
            if (Interlocked.Exchange(ref _repeatKeepQueued, 1) == 1) return;
            try
            {
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    // The flag is reset first so that a later read can queue again even if this
                    // run returns early.
                    Interlocked.Exchange(ref _repeatKeepQueued, 0);
                    var still = _repeatBoundTo;
                    if (still == null || Redoable.Count == 0 || !ReferenceEquals(Redoable[^1], still))
                    {
                        _repeatBoundTo = null;
                        return;
                    }
                    try
                    {
                        var xl = (Application)ExcelDnaUtil.Application;
                        var depth = ExcelUndoList.Depth(xl, out var newest);
                        // A negative depth means Excel's list could not be read, so the binding is
                        // dropped rather than risk redoing over a native action.
                        if (depth < 0)
                        {
                            _repeatBoundTo = null;
                            Log.Info("Ctrl+Y not bound again after a read of cymelor's took Excel's Repeat: Excel's undo list could not be read, so a native action since the undo cannot be ruled out (Ctrl+Y no longer reaches the redo)");
                            return;
                        }
                        // Re-binds only when Excel's newest undo entry is one of cymelor's own.
                        // When Excel's list is empty, it re-binds only if there was nothing on the
                        // undo side at the time Ctrl+Y was first bound.
                        if (depth > 0 ? !newest.StartsWith(OwnUndoPrefix, StringComparison.Ordinal) : _repeatBoundOverOwnUndo)
                        {
                            _repeatBoundTo = null;
                            return;
                        }
                        // Reached when Excel's newest entry carries the own prefix, or when
                        // Excel's list is empty and the undo side was empty at bind time.
                        BindRepeat(xl);
                    }
                    catch (Exception ex) when (Com.Expected(ex))
                    {
                        Log.Info("Ctrl+Y could not be bound again after a read of cymelor's took Excel's Repeat (Ctrl+Y no longer reaches the redo) - " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                // Resets the flag so a later read can try to queue again after scheduling failed.
                Interlocked.Exchange(ref _repeatKeepQueued, 0);
                Log.Info("Ctrl+Y could not be queued for binding again after a read of cymelor's took Excel's Repeat (Ctrl+Y no longer reaches the redo) - " + ex.Message);
            }
        }

        /// <summary>
        /// Runs only when the replay changed the typed-cell write counter and Excel is in automatic
        /// calculation. It recalculates at once and then queues a second Calculate, which runs only
        /// if the mode is still automatic.
        /// </summary>
        private static void RecalculateAfterReplay(Application app, int writesBefore)
        {
            if (TypedCells.Writes == writesBefore) return;
            bool automatic;
            try { automatic = app.Calculation == XlCalculation.xlCalculationAutomatic; }
            catch (Exception ex)
            {
                Log.Info("Undo: the calculation mode could not be read, values were not recalculated - " + ex.Message);
                return;
            }
            if (!automatic) return;
            var clock = Stopwatch.StartNew();
            try { ExcelQuiet.RecalculateNow(app, "Undo recalculation", false); }
            catch (Exception ex) { Log.Info("Undo: the calculation mode could not be toggled, the queued recalculation will catch up - " + ex.Message); }
            if (!_recalcTimed)
            {
                _recalcTimed = true;
                Log.Info($"Undo: synchronous recalculation after the replay took {clock.ElapsedMilliseconds} ms (logged once per session)");
            }
            try
            {
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try
                    {
                        var xl = (Application)ExcelDnaUtil.Application;
                        if (xl.Calculation == XlCalculation.xlCalculationAutomatic) xl.Calculate();
                    }
                    catch (Exception ex) when (Com.Expected(ex))
                    {
                        Log.Info("Undo: the queued recalculation did not run (the mode read or Calculate was refused) - " + ex.Message);
                    }
                });
            }
            catch (Exception ex) { Log.Info("Undo: the queued recalculation could not be scheduled - " + ex.Message); }
        }

        /// <summary>
        /// Captures the world sequence now. For example, if 41 is captured and a Record bumps it to
        /// 42 before the macro runs, Arm gets nativeKnownDead false.
        /// </summary>
        private static void QueueArm(bool nativeKnownDead, bool afterPress = false)
        {
            try
            {
                var seq = _worldSeq;
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    try { Arm((Application)ExcelDnaUtil.Application, nativeKnownDead && seq == _worldSeq, afterPress); }
                    catch (Exception ex) { Log.Error("queued OnUndo re-arm failed", ex); }
                });
            }
            catch (Exception ex) { Log.Error("could not queue the OnUndo re-arm", ex); }
        }

        /// <summary>
        /// PutBack compares the last view sample with now before the press acts. Forget afterwards
        /// keeps that sample from being reused by the next press.
        /// </summary>
        private static void Walk(bool undoing)
        {
            ViewKeep.PutBack();
            try { WalkCore(undoing); }
            finally { ViewKeep.Forget(); }
        }

        internal static void Shutdown() => ViewKeep.Stop();

        /// <summary>
        /// Empties every stack, hint and binding without calling Dropped, and returns how many
        /// entries the two stacks held. It also stops the view sampler.
        /// </summary>
        internal static int ReleaseAll()
        {
            var n = Undoable.Count + Redoable.Count;
            Undoable.Clear();
            Redoable.Clear();
            _pressed.Clear();
            Stale.Clear();
            _lastRefused = null;
            _armWhenExcelEmpty = false;
            _repeatBoundTo = null;
            _undoKeyArmed = null;
            ClearStructuralHint();
            _hintFollowOn = null;
            ViewKeep.Stop();
            return n;
        }

        /// <summary>
        /// Works on a copy and empties _pressed, so a second call sees nothing. The result is
        /// WholeBook when nothing was pressed, events were off, an entry cannot report its sheets,
        /// more than one sheet was reached, or a sheet could not be read. It is OneSheet when every
        /// reached sheet is the same one, and Nothing when no sheet was reached.
        /// </summary>
        internal static PressReach TakePressReach(Application app, out Workbook book, out string sheet, out string why)
        {
            book = null;
            sheet = "";
            why = "";
            var pressed = _pressed.ToList();
            _pressed.Clear();
            try
            {
                if (pressed.Count == 0)
                {
                    why = "nothing was on the stack";
                    return PressReach.WholeBook;
                }
                if (!_pressEventsOn || !app.EnableEvents)
                {
                    why = "Excel's events were off";
                    return PressReach.WholeBook;
                }
                var bookName = "";
                foreach (var a in pressed)
                {
                    if (a is not ISnapshotReach { ReachedSheets: { } reached })
                    {
                        why = a.Label + " cannot say what it touched";
                        return PressReach.WholeBook;
                    }
                    foreach (var ws in reached)
                    {
                        var wsName = ws.Name;
                        var wbName = ((Workbook)ws.Parent).Name;
                        if (book == null)
                        {
                            book = (Workbook)ws.Parent;
                            bookName = wbName;
                            sheet = wsName;
                        }
                        else if (wsName != sheet || wbName != bookName)
                        {
                            book = null;
                            sheet = "";
                            why = "it touched more than one sheet";
                            return PressReach.WholeBook;
                        }
                    }
                }
                return book == null ? PressReach.Nothing : PressReach.OneSheet;
            }
            catch (Exception ex)
            {
                book = null;
                sheet = "";
                why = "a sheet it touched could not be read (" + ex.GetType().Name + ")";
                return PressReach.WholeBook;
            }
        }

        /// <summary>
        /// Each press pops entries until one applies, fails or throws. Unresolvable, stale and
        /// skipped entries are consumed along the way, so a press applies at most one entry.
        /// </summary>
        private static void WalkCore(bool undoing)
        {
            var app = (Application)ExcelDnaUtil.Application;
            _pressed.Clear();
            // Remembered for TakePressReach; a read failure counts as events off.
            try { _pressEventsOn = app.EnableEvents; }
            catch { _pressEventsOn = false; }
            // Read before disarming: if the shadow recorder was armed, Excel's own stack is
            // treated as dead when re-arming.
            var nativeDead = ShadowRecorder.WasArmed;
            ShadowRecorder.NoteDisarmed();
            var from = undoing ? Undoable : Redoable;
            var to = undoing ? Redoable : Undoable;
            var verb = undoing ? "undo" : "redo";
            var title = undoing ? "Undo" : "Redo";
            var activeBook = "";
            try { activeBook = app.ActiveWorkbook?.Name ?? ""; }
            catch { }
            var steppedOver = "";
            var hold = Reveal.Hold.Take(app);
            while (from.Count > 0)
            {
                var a = from[^1];
                // Popped before it runs. The throw and refusal paths push it back so the next
                // press retries it.
                from.RemoveAt(from.Count - 1);
                Walks++;
                _pressed.Add(a);
                // Resolved before the action runs, using the book's current name for status text.
                var where = LiveWhere(app, a);
                if (!a.Resolve(out var why))
                {
                    Stale.Remove(a);
                    Dropped(a);
                    Log.Info($"{title}: dropped {a.Label} on {a.Where} — {why}");
                    continue;
                }
                // A stale entry is released without running, so it is never applied at addresses
                // that have moved.
                if (Stale.Remove(a))
                {
                    Dropped(a);
                    if (a is UserEdit) _invalidatedUserEdits++;
                    Log.Info(title + ": skipped " + a.Label + " on " + a.Where + " — a row/column change moved the sheet under cymelor's records");
                    StatusBarSafe.SetAndLog(app, "cymelor: skipped " + a.Label + " — a row/column change moved " + where + " since it was recorded");
                    continue;
                }
                // Prefixes the location only when the action is in another book than the active
                // one. For example, with A.xlsx active and where "B.xlsx / Sheet1", the prefix is
                // "in B.xlsx / Sheet1: ".
                var inBook = activeBook.Length > 0 && !InBook(where, activeBook) ? "in " + where + ": " : "";
                // Set only for redo, so writes made while redoing are not recorded as new edits.
                Replaying = !undoing;
                var writesBefore = TypedCells.Writes;
                ActionResult result;
                string detail;
                try
                {
                    result = undoing ? a.Undo(app, out detail) : a.Redo(app, out detail);
                }
                catch (Exception ex)
                {
                    Log.Error($"{title} of {a.Label} on {a.Where} threw", ex);
                    from.Add(a);
                    Arm(app, nativeDead, true);
                    QueueArm(nativeDead, true);
                    StatusBarSafe.SetAndLog(app, "cymelor: could not " + verb + " " + a.Label + " — see the log");
                    return;
                }
                finally
                {
                    // The finally block runs on every path, including a throw, so Replaying is
                    // cleared, the recalculation happens and the view hold can be put back.
                    Replaying = false;
                    RecalculateAfterReplay(app, writesBefore);
                    if (hold != null && !RestoresView(a) && hold.PutBack(app))
                        Log.Info($"{title}: {a.Label} moved the view as a side effect - put back to {hold.Where}");
                }

                var tail = steppedOver.Length > 0 ? " · " + steppedOver : "";
                if (result == ActionResult.Failed)
                {
                    // Refused twice in a row: step over it so the next press reaches the step below.
                    if (a is not SafeDelete.IStashHolder && ReferenceEquals(a, _lastRefused))
                    {
                        _lastRefused = null;
                        Dropped(a);
                        if (a is UserEdit) _invalidatedUserEdits++;
                        Log.Info(title + ": " + a.Label + " on " + a.Where + " refused twice — stepped over; the cells stay as they are and the walk continues");
                        StatusBarSafe.SetAndLog(app, "cymelor: stepped over " + inBook + a.Label + " on " + where + ", which could not " + verb + " — press again for the next step" + tail);
                        Arm(app, nativeDead, true);
                        QueueArm(nativeDead, true);
                        return;
                    }
                    // A refused UserEdit that already attempted a write makes the re-arm treat
                    // Excel's native stack as dead.
                    nativeDead |= a is UserEdit { AttemptedWrite: true };
                    _lastRefused = a;
                    from.Add(a);
                    Arm(app, nativeDead, true);
                    QueueArm(nativeDead, true);
                    StatusBarSafe.SetAndLog(app, "cymelor: could not " + verb + " " + inBook + a.Label + " on " + where
                        + (string.IsNullOrEmpty(detail) ? "" : " — " + detail) + tail);
                    return;
                }
                if (result == ActionResult.Skip)
                {
                    _lastRefused = null;
                    Dropped(a);
                    Log.Info($"{title}: {a.Label} on {a.Where} no longer applies — skipped ({detail})");
                    // Only the first non-UserEdit skip of the press is reported in the status
                    // tail.
                    if (a is not UserEdit && steppedOver.Length == 0)
                        steppedOver = "stepped over " + a.Label + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")");
                    continue;
                }

                _lastRefused = null;
                // A partial success splits off what failed and pushes it back onto the same side,
                // so the next press continues with it.
                if (a is IPartialAction partial && partial.SplitOffFailedRemainder() is { } remainder)
                    from.Add(remainder);
                Push(to, a);
                FollowSelection(app, a);
                // When the step left Excel's own undo entry in place, the re-arm does not treat
                // the native stack as dead.
                var keptNative = a is IKeepsNativeUndo { LastStepKeptNativeUndo: true };
                Arm(app, !keptNative, true);
                QueueArm(!keptNative, true);
                var more = undoing && Undoable.Count > 0 ? $" — {Undoable.Count} more to undo" : "";
                StatusBarSafe.SetAndLog(app, "cymelor: " + (undoing ? "undid" : "redid") + " " + inBook + a.Label + " on " + where
                    + (string.IsNullOrEmpty(detail) ? "" : " — " + detail) + more + tail);
                return;
            }
            // Every entry was dropped, skipped or absent, so the press ends with nothing applied.
            StatusBarSafe.SetAndLog(app, "cymelor: nothing to " + verb + (steppedOver.Length > 0 ? " — " + steppedOver : ""));
        }

        /// <summary>
        /// Chains renames: A to B, then B to C, leaves {A: C, B: C}. Renaming C back to A then
        /// gives {B: A, C: A}. Removing the new name's key stops a book that takes back an old name
        /// from being redirected.
        /// </summary>
        internal static void NoteBookRenamed(string oldName, string newName)
        {
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)) return;
            foreach (var original in _renamedBooks.Keys.ToList())
                if (string.Equals(_renamedBooks[original], oldName, StringComparison.OrdinalIgnoreCase))
                    _renamedBooks[original] = newName;
            _renamedBooks[oldName] = newName;
            _renamedBooks.Remove(newName);
        }

        /// <summary>
        /// Where is split at its first " / " into book and the rest. The live name of the target's
        /// workbook wins. If the target cannot be read, the recorded name is kept while a book of
        /// that name is open, otherwise the mapped name is used. For example, "Old.xlsx / Sheet1"
        /// becomes "New.xlsx / Sheet1".
        /// </summary>
        private static string LiveWhere(Application app, IAction a)
        {
            var where = a.Where;
            if (_renamedBooks.Count == 0) return where;
            var cut = where.IndexOf(" / ", StringComparison.Ordinal);
            var book = cut < 0 ? where : where.Substring(0, cut);
            if (!_renamedBooks.TryGetValue(book, out var renamed)) return where;
            string live = null;
            try
            {
                var target = TargetOf(a);
                if (target != null && target.Worksheet.Parent is Workbook wb)
                    live = wb.Name;
            }
            catch (Exception) { live = null; }
            if (live == null)
            {
                try
                {
                    foreach (Workbook wb in app.Workbooks)
                        if (string.Equals(wb.Name, book, StringComparison.OrdinalIgnoreCase))
                            return where;
                }
                catch (Exception) { return where; }
                live = renamed;
            }
            return live + (cut < 0 ? "" : where.Substring(cut));
        }

        /// <summary>
        /// Matches the bare book name or "book / " as a prefix, case-insensitively. The separator
        /// is part of the prefix, so Book1.xlsx does not match "Book1.xlsx2 / Sheet1".
        /// </summary>
        internal static bool InBook(string where, string wbName)
            => where.Equals(wbName, StringComparison.OrdinalIgnoreCase)
               || where.StartsWith(wbName + " / ", StringComparison.OrdinalIgnoreCase);

        // The action the last press could not undo; a second refusal of the same action steps over it.
        private static IAction _lastRefused;

        // Set while cymelor has entries but leaves Ctrl+Z with Excel; the view sampler arms once Excel's own
        // undo stack is empty.
        private static bool _armWhenExcelEmpty;

        /// <summary>
        /// EnableEvents as read at the start of the last WalkCore.
        /// </summary>
        private static bool _pressEventsOn;

        /// <summary>
        /// WholeBook is also the fallback for any case where the reach cannot be pinned to one
        /// sheet.
        /// </summary>
        internal enum PressReach { WholeBook, Nothing, OneSheet }

        // Samples the view while Excel is in front, so an undo that scrolled the window can be put back.
        private sealed class ViewKeep
        {
            /// <summary>
            /// Sampling interval in milliseconds. Each tick replaces _last, so PutBack compares
            /// against a view at most one interval old.
            /// </summary>
            private const int SampleMs = 150;
            private static System.Windows.Forms.Timer _timer;
            /// <summary>
            /// Latest view sample, or null when none is usable, for example when Excel is not in
            /// front.
            /// </summary>
            private static ViewKeep _last;
            /// <summary>
            /// Compared with the foreground window's owning process to tell whether Excel, which
            /// hosts this add-in, is in front.
            /// </summary>
            private static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;

            private readonly int _hwnd;
            /// <summary>
            /// The sheet object as read at sample time; PutBack compares it by reference.
            /// </summary>
            private readonly object _sheet;
            private readonly int _row;
            private readonly int _col;
            /// <summary>
            /// One slot per window pane: its scroll row and column, and its visible row and column
            /// counts.
            /// </summary>
            private readonly int[] _rows;
            private readonly int[] _cols;
            private readonly int[] _nrows;
            private readonly int[] _ncols;

            [DllImport("user32.dll")]
            private static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

            private ViewKeep(int hwnd, object sheet, int row, int col, int[] rows, int[] cols, int[] nrows, int[] ncols)
            {
                _hwnd = hwnd;
                _sheet = sheet;
                _row = row;
                _col = col;
                _rows = rows;
                _cols = cols;
                _nrows = nrows;
                _ncols = ncols;
            }

            /// <summary>
            /// Creates the timer only once; later calls restart it if it stopped. The tick stops
            /// the timer itself once both stacks are empty.
            /// </summary>
            internal static void Watch()
            {
                if (_timer != null)
                {
                    if (!_timer.Enabled) _timer.Start();
                    return;
                }
                try
                {
                    _timer = new System.Windows.Forms.Timer { Interval = SampleMs };
                    _timer.Tick += (_, _) =>
                    {
                        if (Undoable.Count == 0 && Redoable.Count == 0)
                        {
                            _last = null;
                            _timer?.Stop();
                            return;
                        }
                        // Samples are not taken while a redo replays or the shadow recorder is
                        // writing.
                        if (Replaying || ShadowRecorder.IsSelfWriting) return;
                        if (!ExcelInFront()) { _last = null; return; }
                        if (OverlayHost.MirrorEngaged) { _last = null; return; }
                        // Also drives the deferred arm, once per tick while Excel is in front.
                        ArmIfExcelEmpty();
                        _last = Take();
                    };
                    _timer.Start();
                }
                catch (Exception ex)
                {
                    _timer = null;
                    Log.Error("could not start the undo view sampler", ex);
                }
            }

            /// <summary>
            /// A zero foreground handle counts as not in front; a failed query counts as in front.
            /// </summary>
            private static bool ExcelInFront()
            {
                try
                {
                    var hwnd = GetForegroundWindow();
                    if (hwnd == IntPtr.Zero) return false;
                    GetWindowThreadProcessId(hwnd, out var pid);
                    return pid == OwnPid;
                }
                catch { return true; }
            }

            /// <summary>
            /// Proceeds only while a deferred arm is pending, and, unless takeover is on, not while
            /// a user edit tops the undo side.
            /// </summary>
            private static void ArmIfExcelEmpty()
            {
                if (!_armWhenExcelEmpty) return;
                if (!Settings.Current.ShadowUndoTakeover && Undoable.Count > 0 && Undoable[^1] is UserEdit) return;
                try
                {
                    var app = (Application)ExcelDnaUtil.Application;
                    // Only an answer of false from the undo-enabled query lets the arm proceed;
                    // true or any other answer keeps it waiting. The flag is cleared before
                    // queueing, so one deferral yields one queued arm.
                    if (!app.Ready || ComMso.Enabled(app, "Undo") != false) return;
                    _armWhenExcelEmpty = false;
                    QueueArm(false);
                }
                catch (Exception ex) { Log.Info("Undo: the deferred arm could not ask Excel - " + ex.Message); }
            }

            internal static void Stop()
            {
                try
                {
                    _timer?.Stop();
                    _timer?.Dispose();
                }
                catch { }
                _timer = null;
                _last = null;
            }

            internal static void Forget() => _last = null;

            /// <summary>
            /// Returns null while the cell editor is open, Excel is not ready, the active sheet is
            /// not a worksheet, there is no active cell, or any COM call fails.
            /// </summary>
            private static ViewKeep Take()
            {
                try
                {
                    if (TypingWatch.EditorOpen()) return null;
                    var app = (Application)ExcelDnaUtil.Application;
                    if (!app.Ready) return null;
                    var window = app.ActiveWindow;
                    if (window?.ActiveSheet is not Worksheet sheet) return null;
                    var cell = app.ActiveCell;
                    if (cell == null) return null;
                    var panes = window.Panes.Count;
                    var rows = new int[panes];
                    var cols = new int[panes];
                    var nrows = new int[panes];
                    var ncols = new int[panes];
                    for (var i = 0; i < panes; i++)
                    {
                        // Excel's pane collection is 1-based, hence i + 1.
                        var pane = window.Panes[i + 1];
                        rows[i] = pane.ScrollRow;
                        cols[i] = pane.ScrollColumn;
                        var visible = pane.VisibleRange;
                        nrows[i] = visible.Rows.Count;
                        ncols[i] = visible.Columns.Count;
                    }
                    return new ViewKeep(window.Hwnd, sheet, cell.Row, cell.Column, rows, cols, nrows, ncols);
                }
                catch { return null; }
            }

            /// <summary>
            /// Ranges are half-open. A pane scrolled to row 100 with 30 visible rows shows rows 100
            /// to 129.
            /// </summary>
            private bool Shows(int row, int col)
            {
                for (var i = 0; i < _rows.Length; i++)
                    if (row >= _rows[i] && row < _rows[i] + _nrows[i] && col >= _cols[i] && col < _cols[i] + _ncols[i])
                        return true;
                return false;
            }

            /// <summary>
            /// Acts only when window, sheet, active cell and pane count match the last sample, and
            /// the active cell was out of view before but is in view now. For example, with the
            /// view at row 1 showing 40 rows, cell row 500 and the view now at row 480, the panes
            /// go back to row 1.
            /// </summary>
            internal static void PutBack()
            {
                var before = _last;
                if (before == null) return;
                try
                {
                    var now = Take();
                    if (now == null) return;
                    if (now._hwnd != before._hwnd || now._sheet != before._sheet) return;
                    if (now._row != before._row || now._col != before._col || now._rows.Length != before._rows.Length) return;
                    // Only when the view moved to bring the active cell into sight.
                    if (before.Shows(before._row, before._col) || !now.Shows(now._row, now._col)) return;
                    var window = ((Application)ExcelDnaUtil.Application).ActiveWindow;
                    var moved = 0;
                    for (var i = 0; i < before._rows.Length; i++)
                    {
                        var pane = window.Panes[i + 1];
                        if (pane.ScrollRow != before._rows[i])
                        {
                            // A pane that refuses the scroll is skipped so the others are still
                            // put back.
                            try { pane.ScrollRow = before._rows[i]; moved++; }
                            catch { }
                        }
                        if (pane.ScrollColumn != before._cols[i])
                        {
                            try { pane.ScrollColumn = before._cols[i]; moved++; }
                            catch { }
                        }
                    }
                    if (moved > 0)
                        Log.Info($"Undo: kept the view where it was (Excel's command had scrolled to the active cell R{before._row}C{before._col}; pane 1 back to row {before._rows[0]}, column {before._cols[0]})");
                }
                catch (Exception ex) { Log.Error("view restore after undo failed (harmless)", ex); }
            }
        }
    }
}
