namespace Lanvino
{
    /// <summary>Runs one part of a composite and names what to retain of it (null keeps the part itself).</summary>
    internal delegate PartOutcome PartStep<T>(T part, out T retain);
}
