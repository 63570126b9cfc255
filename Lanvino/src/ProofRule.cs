namespace Lanvino
{
    // How ValueProof compares a cell: numbers within a relative tolerance of the scaled value, or
    // the exact typed content the cell had.
    internal enum ProofRule
    {
        Unchanged,
        Numeric,
    }
}
