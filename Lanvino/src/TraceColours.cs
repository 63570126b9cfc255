using System.Drawing;

namespace Lanvino;

/// <summary>The trace's colours, named.</summary>
internal static class TraceColours
{
	/// <summary>
	/// 77 of 255 is about 30% opacity.
	/// </summary>
	private const int TintAlpha = 77;

	/// <summary>The colour at the tint's alpha.</summary>
	internal static Color Tint(Color c) => Color.FromArgb(TintAlpha, c);

	/// <summary>The colour as seen at the tint's alpha over white, as an exact GDI colour.</summary>
	internal static int TintOnWhite(Color c)
	{
		// Blends the channel with white: for a channel of 50, 255 + (50 - 255) * 77 / 255 = 255 -
		// 61 = 194, the division truncating toward zero.
		static int On(int v) => 255 + (v - 255) * TintAlpha / 255;
		return Painting.Rgb(On(c.R), On(c.G), On(c.B));
	}

	/// <summary>Precedents.</summary>
	internal static readonly Color Precedent = Color.FromArgb(50, 106, 199);

	/// <summary>Dependents.</summary>
	internal static readonly Color Dependent = Color.FromArgb(192, 48, 48);

	/// <summary>The traced cell itself.</summary>
	internal static readonly Color Origin = Color.FromArgb(255, 0, 255);
}
