namespace Lanvino
{
    // One picture over the grid, built on each settle of its trace way and shown in its own slot.
    internal interface IOverlayView
    {
        string Name { get; }
        TraceWay Way { get; }
        int Z { get; }
        bool WantsTrace { get; }
        string OnSwitchedOn();
        OverlayScene Build(OverlayContext ctx);
    }

    // A view that lets go of its timers, hooks and targets when its way is switched off.
    internal interface IOverlayViewOff
    {
        void Off();
    }
}
