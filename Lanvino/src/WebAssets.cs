/*
 * Finds the folder holding the add-in's web assets and reads hex colours from its tokens.css.
 * DirHolding tries candidate folders in order: NativeMaterialise.AssetsDir, then an "assets"
 * folder beside the XLL, then one beside this assembly. It returns the first rooted folder that
 * holds the file. TokenColour uses it to find the light or dark :root block, caches each colour
 * under its token and theme, and on any failure logs the reason and returns the caller's colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using ExcelDna.Integration;

namespace Lanvino;

/// <summary>
/// Finding the web panel's files: the assets that travel beside the add-in.
/// </summary>
internal static class WebAssets
{
	internal static string? DirHolding(string file)
	{
		List<string?> list = new List<string?>();
		list.Add(NativeMaterialise.AssetsDir);
		string dir;
		try
		{
			// If a path cannot be worked out, that candidate is skipped and the next one is tried.
			dir = Path.Combine(Path.GetDirectoryName(ExcelDnaUtil.XllPath) ?? "", "assets");
			list.Add(dir);
		}
		catch
		{
		}
		try
		{
			dir = Path.Combine(Path.GetDirectoryName(typeof(WebAssets).Assembly.Location) ?? "", "assets");
			list.Add(dir);
		}
		catch
		{
		}
		foreach (string? item in list)
		{
			// Empty or relative candidates are skipped.
			if (!string.IsNullOrEmpty(item) && Path.IsPathRooted(item) && System.IO.File.Exists(Path.Combine(item, file)))
			{
				return item;
			}
		}
		return null;
	}

	/// <summary>
	/// One named colour of the design's tokens.css, read for the theme the
	/// panel is in. Cached per token and theme; when it cannot be read, the
	/// reason is logged and the given Windows colour stands in.
	/// </summary>
	internal static Color TokenColour(string token, bool dark, Color windows, string who)
	{
		lock (_gate)
		{
			// The lock covers only the dictionary, so two callers may parse the same token at once
			// and both store the same colour.
			if (_colours.TryGetValue((token, dark), out Color cached))
			{
				return cached;
			}
		}
		string? why = null;
		try
		{
			string? dir = DirHolding("tokens.css");
			if (dir == null)
			{
				why = "tokens.css is not in the unpacked assets";
			}
			else
			{
				// The dark block opens with :root[data-theme="dark"] and the light block with a
				// bare :root. The lazy match ends at the first newline followed by "}", so the
				// closing brace must start its own line.
				Match block = Regex.Match(System.IO.File.ReadAllText(Path.Combine(dir, "tokens.css")), dark ? ":root\\[data-theme=\"dark\"\\]\\s*\\{(.*?)\\n\\}" : ":root\\s*\\{(.*?)\\n\\}", RegexOptions.Singleline);
				// The lookbehind makes "--" plus the token start a name rather than sit inside a
				// longer one. Only #rgb or #rrggbb values match.
				Match? entry = block.Success ? Regex.Match(block.Groups[1].Value, "(?<![\\w-])--" + Regex.Escape(token) + "\\s*:\\s*#([0-9a-fA-F]{6}|[0-9a-fA-F]{3})\\s*;") : null;
				if (entry == null || !entry.Success)
				{
					why = block.Success ? "its --" + token + " is not a #rgb or #rrggbb colour" : "its theme block was not found";
				}
				else
				{
					string hex = entry.Groups[1].Value;
					if (hex.Length == 3)
					{
						// For example, "1af" becomes "11aaff".
						hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
					}
					int value = Convert.ToInt32(hex, 16);
					// 0x11AAFF gives red 17, green 170 and blue 255.
					Color colour = Color.FromArgb((value >> 16) & 255, (value >> 8) & 255, value & 255);
					lock (_gate)
					{
						_colours[(token, dark)] = colour;
					}
					return colour;
				}
			}
		}
		catch (Exception ex)
		{
			why = "tokens.css could not be read (" + ex.GetType().Name + ": " + ex.Message + ")";
		}
		// The fallback is not cached, so every later call reads the file again and logs again.
		Log.Info($"{who}: the {(dark ? "dark" : "light")} --{token} was unread ({why}) - Windows' {windows.Name} stands in");
		return windows;
	}

	private static readonly Dictionary<(string, bool), Color> _colours = new Dictionary<(string, bool), Color>();

	private static readonly object _gate = new object();
}
