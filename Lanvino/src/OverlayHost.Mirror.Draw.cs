/*
 * Draws the scroll mirror and builds the visual trees it shows. Draw copies the newest captured
 * frame into the mirror surface through DrawWhole, updates the engagement's offsets and counters,
 * then calls PlaceLines so each pane's clip and offset change in the same commit. BuildCopies
 * builds one Holder → Mover tree per pane, holding copies of every visible slot, and FillPane,
 * NewBody and AddDot fill those trees. The ZeroLag methods decide whether a separate live tree can
 * run for the engage, build it, and tear it down. DropSlot removes one slot's pieces from all of
 * these trees under DCompLayer.Gate, and these methods share state through _eng, Groups,
 * CarriedSlots, _livePV, _liveWhy and _copyInterp.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino {
    public static partial class OverlayHost {
      static partial class Mirror {
        /// <summary>
        /// On a failed copy this returns before eng.Sx/Sy/Sh change, so the next frame is still
        /// compared against the last frame that was actually placed.
        /// </summary>
        static void Draw(Engagement eng, EtwResult r, long qpc, string source, string note = "",
            double fy = double.NaN, double fx = double.NaN, double recordH = double.NaN) {
          Arming a = eng.Arm;
          // A nonzero result includes -1, which means no frame has been captured yet.
          int hr = DrawWhole(a);
          if (hr != 0) {
              _drawFailed++;
              Rate("draw|" + hr.ToString("X8", CultureInfo.InvariantCulture), "Scroll mirror: a frame could not be copied into the mirror's surface (0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + DCompLayer.Explain(hr) + ") - not drawn; the screen keeps the last placed frame");
              NotDrawn(eng, r, qpc, "the copy into the mirror's surface failed", "0x" + hr.ToString("X8", CultureInfo.InvariantCulture) + "; " + note, "copy-failed", fy, fx);
              return;
          }
          EngageDrawn(eng, source, fy, fx, r.Handle);
          EngageStats s = eng.Stats;
          // This must run before eng.Sx, eng.Sy and eng.Sh are overwritten below; otherwise it
          // would always be false. The tolerance is 0.001 px on each of the three offsets.
          bool moved = Math.Abs(r.Sx - eng.Sx) > 0.001 || Math.Abs(r.Sy - eng.Sy) > 0.001 || Math.Abs(r.Hx - eng.Sh) > 0.001;
          // A frame drawn with a header shift is counted by the shift's width
          if (Math.Abs(r.Hx) > 0.5) {
            s.WidthDrawn++;
            // The key is the signed shift to one decimal, so Hx 12.34 counts under "+12.3" and Hx
            // -3 under "-3".
            Bump(EWidthShifts, r.Hx.ToString("+0.#;-0.#", CultureInfo.InvariantCulture));
            note += "; header " + r.Hx.ToString("+0.#;-0.#", CultureInfo.InvariantCulture) + " px";
          }
          // The record may say another width than the one this frame is drawn at
          if (!double.IsNaN(recordH) && Math.Abs(recordH - r.Hx) > 0.5) {
            s.WidthNotOwn++;
            // The third format section prints a zero record width as "0", so a frame at Hx 4 whose
            // record says 0 gets " (its record's width says 0)".
            note += " (its record's width says " + recordH.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture) + ")";
          }
          // Only the first frame whose shift differs by more than half a pixel from the placed
          // shift sets ShiftQpc; once it is nonzero, it is kept.
          if (Math.Abs(r.Hx - eng.Sh) > 0.5 && s.ShiftQpc == 0) s.ShiftQpc = qpc;
          eng.Sx = r.Sx; eng.Sy = r.Sy; eng.Sh = r.Hx;
          eng.RefFreshY = eng.RefFreshX = false;
          // Place before the commit, so the new contents and their position land in the same commit.
          PlaceLines(a, Shown.All, eng.Sx, eng.Sy, eng.Sh);
          _placed++;
          if (r.Fate == EtwFate.Held) _etwHeld++;
          int hc = MirrorGpu.DCommit(DCompLayer.RawDevice);
          // This timestamp is taken after the commit and is used both as the change time and as
          // the trace time.
          long qc = Stopwatch.GetTimestamp();
          // This is true only when the commit of this frame succeeded.
          eng.LastPlacedByRecord = hc == 0;
          eng.PlacedHandle = r.Handle; eng.PlacedEtwQpc = r.EtwQpc;
          // A record on another grid or handle replaces the one the engage was carried on.
          GridLayer og = _rec;
          // The current record layer is kept only when it exists and matches both the grid and the
          // result's handle.
          if (og == null || og.Grid != a.Grid || og.Handle != r.Handle)
            _rec = new GridLayer(a.Grid, r.Handle, a.Rest.PaneW, a.Rest.PaneH);
          if (hc != 0) {
            _commitFailed++;
            Rate("commit|" + hc.ToString("X8", CultureInfo.InvariantCulture), "Scroll mirror: a frame's commit failed (0x" + hc.ToString("X8", CultureInfo.InvariantCulture) + DCompLayer.Explain(hc) + ") - the next commit carries it");
          }
          // LastChange moves when the offsets changed by more than 0.001 px or when the result
          // reports motion.
          if (moved || r.Moving) eng.LastChange = qc;
          if (MirrorTrace.On) MirrorTrace.Line("frame", qc, qpc, source, TraceSx(eng), eng.Sy, r.EtwQpc, r.EtwX, r.EtwY, r.Handle,
              note + (hc != 0 ? " commit 0x" + hc.ToString("X8", CultureInfo.InvariantCulture) : ""));
        }
        /// <summary>
        /// BeginDraw returns the surface and the offset inside it. A Pw×Ph block at (_newestX,
        /// _newestY) of the newest frame is copied there. The finally block always releases the
        /// surface and calls EndDraw, so the result returned is EndDraw's.
        /// </summary>
        static int DrawWhole(Arming arm) {
          if (_newest == IntPtr.Zero) return -1; // nothing drawn yet
          IntPtr surf; int ox, oy;
          int hr = MirrorGpu.BeginDraw(_surface, out surf, out ox, out oy);
          if (hr != 0) return hr;
          try {
            MirrorGpu.Copy(DCompLayer.D3DContext, surf, ox, oy, _newest, _newestX, _newestY, _newestX + arm.Pw, _newestY + arm.Ph);
          } finally { MirrorGpu.Release(ref surf); hr = MirrorGpu.EndDraw(_surface); }
          return hr;
        }
        // The live image runs only for an engage with nothing in the way: one live pane, the
        // slots carried in one run, no freeze and 100% zoom (ZeroLag.AnyZoom lifts that last
        // condition). Re-settled from scratch every engage.
        static void ZeroLagRun(Arming arm, List<(OverlaySlot, OverlaySlot.MirrorPart)> parts) {
          // A nonempty _liveWhy means a reason to refuse was already settled this engage; the
          // first reason stands.
          if (!ZeroLag.Enabled || _liveWhy.Length > 0) return;
          if (Panes.Count != 1) { _liveWhy = "more than one pane"; return; } // its clip could not keep other panes whole
          // A second run in the same engage finds _livePV already set and refuses on that ground.
          if (_livePV != null) { _liveWhy = "the slots are carried in more than one run"; return; }
          PaneVis pv = new PaneVis { P = Panes[0] };
          _livePV = pv;
          // mayTake is false with a fresh set, so the live copies never take a slot's own dot;
          // those stay with the body pane of the main run.
          string miss = FillPane(arm, pv, parts, false, new HashSet<OverlaySlot.MirrorDot>());
          if (miss.Length > 0) _liveWhy = "the live copies: " + miss;
        }
        /// <summary>
        /// Reasons are checked in order and the first one found wins. With no reason, a Live visual
        /// is created, offset to Away, and given the pane's Holder clipped to the pane. It is then
        /// added under _root and committed. Any failing step turns its HRESULT into the reason and
        /// drops the live visual.
        /// </summary>
        static void ZeroLagBegin(Engagement eng) {
          if (!ZeroLag.Enabled) return;
          EtwPlacement seed = eng.Seed;
          ScrollFeed feed = ScrollFeed.Current;
          // Without a feed, ZeroLag.Begin is not reached at all, so eng.Zl is left as it was.
          if (feed == null) { ZeroLagDropCopies(); return; } // no feed to trail
          string why = _liveWhy; // settled while the carried pieces were built (ZeroLagRun)
          if (why.Length == 0 && _livePV == null) why = "nothing is carried";
          if (why.Length == 0 && eng.Arm.Frozen) why = "frozen panes";
          if (why.Length == 0 && !ZeroLag.AnyZoom && Math.Abs(eng.Arm.Zoom - 100.0) > 1e-9) why = "zoom is not 100%";
          if (why.Length == 0) {
            IntPtr dev = DCompLayer.RawDevice;
            OverlayRect clip = _livePV.P.Clip;
            int hr = MirrorGpu.DCreateVisual(dev, out eng.Live);
            if (hr == 0) hr = MirrorGpu.VOffset(eng.Live, Away, 0);
            if (hr == 0) hr = MirrorGpu.VClip(_livePV.Holder, clip.L, clip.T, clip.R, clip.B);
            if (hr == 0) hr = MirrorGpu.VAdd(eng.Live, _livePV.Holder);
            if (hr == 0) hr = MirrorGpu.VAdd(_root, eng.Live);
            if (hr == 0) hr = MirrorGpu.DCommit(dev);
            if (hr != 0) { why = "the live tree 0x" + hr.ToString("X8", CultureInfo.InvariantCulture); DropLive(eng); }
          }
          // ZeroLag still begins when a reason stands; it is handed the reason, and only the
          // carried live copies are dropped.
          if (why.Length > 0) ZeroLagDropCopies();
          Sink sink = new Sink(eng);
          eng.Zl = ZeroLag.Begin(sink, feed, seed, why, new LateRecord(seed.RecordAt));
          // The sink gets its owner only after Begin returns, because Begin needs the sink first.
          sink.Owner = eng.Zl;
        }
        static void ZeroLagInput(Engagement eng) {
          ZeroLag z = eng.Zl;
          // Each input is stamped at the moment it arrives here.
          if (z != null) z.Input(Stopwatch.GetTimestamp());
        }
        static void ZeroLagCheck(long frameQpc, EtwResult res, Engagement eng) {
          if (!ZeroLag.Enabled) return;
          // Every frame is reported to ZeroLag, even without an engagement or a running ZeroLag
          // instance.
          ZeroLag.SeeFrame(frameQpc);
          ZeroLag z = eng == null ? null : eng.Zl;
          if (z != null) z.Check(frameQpc, res);
        }
        /// <summary>
        /// The live pane's copies all sit under its Mover, so each one is removed from there and
        /// then released.
        /// </summary>
        static void ZeroLagDropSlot(string slot) {
          PaneVis pv = _livePV;
          if (pv == null) return;
          pv.Pins.RemoveAll((x) => x.Item1 == slot);
          List<IntPtr> list;
          if (pv.Copies.TryGetValue(slot, out list)) {
            foreach (IntPtr k in list) { MirrorGpu.VRemove(pv.Mover, k); IntPtr q = k; MirrorGpu.Release(ref q); }
            pv.Copies.Remove(slot);
          }
        }
        static void ZeroLagDropCopies() {
          // This clears the settled reason even when no live pane exists, so the next engage
          // decides again from scratch.
          _liveWhy = "";     // a settled reason only means something while a run has pieces
          PaneVis pv = _livePV;
          if (pv == null) return;
          // Removal errors are swallowed so the references below are still released.
          if (pv.Holder != IntPtr.Zero) try { MirrorGpu.VRemoveAll(pv.Holder); } catch { }
          if (pv.Mover != IntPtr.Zero) try { MirrorGpu.VRemoveAll(pv.Mover); } catch { }
          foreach (List<IntPtr> list in pv.Copies.Values)
            foreach (IntPtr k in list) { IntPtr q = k; MirrorGpu.Release(ref q); }
          pv.Copies.Clear(); pv.Pins.Clear();
          MirrorGpu.Release(ref pv.Mover); MirrorGpu.Release(ref pv.Holder);
          // With _livePV null, the next ZeroLagRun builds a new live pane.
          _livePV = null;
        }
        static void ZeroLagEnd(Engagement eng) {
          // ZeroLag is ended before the live visual is dropped; eng.Zl is cleared even when it was
          // already null.
          if (eng.Zl != null) eng.Zl.End();
          eng.Zl = null;
          DropLive(eng);
        }
        static void ZeroLagCounts(ref string text) { text = ZeroLag.Describe(); }
        static void ZeroLagWidth(Engagement eng, string why) {
          // This acts only while a live visual exists, so repeated calls after stand-down do
          // nothing.
          if (eng.Live == IntPtr.Zero) return;
          StopLocked(eng, long.MaxValue, why);
          DropLive(eng);
          // The rated log passes a running count n into the message.
          LogRated("mirror|zl-width", (n) => "Scroll mirror: zero lag stood down for the rest of an engage - " + why + " (#" + n + ")");
        }
        // Static initializers run on the FIRST use of a type by whatever thread hits it first -
        // the mirror's shapes would otherwise pay their first-use cost on the ETW monitor
        // thread; WarmShapes() pays that cost on this one.
        internal static void WarmShapes() {
          // Every sort the mirror performs, run ONCE with its real comparer.
          List<(int, string, OverlaySlot)> order = new List<(int, string, OverlaySlot)>
            { (1, "b", null), (0, "c", null), (0, "a", null) };
          // Results are discarded here; only running the sort with the same key selectors and
          // comparer matters.
          order.OrderBy(x => x.Item1).ThenBy(x => x.Item2, StringComparer.Ordinal).ToList();
          List<(OverlaySlot, OverlaySlot.MirrorPart)> fake = new List<(OverlaySlot, OverlaySlot.MirrorPart)>
            { (null, default(OverlaySlot.MirrorPart)), (null, default(OverlaySlot.MirrorPart)) };
          fake.Count(x => x.Item2.Dot == null);
          fake.Count(x => x.Item2.Pinned);
          // MaxRowPlaces is used so the filter sees the same kind of values the mirror uses.
          List<(int, int, int)> runs = new List<(int, int, int)> { (1, 20, 20), (2, MaxRowPlaces, 20) }
            .Where(r => r.Item2 - r.Item3 >= 0).ToList();
          runs.Min(r => r.Item3);
          // The pattern runs once against a sample and reads group 2, so the regex is built on
          // this thread.
          Match mpos = Regex.Match("1+2|1.5|800x600|0", SeedShape); var mloc = mpos.Groups[2].Value;
        }
        // ---- the sheet-objects mirror --------------------------------------
        // Every pane moves on a tree of its own (PaneVis.Mover); the pane scrolling both ways is
        // the body and takes the slots' own dots
        static string BuildCopies(View view, Engagement eng) {
          DropCopies();
          List<(int, string, OverlaySlot)> order = new List<(int, string, OverlaySlot)>();
          foreach (OverlaySlot s in view.Slots.Values)
            if (s.Visible) order.Add((s.Z, s.Name, s));
          order = order.OrderBy(x => x.Item1).ThenBy(x => x.Item2, StringComparer.Ordinal).ToList();
          // With no visible slot, no run is added to Groups.
          if (order.Count == 0) return "";
          // The body pane is the first pane that scrolls both ways, else the first pane, else
          // null, in which case no pane may take a dot.
          Pane body = Panes.FirstOrDefault(q => q.ScrollsX && q.ScrollsY) ?? (Panes.Count > 0 ? Panes[0] : null);
          List<(OverlaySlot, OverlaySlot.MirrorPart)> parts = new List<(OverlaySlot, OverlaySlot.MirrorPart)>();
          foreach ((int, string, OverlaySlot) o in order) {
            OverlaySlot s = o.Item3;
            List<OverlaySlot.MirrorPart> mine = new List<OverlaySlot.MirrorPart>();
            s.MirrorParts(mine);
            foreach (OverlaySlot.MirrorPart m in mine) parts.Add((s, m));
            // A slot is recorded as carried even when it yields no parts.
            CarriedSlots.Add(s.Name);
          }
          eng.CopyPics += parts.Count(x => x.Item2.Dot == null);
          eng.CopyDots += parts.Count(x => x.Item2.Dot != null);
          eng.CopyPins += parts.Count(x => x.Item2.Pinned);
          List<PaneVis> run = new List<PaneVis>();
          // The run joins Groups before its panes are filled, so a run that fails partway still
          // stays listed there.
          Groups.Add(run);
          HashSet<OverlaySlot.MirrorDot> taken = new HashSet<OverlaySlot.MirrorDot>();
          try {
            foreach (Pane p in Panes) {
              PaneVis pv = new PaneVis { P = p };
              run.Add(pv);
              string miss = FillPane(eng.Arm, pv, parts, ReferenceEquals(p, body), taken);
              // On a failure the remaining panes are not built, and the failing pane's Holder
              // never joins Tops.
              if (miss.Length > 0) return miss;
              Tops.Add(pv.Holder);
            }
            ZeroLagRun(eng.Arm, parts);
          } finally {
            // The parts' content references are released whether filling succeeded or not; only
            // the copies made from them stay in the trees.
            foreach ((OverlaySlot, OverlaySlot.MirrorPart) x in parts) { IntPtr c = x.Item2.Content; MirrorGpu.Release(ref c); }
          }
          return "";
        }
        /// <summary>
        /// The Holder is offset by (-Cl, -Ct) and carries the Mover. BehindAxes 0 puts a slot in
        /// every pane; any other value limits it to panes with those axes.
        /// </summary>
        static string FillPane(Arming arm, PaneVis pv, List<(OverlaySlot, OverlaySlot.MirrorPart)> parts, bool mayTake, HashSet<OverlaySlot.MirrorDot> taken) {
          IntPtr dev = DCompLayer.RawDevice;
          int hr = MirrorGpu.DCreateVisual(dev, out pv.Holder);
          if (hr == 0) hr = MirrorGpu.VOffset(pv.Holder, -arm.Cl, -arm.Ct);
          if (hr == 0) hr = MirrorGpu.DCreateVisual(dev, out pv.Mover);
          if (hr == 0) hr = MirrorGpu.VAdd(pv.Holder, pv.Mover);
          if (hr != 0) return "mirror pane visuals 0x" + hr.ToString("X8", CultureInfo.InvariantCulture);
          IntPtr body = IntPtr.Zero;
          foreach ((OverlaySlot, OverlaySlot.MirrorPart) x in parts) {
            OverlaySlot slot = x.Item1;
            OverlaySlot.MirrorPart part = x.Item2;
            if (slot.BehindAxes != 0 && slot.BehindAxes != pv.P.Axes) continue;
            // a pane cut at a freeze clips what crosses the cut, pinned pieces aside
            bool cut = (pv.P.CutL || pv.P.CutT) && slot.CutsAtFrozen && !part.Pinned;
            // A non-cut part clears the current body, so the next cut part opens a new body above
            // it and the stacking order of the sorted parts is kept.
            if (!cut) body = IntPtr.Zero;
            else if (body == IntPtr.Zero && (hr = NewBody(pv, dev, out body)) != 0)
              return "mirror pane cut 0x" + hr.ToString("X8", CultureInfo.InvariantCulture);
            IntPtr parent = cut ? body : pv.Mover;
            OverlaySlot.MirrorDot dot = part.Dot;
            if (dot != null) {
              hr = AddDot(pv, slot, dot, mayTake, taken, parent);
              if (hr != 0) return "placing a dot copy 0x" + hr.ToString("X8", CultureInfo.InvariantCulture);
              continue;
            }
            IntPtr k;
            hr = SheetCanvas.Copy(dev, part.Content, part.X, part.Y, part.Sx, part.Sy, out k);
            if (k != IntPtr.Zero) {
              // The copy is recorded before its result is checked, so it is still found and
              // released when the copy reports a failure.
              Own(pv.Copies, slot.Name).Add(k);
              if (part.Sx <= 0f) {
                pv.Sharp.Add(k);
                // A sharp copy starts with nearest sampling only while the current mode is
                // whole-pixel; PlaceLines switches every sharp copy whenever the mode changes.
                if (_copyInterp == 0 && hr == 0) hr = MirrorGpu.VInterpolation(k, 0);
              }
            }
            if (hr != 0) return "a line copy 0x" + hr.ToString("X8", CultureInfo.InvariantCulture);
            hr = MirrorGpu.VAdd(parent, k);
            if (hr != 0) return "placing a line copy 0x" + hr.ToString("X8", CultureInfo.InvariantCulture);
            // The parent is recorded so that DropSlot removes the copy from its body and not from
            // the Mover.
            if (cut) pv.Under[k] = parent;
            // Pins keep the slot's X and Y so that PlaceLines can hold them still against the
            // Mover.
            if (part.Pinned) pv.Pins.Add((slot.Name, k, part.X, part.Y));
          }
          return "";
        }
        /// <summary>
        /// The body is listed in Bodies before its clip is set, so it stays tracked even when the
        /// clip or the add fails.
        /// </summary>
        static int NewBody(PaneVis pv, IntPtr dev, out IntPtr body) {
          int hr = MirrorGpu.DCreateVisual(dev, out body);
          if (hr != 0) return hr;
          pv.Bodies.Add(body);
          // clipped only on the sides the pane is cut at
          hr = MirrorGpu.VClip(body, pv.P.CutL ? pv.P.Clip.L : -16777216f, pv.P.CutT ? pv.P.Clip.T : -16777216f, 16777216f, 16777216f);
          return hr == 0 ? MirrorGpu.VAdd(pv.Mover, body) : hr;
        }
        /// <summary>
        /// This returns the slot's list, creating and storing an empty one on first use.
        /// </summary>
        static List<IntPtr> Own(Dictionary<string, List<IntPtr>> d, string slot) {
          List<IntPtr> list;
          if (!d.TryGetValue(slot, out list)) d[slot] = list = new List<IntPtr>();
          return list;
        }
        static int AddDot(PaneVis p, OverlaySlot slot, OverlaySlot.MirrorDot dot, bool mayTake, HashSet<OverlaySlot.MirrorDot> taken, IntPtr parent) {
          // The dot is taken only in the body pane, only once across all parts, and only when the
          // slot gives it up.
          if (mayTake && !taken.Contains(dot) && slot.TakeDot(dot)) {
            // the slot's own dot moves into the mirror
            taken.Add(dot);
            IntPtr k = Marshal.GetComInterfaceForObject(dot.Visual, typeof(DCompLayer.IDCompositionVisual));
            try {
              int hr = MirrorGpu.VAdd(parent, k);
              if (hr == 0) {
                Own(p.Taken, slot.Name).Add(k);
                if (parent != p.Mover) p.Under[k] = parent;
              }
              // The interface pointer from the marshaller is released in every case; the Taken
              // list records it only when the add succeeded.
              return hr;
            } finally { Marshal.Release(k); }
          }
          string why;
          DCompLayer.IDCompositionVisual v = DCompLayer.NewVisual(out why);
          if (v == null) return unchecked((int)0x8000FFFF); // E_UNEXPECTED
          try {
            int hr = v.SetContent(dot.Sprite);
            // The offsets are animated only when both AX and AY are present; otherwise the static
            // X and Y are used. The results are OR'd together, so any failure gives a nonzero
            // value.
            if (hr == 0) hr = dot.AX != null && dot.AY != null ? v.SetOffsetXAnim(dot.AX) | v.SetOffsetYAnim(dot.AY) : v.SetOffsetX(dot.X) | v.SetOffsetY(dot.Y);
            if (hr != 0) return hr;
            IntPtr k = Marshal.GetComInterfaceForObject(v, typeof(DCompLayer.IDCompositionVisual));
            // The pointer is recorded in Copies before the add, so it is released later even when
            // the add fails.
            Own(p.Copies, slot.Name).Add(k);
            if (parent != p.Mover) p.Under[k] = parent;
            return MirrorGpu.VAdd(parent, k);
          } finally { DCompLayer.Release(v); }
        }
        /// <summary>
        /// As an example, sx 10, sy 20.0004 and hx 3 give mode 0 (exact sampling), while sx 10.5
        /// gives mode 1.
        /// </summary>
        static void PlaceLines(Arming arm, Shown shown, double sx, double sy, double hx) {
          // Sharp copies sample exactly while every offset is a whole pixel and interpolate
          // under a fraction
          int ipx = Math.Abs(sx - Math.Round(sx)) < 0.001 && Math.Abs(sy - Math.Round(sy)) < 0.001
            && Math.Abs(hx - Math.Round(hx)) < 0.001 ? 0 : 1;
          // The sharp copies are walked only when the mode flips, not on every frame.
          if (ipx != _copyInterp) {
            _copyInterp = ipx;
            foreach (List<PaneVis> run in Groups) foreach (PaneVis pv in run)
              foreach (IntPtr k in pv.Sharp) MirrorGpu.VInterpolation(k, ipx);
          }
          float f = (float)hx;
          foreach (List<PaneVis> run in Groups) foreach (PaneVis pv in run) {
            if (pv.Holder == IntPtr.Zero) continue;
            OverlayRect r = pv.P.Clip;
            float cl = r.L + f, ct = r.T;
            // With Clip L=0, R=500, CellsR=500 and a shift of 20, the clip becomes 20..500: the
            // left edge moves, but a right edge at or past CellsR stays put.
            float cr = (r.R >= arm.CellsR ? r.R : r.R + f), cb = r.B; // the band keeps its HEIGHT
            // Shown 0, or a band with no width left, clips the whole pane to nothing instead of
            // removing it.
            if ((int)shown == 0 || cr <= cl) { MirrorGpu.VClip(pv.Holder, 0, 0, 0, 0); continue; }
            MirrorGpu.VClip(pv.Holder, cl, ct, cr, cb);
            // Only a pane that scrolls horizontally follows sx, but every pane takes the header
            // shift.
            float dx = (pv.P.ScrollsX ? (float)(-sx) : 0) + f;
            float dy = pv.P.ScrollsY ? (float)(-sy) : 0;
            MirrorGpu.VOffset(pv.Mover, dx, dy);
            // A pinned piece holds its position against its pane's move on both axes; one
            // nearer the pane's left edge than its right also takes the header shift.
            foreach ((string Slot, IntPtr V, int X, int Y) p in pv.Pins)
              MirrorGpu.VOffset(p.V, p.X - dx + (p.X - r.L <= r.R - p.X ? f : 0), p.Y - dy);
          }
        }
        /// <summary>
        /// The engagement is read under the same gate that DropSlot holds.
        /// </summary>
        internal static bool Engaged { get { lock (DCompLayer.Gate) return _eng != null; } }
        internal static bool Carries(string slot) { lock (DCompLayer.Gate) return _eng != null && CarriedSlots.Contains(slot); }
        /// <summary>
        /// This does nothing unless an engagement is running and the slot is carried. Exceptions
        /// are logged and not rethrown.
        /// </summary>
        internal static void DropSlot(string slot) {
          try {
            lock (DCompLayer.Gate) {
              Engagement eng = _eng;
              if (eng == null || !CarriedSlots.Contains(slot)) return;
              foreach (List<PaneVis> run in Groups) foreach (PaneVis pv in run) {
                pv.Pins.RemoveAll((x) => x.Item1 == slot);
                List<IntPtr> list;
                if (pv.Copies.TryGetValue(slot, out list)) {
                  foreach (IntPtr k in list) {
                    pv.Sharp.Remove(k);
                    // A copy is removed from the body it was recorded under, or else from the
                    // Mover, and its reference is then released.
                    IntPtr under; MirrorGpu.VRemove(pv.Under.TryGetValue(k, out under) ? under : pv.Mover, k);
                    pv.Under.Remove(k);
                    IntPtr q = k; MirrorGpu.Release(ref q);
                  }
                  pv.Copies.Remove(slot);
                }
                List<IntPtr> taken;
                if (pv.Taken.TryGetValue(slot, out taken)) {
                  // Taken dots are only detached here; their interface pointers were already
                  // released in AddDot.
                  foreach (IntPtr k in taken) { IntPtr under; MirrorGpu.VRemove(pv.Under.TryGetValue(k, out under) ? under : pv.Mover, k); pv.Under.Remove(k); }
                  pv.Taken.Remove(slot);
                }
              }
              ZeroLagDropSlot(slot);
              CarriedSlots.Remove(slot);
              _slotDrops++;
              // A single commit applies all the removals across panes and the live tree together.
              MirrorGpu.DCommit(DCompLayer.RawDevice);
              if (MirrorTrace.On) MirrorTrace.Line("drop", Stopwatch.GetTimestamp(), 0, "none", TraceSx(eng), eng.Sy, 0, 0, 0, 0,
                  "slot " + slot.Replace(",", "_"));
            }
          } catch (Exception ex) {
            Log.Error("Scroll mirror: dropping a slot failed", ex);
          }
        }
      }
    }
}
