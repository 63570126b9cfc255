using System;

namespace Lanvino
{
    internal static partial class MirrorGpu
    {
        /// <summary>
        /// One key of an offset animation: from offsetS seconds the value holds, or, eased, runs
        /// on at the slope the key before set (AddCubic's linear term, in units a second).
        /// </summary>
        internal static int AKey(nint animation, double offsetS, float value, int eased)
        {
            float slope = eased != 0 && offsetS > _keyAt ? (value - _keyValue) / (float)(offsetS - _keyAt) : 0f;
            _keyAt = offsetS;
            _keyValue = value;
            return Vt<CubicFn>(animation, 5)(animation, offsetS, value, slope, 0, 0);
        }

        [ThreadStatic] private static double _keyAt;
        [ThreadStatic] private static float _keyValue;

        internal sealed partial class Capture
        {
            /// <summary>Stops the session and lets go of the pool, the item and the device; safe to call twice.</summary>
            public void Dispose()
            {
                try { if (_pool != null) _pool.FrameArrived -= OnArrived; } catch { }
                try { _session?.Dispose(); } catch { }
                try { _pool?.Dispose(); } catch { }
                try { (_device as IDisposable)?.Dispose(); } catch { }
                _session = null; _pool = null; _item = null; _device = null;
            }
        }
    }
}
