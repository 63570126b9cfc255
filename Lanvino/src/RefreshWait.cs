namespace Lanvino
{
    internal static class RefreshWait
    {
        /// <summary>Ten tries about fifty milliseconds apart is about 450 milliseconds of total
        /// queueing: long enough for an ordinary background query, never a freeze.</summary>
        internal const int Tries = 10;
        internal const int DelayMs = 50;

        /// <summary>
        /// Run when not refreshing. The first refreshing check queues at once, later ones queue
        /// again until Tries checks have passed, and then the request is refused.
        /// </summary>
        internal static RefreshWaitStep Next(bool refreshing, int waited)
        {
            if (!refreshing)
            {
                return RefreshWaitStep.Run;
            }
            if (waited == 0)
            {
                return RefreshWaitStep.QueueNow;
            }
            // With Tries = 10, waited values 1 through 9 queue again and 10 refuses.
            return waited < Tries ? RefreshWaitStep.QueueLater : RefreshWaitStep.Refuse;
        }

        /// <summary>
        /// Nine delays of DelayMs separate ten tries, giving (10 - 1) * 50 = 450 ms.
        /// </summary>
        internal static string RefusalReason(string label) =>
            $"cymelor was still refreshing this workbook after {label} waited about " +
            $"{(Tries - 1) * DelayMs} ms for it - run {label} again.";
    }
}
