namespace Lanvino
{
    // The trace views; a saved view is stored by its name.
    internal enum TraceWay { FollowExplorer, AutoPaint, TraceLines, HoverCard, SharedRef, AnchorMarks }

    // The kinds the ribbon's trace toggles show.
    internal enum TraceShowKind { Precedents, Dependents, Conditions }
}
