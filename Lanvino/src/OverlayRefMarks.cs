using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lanvino;

/// <summary>
/// Holds the marks published for the latest sequence, so a point can be mapped
/// back to the slot whose box contains it, and the set of boxed cell ranges
/// published for a pass.
/// </summary>
internal static class OverlayRefMarks
{
    /// <summary>
    /// Starts at -1, so SlotAt finds nothing until a sequence is published, unless it is asked for
    /// seq -1.
    /// </summary>
    private static int _seq = -1;
    private static List<(RectangleF Box, int Slot)> _marks = new();
    private static object? _boxedPass;
    private static IReadOnlyCollection<(int R1, int C1, int R2, int C2)> _boxed =
        Array.Empty<(int, int, int, int)>();

    internal static void Publish(int seq, List<(RectangleF Box, int Slot)> marks)
    {
        _seq = seq;
        // Keeps the caller's list itself, so later changes to that list show up in SlotAt.
        _marks = marks;
    }

    internal static void PublishBoxed(object pass, IReadOnlyCollection<(int, int, int, int)> boxed)
    {
        _boxedPass = pass;
        _boxed = boxed;
    }

    internal static bool Boxed(object pass, int r1, int c1, int r2, int c2)
        => pass == _boxedPass && _boxed.Contains((r1, c1, r2, c2));

    /// <summary>The slot whose box contains <paramref name="p"/>, or −1 if the
    /// sequence is not the published one or no box contains it.</summary>
    internal static int SlotAt(int seq, PointF p)
    {
        if (seq != _seq) return -1;
        // Where boxes overlap, the earliest mark in the list wins.
        foreach (var (box, slot) in _marks)
            if (box.Contains(p)) return slot;
        return -1;
    }
}
