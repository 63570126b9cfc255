using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanvino;

/// <summary>The workbook versions and save tokens a trace started from, the engine's omissions with them, and the test that a result still matches that state.</summary>
internal sealed class TraceBaseline
{
	private readonly Dictionary<string, string> _versions;
	private readonly Dictionary<string, string> _tokens;

	/// <summary>
	/// Home is always in the versions, so HomeVersion cannot miss.
	/// </summary>
	internal string Home { get; }
	internal string HomeVersion => _versions[Home];
	internal IReadOnlyDictionary<string, string> Versions => _versions;
	internal IReadOnlyList<string> Omissions { get; }
	internal string OmissionNote => Omissions.Count == 0 ? "" : " · SKIPPED: " + string.Join(", ", Omissions);

	private TraceBaseline(string home, Dictionary<string, string> versions, Dictionary<string, string> tokens, string[] omissions)
	{
		Home = home;
		_versions = versions;
		_tokens = tokens;
		Omissions = omissions;
	}

	/// <param name="omissionsOf">The engine's omissions for each book.</param>
	internal static TraceBaseline Capture(string home, string reply, Func<string, string> versionOf, Func<string, string> tokenOf, Func<string, IReadOnlyList<string>> omissionsOf)
		=> Capture(home, BooksTouched(JsonNode.Parse(reply, default, EngineAsk.TraceDocumentOptions) as JsonObject), versionOf, tokenOf, omissionsOf);

	/// <summary>The books a reply names, with their versions.</summary>
	internal static IReadOnlyDictionary<string, string> BooksTouched(JsonObject reply)
	{
		var touched = new Dictionary<string, string>(StringComparer.Ordinal);
		// A reply with no books_touched object, or a null reply, yields an empty map; entries that
		// are not strings are dropped.
		if (reply?["books_touched"] is JsonObject m)
			foreach (var kv in m)
				if (kv.Value is JsonValue v && v.TryGetValue(out string ver)) touched[kv.Key] = ver;
		return touched;
	}

	internal static TraceBaseline Capture(string home, IReadOnlyDictionary<string, string> touched, Func<string, string> versionOf, Func<string, string> tokenOf, Func<string, IReadOnlyList<string>> omissionsOf)
	{
		var versions = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var kv in touched) versions[kv.Key] = kv.Value;
		// The home book is always recorded, from the reply if named there, else read now; no
		// version means stale.
		if (!versions.ContainsKey(home)) versions[home] = versionOf(home) ?? throw Stale();

		var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
		var omissions = new List<string>();
		foreach (var kv in versions)
		{
			// Version first, token second: a save between the two reads must fail here.
			if (versionOf(kv.Key) != kv.Value) throw Stale();
			// A book with no token cannot be checked later, so it is treated as stale.
			tokens[kv.Key] = tokenOf(kv.Key) ?? throw Stale();
			omissions.AddRange(omissionsOf(kv.Key));
		}
		return new TraceBaseline(home, versions, tokens, omissions.ToArray());
	}

	/// <summary>
	/// Only save tokens are compared later; any book whose token changed makes the result out of
	/// date.
	/// </summary>
	internal bool IsCurrent(Func<string, string> tokenOf)
		=> _tokens.All(p => tokenOf(p.Key) == p.Value);

	private static InvalidOperationException Stale() => new("Workbook changed while acquiring the trace; trace again.");
}
