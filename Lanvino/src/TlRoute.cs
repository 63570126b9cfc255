namespace Lanvino
{
    // The Trace Lines style's choices. Each enum's values run in the order of its option list in
    // TraceLinesStyle; a member past the list is set only in code.
    internal enum TlRoute { Tree, Metro, Elbow, Straight, Arc, Route }
    internal enum TlAttach { Spread, Middle, Border, Centre, Edge }
    internal enum TlRangeEnd { Bracket, Edge }
    internal enum TlStroke { Solid, Dashed, Dotted }
    internal enum TlSourceEnd { Number, Dot, Ring, None }
    internal enum TlNumberAt { Edge, Corner }
    internal enum TlTargetEnd { Arrow, ArrowRest, Dot, Bar, None }
    internal enum TlAlong { None, MidArrow }
    internal enum TlMotion { March, Dots, Still }
    internal enum TlColour { Formula, Direction, Single, Certainty, Book, BookOpen }
}
