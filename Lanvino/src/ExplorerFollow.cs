using System.Diagnostics;
using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

// Follows each settled trace in the Explorer pane: shows the trace there, or why
// there is none.
internal sealed class ExplorerFollow : ITraceFollower
{
	internal static void Install() => TraceFollow.Register(TraceWay.FollowExplorer, Instance);
	static readonly ExplorerFollow Instance = new();

	/// <summary>
	/// -1 never matches a settled sequence, so the first settle after switch-on is always handled.
	/// </summary>
	int _seenSeq = -1;
	// Said once while the Explorer is closed: following it can never succeed until
	// it opens.
	bool _toldClosed;

	public bool WantsTrace() => PaneManager.OpenExplorer is not null && !ExplorerWindow.UserIsInPane;
	public string? OnSwitchedOn(TraceWay way) => null;
	public void OnMotion() { }

	public void OnSwitchedOff()
	{
		// Switched off: forget what was seen, so the next switch-on starts fresh.
		_seenSeq = -1;
		_toldClosed = false;
	}

	public void OnSettle(TraceFollow.Settled s)
	{
		// A settle already handled is skipped, so repeated notifications for one trace do nothing.
		if (s.Seq == _seenSeq) return;
		var px = PaneManager.OpenExplorer;
		if (px is null)
		{
			if (!_toldClosed)
			{
				_toldClosed = true;
				TraceFollow.Say("cymelor: Follow Explorer is on - trace a cell to open the Explorer, and it will follow the selection from there", false, TraceFollow.Part.Summary);
			}
			return;
		}
		_toldClosed = false;
		// Recorded before the pane check, so a trace settled while the user works in the pane is
		// not shown later.
		_seenSeq = s.Seq;
		if (ExplorerWindow.UserIsInPane) return;   // the user is working in the pane: leave it where it is

		var sw = Stopwatch.StartNew();
		var direction = Commands.CurrentDirection;
		EngineAsk.Answer? answer = null;
		string? json = null;
		string? abstain = s.Abstain;
		if (abstain is null)
		{
			if (direction == "dependents") { json = s.Dependents.Json; abstain = s.Dependents.Abstain; answer = s.Dependents.Answer; }
			else { json = s.Precedents; answer = s.Answer; }
			// A direction with neither JSON nor a reason still gets an explanation rather than a
			// blank pane.
			if (abstain is null && json is null) abstain = "the trace was not asked";
		}
		// Row and column are 1-based; anything below 1 cannot be painted or shown.
		if (abstain != null || answer == null || s.Book == null || s.Row < 1 || s.Col < 1)
		{
			px.ShowFollowed(JsonSerializer.Serialize(new { ok = false, error = s.Address + ": " + (abstain ?? "nothing to trace here") }), "cymelor", direction);
			Wipe(s, shown: false, abstain ?? "nothing to trace here");
			return;
		}

		ExplorerWindow.FollowActiveWindow();
		// The callback is checked by ShowFollowed, so a trace superseded meanwhile reports not
		// shown.
		bool shown = Commands.ShowFollowed(s.Book, s.Sheet!, s.Row, s.Col, direction, answer, answer.Note,
			() => s.IsCurrent, px.ShowFollowed);
		if (shown)
		{
			Wipe(s, shown: true, abstain: null);
		}
		var traceFollowed = new LogText(20, 4); traceFollowed.AppendLiteral("[follow] "); traceFollowed.AppendFormatted(direction); traceFollowed.AppendLiteral(" "); traceFollowed.AppendFormatted(s.Address); traceFollowed.AppendLiteral(" - "); traceFollowed.AppendFormatted(shown ? "shown" : "stale before it could be shown"); traceFollowed.AppendLiteral(" in "); traceFollowed.AppendFormatted(sw.ElapsedMilliseconds); traceFollowed.AppendLiteral(" ms"); Log.Info(traceFollowed);
	}

	// Takes the previous trace's marks off the sheet and says what was done; when
	// nothing was shown, also says why.
	static void Wipe(TraceFollow.Settled s, bool shown, string? abstain)
	{
		var r = TracePainter.WipeForFollow((Application)ExcelDnaUtil.Application, s.Book!, s.Sheet!, s.Row, s.Col);
		// Nothing was painted: nothing to say.
		if (!r.Wrote) return;
		// The reason is said only when nothing was shown and the trace did not already say it, or
		// the reason differs from the trace's own.
		if (!shown && !TraceFollow.SaysAbstain(s) || !shown && abstain != s.Abstain)
			TraceFollow.Say(TraceFollow.ReasonOf(s, abstain), false, TraceFollow.Part.Reason);
		foreach (var failure in r.Failures) TraceFollow.Say("Follow Explorer: " + failure, false, TraceFollow.Part.Problem);
		string? what = r.MarkRemoved && r.FocusRemoved ? "took off the previous trace's mark and the Explorer's row colours"
			: r.MarkRemoved ? "took off the previous trace's mark"
			: r.FocusRemoved ? "took off the Explorer's row colours" : null;
		// A null message is passed when nothing was removed from a trace that was not shown.
		TraceFollow.Say(shown
			? "Follow Explorer moved to " + s.Address + (what is null ? "" : " - " + what)
			: what is null ? null : "Follow Explorer " + what, true, TraceFollow.Part.Summary);
	}
}
