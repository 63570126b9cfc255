namespace Lanvino
{
    /// <summary>Measures the card's text, in the layout's scaled pixels.</summary>
    internal interface ICardText
    {
        float Width(string text, CardFont font);
        float LineHeight(CardFont font);
    }
}
