using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    /// <summary>
    /// A view's dot and dash sprites, one composition surface per look, shared by its slots and
    /// let go least recently used first.
    /// </summary>
    internal sealed class SpriteCache : IDisposable
    {
        private readonly Dictionary<object, (IntPtr Surface, long Used)> _sprites = new Dictionary<object, (IntPtr, long)>();
        private long _tick;

        internal int Count => _sprites.Count;

        /// <summary>The sprite for a look, made by make on first use; zero when it cannot be made.</summary>
        internal IntPtr Get(object key, Func<IntPtr> make)
        {
            if (!_sprites.TryGetValue(key, out var s))
            {
                IntPtr made = make();
                if (made == IntPtr.Zero) return IntPtr.Zero;
                s = (made, 0);
            }
            _sprites[key] = (s.Surface, ++_tick);
            return s.Surface;
        }

        /// <summary>Lets go of the least recently used sprites not in keep, down to half of what is held; returns how many went.</summary>
        internal int Trim(HashSet<object> keep)
        {
            var gone = _sprites.Where(kv => !keep.Contains(kv.Key)).OrderBy(kv => kv.Value.Used)
                .Take(Math.Max(0, _sprites.Count - _sprites.Count / 2)).Select(kv => kv.Key).ToList();
            foreach (var k in gone) Release(k);
            return gone.Count;
        }

        private void Release(object key)
        {
            IntPtr p = _sprites[key].Surface;
            _sprites.Remove(key);
            MirrorGpu.Release(ref p);
        }

        public void Dispose()
        {
            foreach (var k in _sprites.Keys.ToList()) Release(k);
        }
    }
}
