/*
 * Holds the fixed table of nine highlight rules and their three groups, and keeps which rules are
 * on as a comma-joined list of rule keys in Settings.Current.VisualiseOn. Toggle, ToggleGroup and
 * PickColour change that list or a colour entry stored under "visualise." plus the rule key. Each
 * then goes through Saved, which saves the settings, logs the change and calls Repaint. Pressed
 * and Face answer the ribbon from a control tag, either "vis_" plus a rule key or "visg_" plus a
 * group key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lanvino;

/// <summary>
/// The Visualise Formulas rules and their groups: which are on, their
/// colours, and their faces on the ribbon.
/// </summary>
internal static class VisualiseRules
{
	internal const string SettingsPrefix = "visualise";
	/// <summary>
	/// Saved treats a null delegate and a false result alike: the change is not repainted now.
	/// </summary>
	internal static Func<bool> Repaint { get; set; } = null!;

	internal static IEnumerable<VisualiseRule> Rules => All;

	internal static List<VisualiseRule> GroupRules(string groupKey)
	{
		// For an unknown group key, Array.Find returns a default tuple whose Keys is null, so the
		// result is an empty list. Keys that name no rule become nulls, which OfType drops. The
		// order follows the group's own list, so "totals" gives summed, subtotal, total.
		string[] keys = Array.Find(Groups, g => g.Key == groupKey).Keys ?? Array.Empty<string>();
		return keys.Select(k => Array.Find(All, r => r.Key == k)).OfType<VisualiseRule>().ToList();
	}

	internal static VisualiseRule? Find(string key)
	{
		// A null key returns null instead of searching.
		return key is null ? null : Rules.FirstOrDefault((r => r.Key == key));
	}

	internal static int ColorFor(string key)
	{
		// A colour stored under "visualise."+key wins over the rule's default Colour, and 0 is
		// passed when the key names no rule.
		return Settings.Color("visualise." + key, Find(key)?.Colour ?? 0);
	}

	internal static bool IsOn(string key)
	{
		// Each comma-separated piece is matched whole, so "sign" is not on just because some
		// longer key contains it.
		return Settings.Current.VisualiseOn.Split(',').Contains(key);
	}

	private static void SetOn(Func<VisualiseRule, bool> on)
	{
		// The whole list is rebuilt in the order of All, so keys naming no rule are dropped from
		// the stored string.
		Settings.Current.VisualiseOn = string.Join(",", from r in Rules where @on(r) select r.Key);
	}

	internal static void Toggle(string key)
	{
		VisualiseRule? visualiseRule = Find(key);
		if (visualiseRule == null)
		{
			LogText s = new LogText(30, 1);
			s.AppendLiteral("Visualise Formulas: no rule '");
			s.AppendFormatted(key);
			s.AppendLiteral("'");
			Log.Error(s);
			return;
		}
		bool on = !IsOn(key);
		// string.Join runs the whole query before the assignment, so IsOn still reads the old
		// setting for every other rule.
		SetOn((VisualiseRule r) => r.Key == key ? on : IsOn(r.Key));
		Saved(visualiseRule.Label + " " + (on ? "on" : "off"));
	}

	internal static void ToggleGroup(string key)
	{
		(string Key, string Name, string[] Keys) group = Array.Find(Groups, (g => g.Key == key));
		if (group.Keys == null)
		{
			LogText s = new LogText(31, 1);
			s.AppendLiteral("Visualise Formulas: no group '");
			s.AppendFormatted(key);
			s.AppendLiteral("'");
			Log.Error(s);
			return;
		}
		List<string> list = GroupRules(key).Select((VisualiseRule r) => r.Key).ToList();
		// A mixed group switches fully on; only a group whose rules are all on switches off.
		bool on = !list.All(IsOn);
		SetOn((VisualiseRule r) => list.Contains(r.Key) ? on : IsOn(r.Key));
		Saved(group.Name + " " + (on ? "on" : "off"));
	}

	internal static void PickColour(string key)
	{
		VisualiseRule? visualiseRule = Find(key);
		if (visualiseRule == null)
		{
			LogText logText = new LogText(55, 1);
			logText.AppendLiteral("Visualise Formulas: a colour row's tag '");
			logText.AppendFormatted(key);
			logText.AppendLiteral("' names no rule");
			Log.Error(logText);
			return;
		}
		string text = PromptDialog.AskColour(visualiseRule.Label + " colour", visualiseRule.Label + ": " + visualiseRule.Meaning + ".", ColorFor(visualiseRule.Key), out string error);
		// A null answer is either a cancel or a failure; only a non-null error means the chooser
		// failed, and that alone is reported.
		if (text == null)
		{
			if (error != null)
			{
				StatusBarSafe.SetAndLog((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, "cymelor: the colour chooser could not open (" + error + ") - " + visualiseRule.Label + " keeps its colour");
			}
			return;
		}
		// This is the same key ColorFor reads, so the new colour takes effect at once.
		Settings.Current.Colors["visualise." + visualiseRule.Key] = text;
		Saved(visualiseRule.Label + " colour set");
		// The ribbon faces are swatches of ColorFor, so they are redrawn after a colour change.
		Ribbon.RefreshColourFaces();
	}

	private static void Saved(string what)
	{
		// A failed save leaves the in-memory change in place, so the choice still holds for this
		// session.
		if (!Settings.Save())
		{
			Log.Error("Visualise Formulas: the rule choice could not be saved; it lasts this session only");
		}
		Log.Info($"Visualise Formulas: {what}");
		if (Repaint?.Invoke() != true)
		{
			StatusBarSafe.SetAndLog((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, "cymelor: " + what + " · Visualise Formulas shows it from the next press");
		}
	}

	internal static bool Pressed(string? tag)
	{
		if (tag == null)
		{
			return false;
		}
		if (tag.StartsWith("visg_", StringComparison.Ordinal))
		{
			List<VisualiseRule> list = GroupRules(tag.Substring(5));
			if (list.Count > 0)
			{
				// A group is pressed only when it has at least one rule and all of its rules are
				// on; an empty or unknown group stays unpressed.
				return list.All((VisualiseRule r) => IsOn(r.Key));
			}
			return false;
		}
		if (tag.StartsWith("vis_", StringComparison.Ordinal))
		{
			return IsOn(tag.Substring(4));
		}
		return false;
	}

	/// <summary>
	/// The face of one rule ("vis_{key}") or of one group ("visg_Family"); a
	/// group shows the swatch of its first rule.
	/// </summary>
	internal static Bitmap? Face(string? tag)
	{
		if (tag == null)
		{
			return null;
		}
		if (tag.StartsWith("visg_", StringComparison.Ordinal))
		{
			// For "visg_totals" this is the "summed" swatch; an empty or unknown group has no
			// face.
			VisualiseRule? visualiseRule = GroupRules(tag.Substring(5)).FirstOrDefault();
			if (visualiseRule == null)
			{
				return null;
			}
			return Swatch(visualiseRule.Key);
		}
		if (!tag.StartsWith("vis_", StringComparison.Ordinal))
		{
			return null;
		}
		return Swatch(tag.Substring(4));
	}

	internal static Bitmap Swatch(string key)
	{
		return RibbonSwatch.Picture(ColorFor(key ?? ""));
	}

	/// <summary>
	/// The key is the identity used in settings, tags and groups, and this order is the order SetOn
	/// writes keys in.
	/// </summary>
	internal static readonly VisualiseRule[] All = new VisualiseRule[9]
	{
		new VisualiseRule("summed", "Summed", "A cell a total or a SUBTOTAL adds", Painting.Rgb(221, 235, 247)),
		new VisualiseRule("hardcoded", "Hardcode", "A typed number", Painting.Rgb(217, 217, 217)),
		new VisualiseRule("text_number", "# as Text", "Text that reads as a number: a trailing space, a thousands comma, a currency sign", Painting.Rgb(198, 239, 206)),
		new VisualiseRule("thousands", "'000s", "Rescales a number: /1000, *1000, /10^6, /1E3 and the like", Painting.Rgb(140, 180, 255)),
		new VisualiseRule("sign", "+/-", "Flips a sign: =-B5, 0-B5, *-1, -1*, /-1", Painting.Rgb(248, 203, 173)),
		new VisualiseRule("fallback", "Fallback", "IFERROR, IFNA, or an XLOOKUP with a not-found value", Painting.Rgb(215, 190, 235)),
		new VisualiseRule("plugged", "Plug Value", "A number typed inside a formula", Painting.Rgb(255, 128, 128)),
		new VisualiseRule("subtotal", "Subtotals", "A formula that calls SUBTOTAL, whatever its function number", Painting.Rgb(84, 32, 128)),
		new VisualiseRule("total", "Totals", "A SUM or a + chain, including one another total adds", Painting.Rgb(31, 56, 100))
	};

	/// <summary>
	/// All nine rule keys appear here, each in exactly one group.
	/// </summary>
	internal static readonly (string Key, string Name, string[] Keys)[] Groups = new (string, string, string[])[3]
	{
		("totals", "Totals", new string[3] { "summed", "subtotal", "total" }),
		("hardcodes", "Hardcodes", new string[3] { "hardcoded", "plugged", "fallback" }),
		("adjustments", "Adjustments", new string[3] { "sign", "thousands", "text_number" })
	};
}
