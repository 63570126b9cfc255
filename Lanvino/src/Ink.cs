namespace Lanvino
{
    /// <summary>How a drawn line knows what it shows (parsed, inferred, opaque to the engine), or its plain stroke.</summary>
    internal enum Ink { Parsed, Inferred, Opaque, Dashed, Solid }
}
