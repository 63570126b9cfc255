using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// One Tab, held by whichever popup is standing on screen.
    ///
    /// Tab both accepts a ghost completion and is the cell's directional commit.
    /// Binding one process-wide application macro never touches the workbook,
    /// so open and close do no editing state at all.
    /// </summary>
    internal static class TabArm
    {
        private const string TabKey = "{TAB}";
        private const string ShiftTabKey = "+{TAB}";
        private const int HC_ACTION = 0;
        private const int VK_TAB = 9;
        private const int VK_RETURN = 13;
        private const int VK_SHIFT = 16;
        private const int VK_CONTROL = 17;
        private const int VK_MENU = 18;

        /// <summary>The one popup holding Tab, or null while Excel has it.</summary>
        private static TabOwner? _owner;
        private static bool _bound;
        private static bool _shiftBound;
        private static volatile bool _tabShift;
        private static int _tabShiftTick;
        private static int _chordTick;
        private static int _commitTick;
        private static int _claimTick;

        private static readonly List<TabOwner> Watchers = new List<TabOwner>();
        private static readonly HashSet<string> CommitWatchers = new HashSet<string>();
        private static readonly ThreadHook _key = new ThreadHook();
        private static readonly ThreadHook _mouse = new ThreadHook();

        private static BulkChord _chord = BulkChord.None;
        private static CommitKey _commitKey = CommitKey.None;

        [DllImport("user32.dll")]
        private static extern int GetMessageTime();

        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        /// <summary>Where and when the newest mouse button went down.</summary>
        internal static (int x, int y, int tick) LastPress { get; private set; }

        /// <summary>What the newest key or click was, for popups that close on input.</summary>
        internal static OfferInput LastInput { get; private set; } = OfferInput.Other;

        internal static TabOwner? Owner => _owner;

        /// <summary>The newest commit-or-navigation press and what kind it was.</summary>
        internal static (int tick, CommitKey kind) LastCommit => (_commitTick, _commitKey);

        /// <summary>The newest editing chord and the press it was stamped with.</summary>
        internal static (int tick, BulkChord chord) LastChord => (_chordTick, _chord);

        /// <summary>Whether Shift was held for the newest Tab keydown, stamped when that
        /// keydown arrived rather than read later; stale after two seconds.</summary>
        internal static bool LastTabWasShift => _tabShift && Environment.TickCount - _tabShiftTick <= 2000;

        internal static bool ShiftTabBound => _shiftBound;

        /// <summary>
        /// Hand Tab to <paramref name="o"/>, displacing the current holder only when
        /// the claim is stronger. Returns " (reason)" when the key cannot be taken.
        /// </summary>
        internal static string Claim(TabOwner o, bool alsoShiftTab = false)
        {
            // Claiming also watches the popup, so it hears about input even when the claim is
            // refused.
            if (!Watchers.Contains(o)) Watchers.Add(o);
            InstallHooks();

            var cur = _owner;
            if (cur != null && !ReferenceEquals(cur, o))
            {
                // Equal priority does not displace, so the first holder keeps Tab until a strictly
                // stronger claim arrives.
                if (o.Priority <= cur.Priority)
                    return $" (Tab is {cur.Label}'s right now, so it is not taken)";

                // Strictly higher.
                _owner = null;
                // _owner is cleared first, so a displaced handler that calls Release is a no-op
                // rather than dropping the binding.
                try { cur.OnDisplaced(); }
                catch (Exception ex) { Log.Info($"Tab arm: {cur.Label}'s displacement handler threw ({ex.GetType().Name})"); }
            }

            // A command a user bound to Tab keeps Tab. Without this check, opening a
            // popup would silently put a command the user asked for out of reach.
            var holder = CommandRegistry.HolderOf(TabKey, o.CommandId, Settings.KeyFor);
            if (holder != null)
            {
                // Drop the standing binding too: holding another command's own
                // application binding on the same key would risk it firing twice.
                ReleaseBinding();
                return $" (Tab is {holder.Label} in Settings, so it is not taken)";
            }

            var macro = CommandRegistry.ById(o.CommandId)?.Macro;
            if (string.IsNullOrEmpty(macro))
            {
                // Without the guard, OnKey with an empty name would leave the owner
                // claimed with no binding, and every later command's release would
                // rebind Tab to nothing.
                ReleaseBinding();
                return " (the accept command is not registered)";
            }

            try
            {
                App().OnKey(TabKey, macro);
                // The flags are set only after OnKey succeeds, so a refusal never leaves an owner
                // recorded without a binding.
                _bound = true;
                _owner = o;
                // StaleTab compares keydown message times against this tick.
                _claimTick = Environment.TickCount;
                if (alsoShiftTab)
                {
                    // A lost Shift key is the same one-character miss it was with no
                    // binding at all, so a refusal here is nothing to hold the claim
                    // for - and unlike the Tab binding above there is nothing to undo.
                    if (CommandRegistry.HolderOf(ShiftTabKey, o.CommandId, Settings.KeyFor) == null)
                    {
                        try { App().OnKey(ShiftTabKey, macro); _shiftBound = true; }
                        catch (Exception ex) { Log.Info($"Tab arm: Excel refused Shift+Tab for {o.Label} ({ex.GetType().Name}) - Tab alone"); }
                    }
                }
                OnceLog.Say("Tab arm", $"{o.Label} now holds Tab (OnKey bound to {macro})", true, "hold-" + o.CommandId);
                return "";
            }
            catch (Exception ex)
            {
                Log.Error($"{o.Label}: Excel refused Tab for the accept", ex);
                // May still be standing from the earlier claim this one tried to
                // displace.
                ReleaseBinding();
                return " (Excel refused Tab)";
            }
        }

        /// <summary>Give Tab back, so a command bound to it - or nothing - gets it.</summary>
        internal static void Release(TabOwner o)
        {
            // A stale close must not release another popup's claim.
            if (!ReferenceEquals(_owner, o))
            {
                // Not this owner's to give. But with no owner at all the binding
                // must still end up released.
                if (_owner == null) ReleaseBinding();
                return;
            }

            // Keeping ownership on a failed release is what lets the next close retry
            // instead of orphaning the binding - and a retry that succeeds must not go
            // and release somebody else's claim.
            if (ReleaseBinding()) _owner = null;
        }

        internal static void Unwatch(TabOwner o)
        {
            Watchers.Remove(o);
            RemoveHooksIfIdle();
        }

        /// <summary>One call so a close path cannot forget either half.</summary>
        internal static void Leave(TabOwner o) { Release(o); Unwatch(o); }

        /// <summary>Keep the hooks up for <paramref name="who"/> while it needs commit keys.</summary>
        internal static void WatchCommits(string who, bool on)
        {
            if (on)
            {
                CommitWatchers.Add(who);
                InstallHooks();
                return;
            }
            CommitWatchers.Remove(who);
            RemoveHooksIfIdle();
        }

        internal static void Shutdown()
        {
            // The binding is released even with no owner recorded.
            ReleaseBinding();
            _owner = null;
            Watchers.Clear();
            CommitWatchers.Clear();
            RemoveHooks();
        }

        private static Excel.Application App() => (Excel.Application)ExcelDnaUtil.Application;

        private static bool ReleaseBinding()
        {
            var done = true;
            // Shift+Tab is given back first. Its failure is remembered but does not stop the Tab
            // release.
            if (_shiftBound)
            {
                try { App().OnKey(ShiftTabKey, Type.Missing); _shiftBound = false; }
                catch (Exception ex) { done = false; Log.Info($"Tab arm: Shift+Tab could not be given back yet ({ex.GetType().Name}) - retried"); }
            }

            // Nothing is bound: the result only reflects the Shift+Tab release.
            if (!_bound) return done;

            // On a refusal the binding stays marked as standing, so a later release retries.
            try { App().OnKey(TabKey, Type.Missing); _bound = false; return done; }
            catch (Exception ex) { Log.Info($"Tab arm: Tab could not be given back yet ({ex.GetType().Name}) - retried"); return false; }
        }

        /// <summary>
        /// The high bit of GetKeyState means the key is down for the message being processed.
        /// </summary>
        private static bool Down(int vk) => (GetKeyState(vk) & 0x8000) != 0;

        /// <summary>
        /// The list covers both generic and left/right-specific Shift, Ctrl and Alt codes.
        /// </summary>
        private static bool Modifier(int vk) => vk is VK_SHIFT or VK_CONTROL or VK_MENU or 160 or 161 or 162 or 163 or 164 or 165;

        private static OfferInput Classify(int vk)
        {
            switch (vk)
            {
                case 27:
                    return OfferInput.Esc;
                case VK_TAB:
                case VK_RETURN:
                case 33: case 34: case 35: case 36:
                case 37: case 38: case 39: case 40:
                    return OfferInput.NavKey;
                default:
                    return OfferInput.Other;
            }
        }

        private static CommitKey ClassifyCommit(int vk, bool shift)
        {
            switch (vk)
            {
                case VK_RETURN:
                    return CommitKey.Enter;
                case VK_TAB:
                    return shift ? CommitKey.ShiftTab : CommitKey.Tab;
                case 33: case 34: case 35: case 36:
                case 37: case 38: case 39: case 40:
                    return CommitKey.Nav;
                case 27:
                    return CommitKey.Esc;
                default:
                    return CommitKey.Other;
            }
        }

        private static void Pressed(CommitKey k)
        {
            _commitKey = k;
            _commitTick = Environment.TickCount;
        }

        /// <summary>Undo and fill chords, stamped with the same tick as the press they came with.</summary>
        private static void NoteChord(int vk, bool shift)
        {
            var ctrl = Down(VK_CONTROL);
            var alt  = Down(VK_MENU);
            var c = BulkChord.None;
            // Ctrl with Y or Z is undo or redo, and Alt+Backspace is undo as well.
            if (ctrl && (vk == 89 || vk == 90)) c = BulkChord.Undo;
            else if (alt && !ctrl && vk == 8) c = BulkChord.Undo;
            else if (ctrl && (vk is 68 or 82 or 86)) c = BulkChord.Fill;
            else if (shift && !ctrl && vk == 45) c = BulkChord.Fill;
            _chord = c;
            _chordTick = _commitTick;
        }

        private static void InstallHooks()
        {
            if (!_key.On)
            {
                // Thread-local hooks are used, so only input to Excel's own thread is seen.
                if (!_key.Install(2 /* WH_KEYBOARD */, KeyProc, out var err))
                    Log.Info($"Tab arm: keyboard hook refused (win32 {err}) - other keys end it at the next selection change");
            }
            if (!_mouse.On)
            {
                if (!_mouse.Install(7 /* WH_MOUSE */, MouseProc, out var err))
                    Log.Info($"Tab arm: mouse hook refused (win32 {err})");
            }
        }

        private static void RemoveHooks() { _key.Remove(); _mouse.Remove(); }

        private static void RemoveHooksIfIdle()
        {
            // The hooks stay up while either popups or commit watchers need them.
            if (Watchers.Count == 0 && CommitWatchers.Count == 0) RemoveHooks();
        }

        /// <summary>Tell every watching popup that the user did something.</summary>
        private static void Input()
        {
            if (Watchers.Count == 0) return;
            // A snapshot is taken because OnInput may close a popup, and that calls Unwatch and
            // changes the list.
            foreach (var w in Watchers.ToArray())
            {
                // One popup's failure must not keep the others from hearing of the input.
                try { w.OnInput(true); }
                catch { }
            }
        }

        private static nint KeyProc(int code, nint wParam, nint lParam)
        {
            if (code == HC_ACTION)
            {
                try
                {
                    // Bit 31 of lParam is the transition state: 0 on keydown, 1 on keyup.
                    var down   = ((long)lParam & 0x80000000L) == 0;
                    // Bit 30 is the previous key state, so auto-repeat keydowns are not taken for
                    // fresh presses.
                    var repeat = ((long)lParam & 0x40000000L) != 0;
                    var vk = (int)wParam;

                    // A fresh Tab with no Ctrl or Alt; Shift is judged below.
                    var tab = vk == VK_TAB && !repeat && !Down(VK_CONTROL) && !Down(VK_MENU);

                    // A Tab queued before the owner took the key ran as Excel's own.
                    var age = 0;
                    var before = 0;
                    // Only a Tab the bound macro would actually catch can be stale. A Shift+Tab
                    // with no Shift+Tab binding already goes to Excel.
                    var stale = down && tab && _bound && _owner != null
                        && (!Down(VK_SHIFT) || _shiftBound)
                        && StaleTab(out age, out before);
                    // A plain Tab is the one the owner accepts with, so it is not reported as
                    // input. Reporting it would close the very popup the Tab is accepting.
                    var plainTab = tab && !Down(VK_SHIFT) && !stale;

                    // Lone modifiers are skipped so that pressing Ctrl or Shift ahead of a key
                    // does not overwrite the last commit or chord.
                    if (down && !Modifier(vk))
                    {
                        Pressed(ClassifyCommit(vk, Down(VK_SHIFT)));
                        // This must run after Pressed, because the chord copies the tick that
                        // Pressed just stamped.
                        NoteChord(vk, Down(VK_SHIFT));
                    }

                    // Shift is read here, at the keydown, because a handler asking later may find
                    // the key already released.
                    if (down && vk == VK_TAB && !repeat)
                    {
                        _tabShift = Down(VK_SHIFT);
                        _tabShiftTick = Environment.TickCount;
                    }

                    if (down && !plainTab && !Modifier(vk))
                    {
                        LastInput = Classify(vk);
                        Input();
                    }

                    // This runs after the stamps above, so the commit and Tab-shift records still
                    // show this press.
                    if (stale) HandBackStale(age, before);

                    if (down && plainTab)
                    {
                        var h = _owner;
                        OnceLog.Say("Tab arm",
                            h == null ? "Tab pressed, no owner armed (Excel's own Tab)" : $"Tab pressed, {h.Label} holds it (bound={_bound})",
                            true, "press-" + (h?.CommandId ?? "none"));
                    }
                }
                catch { }
            }
            // The chain is passed on always, even on a throw, so that other hooks and Excel still
            // see every key.
            return _key.Next(code, wParam, lParam);
        }

        private static nint MouseProc(int code, nint wParam, nint lParam)
        {
            if (code == HC_ACTION)
            {
                try
                {
                    var msg = (int)wParam;
                    switch (msg)
                    {
                        case 0x00A1: // WM_NCLBUTTONDOWN
                        case 0x00A3: // WM_NCLBUTTONDBLCLK
                        case 0x00A4: // WM_NCRBUTTONDOWN
                        case 0x0201: // WM_LBUTTONDOWN
                        case 0x0203: // WM_LBUTTONDBLCLK
                        case 0x0204: // WM_RBUTTONDOWN
                        case 0x0207: // WM_MBUTTONDOWN
                            Pressed(CommitKey.Mouse);
                            // lParam points at a MOUSEHOOKSTRUCT for these mouse messages. Only pt
                            // is read.
                            var h = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);
                            LastPress = (h.pt.X, h.pt.Y, Environment.TickCount);
                            break;
                    }
                    // Presses and wheel turns, client and non-client alike, count as input.
                    switch (msg)
                    {
                        case 0x00A1: case 0x00A3: case 0x00A4:
                        case 0x0201: case 0x0203: case 0x0204: case 0x0207:
                        case 0x020A: case 0x020E:
                            // Only double-clicks count as selecting. A single press or a wheel
                            // turn is other mouse input.
                            LastInput = msg is 0x00A3 or 0x0203 ? OfferInput.MouseSelect : OfferInput.MouseOther;
                            Input();
                            break;
                    }
                }
                catch { }
            }
            return _mouse.Next(code, wParam, lParam);
        }

        /// <summary>Whether the Tab being handled was pressed before the current claim,
        /// within the last ten seconds.</summary>
        private static bool StaleTab(out int ageMs, out int beforeMs)
        {
            var sent = GetMessageTime();
            ageMs = Environment.TickCount - sent;
            // Positive when the keydown was posted before the claim; for example, a claim at tick
            // 5000 and a message time of 4800 gives 200 ms before.
            beforeMs = _claimTick - sent;
            // Message times older than ten seconds, or later than now, are taken as unrelated or
            // as tick wraparound rather than as a queued Tab.
            return beforeMs > 0 && ageMs >= 0 && ageMs < 10000;
        }

        /// <summary>Let a stale Tab through as Excel's own, then take the key back once
        /// Excel is ready for macros again.</summary>
        private static void HandBackStale(int ageMs, int beforeMs)
        {
            var o = _owner;
            // Remember whether Shift+Tab was held before ReleaseBinding clears _shiftBound, so the
            // later re-claim asks for Shift+Tab again.
            var shift = _shiftBound;
            // With no owner, or with Excel refusing the release, the binding stays as it is and
            // this Tab goes on to the bound macro.
            if (o == null || !ReleaseBinding()) return;

            Log.Info($"Tab arm: a Tab queued {beforeMs} ms before {o.Label} took Tab (pressed {ageMs} ms ago) ran as Excel's own Tab - the offer was not on screen yet");
            try
            {
                // OnKey can only be called from a macro context, so the re-claim is queued rather
                // than run inside the hook.
                ExcelAsyncUtil.QueueAsMacro(() => Rebind(o, shift));
            }
            catch (Exception ex)
            {
                Log.Info($"Tab arm: Tab could not be taken back for {o.Label} after a stale Tab ({ex.GetType().Name}) - Excel keeps it");
            }
        }

        private static void Rebind(TabOwner o, bool shift)
        {
            // By the time the queued call runs, the popup may have closed or been displaced, or
            // something else may have bound Tab again; then there is nothing to take back.
            if (!ReferenceEquals(_owner, o) || _bound) return;
            try { Claim(o, shift); }
            catch (Exception ex) { Log.Info($"Tab arm: re-taking Tab for {o.Label} failed ({ex.GetType().Name})"); }
        }

        private struct MOUSEHOOKSTRUCT
        {
            public POINT pt;
            public nint hwnd;
            public uint wHitTestCode;
            public nint dwExtraInfo;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
