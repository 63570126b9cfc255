using System;
using System.Drawing;
using System.Globalization;

namespace Lanvino
{
    // The two color encodings used here, and the conversions between them.
    //
    // COLORREF is the integer Range.Interior.Color carries: 0x00BBGGRR, red in the low byte -
    // exactly RGB(r, g, b) in macro code, which mixes the channels as r + 256*g + 65536*b.
    // #RRGGBB is the hex text form. Only hex input is read - six digits, optional '#'.
    internal static class ExcelColor
    {
        // red | green<<8 | blue<<16 - the COLORREF packing.
        internal static int Rgb(int red, int green, int blue)
        {
            // Channels are expected in 0..255; larger values spill into the next channel. Example:
            // Rgb(255, 128, 0) = 0xFF | 0x8000 = 0x0080FF = 33023.
            return red | (green << 8) | (blue << 16);
        }

        // COLORREF -> #RRGGBB.
        internal static string ToHex(int packed)
        {
            // Red is printed first although it is the low byte. Example: 33023 gives "#FF8000".
            // Bits above 24 are ignored.
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}",
                packed & 0xFF, (packed >> 8) & 0xFF, (packed >> 16) & 0xFF);
        }

        internal static string ToHex(Color color)
        {
            return ToHex(Rgb(color.R, color.G, color.B));
        }

        internal static Color ToColor(int packed)
        {
            // Alpha is always 255.
            return Color.FromArgb(packed & 0xFF, (packed >> 8) & 0xFF, (packed >> 16) & 0xFF);
        }

        // Six hex digits, optional '#'. Anything else, names included, is refused.
        internal static bool TryParseHex(string hex, out int packed)
        {
            packed = 0;
            string digits = hex.Trim().TrimStart('#');
            if (digits.Length != 6)
            {
                return false;
            }
            int r, g, b;
            // HexNumber allows no sign, so each pair parses to 0..255 and Rgb cannot overflow.
            if (!int.TryParse(digits.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                || !int.TryParse(digits.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                || !int.TryParse(digits.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
            {
                return false;
            }
            packed = Rgb(r, g, b);
            return true;
        }
    }
}
