using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Lanvino;

// Keeps Excel looking the focused window while the Explorer is shown over it,
// and delivers Excel's real deactivation once the foreground truly moves
// somewhere else.
internal static class ExplorerActivation
{
	const int WM_ACTIVATE = 0x0006, WM_NCACTIVATE = 0x0086, WM_ACTIVATEAPP = 0x001C;
	const uint EVENT_SYSTEM_FOREGROUND = 0x0003, WINEVENT_OUTOFCONTEXT = 0x0000,
		GA_ROOT = 2u, GW_OWNER = 4u;
	const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

	// How often the watchdog checks whether the foreground has left Excel while the
	// activation is kept.
	const int WatchdogMs = 500;

	static bool _disabled;
	static bool _loggedOff;
	// The explorer shown last.
	static nint _explorer;

	static Hook? _hook;
	static readonly uint OwnPid = (uint)Process.GetCurrentProcess().Id;
	// The explorers this host has shown.
	static readonly HashSet<nint> _ours = [];

	static nint _winEvent;
	static WinEventProc? _winEventProc;
	static System.Windows.Forms.Timer? _watchdog;
	static System.Windows.Forms.Timer? _modTimer;
	static bool _lit;
	static bool _keptThisShow;
	static bool _shownThisTrace;
	static bool _foregroundThisShow;
	static long _t0;
	static bool _checkMods;

	// LANVINO_NO_FADE_TRICK=1 leaves the host exactly as it has always been, so
	// the old behaviour stays one setting away while this is observed in real use.
	static readonly bool EnvOff = Environment.GetEnvironmentVariable("LANVINO_NO_FADE_TRICK") == "1";
	/// <summary>
	/// Disable sets _disabled for the rest of the session; only the variable and the setting are
	/// read again each time.
	/// </summary>
	internal static bool Enabled => !_disabled && !EnvOff && Settings.Current.KeepExcelActive;

	// Called immediately before each Explorer.Visible = true.
	internal static void BeforeActivate(nint explorer, IntPtr excelWindow)
	{
		try
		{
			// Every explorer ever shown stays in _ours, so messages naming an older explorer still
			// count as ours.
			_explorer = explorer; _ours.Add(explorer); _keptThisShow = false;
			if (!Enabled)
			{
				if (!_loggedOff)
				{
					_loggedOff = true;
					Log.Info("[fade-trick] off ("
						+ (EnvOff ? "LANVINO_NO_FADE_TRICK=1" : _disabled ? "disabled after an error" : "setting off")
						+ "): the Explorer will fade Excel as before");
				}
				return;
			}
			_loggedOff = false;
			// With no Excel window nothing is attached; the show records only whether activation
			// was already being kept.
			if (excelWindow == IntPtr.Zero) { _keptThisShow = _lit; return; }

			if (_hook is null || _hook.Handle != excelWindow)
			{
				// A different Excel window: tear down the old activation for the old one
				// before anything is changed for the new one.
				if (_lit && _hook is not null) DeliverRealInactive(excelWindow, "the Explorer now serves another Excel window");
				// The old subclass is removed before the new one is attached, so two hooks never
				// hold Excel's activation at once.
				DetachHook();
				var hook = new Hook();
				// Read before Attach, so ProcAttached can compare the window procedure from before
				// the subclass with the one after.
				var att = ClickWatch.ProcOf(excelWindow);
				var attached = hook.Attach(excelWindow);
				if (!attached) { Disable("attaching to Excel's window"); return; }
				_hookProc = ClickWatch.ProcAttached("Fade-trick hook", excelWindow, att);
				_hook = hook;
				var attachedWithNewHandle = new LogText(40, 1);
				attachedWithNewHandle.AppendLiteral("[fade-trick] attached to Excel window 0x");
				attachedWithNewHandle.AppendFormatted(excelWindow.ToInt64(), "X");
				Log.Info(attachedWithNewHandle);
			}
			_keptThisShow = _lit;

			// Watch for the Excel window losing the foreground at all (a click on
			// another app never reaches a control this host owns).
			if (_winEvent == IntPtr.Zero)
			{
				// Pinned, so the delegate is never collected while the hook holds it.
				_winEventProc = OnForeground;
				// Out of context with process and thread 0, the hook hears foreground changes in
				// every process, which a click on another app needs.
				_winEvent = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
					IntPtr.Zero, _winEventProc, 0, 0, WINEVENT_OUTOFCONTEXT);
				// A null handle disables the trick for the session, though the subclass stays
				// attached until DetachHook.
				if (_winEvent == IntPtr.Zero) Disable("SetWinEventHook returned null");
			}
		}
		catch (Exception ex) { Disable("BeforeActivate", ex); }
	}

	// Called directly after the show call returns: records whether the Explorer
	// took the foreground.
	internal static void AfterActivate()
	{
		try
		{
			_shownThisTrace = true;
			// Compared by root, so a child of the explorer holding the foreground still counts.
			_foregroundThisShow = _explorer != IntPtr.Zero
				&& RootOf(GetForegroundWindow()) == _explorer;
		}
		catch (Exception ex) { Disable("AfterActivate", ex); }
	}

	// Called immediately BEFORE Explorer.Visible is set to false.
	internal static void OnHiding()
	{
		try
		{
			var fg = GetForegroundWindow();
			// Only when the foreground is already outside Excel and our explorers; hiding back
			// into Excel leaves WM_ACTIVATE to settle it.
			if (_lit && IsElsewhere(fg)) DeliverRealInactive(fg, "Explorer hiding");
			StopWatchdog();
		}
		catch (Exception ex) { Disable("OnHiding", ex); }
	}

	// The Explorer's own WM_ACTIVATE. If the Explorer is losing the activation to a
	// window elsewhere, send Excel the real inactive message now.
	internal static void OnExplorerActivate(nint wParam, nint other)
	{
		try
		{
			// Low word nonzero means WA_ACTIVE or WA_CLICKACTIVE: the explorer is gaining, not
			// losing.
			if (((long)(IntPtr)wParam & 0xFFFF) != 0) return;            // it is the one gaining
			if (!_lit || !Enabled) return;
			if (IsElsewhere(other)) DeliverRealInactive(other, "Explorer gave way");
		}
		catch (Exception ex) { Disable("Explorer WM_ACTIVATE", ex); }
	}

	// ----- timing: host_ms is what the user waits --------
	internal static void BeginTrace()
	{
		_t0 = Stopwatch.GetTimestamp();
		_shownThisTrace = false;
	}

	internal static void LogTrace()
	{
		try
		{
			// Logged only when this trace SHOWED the explorer.
			if (!_shownThisTrace) return;
			_shownThisTrace = false;
			// Ticks to milliseconds: for example 2,500,000 ticks at a frequency of 10,000,000 give
			// 250 ms.
			var ms = (Stopwatch.GetTimestamp() - _t0) * 1000 / Stopwatch.Frequency;
			var summary = new LogText(74, 4);
			summary.AppendLiteral("[fade-trick] trace shown host_ms="); summary.AppendFormatted(ms);
			summary.AppendLiteral(" explorer_foreground=");
			summary.AppendFormatted(Lower(_foregroundThisShow));
			summary.AppendLiteral(" ");
			summary.AppendLiteral("kept_active=");
			summary.AppendFormatted(Lower(_keptThisShow));
			summary.AppendLiteral(" trick=");
			summary.AppendFormatted(Enabled ? "on" : "off");
			Log.Info(summary);
		}
		catch { }
	}

	static string Lower(bool b) => b ? "true" : "false";

	// An explorer is ours whichever of its windows the message names: the window
	// itself or its root.
	static bool IsExplorer(nint lParam) => lParam != IntPtr.Zero && (_ours.Contains(lParam) || _ours.Contains(RootOf(lParam)));

	static nint RootOf(IntPtr h) => h == IntPtr.Zero ? IntPtr.Zero : GetAncestor(h, GA_ROOT);

	static void Suppressed(IntPtr excelWindow)
	{
		_keptThisShow = true;
		if (!_lit) { var armed = new LogText(72, 2); armed.AppendLiteral("[fade-trick] armed: Excel window 0x"); armed.AppendFormatted(excelWindow.ToInt64(), "X"); armed.AppendLiteral(" (\""); armed.AppendFormatted(Title(excelWindow)); armed.AppendLiteral("\") kept active behind the Explorer"); Log.Info(armed); }
		// _checkMods stays set until Excel is active again, so Regained checks the modifiers once
		// after every kept show.
		_lit = true; _checkMods = true;
		StartWatchdog();
	}

	// Excel has become the real foreground window again: hand the trick over and
	// check the modifier keys once.
	static void Regained(IntPtr excelWindow)
	{
		if (_lit) { var released = new LogText(51, 1); released.AppendLiteral("[fade-trick] released: Excel window 0x"); released.AppendFormatted(excelWindow.ToInt64(), "X"); released.AppendLiteral(" active again"); Log.Info(released); }
		_lit = false;
		StopWatchdog();
		if (!_checkMods) return;
		_checkMods = false;
		// Immediately, and once more a moment later: the notification for a
		// modifier can arrive after this one, so the decisive report is the
		// later one.
		CheckModifiers();
		_modTimer?.Dispose();
		// 300 ms after regaining, the later check sees any modifier notification that arrived
		// after the activation.
		var late = new System.Windows.Forms.Timer { Interval = 300 };
		late.Tick += (_, _) =>
		{
			try
			{
				// One-shot.
				late.Stop();
				late.Dispose();
				// Only cleared if no newer timer replaced this one in the meantime.
				if (ReferenceEquals(_modTimer, late)) _modTimer = null;
				CheckModifiers();
			}
			catch (Exception ex) { Disable("modifier recheck", ex); }
		};
		_modTimer = late;
		late.Start();
	}

	// A modifier Windows still reports down while the keyboard says it is up is
	// logged as stuck.
	static void CheckModifiers()
	{
		foreach (var (vk, name) in new[] { (VK_CONTROL, "Ctrl"), (VK_SHIFT, "Shift"), (VK_MENU, "Alt") })
		{
			// The high bit of GetKeyState is the thread's view; GetAsyncKeyState's is the physical
			// key now.
			var down = (GetKeyState(vk) & 0x8000) != 0;
			var physical = (GetAsyncKeyState(vk) & 0x8000) != 0;
			if (down && !physical) { var holding = new LogText(44, 1); holding.AppendLiteral("[fade-trick] stuck modifier after Explorer: "); holding.AppendFormatted(name); Log.Warn(holding); }
		}
	}

	// Is `fg` somewhere other than the hooked Excel window and our explorers,
	// following its owner chain?
	static bool IsElsewhere(nint fg)
	{
		// Nothing counts as elsewhere before any explorer has been shown.
		if (fg == IntPtr.Zero || _explorer == IntPtr.Zero) return false;
		// Read once, so a teardown between two reads cannot check one handle and
		// compare against another.
		var h = _hook is null ? IntPtr.Zero : (IntPtr)_hook.Handle;
		var cur = RootOf((IntPtr)fg);
		if (cur == IntPtr.Zero) cur = fg;
		// Owner chain walked at most 32 steps, so a cycle or very deep chain ends as elsewhere.
		for (int i = 0; i < 32 && cur != IntPtr.Zero; cur = GetWindow(cur, GW_OWNER), i++)
			if (_ours.Contains(cur) || cur == h) return false;
		return true;
	}

	// Says WHICH window or process now has the foreground, for the log.
	static string Describe(IntPtr fg)
	{
		try
		{
			GetWindowThreadProcessId(fg, out var pid);
			// Same process means one of Excel's windows, since the add-in runs inside Excel.
			if (pid == OwnPid) return string.Format("Excel window 0x{0:X} (\"{1}\")",
				((IntPtr)RootOf(fg)).ToInt64(), Title(RootOf(fg)));
			using var p = Process.GetProcessById((int)pid);
			return p.ProcessName;
		}
		catch { return "another window"; }
	}

	static string Title(IntPtr h)
	{
		try
		{
			if (h == IntPtr.Zero) return "";
			var sb = new StringBuilder(260);
			GetWindowText(h, sb, sb.Capacity);
			return sb.ToString();
		}
		catch { return ""; }
	}

	// ----- foreground watch --------
	delegate void WinEventProc(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);

	static void OnForeground(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
	{
		try
		{
			if (!_lit || !Enabled) return;

			if (IsElsewhere((nint)hwnd)) DeliverRealInactive(hwnd, "foreground moved");
		}
		catch (Exception ex) { Disable("foreground hook", ex); }
	}

	// ----- the message itself ------------------------------------------
	// `fg` is the window that now has the foreground; Excel is told it lost the
	// activation to it.
	static void DeliverRealInactive(nint fg, string why)
	{
		// _lit is cleared before the message is sent, so a reentrant call during Synthesise
		// returns here at once.
		if (!_lit || _hook is null) return;
		_lit = false;
		StopWatchdog();
		// Excel must receive its real inactive message here, or it keeps drawing itself active
		// after the user has moved on.
		_hook.Synthesise(fg);
		var delivered = new LogText(76, 3);
		delivered.AppendLiteral("[fade-trick] real deactivation delivered to Excel window 0x");
		delivered.AppendFormatted(((IntPtr)_hook.Handle).ToInt64(), "X"); delivered.AppendLiteral(" ");
		delivered.AppendLiteral("(");
		delivered.AppendFormatted(why); delivered.AppendLiteral("; now active: ");
		delivered.AppendFormatted(Describe(fg)); delivered.AppendLiteral(")");
		Log.Info(delivered);
	}

	// ----- watchdog ------------------------------------------------------
	static void StartWatchdog()
	{
		// At most one watchdog runs; a second Suppressed leaves the running one alone.
		if (_watchdog != null) return;
		var t = new System.Windows.Forms.Timer { Interval = WatchdogMs };
		t.Tick += (_, _) =>
		{
			try
			{
				// The watchdog retires itself once activation is no longer kept, so it costs
				// nothing between shows.
				if (!_lit || !Enabled) { StopWatchdog(); return; }
				var fg = GetForegroundWindow();
				if (IsElsewhere(fg))
				{
					var warned = new LogText(42, 1); warned.AppendLiteral("[fade-trick] Excel may look active behind "); warned.AppendFormatted(Describe(fg)); Log.Warn(warned);
					DeliverRealInactive(fg, "watchdog");
				}
			}
			catch (Exception ex) { Disable("watchdog", ex); }
		};
		_watchdog = t;
		t.Start();
	}

	static void StopWatchdog()
	{
		// Take the timer and detach it before `Stop`, so no reentrant tick can replace the
		// timer underneath this retirement.
		var t = _watchdog;
		_watchdog = null;
		if (t == null) return;
		try { t.Stop(); t.Dispose(); } catch { }
	}

	// ----- plumbing --------------------------------------------------------
	static void Disable(string where, Exception? ex = null)
	{
		if (_disabled) return;
		// Set first, so a failure inside the cleanup below cannot re-enter and log twice.
		_disabled = true;
		Log.Error("[fade-trick] disabled for this session after a failure in " + where
			+ (ex is null ? "" : " (" + ex.GetType().Name + ")"), ex);
		try
		{
			// Leaves Excel deactivated rather than stuck looking active with the trick now off.
			if (_lit && _hook != null) { _lit = false; _hook.Synthesise(GetForegroundWindow()); }
		}
		catch { }
	}

	static nint _hookProc;

	static void DetachHook()
	{
		// Read once, detach on `hook`, so the handle reported is the one detached.
		var hook = _hook;
		_hook = null;
		if (hook is null)
			return;
		var handle = hook.Handle; ClickWatch.ProcReleasing("Fade-trick hook", handle, _hookProc);
		try { hook.Detach(); }
		catch { /* subclass removal is harmless shutdown cleanup */ }
		ClickWatch.ProcReleased("Fade-trick hook", handle);
	}

	internal static void Shutdown()
	{
		try
		{
			StopWatchdog();
			try { _modTimer?.Dispose(); } catch { }
			_modTimer = null;
			// Unhooked before the delegate is released, so Windows never calls a collected
			// delegate.
			if (_winEvent != IntPtr.Zero) { UnhookWinEvent(_winEvent); _winEvent = IntPtr.Zero; }
			_winEventProc = null;
			var had = _hook is not null;
			// Leave Excel inactive rather than active with nothing left to
			// ever deactivate it after exit.
			if (_lit && _hook is not null && IsElsewhere(GetForegroundWindow()))
				_hook.Synthesise(GetForegroundWindow());
			_lit = false;
			DetachHook();
			if (had) Log.Info("[fade-trick] removed");
		}
		catch (Exception ex) { Log.Error("[fade-trick] shutdown", ex); }
	}

	#region down to the metal

	[DllImport("user32.dll", EntryPoint = "SetWinEventHook")]
	static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc proc, uint pid, uint tid, uint flags);

	[DllImport("user32.dll", EntryPoint = "UnhookWinEvent")]
	static extern bool UnhookWinEvent(nint hook);

	[DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
	static extern nint GetForegroundWindow();

	[DllImport("user32.dll", EntryPoint = "GetAncestor")]
	static extern nint GetAncestor(nint hWnd, uint flags);

	[DllImport("user32.dll", EntryPoint = "GetWindow")]
	static extern nint GetWindow(nint hWnd, uint cmd);

	[DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
	static extern int GetWindowText(nint hWnd, StringBuilder text, int max);

	[DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
	static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

	[DllImport("user32.dll", EntryPoint = "GetKeyState")]
	static extern short GetKeyState(int vk);

	[DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
	static extern short GetAsyncKeyState(int vk);

	[DllImport("user32.dll", EntryPoint = "SendMessage")]
	static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

	// A subclass of Excel's own top-level window: it keeps Excel's activation while
	// one of our explorers takes it, and lets Excel's real deactivation through.
	sealed class Hook : WindowSubclass
	{
		// Set while this host sends its own synthesised messages, so they pass through.
		bool _synth;

		// The real deactivation: non-client first, then the activation itself, naming
		// the window that now has the foreground.
		internal void Synthesise(nint other)
		{
			_synth = true;
			try
			{
				// Non-client first so the caption turns inactive, then WM_ACTIVATE with
				// WA_INACTIVE naming the new foreground.
				ExplorerActivation.SendMessage(Handle, WM_NCACTIVATE, IntPtr.Zero, IntPtr.Zero);
				ExplorerActivation.SendMessage(Handle, WM_ACTIVATE, IntPtr.Zero, other);
			}
			finally { _synth = false; }
		}

		protected override void WndProc(ref Message m)
		{
			try
			{
				if (!_synth && ExplorerActivation.Enabled)
				{
					switch (m.Msg)
					{
						case ExplorerActivation.WM_NCACTIVATE:
							{
								// An explorer taking the activation: the caption stays active.
								if (m.WParam == IntPtr.Zero && ExplorerActivation.IsExplorer(m.LParam))
								{
									// Rewritten to TRUE before Excel sees it, so Excel draws its
									// caption as active.
									m.WParam = (IntPtr)1;
									ExplorerActivation.Suppressed(Handle);
								}
								break;
							}
						case ExplorerActivation.WM_ACTIVATE:
							{
								// `wParam` is `WA_INACTIVE` only after masking its low word.
								if (((long)m.WParam & 0xFFFF) == 0)
								{
									if (ExplorerActivation.IsExplorer(m.LParam))
									{
										// An explorer taking the activation: tell Excel it stays
										// active (WA_ACTIVE, the other bits kept).
										m.WParam = (nint)(((long)m.WParam & ~0xFFFFL) | 1L);
										ExplorerActivation.Suppressed(Handle);
									}
									else
									{
										// Activation going anywhere else is real, so the kept
										// state ends without a synthesised message.
										ExplorerActivation._lit = false;
									}
								}
								else if (ExplorerActivation._lit || ExplorerActivation._checkMods)
								{
									ExplorerActivation.Regained(Handle);
								}
								break;
							}
					}
				}
			}
			catch (Exception ex) { ExplorerActivation.Disable("window message", ex); }

			// Excel always sees the message, rewritten or not, even after a failure above.
			base.WndProc(ref m);

			try
			{
				// Excel's OWN app deactivation, after Excel has processed it. `_synth`
				// excludes the host's own synthesised messages.
				if (m.Msg == ExplorerActivation.WM_ACTIVATEAPP && m.WParam == IntPtr.Zero
					&& ExplorerActivation._lit && !_synth && ExplorerActivation.Enabled)
					ExplorerActivation.DeliverRealInactive(ExplorerActivation.GetForegroundWindow(), "app deactivated");
			}
			catch (Exception ex) { ExplorerActivation.Disable("WM_ACTIVATEAPP", ex); }
		}
	}
	#endregion
}
