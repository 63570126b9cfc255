using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lanvino;

/// <summary>
/// Evidence for a click that Excel never saw. It keeps account of the window procedures the
/// add-in puts on Excel's windows and of its own windows and menus, and a thread mouse hook
/// notices a grid press whose release never arrived; that press is logged with the account.
/// </summary>
internal static class ClickWatch
{
    private const int GWLP_WNDPROC = -4;
    private const int HC_ACTION = 0, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
    private const int MaxLogged = 20;

    private static readonly ThreadHook _hook = new();
    private static readonly Dictionary<nint, (string Who, nint Proc)> _procs = new();
    private static readonly HashSet<nint> _ours = new(), _menus = new();
    private static long _pressAt, _selectionAt;
    private static nint _pressOn;
    private static int _logged;

    [StructLayout(LayoutKind.Sequential)] private struct MOUSEHOOKSTRUCT { public int X, Y; public nint hwnd; public uint wHitTestCode; public nint dwExtraInfo; }

    internal static void Install()
    {
        if (_hook.On) return;
        if (!_hook.Install(Win32.WH_MOUSE, Hook, out int err))
            Log.Info($"[click-watch] mouse hook refused (win32 {err}) - lost grid clicks go unrecorded");
    }

    internal static void Uninstall() => _hook.Remove();

    /// <summary>The window's procedure as it stands now.</summary>
    internal static nint ProcOf(nint window)
    {
        try { return WindowSubclass.GetWindowLongPtr(window, GWLP_WNDPROC); }
        catch { return 0; }
    }

    /// <summary>A subclass was attached over BEFORE; returns the procedure it left on the window.</summary>
    internal static nint ProcAttached(string who, nint window, nint before)
    {
        var now = ProcOf(window);
        if (now == before) Log.Info($"[click-watch] {who}: the procedure of 0x{(long)window:X} did not change on attach");
        _procs[window] = (who, now);
        return now;
    }

    /// <summary>A subclass is about to come off; another one put on top of it since is logged.</summary>
    internal static void ProcReleasing(string who, nint window, nint ours)
    {
        var now = ProcOf(window);
        if (now != ours)
            Log.Info($"[click-watch] {who}: 0x{(long)window:X} has another procedure over ours (0x{(long)now:X}, ours 0x{(long)ours:X}) as it is released");
    }

    internal static void ProcReleased(string who, nint window)
    {
        _procs.Remove(window);
        Log.Info($"[click-watch] {who}: released from 0x{(long)window:X}, its procedure is now 0x{(long)ProcOf(window):X}");
    }

    internal static void NoteOurWindow(nint window, bool alive) => Note(_ours, window, alive);

    internal static void NoteMenuWindow(nint window, bool alive) => Note(_menus, window, alive);

    private static void Note(HashSet<nint> set, nint window, bool alive)
    {
        if (alive) set.Add(window);
        else set.Remove(window);
    }

    /// <summary>Excel moved its selection: a click reached it.</summary>
    internal static void NoteSelection() => _selectionAt = Environment.TickCount;

    private static nint Hook(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code == HC_ACTION)
            {
                int msg = (int)wParam;
                if (msg == WM_LBUTTONUP) _pressOn = 0;
                else if (msg == WM_LBUTTONDOWN)
                {
                    var hwnd = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam).hwnd;
                    if (_pressOn != 0 && _logged++ < MaxLogged) Report();
                    _pressOn = ThreadHook.IsGridWindow(hwnd) ? hwnd : 0;
                    _pressAt = Environment.TickCount;
                }
            }
        }
        catch { /* a hook procedure must not throw into the hook chain */ }
        return _hook.Next(code, wParam, lParam);
    }

    private static void Report()
    {
        var now = Environment.TickCount;
        var procs = string.Join(", ", _procs.Select(p => $"{p.Value.Who} on 0x{(long)p.Key:X}" + (ProcOf(p.Key) == p.Value.Proc ? "" : " (covered)")));
        Log.Warn($"[click-watch] the grid press {now - _pressAt} ms ago never got its release; last selection {now - _selectionAt} ms ago; " +
                 $"our windows {_ours.Count}, menus open {_menus.Count}; subclasses: {(procs.Length == 0 ? "none" : procs)}");
    }
}
