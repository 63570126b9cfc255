using System;

namespace Lanvino;

internal readonly struct DeadspaceStrip
{
	internal DeadspaceStrip(string text, bool changed, bool hidden)
	{
		Text = text;
		Changed = changed;
		Hidden = hidden;
	}

	/// <summary>The untrimmed middle, exactly as it was between the runs of dead space.</summary>
	internal string Text { get; }

	/// <summary>False when nothing in front of or behind it was dead space.</summary>
	internal bool Changed { get; }

	/// <summary>True when something other than a plain space was stripped from either end.</summary>
	internal bool Hidden { get; }
}

internal static class Deadspace
{
	/// <summary>The characters a system or a typist leaves around a number that mean nothing: any whitespace (NBSP among it), a zero-width space, a byte-order mark.</summary>
	internal static bool IsDead(char c) => char.IsWhiteSpace(c) || c == '\u200B' || c == '\uFEFF';

	/// <summary>Strips dead characters from both ends.</summary>
	internal static DeadspaceStrip Strip(string s)
	{
		// Dead runs are counted in from each end; the second loop stops at i, so an all-dead
		// string yields an empty middle rather than overlapping indices.
		var i = 0;
		var j = s.Length;
		while (i < j && IsDead(s[i])) i++;
		while (j > i && IsDead(s[j - 1])) j--;
		// Nothing stripped: the same string comes back, with neither flag set.
		if (i == 0 && j == s.Length) return new DeadspaceStrip(s, false, false);
		var hidden = false;
		// Hidden turns true on the first stripped character that is not a plain space, in front or
		// behind; NBSP, a tab or a zero-width space all count.
		for (var k = 0; k < i && !hidden; k++) hidden = s[k] != ' ';
		for (var k = j; k < s.Length && !hidden; k++) hidden = s[k] != ' ';
		return new DeadspaceStrip(s.Substring(i, j - i), true, hidden);
	}
}
