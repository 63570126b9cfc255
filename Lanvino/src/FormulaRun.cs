namespace Lanvino
{
    /// <summary>A piece of the formula's text, and the reference slot it spells (-1 for plain text).</summary>
    internal readonly struct FormulaRun
    {
        internal readonly string Text;
        internal readonly int Slot;
        internal FormulaRun(string text, int slot) { Text = text; Slot = slot; }
    }
}
