using System;

namespace Lanvino;

/// <summary>
/// One text as the engine read it: a number with its flags, an ambiguity with a reason, or not a
/// number.
/// </summary>
internal readonly struct NumberRead
{
	internal NumberRead(NumberOutcome outcome, double value = 0, bool loneDash = false, bool percent = false, string why = null, bool scaled = false)
	{
		Outcome = outcome;
		Value = value;
		LoneDash = loneDash;
		Percent = percent;
		Why = why;
		Scaled = scaled;
	}

	internal NumberOutcome Outcome { get; }
	internal double Value { get; }
	internal bool LoneDash { get; }
	internal bool Percent { get; }
	internal bool Scaled { get; }
	internal string Why { get; }
}

/// <summary>
/// What a clean does to one cell; Text is used only by Strip and Number only by ToNumber.
/// </summary>
internal readonly struct CleanDecision
{
	internal CleanDecision(CleanAction action, string text = null, double number = 0, bool hidden = false, string why = null, bool percent = false, bool scaled = false)
	{
		Action = action;
		Text = text;
		Number = number;
		Hidden = hidden;
		Why = why;
		Percent = percent;
		Scaled = scaled;
	}

	internal CleanAction Action { get; }

	/// <summary>The end-stripped remainder, written exactly as found in every other respect.</summary>
	internal string Text { get; }

	internal double Number { get; }

	internal bool Hidden { get; }
	internal string Why { get; }
	internal bool Percent { get; }
	internal bool Scaled { get; }

	/// <summary>True for the actions that write to the cell.</summary>
	internal bool Writes => Action is CleanAction.ToNumber or CleanAction.Strip or CleanAction.Clear;
}

internal static class CleanRules
{
	/// <summary>Decides what a cell's dead space asks for: a stored number where a total skipped the cell and it reads as one, otherwise the stripped text, or a clear where nothing is left.</summary>
	internal static CleanDecision ForDeadspace(string original, bool skippedByTotal, NumberRead read)
	{
		var s = Deadspace.Strip(original);
		// A lone dash that reads as a number is left as text, never stored as one, even when a
		// total skipped it.
		if (skippedByTotal && read.Outcome == NumberOutcome.Number && !read.LoneDash)
			return new CleanDecision(CleanAction.ToNumber, number: read.Value, hidden: s.Hidden, percent: read.Percent);
		// The number check runs first, so a cell a total skipped becomes a number even when no
		// dead space surrounds it.
		if (!s.Changed) return new CleanDecision(CleanAction.None);
		// Nothing left after stripping means the cell is cleared, not written with an empty
		// string.
		return s.Text.Length == 0
			? new CleanDecision(CleanAction.Clear, hidden: s.Hidden)
			: new CleanDecision(CleanAction.Strip, text: s.Text, hidden: s.Hidden);
	}

	/// <summary>Turns the engine's reading of a cell into a decision: a stored number, an ambiguity with its reason, or nothing.</summary>
	internal static CleanDecision ForNumbers(string original, NumberRead r)
	{
		// Only Hidden is taken from the strip here; the number comes from the engine's reading.
		var s = Deadspace.Strip(original);
		return r.Outcome switch
		{
			NumberOutcome.Number => new CleanDecision(CleanAction.ToNumber, hidden: s.Hidden, number: r.Value, percent: r.Percent, scaled: r.Scaled),
			NumberOutcome.Ambiguous => new CleanDecision(CleanAction.Ambiguous, why: r.Why),
			_ => new CleanDecision(CleanAction.None),
		};
	}
}
