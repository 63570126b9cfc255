namespace Lanvino
{
    /// <summary>Marks a step that restores the window view rather than cells.</summary>
    internal interface IRestoresView
    {
    }
}
