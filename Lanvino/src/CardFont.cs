namespace Lanvino
{
    /// <summary>The card's text styles, sized by the measurer.</summary>
    internal enum CardFont { Ui, Head, Meta, Mono, MonoSmall, Badge }

    /// <summary>Which side of its cell the card stands on.</summary>
    internal enum CardSide { Right, Left, Below, Above }

    /// <summary>How a row is known: parsed from the formula, inferred, or opaque to the engine.</summary>
    internal enum CardTag { Parsed, Inferred, Opaque }
}
