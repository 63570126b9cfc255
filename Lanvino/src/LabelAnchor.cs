namespace Lanvino
{
    /// <summary>Which side of its point a label stands; Centre sits on it.</summary>
    internal enum LabelAnchor { Centre, Above, Below, Left, Right }
}
