namespace Lanvino;

/// <summary>The product's name as the user reads it in messages.</summary>
internal static class Brand
{
    internal const string Lower = "cymelor";
}
