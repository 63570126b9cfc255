namespace Lanvino
{
    // Told of each settled trace, of motion and of its way switching on and off.
    internal interface ITraceFollower
    {
        string OnSwitchedOn(TraceWay way);
        void OnSwitchedOff();
        void OnMotion();
        bool WantsTrace();
        void OnSettle(TraceFollow.Settled s);
    }

    // A follower that keeps up with every move, not only the settles.
    internal interface IFollowsEveryMove
    {
        void OnShowChanged();
    }
}
