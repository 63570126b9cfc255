/*
 * A reusable WinForms timer that calls expired once, Ms after Start, unless Cancel or Dispose
 * comes first. Counting is the flag every member checks, and the timer is created lazily and kept.
 */
using System;
using C = System.Windows.Forms;

namespace Lanvino
{
    // A one-shot countdown on the UI thread: once started, it calls back after Ms unless cancelled.
    internal sealed class OfferLinger
    {
        internal const int Ms = 3000;
        private readonly string _label;
        private readonly Action _expired;
        private C.Timer _timer;

        internal OfferLinger(string label, Action expired)
        {
            _label = label;
            _expired = expired;
        }

        internal bool Counting { get; private set; }

        // Returns true when this call started the countdown.
        internal bool Start()
        {
            // Start during a countdown returns false and does not restart the timer.
            if (Counting) return false;
            if (_timer == null) _timer = NewTimer();
            Counting = true;
            // Stopping before setting Interval makes every new start count the full 3000 ms.
            _timer.Stop();
            _timer.Interval = Ms;
            _timer.Start();
            return true;
        }

        internal bool Cancel()
        {
            var was = Counting;
            Counting = false;
            try { _timer?.Stop(); } catch { }
            return was;
        }

        internal void Dispose()
        {
            Counting = false;
            try { _timer?.Dispose(); } catch { }
            _timer = null;
        }

        private C.Timer NewTimer()
        {
            var t = new C.Timer { Interval = Ms };
            t.Tick += (_, _) =>
            {
                t.Stop();
                // A late tick after Cancel is ignored. Counting is cleared before the callback
                // runs, so the callback may Start again.
                if (!Counting) return;
                Counting = false;
                try { _expired(); }
                catch (Exception e) { Log.Info($"{_label}: the linger ending failed ({e.GetType().Name})"); }
            };
            return t;
        }
    }
}
