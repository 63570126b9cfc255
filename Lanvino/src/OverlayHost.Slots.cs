/*
 * Keeps a set of named overlay slots for each Excel grid window, draws scenes into them and
 * commits them to a composition layer, and also holds the diagnostics and bookkeeping around that
 * work. Show builds a scene list and hands it on: the requested scene first, then its
 * behind-slots, then every other visible slot as Keep. PresentHeld binds the grid's View through
 * Ensure, retires pictures, renders each scene with RenderSlot, hides slots the list leaves out,
 * and ends with Restack. Views maps each grid handle to a View holding Slots, Scenes, Prints and
 * Sprites, and _activeGrid decides whether Restack shows or hides a layer. Run dispatches hidden
 * worksheet diagnostics, and rate-limited logging and per-session tallies record what each settle
 * produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;
using Native = Lanvino.OverlayGeometry.Native;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        // Bind the grid's view, retire the pictures being replaced, render every scene
        // into its slot, hide the slots no scene names, then restack - under
        // DCompLayer.Gate when held. A settle that can no longer present hides everything.
        private static string PresentHeld(IntPtr grid, OverlayRect client, bool animate, IReadOnlyList<(string, int, OverlayScene)> scenes, bool held, List<Action> retired, List<(string, string)> failed)
        {
            // known and epoch are read before Ensure, so BindNew marks a view this call created
            // and BindDevice marks a device change during binding. A negative Bind is treated as 0
            // before the elapsed time is added, so bind time adds up over repeated calls.
            long bindAt = System.Diagnostics.Stopwatch.GetTimestamp();
            bool known = Views.ContainsKey(grid);
            int epoch = DCompLayer.DeviceEpoch;
            bool bound = Ensure(grid, out var view, out var error);
            var times = TraceFollow.Times;
            times.Bind = Math.Max(0d, times.Bind) + TraceFollow.MsSince(bindAt);
            times.BindNew |= !known;
            times.BindDevice |= epoch != DCompLayer.DeviceEpoch;
            if (!bound) return error;
            // Set before Restack runs, because Restack shows a layer only when its view's grid
            // equals _activeGrid.
            _activeGrid = grid;
            bool shown = !view.Layer.Hidden;
            // Pictures are retired only for slots about to be redrawn, so Keep, null and empty
            // scenes are skipped. When not held, only slots that are visible in a shown layer
            // retire theirs.
            if (held || shown)
            {
                foreach (var (name, _, scene) in scenes)
                    if (scene != Keep && scene != null && !scene.IsEmpty && view.Slots.TryGetValue(name, out var slot) && (held || slot.Visible))
                        slot.RetirePictures(retired, held);
            }
            foreach (var (name, z, scene) in scenes)
            {
                // A Keep slot becomes visible again only if it has a previous drawing (Last is not
                // empty), so a Keep naming a slot that never drew stays hidden.
                if (scene == Keep)
                {
                    if (view.Slots.TryGetValue(name, out var kept)) kept.Visible = kept.Last.Length > 0;
                }
                else if (scene == null || scene.IsEmpty)
                {
                    // A null or empty scene hides its slot but keeps it in Slots, so a later scene
                    // can reuse it without creating it again.
                    if (view.Slots.TryGetValue(name, out var emptied)) emptied.Visible = false;
                }
                else
                {
                    long drawAt = System.Diagnostics.Stopwatch.GetTimestamp();
                    string err = RenderSlot(view, name, z, scene, client, animate);
                    // Records the slot's Last, or "" when the slot could not be created and so is
                    // not in Slots.
                    TraceFollow.Times.Slot(name, TraceFollow.MsSince(drawAt), view.Slots.TryGetValue(name, out var drawn) ? drawn.Last : "");
                    if (err.Length != 0)
                    {
                        // A device or target failure returns at once: later scenes are not
                        // rendered and no restack happens. Any other error hides only this slot,
                        // is added to failed, and the loop goes on.
                        if (DeviceOrTargetFailed(err)) return err;
                        if (view.Slots.TryGetValue(name, out var refused)) refused.Visible = false;
                        failed.Add((name, err));
                    }
                }
            }
            // A slot whose name is in none of the scene tuples is hidden. This is a linear search
            // of scenes for each slot.
            foreach (var slot in view.Slots.Values)
                if (!scenes.Any(x => x.Item1 == slot.Name)) slot.Visible = false;
            var presenting = _presenting;
            // When the current presentation can no longer present, everything is hidden and "" is
            // returned, so no restack or commit follows.
            if (presenting != null && !TraceFollow.CanPresent(presenting)) { HideAll(); return ""; }
            long commitAt = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                // Unheld presents restack without the gate. Held ones take DCompLayer.Gate and end
                // the mirror before restacking. The finally records Commit time on both paths, and
                // also when an exception is thrown.
                if (!held) return Restack(view);
                lock (DCompLayer.Gate)
                {
                    MirrorEndQuiet("the settle redraws the lines");
                    return Restack(view);
                }
            }
            finally { TraceFollow.Times.Commit = TraceFollow.MsSince(commitAt); }
        }

        /// <summary>
        /// When the frame is not current, its reason string is returned and nothing is drawn.
        /// </summary>
        internal static string Show(string name, int z, OverlayScene scene)
        {
            string why;
            if (!FrameCurrent(out why)) return why;
            var f = Frame;
            var scenes = new List<(string, int, OverlayScene)> { (name, z, scene) };
            AddBehind(scenes, name, z, scene);
            // Everything else visible, under its slot name and z; this name's own
            // behind-slots come from AddBehind only.
            var bs = name + "|behind";
            // For name "trace", slots such as "trace|behind2" are skipped here because AddBehind
            // already added entries for them. VisibleOthers is fully enumerated before Present
            // runs, so it reflects visibility as it stood before this present.
            foreach (var o in VisibleOthers(f.Grid, name))
                if (!o.Item1.StartsWith(bs, StringComparison.Ordinal)) scenes.Add(o);
            return Present(f.Grid, f.Client, OverlayContext.Sys.AnimationsOn(), scenes);
        }

        /// <summary>
        /// For example, BehindSlot("trace", 2) gives "trace|behind2".
        /// </summary>
        private static string BehindSlot(string name, int axes) { return name + "|behind" + axes; }

        // One slot per behind axis the scene carries; Keep keeps all three.
        private static void AddBehind(List<(string, int, OverlayScene)> scenes, string name, int z, OverlayScene scene)
        {
            // A non-null Behind map adds one entry for each key, all at the parent's z. A Keep
            // scene with no Behind map keeps axes 1 to 3. A null scene or a scene without Behind
            // adds nothing.
            var behind = scene?.Behind;
            if (behind != null)
                foreach (var kv in behind) scenes.Add((BehindSlot(name, kv.Key), z, kv.Value));
            else if (scene == Keep)
                foreach (var axes in new[] { 1, 2, 3 }) scenes.Add((BehindSlot(name, axes), z, Keep));
        }

        [ExcelFunction(Name = "LanvinoOverlay", IsHidden = true, Description = "Trace overlay diagnostics: status|probe|show|hide|anchor|rounding|test|place|lens")]
        public static string Run(string op, string arg)
        {
            // op is trimmed and lower-cased and a null op becomes "", so " Status " reaches
            // Status(). Any exception is logged and returned as an "error: " string instead of
            // being thrown to Excel.
            try
            {
                switch ((op ?? "").Trim().ToLowerInvariant())
                {
                    case "status":   return Status();
                    case "losedevice": return LoseDevice();
                    case "probe":    return SetProbe(arg);
                    case "show":     return ShowOp(arg);
                    case "hide":     return HideOp();
                    case "anchor":   return SetAnchor(arg);
                    case "rounding": return SetRounding(arg);
                    case "test":     return SetTest(arg);
                    case "place":    return PlaceOp(arg);
                    case "snap":     return SetSnap(arg);
                    case "rowreads": return RowReadsOp(arg);
                    case "tablepx":  return TablePxOp(arg);
                    case "peekstrip": return PeekStripOp(arg);
                    case "witness":  return WitnessOp();
                    case "hitedges": return HitEdgesOp(arg);
                    default:         return "error: unknown op (status|probe|show|hide|anchor|rounding|test|place|lens)";
                }
            }
            catch (Exception ex) { Log.Error("Overlay " + op + " failed", ex); return "error: " + ex.Message; }
        }

        private static string SetProbe(string arg)
        {
            // Any arg other than "off", ignoring case and surrounding space, turns probe on; that
            // includes null and "". Turning it off hides every view.
            _probe = !(arg ?? "").Trim().Equals("off", StringComparison.OrdinalIgnoreCase);
            if (!_probe) HideAll();
            return "probe=" + (_probe ? "on" : "off") + " (in memory only)";
        }

        private static string SetAnchor(string arg)
        {
            // An arg that starts with "cache", ignoring case, selects Cache; anything else, null
            // included, selects PaneMap.
            OverlayGeometry.FrozenAnchor = (arg ?? "").Trim().StartsWith("cache", StringComparison.OrdinalIgnoreCase)
                ? OverlayGeometry.AnchorMode.Cache : OverlayGeometry.AnchorMode.PaneMap;
            return $"anchor={OverlayGeometry.FrozenAnchor} (in memory only)";
        }

        private static string SetRounding(string arg)
        {
            var a = (arg ?? "").Trim().ToLowerInvariant();
            // "edge…" selects PerEdge and "lin…" selects Linear; anything else, including "",
            // falls back to Accumulate.
            OverlayGeometry.EdgeRounding = a.StartsWith("edge") ? OverlayGeometry.Rounding.PerEdge
                                         : a.StartsWith("lin")  ? OverlayGeometry.Rounding.Linear
                                         : OverlayGeometry.Rounding.Accumulate;
            return $"rounding={OverlayGeometry.EdgeRounding} (in memory only)";
        }

        private static string SetSnap(string arg)
        {
            // Same on/off rule as probe: only "off" turns snapping off.
            OverlayGeometry.Snap = !(arg ?? "").Trim().Equals("off", StringComparison.OrdinalIgnoreCase);
            return $"snap={OverlayGeometry.Snap} (in memory only)";
        }

        private static string SetTest(string arg)
        {
            // Turning it on creates a new KitTestView each time. Turning it off removes the
            // "kit-test" slot from every view that has one.
            bool on = !(arg ?? "").Trim().Equals("off", StringComparison.OrdinalIgnoreCase);
            _test = on ? new KitTestView() : null;
            if (!on) foreach (var v in Views.Values) if (v.Slots.ContainsKey("kit-test")) DropSlot(v, "kit-test");
            return "test=" + (on ? "on" : "off") + " (in memory only; draws while Trace Lines is on)";
        }

        private static string HideOp()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // n is the number of views before HideAll, not the number that were actually visible.
            int n = Views.Count;
            HideAll();
            return $"hid {n} view(s) in {sw.Elapsed.TotalMilliseconds:F3} ms";
        }

        // The cursor position relative to the active grid's frame, read per-monitor DPI aware.
        internal static bool CursorInGrid(out System.Drawing.PointF p)
        {
            // p stays default whenever false is returned, including when there is no frame.
            p = default(System.Drawing.PointF);
            var f = Frame;
            if (f == null) return false;
            // The thread's DPI context is switched before the cursor is read and restored in the
            // finally, also when GetCursorPos fails.
            var dpi = OverlayGeometry.Native.SetThreadDpiPmV2();
            try
            {
                if (!Native.GetCursorPos(out var pt)) return false;
                // With the cursor at (500, 300) and the frame at ScreenX 100, ScreenY 50, p is
                // (400, 250).
                p = new System.Drawing.PointF((float)(pt.X - f.ScreenX), (float)(pt.Y - f.ScreenY));
                return true;
            }
            finally { OverlayGeometry.Native.RestoreThreadDpi(dpi); }
        }

        // The view's other visible slots as (name, z, Keep). Unknown grid = empty.
        private static IEnumerable<(string, int, OverlayScene)> VisibleOthers(IntPtr grid, string except)
        {
            // The query is lazy over v.Slots.Values, so callers must enumerate it before changing
            // that view's slots.
            if (!Views.TryGetValue(grid, out var v)) return Enumerable.Empty<(string, int, OverlayScene)>();
            return v.Slots.Values.Where(s => s.Visible && s.Name != except)
                                 .Select(s => (s.Name, s.Z, Keep));
        }

        private static void DisposeViews()
        {
            // The mirror is shut down before the views are disposed. A failed dispose is swallowed
            // so the other views still dispose, and only the first 20 failures are logged.
            MirrorShutdown();
            foreach (var v in Views.Values)
                try { v.Dispose(); } catch (Exception ex) { if (_logged++ < 20) Log.Error("Overlay view dispose failed", ex); }
            Views.Clear();
            Scrollbars.Clear();
        }

        // Views and scrollbar watches are released once their window is gone.
        internal static void SweepDeadWindows()
        {
            if (_shutDown) return;		// the host is going away; don't reach the Win32 shims mid-unwind
            // Keys are copied with ToList before removal, because a dictionary cannot be changed
            // while it is enumerated.
            foreach (var h in Scrollbars.Keys.Where(h => !Native.IsWindow(h)).ToList()) Scrollbars.Remove(h);
            foreach (var grid in Views.Keys.Where(h => !Native.IsWindow(h)).ToList())
            {
                // A failed dispose is ignored so the view is still removed, its geometry
                // forgotten, and the frame dropped if it pointed at this grid.
                try { Views[grid].Dispose(); } catch { }
                Views.Remove(grid);
                OverlayGeometry.Forget(grid);
                if (Frame?.Grid == grid) Drop();
            }
            // Once no view remains, the mirror is shut down as well.
            if (Views.Count == 0) MirrorShutdown();
        }

        /// <summary>
        /// b starts false and the Impl member overwrites it with the mirror's answer.
        /// </summary>
        internal static bool MirrorEngaged { get { bool b = false; MirrorEngagedImpl(ref b); return b; } }
        internal static bool MirrorCarries(string slot) { bool b = false; MirrorCarriesImpl(slot, ref b); return b; }
        private static void MirrorDropSlot(string slot) { OverlayHost.Mirror.DropSlot(slot); }

        // Each mirror-touching entry point reaches the Mirror type through its own Impl member.
        private static void MirrorEngagedImpl(ref bool engaged) { engaged = OverlayHost.Mirror.Engaged; }
        private static void MirrorCarriesImpl(string slot, ref bool carried) { carried = OverlayHost.Mirror.Carries(slot); }

        private static bool Grid(out IntPtr grid, out IntPtr desk, out IntPtr xlmain, out string error)
        {
            // All outputs are zeroed first, so every failed return leaves IntPtr.Zero handles and
            // a reason in error.
            grid = desk = xlmain = IntPtr.Zero; error = "";
            try
            {
                var window = ((Excel.Application)ExcelDnaUtil.Application).ActiveWindow;
                if (window == null) { error = "no active workbook window (Protected View, or none open)"; return false; }
                // Hwnd is unboxed as a double and converted through long to build the handle.
                xlmain = new IntPtr((long)(double)window.Hwnd);
            }
            catch (Exception ex) { error = "no active Excel window: " + ex.Message; return false; }
            // Walks XLMAIN, then its first XLDESK child, then that child's first EXCEL7 child; a
            // missing level stops with a message naming it.
            desk = Native.FindWindowEx(xlmain, IntPtr.Zero, "XLDESK", null);
            if (desk == IntPtr.Zero) { error = "XLDESK not found under XLMAIN"; return false; }
            grid = Native.FindWindowEx(desk, IntPtr.Zero, "EXCEL7", null);
            if (grid == IntPtr.Zero) { error = "EXCEL7 not found under XLDESK"; return false; }
            return true;
        }

        // Render the slot's scene, creating the slot on first use; a drawn slot keeps
        // its scene and print.
        private static string RenderSlot(View view, string name, int z, OverlayScene scene, OverlayRect client, bool animate)
        {
            // On first use the slot is created and registered. If creation fails, its message is
            // returned and nothing is added to Slots.
            if (!view.Slots.TryGetValue(name, out var slot))
            {
                slot = OverlaySlot.Create(name, z, out var created);
                if (slot == null) return created;
                view.Slots[name] = slot;
            }
            slot.Z = z;			// restack order can change while the slot lives
            view.Prints.Remove(name);	// the scene is being rebuilt: the print follows the draw
            // Unused sprites are trimmed before rendering, so the render sees the reduced cache.
            TrimSprites(view);
            string err = slot.Render(scene, client, animate, view.Sprites);
            // Visibility follows the render result. On failure the print is already gone, so
            // StillShowing will not treat this slot as current even if Scenes still holds an older
            // scene.
            slot.Visible = err.Length == 0;
            if (slot.Visible) { view.Scenes[name] = scene; view.Prints[name] = PrintOf(scene, client, animate, z); }
            return err;
        }

        private static void TrimSprites(View view)
        {
            // Trimming happens only above the MaxRateKeys cap, and only while the layer is hidden
            // and the mirror is not engaged.
            if (view.Sprites.Count <= MaxRateKeys) return;
            if (MirrorEngaged || !view.Layer.Hidden) return;
            var keep = new HashSet<object>();
            // Every slot adds the sprites it uses to keep; Trim drops the rest and returns how
            // many went.
            foreach (var s in view.Slots.Values) s.SpritesInUse(keep);
            int gone = view.Sprites.Trim(keep);
            if (gone > 0) LogRated("sprites-trim", k => $"Overlay: let go of {gone} least recently used dot/dash sprites (cap {MaxRateKeys}; #{k})");
        }

        // True when every non-empty scene is already on screen with the same print
        // and no other slot is visible.
        private static bool StillShowing(IntPtr grid, OverlayRect client, bool animate, IReadOnlyList<(string, int, OverlayScene)> scenes)
        {
            try
            {
                // Recovery, probe mode, an unknown grid or a hidden layer all return false, which
                // forces a full present.
                if (_recover || _probe || !Views.TryGetValue(grid, out var view) || view.Layer.Hidden) return false;
                var wanted = new HashSet<string>(StringComparer.Ordinal);
                foreach (var (name, z, scene) in scenes)
                {
                    if (scene == Keep) return false;	// "Keep" retains the prior overlay: not a terminal answer
                    if (scene == null || scene.IsEmpty) continue;
                    if (!view.Slots.TryGetValue(name, out var slot) || !slot.Visible) return false;
                    if (!view.Prints.TryGetValue(name, out var print) || !view.Scenes.ContainsKey(name)) return false;
                    // The print includes the client rect and z, so a moved grid or a changed z
                    // makes the slot count as stale even when the scene itself is unchanged.
                    if (!string.Equals(print, PrintOf(scene, client, animate, z), StringComparison.Ordinal)) return false;
                    wanted.Add(name);
                }
                if (wanted.Count == 0) return false;	// nothing this request put on screen
                // An extra visible slot that this request does not name also returns false, so
                // that slot gets hidden by a full present.
                return view.Slots.Values.Where(s => s.Visible).All(s => wanted.Contains(s.Name));
            }
            catch { return false; }
        }

        // The render inputs (client, animate, z) plus the scene's structural print.
        private static string PrintOf(OverlayScene scene, OverlayRect client, bool animate, int z)
        {
            // For client (0, 0, 800, 600), animate on and z 5, this yields "0,0,800,600|1|5|"
            // followed by the scene print.
            return $"{client.L},{client.T},{client.R},{client.B}|{(animate ? 1 : 0)}|{z}|{ScenePrint.Of(scene)}";
        }

        // Restack: order the visible slots by z (ties by name), hand their visuals to the
        // layer in that order, then show it on the active grid or hide it; an empty stack
        // still commits.
        private static string Restack(View view)
        {
            // Ties on Z are broken by ordinal name, so the same slots always stack in the same
            // order.
            var visible = view.Slots.Values.Where(s => s.Visible).OrderBy(s => s.Z).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();
            int hr = view.Layer.SetChildren(visible.Select(s => s.Container).ToList());
            if (hr != 0) return $"restacking 0x{hr:X8}{DCompLayer.Explain(hr)}";
            // The layer is shown only when something is visible and this view belongs to the
            // active grid; otherwise it is hidden.
            hr = visible.Count > 0 && (IntPtr)view.Grid == _activeGrid ? view.Layer.Show() : view.Layer.Hide();
            // Commit is called only after a successful change on an empty stack.
            if (hr == 0 && visible.Count == 0) hr = DCompLayer.Commit();
            return hr == 0 ? "" : $"composition 0x{hr:X8}{DCompLayer.Explain(hr)}";
        }

        // Hide a slot and its behind-slots in every view.
        internal static void Hide(string name)
        {
            // The three behind-slots are hidden before the named slot itself.
            foreach (var axes in new[] { 1, 2, 3 }) HideOne(BehindSlot(name, axes));
            HideOne(name);
        }

        private static void HideOne(string name)
        {
            // The mirror drops the slot even if no view holds it.
            MirrorDropSlot(name);
            foreach (var view in Views.Values)
                if (view.Slots.TryGetValue(name, out var s) && s.Visible)
                { s.Visible = false; try { Restack(view); } catch { _recover = true; } }
        }

        private static void DropSlot(View view, string name)
        {
            // An unknown name does nothing.
            if (!view.Slots.TryGetValue(name, out var slot)) return;
            MirrorDropSlot(name);
            // The slot is hidden and restacked before it is disposed, so the layer no longer lists
            // its container. It is then removed from Slots, Scenes and Prints.
            slot.Visible = false;
            Restack(view);
            try { slot.Dispose(); } catch { }
            view.Slots.Remove(name);
            view.Scenes.Remove(name);
            view.Prints.Remove(name);
        }

        // Hide everything, tally the reason, log it rate-limited and, when asked, say it
        // on the status line.
        private static void Abstain(string why, bool statusLine, string sheet = "", Func<string> detail = null, string kind = "")
        {
            // Everything is hidden first. Count tallies the reason, and the log key combines why,
            // sheet and kind so each combination is rate-limited on its own.
            HideAll();
            TraceFollow.Times.Outcome = "abstained";
            int n = Count(why);
            // detail is called only when the line is actually logged. If it throws, only the
            // exception's type name is shown.
            LogRated("abstain|" + why + "|" + sheet + "|" + kind, k =>
            {
                string more = "";
                if (detail != null)
                {
                    try { more = " | " + detail(); }
                    catch (Exception ex) { more = " | detail unreadable (" + ex.GetType().Name + ")"; }
                }
                string on = sheet.Length > 0 ? " on '" + sheet + "'" : "";
                return $"Overlay: nothing placed - {why} (#{k}{on}, {n} this session){more}";
            });
            if (statusLine) TraceFollow.Say("cymelor: " + OnLabels() + " nothing here - " + why, false, TraceFollow.Part.Reason);
        }

        private static string OnLabels()
        {
            // With two ways on this gives "A, B show", with one "A shows", and with none "the
            // trace overlay shows".
            var on = Ways.Where(TraceFollow.IsOn).Select(TraceFollow.LabelOf).ToList();
            if (on.Count == 0) return "the trace overlay shows";
            return string.Join(", ", on) + (on.Count == 1 ? " shows" : " show");
        }

        // Per-way tallies of what a settle produced; a way that stays on yet produces
        // neither a drawing nor a reason is warned about once per sheet.
        private static void Outcome(string way, string sheet, bool abstained, bool drew, OverlayScene scene)
        {
            try
            {
                // Quiet counts runs of settles per way and sheet that neither drew nor abstained;
                // a drawing or an abstention resets the run.
                string key = way + "|" + sheet;
                if (drew)
                {
                    Drew[way] = Drew.TryGetValue(way, out var d) ? d + 1 : 1;
                    Quiet.Remove(key);
                    LogRated("drew|" + way + "|" + sheet, k => $"Overlay view {way}: drew {SceneSummary(scene)} on '{sheet}' (#{k})");
                }
                else if (abstained)
                {
                    Quiet.Remove(key);
                }
                else
                {
                    int n = Quiet.TryGetValue(key, out var q) ? q + 1 : 1;
                    Quiet[key] = n;
                    // The warning comes at the third quiet settle in a row. QuietWarned.Add is
                    // false for a key already added, so each key warns once.
                    if (n >= 3 && QuietWarned.Add(key))
                        Log.Warn($"Overlay: {way} on but produced nothing and gave no reason on '{sheet}' ({n} settles)");
                }
            }
            catch { }
        }

        /// <summary>
        /// A null scene gives "nothing". Item types are grouped by class name with "Item" removed
        /// and sorted by count, so three LineItem and one DotItem give "3 Line, 1 Dot".
        /// </summary>
        private static string SceneSummary(OverlayScene s)
        {
            if (s == null) return "nothing";
            return string.Join(", ", s.Items.GroupBy(i => i.GetType().Name.Replace("Item", ""))
                                            .OrderByDescending(g => g.Count())
                                            .Select(g => $"{g.Count()} {g.Key}"));
        }

        // Rate-limited logging: a key logs the first time and then every RateEvery-th
        // time with its occurrence count; at most MaxRateKeys distinct keys exist, the
        // rest share one bucket.
        internal static void LogRated(string key, Func<int, string> line)
        {
            try
            {
                key = RateShape.Replace(key, "#");	// numbers vary per take; fold them into one bucket
                int n;
                lock (Rated)
                {
                    // Once the cap is reached, every new key shares the "(other)" bucket. The lock
                    // covers only the counter; line(n) runs outside it and gets the count as its
                    // #k.
                    if (!Rated.ContainsKey(key) && Rated.Count >= MaxRateKeys) key = "(other)";
                    n = Rated.TryGetValue(key, out var prev) ? prev + 1 : 1;
                    Rated[key] = n;
                }
                if (n == 1 || n % RateEvery == 0) Log.Info(line(n));
            }
            catch { }
        }

        // Count an exception caught in one of our hook handlers and remember its type.
        internal static void HookFault(HookSite site, Exception ex)
        {
            // The counter is incremented atomically, and the stored type is whatever was written
            // last. Any exception, such as a site outside the arrays, is swallowed.
            try { int i = (int)site; Interlocked.Increment(ref _hookFaults[i]); _hookFaultType[i] = ex.GetType().Name; }
            catch { }
        }

        // A once-a-minute log line for new hook faults, and a session-end summary.
        private static void DumpHookFaults(bool periodic)
        {
            try
            {
                if (periodic)
                {
                    var now = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Periodic dumps run at most once per 60 seconds of Stopwatch ticks; the first
                    // call, with _hookDumpAt still 0, always runs.
                    if (_hookDumpAt != 0 && now - _hookDumpAt < 60L * System.Diagnostics.Stopwatch.Frequency) return;
                    _hookDumpAt = now;
                }
                var parts = new List<string>();
                for (int i = 0; i < HookSiteNames.Length; i++)
                {
                    int n = Volatile.Read(ref _hookFaults[i]);
                    if (n == 0) continue;
                    parts.Add($"{HookSiteNames[i]} {n} (last {_hookFaultType[i] ?? "?"})");
                    if (periodic && n > _hookFaultsLogged[i])	// new since the last dump
                    {
                        // With 7 faults now and 4 logged before, fresh is 3 and the logged mark
                        // moves to 7.
                        int fresh = n - _hookFaultsLogged[i];
                        _hookFaultsLogged[i] = n;
                        var name = HookSiteNames[i];
                        var type = _hookFaultType[i] ?? "?";
                        LogRated("hook-fault|" + name, k => $"Overlay: the {name} caught {fresh} exception(s) in the last minute (last {type}; {n} this session) - passed on to Excel untouched (#{k})");
                    }
                }
                // The session-end summary lists every site with faults and leaves the logged marks
                // as they are.
                if (!periodic && parts.Count > 0)
                    Log.Info("Overlay: hook exceptions caught this session (each passed on to Excel untouched): " + string.Join("; ", parts));
            }
            catch { }
        }

        private static void DumpAbstentions(string when)
        {
            try
            {
                // When there is nothing to report, it returns before clearing anything.
                if (Abstentions.Count == 0 && Superseded == 0 && Drew.Count == 0) return;
                int drew = Drew.Values.Sum(), abst = Abstentions.Values.Sum();
                Log.Info($"Overlay: this session ({when}): drew {drew}" +
                    (Drew.Count > 0 ? " (" + string.Join(", ", Drew.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")) + ")" : "") +
                    $", abstained {abst}" +
                    (Abstentions.Count > 0 ? " (" + string.Join(" ; ", Abstentions.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value}x {kv.Key}")) + ")" : "") +
                    $", superseded {Superseded}");
                // Logging resets the tallies, the quiet runs and the superseded count, so the next
                // summary covers only what follows.
                Abstentions.Clear(); Drew.Clear(); Quiet.Clear(); Superseded = 0;
                lock (Rated) Rated.Clear();		// the rate limiter is per session, like the tallies
            }
            catch { }
        }
        private static int Count(string why)
        {
            // After MaxReasons distinct reasons, each new reason is pooled under OtherReasons. The
            // running count is returned for the log line.
            if (!Abstentions.ContainsKey(why) && Abstentions.Count >= MaxReasons) why = OtherReasons;
            int n = Abstentions.TryGetValue(why, out var prev) ? prev + 1 : 1;
            Abstentions[why] = n;
            return n;
        }

        // Whole-device recovery: release every view and the shared device; the next
        // draw rebuilds from scratch.
        private static void Recover()
        {
            // _recover is cleared first, and the view count is taken before disposal so the log
            // line can report it. Views are disposed before the shared device is released.
            _recover = false;
            int n = Views.Count;
            DisposeViews();
            DCompLayer.ReleaseDevice();
            Log.Info($"Overlay: composition device lost or a view failed - released {n} view(s) and the device; rebuilt on the next draw");
        }

        // Bind the view for a grid, creating and registering it on first contact.
        private static bool Ensure(IntPtr grid, out View view, out string error)
        {
            error = "";
            // An existing view is returned as it is. Otherwise the layer is bound, and on failure
            // the error is logged and returned while view stays null.
            if (Views.TryGetValue(grid, out view)) return true;
            var layer = DCompLayer.Bind(grid, out var bindError);
            if (layer == null) { Log.Error("Overlay could not bind EXCEL7's topmost layer: " + bindError, null); error = bindError; return false; }
            // The new view gets its own GridWatch and is registered, so later calls for this grid
            // reuse it.
            view = new View { Layer = layer, Grid = grid, Watch = new GridWatch(grid) };
            Views[grid] = view;
            return true;
        }
    }
}
