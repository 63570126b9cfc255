using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    internal static partial class TraceFollow
    {
        /// <summary>
        /// One session's TRACE FOLLOW numbers: a single settle is never the answer, so the
        /// summary groups every timed settle by WHICH stillness judgement gated it and how long
        /// the work took — total (input to settled), the stillness wait, the build — with each
        /// build phase's own spans. Logged once per session by <see cref="Flush"/>.
        /// </summary>
        private static partial class Summary
        {
            /// <summary>Every settle's totals, kept by the judgement that gated it, so a figure
            /// never pools two readings. Bounded (4096 settles) so an unread add-in cannot grow
            /// forever.</summary>
            private sealed class Kind
            {
                /// <summary>
                /// Each list is capped at 4096 entries by Add, counting Total only; a settle with a
                /// negative total still adds its wait and build, so Wait and Build may run longer
                /// than Total.
                /// </summary>
                internal readonly List<double> Total = new List<double>();
                internal readonly List<double> Wait = new List<double>();
                internal readonly List<double> Build = new List<double>();
            }

            /// <summary>
            /// Keyed by the stillness judgement name, compared ordinally, so two names differing
            /// only in case are two separate kinds.
            /// </summary>
            private static readonly Dictionary<string, Kind> Kinds =
                new Dictionary<string, Kind>(StringComparer.Ordinal);
            private static readonly Dictionary<string, List<double>> Phases =
                new Dictionary<string, List<double>>(StringComparer.Ordinal);

            /// <summary>
            /// A negative figure means that span was not measured: it is skipped rather than
            /// stored, so it never drags a percentile down.
            /// </summary>
            internal static void Add(string by, double total, double wait, double build,
                IReadOnlyList<(string Phase, double Ms)> phases)
            {
                // Counts every settle, including those past the 4096 cap, so the logged count can
                // exceed the stored samples.
                _n++;
                Kind k;
                if (!Kinds.TryGetValue(by, out k)) { Kinds[by] = k = new Kind(); }
                // The cap is checked on Total alone: once Total holds 4096, this kind's Wait and
                // Build stop growing too.
                if (k.Total.Count < 4096)
                {
                    if (total >= 0) k.Total.Add(total);
                    if (wait >= 0) k.Wait.Add(wait);
                    if (build >= 0) k.Build.Add(build);
                }
                foreach (var (phase, ms) in phases)
                {
                    List<double> l;
                    if (!Phases.TryGetValue(phase, out l)) { Phases[phase] = l = new List<double>(); }
                    // Each phase is capped on its own, independent of the kind caps.
                    if (l.Count < 4096) l.Add(ms);
                }
            }

            /// <summary>
            /// Nearest-rank percentiles on a sorted copy. With 10 values, p50 is s[5] and p95 is
            /// s[ceil(9.5)-1] = s[9], the max; with 1 value all three are that value.
            /// </summary>
            private static string Stat(List<double> l)
            {
                // Empty lists print a dash so a kind whose waits were all unmeasured still lines
                // up.
                if (l.Count == 0) return "-";
                var s = l.OrderBy(x => x).ToArray();
                return FormattableString.Invariant($"p50 {s[s.Length / 2]:0.0} p95 {s[(int)Math.Ceiling(0.95 * s.Length) - 1]:0.0} max {s[s.Length - 1]:0.0}");
            }

            internal static void Flush(string why)
            {
                // Nothing timed since the last flush logs nothing, so repeated flushes produce no
                // empty summaries.
                if (_n == 0) return;
                // Busiest judgement first; phases sort by name so summaries from different
                // sessions line up.
                var kinds = string.Join("; ", Kinds.OrderByDescending(kv => kv.Value.Total.Count).Select(kv =>
                    $"{kv.Key} n={kv.Value.Total.Count}: input->settled {Stat(kv.Value.Total)}, stillness wait {Stat(kv.Value.Wait)}, build {Stat(kv.Value.Build)}"));
                var phs = string.Join("; ", Phases.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => $"{kv.Key} n={kv.Value.Count} {Stat(kv.Value)}"));
                Log.Info($"Trace follow session summary ({why}): {_n} settles timed, by stillness judgement - {kinds}; build phases (inclusive ms) - {phs}");
                // Reset after logging so the next session's numbers never pool with this one's.
                _n = 0;
                Kinds.Clear();
                Phases.Clear();
            }
        }
    }
}
