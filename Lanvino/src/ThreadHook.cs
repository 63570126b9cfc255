/*
 * Installs and removes one Windows hook on the current thread and passes events along the hook
 * chain. Install keeps the delegate in a field for as long as the handle is held, so the garbage
 * collector cannot reclaim it while native code may still call it. Remove logs any failure instead
 * of throwing and clears both fields either way. IsGridWindow checks a window's class name.
 */
using System;

namespace Lanvino;

/// <summary>One Windows hook, installed on the calling thread only and held until it is removed.</summary>
internal sealed class ThreadHook
{
	internal delegate nint Proc(int code, nint wParam, nint lParam);

	/// <summary>
	/// Win32 hook type ids, WH_KEYBOARD and WH_MOUSE.
	/// </summary>
	internal const int Keyboard = 2;
	internal const int Mouse = 7;

	private nint _handle;
	private Proc _proc;

	internal bool On => _handle != IntPtr.Zero;

	internal bool Install(int kind, Proc proc, out int win32)
	{
		win32 = 0;
		_proc = proc;
		// A zero module handle together with a thread id scopes the hook to this thread only.
		_handle = SetWindowsHookEx(kind, _proc, IntPtr.Zero, GetCurrentThreadId());
		if (_handle != IntPtr.Zero) return true;
		// Valid only because the import sets SetLastError.
		win32 = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
		_proc = null;
		return false;
	}

	internal void Remove()
	{
		// Does nothing when no hook is installed, so a second call is harmless.
		if (_handle == IntPtr.Zero) return;
		try
		{
			if (!UnhookWindowsHookEx(_handle)) Log.Info($"A thread hook could not be removed (win32 {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})");
		}
		catch (Exception e) { Log.Info($"A thread hook could not be removed ({e.GetType().Name})"); }
		// Cleared even when unhooking failed, so On turns false.
		_handle = IntPtr.Zero;
		_proc = null;
	}

	internal nint Next(int code, nint wParam, nint lParam) => CallNextHookEx(_handle, code, wParam, lParam);

	internal static bool IsGridWindow(nint hwnd)
	{
		if (hwnd == IntPtr.Zero) return false;
		// A 16-character buffer holds "EXCEL7"; a longer class name is cut short and does not
		// match.
		var sb = new System.Text.StringBuilder(16);
		return GetClassName(hwnd, sb, sb.Capacity) > 0 && sb.ToString() == "EXCEL7";
	}

	#region P/Invoke

	[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
	private static extern nint SetWindowsHookEx(int idHook, Proc lpfn, nint hMod, uint dwThreadId);

	[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
	private static extern bool UnhookWindowsHookEx(nint hhk);

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	private static extern uint GetCurrentThreadId();

	[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern int GetClassName(nint hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

	#endregion
}
