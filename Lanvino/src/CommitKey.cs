namespace Lanvino
{
    /// <summary>The last key or click that could have committed an edit. Arrow is the arrow and page keys, as Nav.</summary>
    internal enum CommitKey { None, Enter, Tab, ShiftTab, Esc, Nav, Mouse, Other, Arrow = Nav }

    /// <summary>A chord that writes many cells at once: a fill or paste, or an undo or redo.</summary>
    internal enum BulkChord { None, Fill, Undo }

    /// <summary>
    /// The last input an offer sees. A single press or a wheel turn is Mouse (MouseOther); a
    /// double-click is MouseSelect.
    /// </summary>
    internal enum OfferInput { Other, Esc, NavKey, MouseOther, MouseSelect, Mouse = MouseOther }
}
