using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lanvino;

/// <summary>
/// Groups the slots of one picture into a main group and pinned groups.
/// Pinned groups whose boxes overlap or lie close together are merged into
/// their hull. Pure rect math, no drawing.
/// </summary>
internal static class OverlayPins
{
    internal const int MaxPictures = 6;
    internal const float MergeSlack = 4096f; // ≈ one 64px cell, squared

    internal sealed class Split
    {
        /// The pinned slots, one list per merged group, each in ascending order.
        internal readonly List<List<int>> Pins = new();
        /// The slots that were not pinned, in ascending order.
        internal readonly List<int> Main = new();
        /// How many of <see cref="Main"/>'s slots were marked pinned but lost
        /// their pin.
        internal int Kept;
    }

    /// Groups slots for one picture: the main group plus at most
    /// <see cref="MaxPictures"/> pinned groups. <paramref name="pinned"/> marks
    /// slots that ask to be pinned; a pin is dropped when its box meets the box
    /// of a later slot that was not pinned, and such slots stay in the main
    /// group. Slots marked in <paramref name="skip"/> are left out.
    /// <paramref name="from"/>/<paramref name="to"/> bound the slots that
    /// belong to the picture at all.
    ///
    /// Returns null when no slot in range is pinned.
    internal static Split? Of(IReadOnlyList<RectangleF> box, IReadOnlyList<bool> pinned,
        IReadOnlyList<bool> skip, int from, int to)
    {
        var any = false;
        for (var s = from; s < to && !any; s++) any = pinned[s] && !skip[s];
        if (!any) return null;

        // Indexed by s - from, so only slots in [from, to) have an entry.
        var toPin = new bool[to - from];
        var claimed = new List<RectangleF>(); // boxes of slots left unpinned
        // Walks from the last slot back, so claimed holds only boxes of later slots. A slot that
        // loses its pin joins claimed too, so one dropped pin can in turn knock out pins on
        // earlier slots.
        for (var s = to - 1; s >= from; s--)
        {
            if (skip[s]) continue;
            var pin = pinned[s];
            if (pin)
                foreach (var c in claimed)
                    if (c.IntersectsWith(box[s])) { pin = false; break; }
            // Skipped slots keep false here and are never read back, because the second pass skips
            // them as well.
            toPin[s - from] = pin;
            if (!pin) claimed.Add(box[s]);
        }

        var split = new Split();
        var pins = new List<(RectangleF Box, List<int> Slots)>();
        for (var s = from; s < to; s++)
        {
            if (skip[s]) continue;
            if (!toPin[s - from])
            {
                split.Main.Add(s);
                // Counts a slot marked pinned that lost its pin to a later unpinned box.
                if (pinned[s]) split.Kept++;
            }
            else pins.Add((box[s], new List<int> { s }));
        }

        // Pinned groups merge into their hull when their boxes intersect or
        // when the hull adds no more than MergeSlack area beyond their own.
        var merging = true;
        // The scan restarts after every merge, because the new hull can now meet groups it missed
        // before. Each pass either merges or ends, and every merge removes one group, so the loop
        // ends.
        while (merging)
        {
            merging = false;
            for (var i = 0; i < pins.Count && !merging; i++)
                for (var j = i + 1; j < pins.Count && !merging; j++)
                {
                    var hull = RectangleF.Union(pins[i].Box, pins[j].Box);
                    if (pins[i].Box.IntersectsWith(pins[j].Box)
                        || Area(hull) <= Area(pins[i].Box) + Area(pins[j].Box) + MergeSlack)
                    {
                        pins[i] = (hull, Join(pins[i].Slots, pins[j].Slots));
                        pins.RemoveAt(j);
                        merging = true;
                    }
                }
            // Past the cap the two groups whose hull adds the least area merge.
            if (!merging && pins.Count > MaxPictures)
            {
                // Only reached with more than MaxPictures groups, so at least two exist and 0 and
                // 1 are valid starting picks.
                var ia = 0; var ib = 1;
                var best = float.MaxValue;
                for (var i = 0; i < pins.Count; i++)
                    for (var j = i + 1; j < pins.Count; j++)
                    {
                        var cost = Area(RectangleF.Union(pins[i].Box, pins[j].Box))
                            - Area(pins[i].Box) - Area(pins[j].Box);
                        // On equal cost the first pair in scan order wins.
                        if (cost < best) { best = cost; ia = i; ib = j; }
                    }
                pins[ia] = (RectangleF.Union(pins[ia].Box, pins[ib].Box),
                    Join(pins[ia].Slots, pins[ib].Slots));
                pins.RemoveAt(ib);
                merging = true;
            }
        }
        foreach (var pin in pins) split.Pins.Add(pin.Slots);
        return split;
    }

    /// <summary>
    /// Widths or heights below zero count as zero area.
    /// </summary>
    private static float Area(RectangleF r) => Math.Max(0, r.Width) * Math.Max(0, r.Height);

    /// Ascending-order merge of two slot lists; both inputs are ordered.
    private static List<int> Join(List<int> a, List<int> b)
    {
        var merged = new List<int>(a.Count + b.Count);
        int i = 0, j = 0;
        while (i < a.Count || j < b.Count)
            merged.Add(j >= b.Count || (i < a.Count && a[i] < b[j]) ? a[i++] : b[j++]);
        return merged;
    }
}
