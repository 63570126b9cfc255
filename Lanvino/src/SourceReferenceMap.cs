using System;
using System.Drawing;

namespace Lanvino
{
    /// <summary>
    /// A solid colour per REFERENCE, on one palette, for every surface that colours references.
    ///
    /// One palette on purpose: a colour that meant one reference in one surface would otherwise mean a
    /// different one in the next.
    /// </summary>
    internal static class RefPalette
    {
        /// 7 colours, drawn in order. More references than that & two share a colour.
        internal static Color Slot(int n) => Excel[((n % Excel.Length) + Excel.Length) % Excel.Length];

        /// A reference's wash: its colour at about 10% opacity.
        internal static Color Fill(Color c) => Color.FromArgb(26, c);

        // Seven reference colours, ordered so two adjacent references read apart.
        internal static readonly Color[] Excel =
        {
            Color.FromArgb( 50, 106, 199), // #326AC7  blue
            Color.FromArgb(192,  53,  62), // #C0353E  red
            Color.FromArgb(129,  87, 183), // #8157B7  purple
            Color.FromArgb(  0, 124,  32), // #007C20  green
            Color.FromArgb(176,  62, 132), // #B03E84  magenta
            Color.FromArgb(182,  73,   0), // #B64900  orange
            Color.FromArgb( 38, 115, 146), // #267392  teal
        };
    }

    /// <summary>
    /// A whole-cell reference in a placed argument: its role, its role's category, and the exact argument
    /// substring that carries it.
    /// </summary>
    internal readonly struct ArgRole : IEquatable<ArgRole>
    {
        internal ArgRole(string role, string roleCat, string argExcel)
        { Role = role; RoleCat = roleCat; ArgExcel = argExcel; }

        internal string Role { get; }
        internal string RoleCat { get; }
        internal string ArgExcel { get; }

        /// <summary>
        /// Ordinal string equality on all three parts, so two roles naming the same cell through
        /// different argument text stay distinct.
        /// </summary>
        public bool Equals(ArgRole o) => Role == o.Role && RoleCat == o.RoleCat && ArgExcel == o.ArgExcel;
        public override bool Equals(object o) => o is ArgRole r && Equals(r);
        public override int GetHashCode() => (Role, RoleCat, ArgExcel).GetHashCode();
    }
}
