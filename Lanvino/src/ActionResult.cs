namespace Lanvino
{
    /// <summary>How one undo or redo of a step ended: it moved, there was nothing to move, or it could not.</summary>
    internal enum ActionResult { Done, Skip, Failed }

    /// <summary>
    /// How one capture's restore ended. The results at or below <see cref="NoCellsChanged"/> leave the
    /// capture's side in place; the rest do not.
    /// </summary>
    internal enum Restored { Done, Ok, Already, Exact, Equivalent, NoCellsChanged, Failed, Gone, Diverged }

    /// <summary>Which form of a capture: the one before the edit or the one after it. Undo is Before.</summary>
    internal enum Side { Before, After, Undo = Before }

    /// <summary>How one part of a composite ended.</summary>
    internal enum PartOutcome { Done, DonePartly, Skip, Failed }

    /// <summary>What an arming edit does with the add-in's redo record (see <see cref="ArmGate"/>).</summary>
    internal enum ArmVerdict { Arm, Clear, LeaveForExcel, LeaveForUserEdit, Nothing }

    /// <summary>What a cell edit captures: the cells' formats, or their contents.</summary>
    internal enum EditKind { Styles, Formulas }
}
