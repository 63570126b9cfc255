/*
 * Wraps a captured formatting action so a capture set can hold it. The factories capture number
 * formats, font colour or cell styles over a range, and Adopt turns the capture outcome into a
 * refusal, a loss or a capture taken by the set. Once built, the liveness, size, sealing, sheet
 * and undo or redo calls all go to the wrapped action. Split-off and recovery remainders are
 * rewrapped with the same workbook name, sheet name and label.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>A captured formatting edit - number formats, font colour or styles - undone and redone by
    /// the captured edit's own restore.</summary>
    internal sealed class FormatsCapture : ICaptured, IReplayCapture, ISnapshotReach
    {
        /// <summary>The sheets the captured edit's snapshot reached, when the edit reports them.</summary>
        public IReadOnlyList<Excel.Worksheet> ReachedSheets => (_edit as ISnapshotReach)?.ReachedSheets;

        /// <summary>
        /// The wrapped action, which answers every query and does every restore.
        /// </summary>
        private IAction _edit;
        /// <summary>
        /// Names are read once at capture so that a rewrapped remainder carries the same names
        /// without asking Excel again.
        /// </summary>
        private readonly string _wbName;
        private readonly string _wsName;

        private FormatsCapture(IAction edit, Excel.Workbook wb, Excel.Worksheet ws, string what)
        {
            _edit = edit;
            What = what;
            _wbName = ActionScope.NameOf(wb, "workbook");
            _wsName = ActionScope.NameOf(ws, "sheet");
        }

        internal static FormatsCapture NumberFormats(CaptureSet set, Excel.Workbook wb, Excel.Worksheet ws,
            Excel.Range range, FormatEdit.Kind kind = FormatEdit.Kind.NumberFormat)
        {
            // A set that is not journalled gets null before any cell is read.
            if (!set.Journalled) return null;
            var outcome = FormatEdit.TryCapture(wb, ws, range, kind, out var edit, out var why, out _, false);
            // FontColor is labelled font colour and every other kind number formats, followed by
            // the range's address.
            var what = (kind == FormatEdit.Kind.FontColor ? "font colour" : "number formats") +
                       " of " + TypedCells.SafeAddr(range);
            return Adopt(set, outcome, edit, why, wb, ws, what);
        }

        internal static FormatsCapture Styles(CaptureSet set, Excel.Workbook wb, Excel.Worksheet ws,
                                              Excel.Range range, string label, string applyingStyle)
        {
            if (!set.Journalled) return null;
            var outcome = CellEdit.TryCapture(wb, ws, range, EditKind.Styles, label,
                out var edit, out var why, applyingStyle, CellEdit.DirectFormats.None);
            return Adopt(set, outcome, edit, why, wb, ws, "formats of " + TypedCells.SafeAddr(range));
        }

        private static FormatsCapture Adopt(CaptureSet set, CaptureOutcome outcome, IAction edit,
                                            string refusal, Excel.Workbook wb, Excel.Worksheet ws, string what)
        {
            // A refusal without its own reason gets a generic one; any other outcome than Done, or
            // Done without an action, is recorded as lost past the cap.
            if (outcome == CaptureOutcome.Refused) { set.Refuse(refusal ?? (what + " cannot be captured")); return null; }
            if (outcome != CaptureOutcome.Done || edit == null) { set.Lose(what + " past the format journal's cap"); return null; }
            return set.Take(what, () => new FormatsCapture(edit, wb, ws, what));
        }

        /// <summary>Rebuilds a capture around a split-off edit, keeping the workbook and sheet names.</summary>
        private FormatsCapture(IAction edit, string wbName, string wsName, string what)
        {
            _edit = edit;
            _wbName = wbName;
            _wsName = wsName;
            What = what;
        }

        private FormatsCapture Wrap(IAction edit) => new FormatsCapture(edit, _wbName, _wsName, What);

        /// <summary>
        /// Only a wrapped action that can split gives a remainder; it is wrapped with this
        /// capture's names and label, else null.
        /// </summary>
        public ICaptured SplitOffFailedRemainder()
            => _edit is IPartialAction partial &&
               partial.SplitOffFailedRemainder() is IAction rest ? Wrap(rest) : null;

        /// <summary>Forwards the captured edit's own pending restore.</summary>
        public bool HasPendingRestore => _edit is IPendingAction pending && pending.HasPendingRestore;

        public ICaptured TakeUndoRecovery() =>
            _edit is IPendingAction p && p.TakeUndoRecovery() is IAction rest ? Wrap(rest) : null;

        public string What { get; }
        /// <summary>
        /// An action that does not report its size counts as 1024 bytes.
        /// </summary>
        public long ApproxBytes => (_edit as IActionSize)?.ApproxBytes ?? 1024;
        public bool Alive(out string why) => _edit.Resolve(out why);
        public void Seal() => (_edit as ISealableAction)?.SealAfter();
        public bool OnSheet(string wbName, string wsName) => _edit.OnSheet(wbName, wsName);
        /// <summary>
        /// Never reports a side as already in place; whether anything needs doing is left to the
        /// action's own Undo or Redo in Restore.
        /// </summary>
        public bool Holds(Side side) => false;

        public Restored Restore(Side side, out string note, Action attempting = null)
        {
            // The action runs against the live Excel application, and attempting is invoked before
            // it, whatever the action then does.
            var app = (Excel.Application)ExcelDnaUtil.Application;
            attempting?.Invoke();
            var result = side == Side.Undo ? _edit.Undo(app, out note) : _edit.Redo(app, out note);
            // Skip maps to Already, Failed to Failed, and every other result, Done included, to
            // Done.
            return result == ActionResult.Skip ? Restored.Already :
                   result == ActionResult.Failed ? Restored.Failed : Restored.Done;
        }
    }
}
