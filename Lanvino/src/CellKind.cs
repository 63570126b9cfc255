namespace Lanvino
{
    /// <summary>What one cell holds; it decides which field of a <see cref="CellRecord"/> counts.</summary>
    internal enum CellKind { Empty, Number, Text, Bool, Error, Formula }

    /// <summary>
    /// How a text cell is prefixed. None and Quote are read from the cell, Unknown is a prefix the
    /// read could not tell. The rest are what a caller already knows of the text it reads: every
    /// text that looks like a formula is written back quoted.
    /// </summary>
    internal enum TextPrefix { None, Quote, All, HideFormula, UnitExactly, Unknown }
}
