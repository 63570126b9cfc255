using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Lanvino;

/// <summary>
/// A window procedure on someone else's window, installed with SetWindowSubclass and taken off
/// at WM_NCDESTROY or at teardown. A removal that is refused leaves the proc in place, passing
/// every message on untouched.
/// </summary>
internal abstract class WindowSubclass
{
    private delegate nint SubclassProc(nint window, int msg, nint wParam, nint lParam,
        nuint id, nuint data);

    private const int WM_NCDESTROY = 0x0082;
    private const int GWLP_WNDPROC = -4;
    private static bool _closed;

    /// <summary>Every proc this add-in has installed and not yet taken off.</summary>
    private static readonly HashSet<WindowSubclass> Installed = new();

    /// <summary>The window this proc is on; zero once it is taken off or the window is gone.</summary>
    internal nint Handle { get; private set; }

    /// <summary>Held in a field so the marshalled delegate is not collected while comctl32 holds it.</summary>
    private readonly SubclassProc _proc;
    private nint _window;
    private bool _forwardOnly;
    private static int _faults;
    /// <summary>Set once the message has been passed on, so the exception path can tell
    /// "the message was answered" from "it was not".</summary>
    private bool _handedOn;
    private static bool _bindingLogged;
    private const int MaxFaultLines = 5;

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool SetWindowSubclass(nint window, SubclassProc proc, nuint id,
        nuint data);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool RemoveWindowSubclass(nint window, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint window, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    /// <summary>Diagnostics only: the window's thread, for the log.</summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, nint pid);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint window, int index);
    internal static nint GetWindowLongPtr(nint window, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(window, index) : GetWindowLong32(window, index);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    // Which module the window's proc now lives in, for the log.
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleExW")]
    private static extern bool GetModuleHandleEx(uint flags, nint address, out nint module);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleFileNameW", CharSet = CharSet.Unicode)]
    private static extern int GetModuleFileName(nint module, StringBuilder path, int size);
    private const uint GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS = 0x4;
    private const uint GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT = 0x2;

    /// <summary>
    /// The subclass id: always zero, the same token for Set and Remove.
    /// </summary>
    private static nuint Id => (nuint)0;

    protected WindowSubclass()
    {
        // The delegate is created once, so Set and Remove receive the same function pointer.
        _proc = Dispatch;
    }

    /// <summary>Returns false when installs are closed, the window refused, or comctl32 cannot subclass.</summary>
    internal bool Attach(nint window)
    {
        try
        {
            if (_closed)
            {
                Log.Warn($"Window subclass: not attached to 0x{(long)window:X}: the add-in has torn down");
                return false;
            }
            // SetWindowSubclass must run on the thread that owns the window; the log line records
            // both threads for that reason.
            if (!SetWindowSubclass(window, _proc, Id, 0))
            {
                Log.Warn($"Window subclass: SetWindowSubclass refused 0x{(long)window:X} (win32 {Marshal.GetLastWin32Error()}; window thread {GetWindowThreadProcessId(window, 0)}, this thread {GetCurrentThreadId()})");
                return false;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No subclassing on this machine: report it and carry on without the proc.
            Log.Warn($"Window subclass: comctl32 did not answer ({ex.GetType().Name}): 0x{(long)window:X} not attached");
            return false;
        }
        // Recorded only after a successful install, so CloseAll never tries to remove a proc that
        // never went on.
        lock (Installed) Installed.Add(this);
        _window = window;
        Handle = window;
        LogBinding(window);
        return true;
    }

    /// <summary>
    /// Take the proc off this window now.
    /// </summary>
    internal void Detach()
    {
        // Handle goes to zero even when removal is refused, so callers see it as off while it
        // forwards.
        Handle = 0;
        TakeOff();
    }

    private void TakeOff()
    {
        var window = _window;
        if (window == 0) return;
        bool removed = false;
        try
        {
            removed = RemoveWindowSubclass(window, _proc, Id);
        }
        catch (Exception ex)
        {
            Log.Warn($"Window subclass: RemoveWindowSubclass threw on 0x{(long)window:X} ({ex.GetType().Name})");
        }
        // A window that no longer exists has no proc to remove, so it leaves the set as if
        // removed.
        if (removed || !IsWindow(window))
        {
            _window = 0;
            lock (Installed) Installed.Remove(this);
            return;
        }

        // The removal was refused while the window lives: the proc stays bound and only
        // passes messages on from here.
        _forwardOnly = true;
        Log.Warn($"Window subclass: RemoveWindowSubclass refused 0x{(long)window:X} (window thread {GetWindowThreadProcessId(window, 0)}, this thread {GetCurrentThreadId()}): the callback stays on and only forwards");
    }

    protected virtual void WndProc(ref Message m)
    {
        _handedOn = true;
        m.Result = DefSubclassProc(m.HWnd, m.Msg, m.WParam, m.LParam);
    }

    private nint Dispatch(nint window, int msg, nint wParam, nint lParam,
        nuint id, nuint data)
    {
        // Saved and restored so a nested message sent during WndProc does not clobber the outer
        // call's flag.
        bool was = _handedOn;
        _handedOn = false;
        try
        {
            // The window is being destroyed; the proc comes off here, and the message still
            // reaches the next proc.
            if (msg == WM_NCDESTROY)
            {
                Handle = 0;
                TakeOff();
                return DefSubclassProc(window, msg, wParam, lParam);
            }
            if (_forwardOnly) return DefSubclassProc(window, msg, wParam, lParam);
            var m = Message.Create(window, msg, wParam, lParam);
            WndProc(ref m);
            return m.Result;
        }
        catch (Exception ex)
        {
            try
            {
                // Counted across all instances, so at most five faults are logged per session.
                if (_faults++ < MaxFaultLines)
                    Log.Error($"Window subclass: message 0x{msg:X} on 0x{(long)window:X} threw; the message still goes on", ex);
            }
            catch { }
            // A message that was already passed on is not passed on a second time.
            try
            {
                // Passing an answered message on again would run the default handling twice.
                return _handedOn ? 0 : DefSubclassProc(window, msg, wParam, lParam);
            }
            catch
            {
                return 0;
            }
        }
        finally
        {
            _handedOn = was;
            // Keeps this object alive until the callback returns, even if nothing else references
            // it.
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Start accepting installs.
    /// </summary>
    internal static void Open()
    {
        _closed = false;
    }

    /// <summary>
    /// Stop accepting installs, then take off whatever is still installed. The "closed" flag is set
    /// first so nothing re-installs while the rest are being taken off.
    /// </summary>
    internal static void CloseAll()
    {
        // Set before the snapshot so an Attach racing teardown is refused rather than missed.
        _closed = true;
        List<WindowSubclass> snapshot;
        lock (Installed) snapshot = Installed.ToList();
        foreach (var s in snapshot)
        {
            // Iterates a copy because TakeOff removes entries from Installed.
            Log.Warn($"Window subclass: still on 0x{(long)s._window:X} at teardown, taking it off");
            s.Handle = 0;
            s.TakeOff();
        }
        int left;
        lock (Installed) left = Installed.Count;
        if (left > 0)
            Log.Error($"Window subclass: {left} could not be removed at teardown: each still calls into .NET while its window lives");
    }

    /// <summary>Which module holds the window's proc after the first attach, logged once.</summary>
    private static void LogBinding(nint window)
    {
        if (_bindingLogged) return;
        _bindingLogged = true;
        try
        {
            var address = GetWindowLongPtr(window, GWLP_WNDPROC);
            // The buffer size is taken from Capacity, so GetModuleFileName cannot write past it.
            var sb = new StringBuilder(260 * 2);
            string image = "unknown";
            if (GetModuleHandleEx(GET_MODULE_HANDLE_EX_FLAG_FROM_ADDRESS
                    | GET_MODULE_HANDLE_EX_FLAG_UNCHANGED_REFCOUNT, address, out var module)
                && GetModuleFileName(module, sb, sb.Capacity) > 0)
                image = sb.ToString();
            Log.Info($"Window subclass: first attach, the window's proc is now in {image}");
        }
        catch { }
    }
}
