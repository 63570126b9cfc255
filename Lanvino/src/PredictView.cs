using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lanvino
{
    /// <summary>
    /// One range the formula being typed names. Partial marks a reference that is
    /// not finished yet.
    /// </summary>
    internal readonly struct PredictRef
    {
        internal readonly string Sheet;
        /// <summary>
        /// The row and column bounds are passed as given, with no ordering enforced here.
        /// </summary>
        internal readonly int R1, C1, R2, C2;
        internal readonly bool Partial;
        internal PredictRef(string sheet, int r1, int c1, int r2, int c2, bool partial)
        { Sheet = sheet; R1 = r1; C1 = c1; R2 = r2; C2 = c2; Partial = partial; }
    }

    /// <summary>
    /// /predict: shades on screen the ranges the formula being typed names, so a reader
    /// sees what it points at before it is entered.
    /// </summary>
    internal static class PredictView
    {
        internal const string Slot = "predict";
        const int SlotZ = 20;
        /// <summary>
        /// Alpha over 255; a complete reference shades about 22 percent opaque, a partial one about
        /// 9 percent.
        /// </summary>
        const int CompleteAlpha = 56;
        const int PartialAlpha = 24;    // fainter for an unfinished reference

        /// <summary>How many references the last scene skipped because they name
        /// another sheet than the one on screen.</summary>
        internal static int OtherSheet { get; private set; }

        /// <summary>The shading for <paramref name="refs"/> against <paramref name="f"/>,
        /// or null (after naming why) when there is nothing usable to draw on.</summary>
        internal static OverlayScene Scene(GridFrame f, IReadOnlyList<PredictRef> refs)
        {
            if (!f.Usable) { OverlayKit.Abstain("Predictive Connections", f, "no usable grid on screen: " + f.Note); return null; }
            OverlayScene sc = new OverlayScene();
            int drawn = 0, other = 0;
            // Colours by what a range is, not by where it sits in the formula: the same
            // range written twice shades once, under the slot it was first named under.
            Dictionary<(int, int, int, int), int> byRange = new Dictionary<(int, int, int, int), int>();
            for (int i = 0; i < refs.Count; i++)
            {
                PredictRef pr = refs[i];
                // The sheet match ignores case, as Excel sheet names do; refs on other sheets are
                // counted and skipped.
                if (!string.Equals(pr.Sheet, f.Sheet, StringComparison.OrdinalIgnoreCase)) { other++; continue; }
                int slot;
                if (!byRange.TryGetValue((pr.R1, pr.C1, pr.R2, pr.C2), out slot))
                    byRange[(pr.R1, pr.C1, pr.R2, pr.C2)] = slot = byRange.Count;
                Color fill = Color.FromArgb(pr.Partial ? PartialAlpha : CompleteAlpha, RefPalette.Slot(slot));
                // A range split by frozen panes yields one rectangle per visible part, so drawn
                // counts parts, not refs.
                foreach (OverlayKit.PanePart pp in OverlayKit.PaneParts(f, pr.R1, pr.C1, pr.R2, pr.C2))
                { sc.Rect(pp.Visible, null, 0f, fill); drawn++; }
            }
            // Set before any early return, so the count matches the last call even when nothing is
            // drawn.
            OtherSheet = other;
            if (drawn == 0)
            {
                OverlayKit.Abstain("Predictive Connections", f,
                    other > 0 && other == refs.Count ? "every reference it names is on another sheet" : "no cell the typed formula names is on screen");
                return null;
            }
            return sc; // no marked band: the shading IS the whole signal
        }

        internal static string ShowNow(IReadOnlyList<PredictRef> refs)
        {
            try
            {
                // The scene builder runs against whatever frame the host captures, not one passed
                // in.
                return OverlayHost.ShowStandalone(Slot, SlotZ, delegate(GridFrame frame) { return Scene(frame, refs); });
            }
            catch (Exception ex) { Log.Error("Predictive Connections: the shading could not be drawn", ex); return "the shading could not be drawn (" + ex.GetType().Name + ")"; }
        }

        internal static string ShowCached(GridFrame frame, IReadOnlyList<PredictRef> refs)
        {
            try
            {
                // Scene may return null here; the host is handed that as is for this slot.
                return OverlayHost.ShowCachedSlot(Slot, SlotZ, frame, Scene(frame, refs));
            }
            catch (Exception ex) { Log.Error("Predictive Connections: the live shading could not be drawn", ex); return "the live shading could not be drawn (" + ex.GetType().Name + ")"; }
        }

        internal static void Hide()
        { try { OverlayHost.HideStandalone(Slot); } catch { } }

        internal static bool Showing() { return OverlayHost.SlotVisible(Slot); }
    }
}
