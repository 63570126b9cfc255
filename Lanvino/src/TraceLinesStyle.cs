/*
 * Builds a drawing style from saved settings: From reads each stored option id, turns it into an
 * enum value through Pick and the option tables below, and clamps the numeric settings into fixed
 * ranges. Current applies From to Settings.Current, so each read reflects whatever the settings
 * hold at that moment. PreviewInks gives each colour option id two hex colours for a preview,
 * taken from the palette and drawing constants. Each option table pairs a stored id with a display
 * name, and a row's index is the value Pick returns, so rows must stay in the enum's declaration
 * order.
 */
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>
    /// How Trace Lines draws: its route, its ends, its stroke, its motion and its colours, read from the
    /// saved settings.
    /// <para>
    /// Each saved choice is an id matched against its option list; the matching row's position is the
    /// enum value, and an unknown id falls back to the default.
    /// </para>
    /// </summary>
    internal sealed class TraceLinesStyle
    {
        internal TlRoute Route;
        /// <summary>
        /// Limited to 0–16 by From.
        /// </summary>
        internal float CornerRadius;
        internal TlAttach Attach;
        internal bool StopShort;
        internal TlRangeEnd RangeEnd;
        internal TlStroke Stroke;

        internal bool Halo;
        internal TlSourceEnd SourceEnd;
        internal TlNumberAt NumberAt;
        internal TlTargetEnd TargetEnd;
        internal TlAlong Along;
        internal TlMotion Motion;
        internal TlColour Colour;

        /// <summary>Each colour option paired with the two inks its preview shows.
        ///
        /// The colours are the renderer's constants themselves rather than copies of them.</summary>
        internal static Dictionary<string, string[]> PreviewInks()
        {
            // Formats RGB as six upper-case hex digits, e.g. (50, 106, 199) gives "#326AC7"; alpha
            // is dropped.
            string Hex(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            string[] Two(System.Drawing.Color a, System.Drawing.Color b) => new[] { Hex(a), Hex(b) };
            // Keys are the same ids as the Colours table, so each colour option has a preview
            // entry.
            return new Dictionary<string, string[]>
            {
                ["direction"] = Two(TraceColours.Precedent, TraceColours.Dependent),
                ["formula"] = Two(RefPalette.Slot(0), RefPalette.Slot(1)),
                ["single"] = Two(TraceLinesView.Navy, TraceLinesView.Navy),
                ["certainty"] = Two(TraceLinesView.Navy, TraceLinesView.AsleepInk),
            };
        }

        /// The style as the current settings describe it.
        internal static TraceLinesStyle Current => From(Settings.Current);

        /// <summary>
        /// Clamping examples: a stored width of 5 becomes 4, a width of NaN becomes 2, and a speed
        /// of 10 becomes 20. Field initializers run before this object initializer, so the values
        /// set here replace the defaults of Width, Speed and DimOnHover.
        /// </summary>
        internal static TraceLinesStyle From(LanvinoSettings s) => new TraceLinesStyle
        {
            Route = Pick(s.TraceLinesRoute, Routes, TlRoute.Tree),
            CornerRadius = System.Math.Max(0, System.Math.Min(16, s.TraceLinesCornerRadius)),
            Attach = Pick(s.TraceLinesAttach, Attaches, TlAttach.Spread),
            StopShort = s.TraceLinesStopShort,
            RangeEnd = Pick(s.TraceLinesRangeEnd, RangeEnds, TlRangeEnd.Bracket),
            Stroke = Pick(s.TraceLinesStroke, Strokes, TlStroke.Solid),
            Width = (float)(double.IsNaN(s.TraceLinesWidth) ? 2.0 : System.Math.Max(1, System.Math.Min(4, s.TraceLinesWidth))),
            Halo = s.TraceLinesHalo,
            SourceEnd = Pick(s.TraceLinesSourceEnd, SourceEnds, TlSourceEnd.Number),
            NumberAt = Pick(s.TraceLinesNumberAt, NumberAts, TlNumberAt.Edge),
            TargetEnd = Pick(s.TraceLinesTargetEnd, TargetEnds, TlTargetEnd.Arrow),
            Along = Pick(s.TraceLinesAlong, Alongs, TlAlong.None),
            Motion = Pick(s.TraceLinesMotion, Motions, TlMotion.March),
            Speed = System.Math.Max(20, System.Math.Min(200, s.TraceLinesSpeed)),
            Colour = Pick(s.TraceLinesColour, Colours, TlColour.Direction),
            DimOnHover = s.TraceLinesDimOnHover,
        };

        // Options are stored by id; a row's position in its list is its enum value.
        internal static readonly (string Id, string Name)[] Routes =
        {
            ("tree", "Tree (precedents left, dependents right)"), ("metro", "Metro (0°, 45°, 90°)"),
            ("elbow", "Right-angle elbow"), ("straight", "Straight"), ("arc", "Gentle arc"),
        };
        /// <summary>
        /// Row order maps to TlAttach: spread is 0, side 1, border 2, centre 3.
        /// </summary>
        internal static readonly (string Id, string Name)[] Attaches =
        {
            ("spread", "Spread along the facing side"), ("side", "Middle of the facing side"),
            ("border", "Where the line crosses the border"), ("centre", "Cell centre"),
        };
        internal static readonly (string Id, string Name)[] RangeEnds =
        {
            ("bracket", "A bracket, its number over the first cell"), ("edge", "The edge nearest the selected cell"),
        };
        internal static readonly (string Id, string Name)[] Strokes =
        {
            ("solid", "Solid"), ("dashed", "Dashed"), ("dotted", "Dotted"),
        };
        internal static readonly (string Id, string Name)[] SourceEnds =
        {
            ("number", "Formula-order number"), ("dot", "Dot"), ("ring", "Ring"), ("none", "Nothing"),
        };
        internal static readonly (string Id, string Name)[] NumberAts =
        {
            ("edge", "Where the line meets the cell"), ("corner", "In the top corner, clear of the text"),
        };
        /// <summary>
        /// arrowRest is index 1 and none is index 4, so inserting a row here shifts every later
        /// value.
        /// </summary>
        internal static readonly (string Id, string Name)[] TargetEnds =
        {
            ("arrow", "Arrowhead"), ("arrowRest", "Arrowhead when nothing moves"), ("dot", "Dot"),
            ("bar", "Stop bar"), ("none", "Nothing"),
        };
        internal static readonly (string Id, string Name)[] Alongs =
        {
            ("none", "Nothing"), ("midarrow", "One arrow at the midpoint"),
        };
        internal static readonly (string Id, string Name)[] Motions =
        {
            ("march", "Marching dashes"), ("dots", "Flowing dots"), ("still", "Still"),
        };
        /// <summary>
        /// True for tree, metro and elbow routes; false for straight and arc.
        /// </summary>
        internal bool Angular => Route is TlRoute.Tree or TlRoute.Metro or TlRoute.Elbow;

        /// <summary>
        /// Unlike the other tables, the fallback here (Direction) is not listed first.
        /// </summary>
        internal static readonly (string Id, string Name)[] Colours =
        {
            ("formula", "Formula-bar colours"), ("direction", "Precedents blue, dependents red"),
            ("single", "One ink"), ("certainty", "By certainty (inferred grey)"),
        };

        /// <summary>
        /// Linear search that compares ids case-insensitively, so "METRO" in Routes returns index
        /// 1. If two rows share an id, the first one wins. The unboxing cast (T)(object)i only
        /// succeeds when T's underlying type is int.
        /// </summary>
        private static T Pick<T>(string stored, (string Id, string Name)[] list, T fallback)
            where T : struct, System.Enum
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (string.Equals(list[i].Id, stored, System.StringComparison.OrdinalIgnoreCase))
                    return (T)(object)i;
            }
            // Reached for null, empty or unknown ids, so an unrecognised saved value falls back to
            // the default instead of failing.
            return fallback;
        }

        /// <summary>
        /// Default used when the style is built without From; From always overwrites it.
        /// </summary>
        internal float Width = 2f;
        internal float Speed = 40f;
        internal bool DimOnHover = true;
    }
}
