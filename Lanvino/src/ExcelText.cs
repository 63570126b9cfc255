using System;
using ExcelDna.Integration;

namespace Lanvino;

// Excel's rendering of a value, through WorksheetFunction.Text.
//
// One failure mode earns its own answer: Excel declining the call with HRESULT
// 0x800A03EC. It is reported as Refused rather than as a reason, so the caller can
// tell "Excel did not take the call" from "that number will never format".
internal static class ExcelText
{
	// HRESULT of Excel's refusal.
	const int ExcelRefused = unchecked((int)0x800A03EC);

	internal static FormatRender Render(double value, string format)
	{
		Microsoft.Office.Interop.Excel.Application app;
		// Reaching Excel can itself throw; that is reported as a reason, never as Refused.
		try { app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application; }
		catch (Exception e) { return new FormatRender(null, false, "Excel could not be reached (" + e.GetType().Name + ")"); }
		return Render(app, value, format);
	}

	internal static FormatRender Render(Microsoft.Office.Interop.Excel.Application app, double value, string format)
	{
		try
		{
			// The refusal HRESULT is caught by the filter below, so it never reaches the general
			// catch and is never reported as a reason.
			var t = app.WorksheetFunction.Text(value, format);
			return t is null ? new FormatRender(null, false, "Excel returned no text") : new FormatRender(t, false, null);
		}
		catch (System.Runtime.InteropServices.COMException e) when (e.HResult == ExcelRefused)
		{
			// Refused carries no text and no reason; callers tell it apart only by the flag.
			return new FormatRender(null, true, null);
		}
		catch (Exception e) { return new FormatRender(null, false, e.GetType().Name + ": " + e.Message); }
	}
}

//   Text      Excel's text for the value - null unless it rendered
//   Refused   Excel declined the call (0x800A03EC)
//   Unread    why it could not render at all
internal readonly struct FormatRender(string text, bool refused, string unread)
{
	/// <summary>
	/// At most one of Text, Refused and Unread is set by Render.
	/// </summary>
	internal string Text { get; } = text;
	internal bool Refused { get; } = refused;
	internal string Unread { get; } = unread;
}
