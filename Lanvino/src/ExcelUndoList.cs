using System;
using System.Globalization;
using System.Reflection;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

// The top of Excel's own Undo list, read from the Undo control's drop-down, and the
// depth of that list.
internal static class ExcelUndoList
{
	// MsoControlType.msoControlSplitDropdown, and the Undo control's own id - one
	// control, found at any bar.
	const int SplitDropdown = 6, UndoControlId = 128;

	// E_FAIL - thrown when Undo is dimmed.
	const int EFail = unchecked((int)0x80004005);

	/// <summary>
	/// Returns the list depth, 0 only when Excel reports Undo disabled, and -1 whenever the depth
	/// cannot be known.
	/// </summary>
	internal static int Depth(Application app, out string top)
	{
		// Callers always get a non-null top, empty whenever the list is empty or unread.
		top = "";
		// By name: late binding, so there is no compile-time dependency on the Office
		// command bar types.
		static object? Bind(object o, string name, BindingFlags flags, object[]? a) => o.GetType().InvokeMember(name,
			flags, null, o, a);

		object bar, control;
		try
		{
			bar = Bind(app, "CommandBars", BindingFlags.GetProperty, null);
			// A null control means no Undo control was found; it is thrown so the catch below
			// returns -1.
			control = Bind(bar, "FindControl", BindingFlags.InvokeMethod, new object[] { SplitDropdown, UndoControlId })
				?? throw new InvalidOperationException();
		}
		catch { return -1; }
		int n;
		try { n = Convert.ToInt32(Bind(control, "ListCount", BindingFlags.GetProperty, null), CultureInfo.InvariantCulture); }
		catch (Exception ex) when (Inner(ex) is System.Runtime.InteropServices.COMException { HResult: EFail })
		{
			// Depth 0 only when Excel says Undo is disabled; otherwise the depth is unknown.
			return ComMso.Enabled(app, "Undo") == false ? 0 : -1;
		}
		catch { return -1; }
		// List is 1-based, so index 1 is the newest undo entry; it is read only when the list is
		// non-empty.
		try { if (n > 0) top = Convert.ToString(Bind(control, "List", BindingFlags.GetProperty, new object[] { 1 }), CultureInfo.InvariantCulture) ?? ""; }
		catch { top = ""; return -1; }
		return n;
	}

	/// <summary>
	/// InvokeMember wraps the COM failure in TargetInvocationException, so the HRESULT check must
	/// look at the inner exception.
	/// </summary>
	static Exception Inner(Exception ex) => ex is TargetInvocationException { InnerException: { } i } ? i : ex;
}
