/* Lanvino.Addin - a calc-aware overlay for Excel
   Trace follow's motion readers: what counts as motion for a key, click or scroll, and when it has settled. */

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Rest = Lanvino.OverlayHost.RecordRest;

namespace Lanvino
{
    static partial class TraceFollow
    {
        /// The no-overlay mode's wake: the selection moved and nothing is being drawn.
        static bool OnlyEveryMoveShown(StillPort io, FollowSession fs)
        {
            // Returns false while a scroll is open and the mirror still shows motion, so a scroll
            // in flight keeps its own settle path.
            if (fs.EveryKey == null || (fs.Scroll != null && io.MirrorMoving())) return false;
            if (io.NotOnlyEveryMove()) return false;
            // Wakes only when the cell key equals the one noted for this mode; any other key
            // leaves the session untouched.
            if (io.CellKey() != fs.EveryKey) return false;
            // The key run, scroll and motion are cleared together so that no later look picks up a
            // half-ended run.
            EndKeyRun(fs);
            fs.Scroll = null;
            fs.Motion = null;
            fs.ViewsHidden = false;
            return true;
        }

        /// The hold-and-wait: Excel must be idle before the trace's picture may be taken - the ready state,
        /// then a recalculation the mirror shows.
        static bool ReadyToSettle(StillPort io, MotionRun mr)
        {
            if (io.ButtonHeld()) return false;
            if (io.SelfWriting()) return false;                            // our own mirror read writes must not drive the machine
            int ready = io.ExcelReady();
            // A ready value of 0 or 1 holds the look; only 3 settles at once, and the remaining
            // values fall through to the calculation checks.
            if (ready <= 1) return false;                                  // checking or busy
            if (ready == 3) return true;
            // CalcWait is set once per run, so _calcWaits counts runs that waited on a
            // recalculation, not looks.
            if (io.MirrorEngaged()) { if (!mr.CalcWait) _calcWaits++; mr.CalcWait = true; return false; }
            // The recalculation is noted as motion while the method still returns false, so the
            // look is taken on a later pass.
            io.CalcMotion();
            return false;
        }

        /// A key effort's settle: judged by the records since its input, else by the scroll position, else by the screen samples.
        static bool KeyStill(StillPort io, FollowSession fs, KeyRun kr, MotionRun mr)
        {
            long now = io.Qpc();
            // The first look stamps the handled time, and every later bound and "handled" term is
            // measured from it.
            if (kr.HandledQpc == 0) kr.HandledQpc = now;
            double overMs = Ms(kr.HandledQpc, now);
            long judgedQpc; string saw;
            // Records are read from the run's input up to its handled time. The verdict alone
            // picks the wait or the settle, and judgedQpc is the moment the records came to rest.
            Rest verdict = io.RecordsSince(kr.StartQpc, kr.HandledQpc, out judgedQpc, out saw);
            switch (verdict)
            {
                case Rest.NotRead:
                    // A wake of 0 marks "nothing to wait for"; long.MaxValue marks "no rest time
                    // known yet".
                    return KeyWait(io, kr, mr, 0L, saw, overMs);
                case Rest.Moving:
                    return KeyWait(io, kr, mr, long.MaxValue, saw, overMs);
                case Rest.Settling:
                    return KeyWait(io, kr, mr, judgedQpc, saw, overMs);
                case Rest.Arrived:
                    if (kr.Click) _clickEtw++; else _keyEtw++;
                    // Only the Arrived verdict settles on records, with the stop time taken from
                    // the records rather than from now.
                    return KeyDone(kr, mr, kr.Word + " etw", judgedQpc, now, "records: every layer that moved is at rest (" + saw + ")");
            }
            // No settled word: judged by the scroll position against the last drawn look.
            string scrollKey = io.ScrollKey();
            string drawnScroll = io.DrawnScroll();
            string why = verdict == Rest.NoFeed ? "no record feed" : "no record since the input";
            if (scrollKey != null && drawnScroll != null)
            {
                if (scrollKey == drawnScroll)
                {
                    if (kr.Click) _clickNoMove++; else _keyNoMove++;
                    return KeyDone(kr, mr, kr.Word + " no move", kr.HandledQpc, now, why + "; Excel's scroll position the same as the last settle's");
                }
                // Two keys with different sheet parts mean the view itself changed, so no walk was
                // made within one view and the run settles at once.
                if (SheetOf(scrollKey) != SheetOf(drawnScroll))
                {
                    if (kr.Click) _clickView++; else _keyView++;
                    return KeyDone(kr, mr, kr.Word + " view", kr.HandledQpc, now, why + "; another sheet, window, zoom or pane layout");
                }
            }
            // A soft run's followers go to the overlay outright.
            if (verdict != Rest.NoFeed && kr.Soft) { EndKeyRun(fs); fs.Scroll = null; io.Kick(); return false; }
            // Records exist but say nothing yet, so the run waits on them under the 500 ms bound
            // rather than going to screen samples.
            if (verdict != Rest.NoFeed)
                return KeyWait(io, kr, mr, long.MaxValue, scrollKey == null ? "Excel's scroll position could not be read" : drawnScroll == null
                    ? "no scroll position from a last settle to compare with - waiting for Excel's records" : "Excel's view scrolled and its records have not come yet", overMs);
            // No record feed: the screen samples judge it, as for a scroll.
            if (kr.Click) _clickPixels++; else _keyPixels++;
            // The note is taken before fs.Key is cleared, because RunNote needs the key run's
            // timing terms.
            string note = RunNote(kr, mr);
            fs.Key = null;
            var sr = NoteScrollIn(io, fs, 250);
            mr.RunNote = note + ", no record feed: judged by the screen samples";
            // Backdating the last motion by 32 ms lets ScrollStill pass its 32 ms quiet rule on
            // this first look rather than arming again.
            fs.LastMotionMs = io.ClockMs() - 32;          // room for the 32 ms settle rule
            return ScrollStill(io, fs, sr, mr);
        }

        /// Extends a key effort's wait - to when its records have come to rest (long.MaxValue = none yet),
        /// under the 500 ms bound; at the bound the effort is settled as capped.
        static bool KeyWait(StillPort io, KeyRun kr, MotionRun mr, long wakeAt, string why, double waited)
        {
            // The 500 ms bound is counted from the handled time, not from the input. A capped run
            // still settles through KeyDone with its wait reason.
            if (waited >= 500)
            {
                if (kr.Click) _clickCap++; else _keyCap++;
                string run = kr.Word, reason = why;
                // Addresses in the reason are replaced with "#" so that reasons which differ only
                // by cell share one rate-limit key.
                io.Rated(run + "-cap|" + SaidAddr.Replace(reason, "#"), k => string.Format(
                    "Trace follow: a {0}'s settle hit its {1} ms bound - {2} (#{3} of this kind)", run, KeyCapMs, reason, k));
                return KeyDone(kr, mr, run + " cap", kr.HandledQpc, io.Qpc(), string.Format("the {0} ms bound after Excel handled it - {1}", KeyCapMs, why));
            }
            kr.Waits++;
            kr.WaitWhy = why;
            // The wake time is written with Interlocked because it is read elsewhere through
            // Interlocked.Read.
            Interlocked.Exchange(ref _keyWakeAt, wakeAt);
            _keyWaiting = true;
            // The timer is armed for the time left to the bound, and at least 1 ms. For example,
            // after 420 ms waited it re-looks in 80 ms.
            io.Arm((int)Math.Max(1, 500 - waited));                    // re-looks when the next record may have landed
            return false;
        }

        /// A key effort's judged look: the settle view, the wait history and the run's timing note.
        static bool KeyDone(KeyRun kr, MotionRun mr, string by, long stoppedQpc, long now, string saw)
        {
            mr.StillBy = by;
            mr.StoppedTicks = stoppedQpc;
            mr.StillTicks = now;
            _keyWaiting = false;                            // the bound is over if it was open
            List<double> hist = kr.Click ? _clickWaitMs : _keyWaitMs;
            // Each history is held to 512 samples, and samples after that are dropped.
            if (hist.Count < 512) hist.Add(Ms(kr.HandledQpc, now));
            mr.StillSaw = saw + (kr.Waits > 0 ? string.Format("; waited {0} look(s), last: {1}", kr.Waits, kr.WaitWhy) : "; no wait");
            mr.RunNote = RunNote(kr, mr);
            return true;
        }
        /// A key effort's settle timing terms, "click scrolled into view, up +8.9, event -20.5, handled +109.6".
        /// ("click new cell" = fresh cell, same view.)
        static string RunNote(KeyRun kr, MotionRun mr)
        {
            // Ms returns -1 when the input time is 0 or later than the end time, so a term may
            // print as -1.0.
            string note = kr.HandledQpc != 0 ? string.Format(", handled +{0:0.0}", Ms(mr.InputTicks, kr.HandledQpc)) : "";
            if (kr.SelEventTicks != 0) note = string.Format(", event {0:+0.0;-0.0}", Ms(mr.InputTicks, kr.SelEventTicks)) + note;
            if (!kr.Click) return kr.Route + note;
            // A click settled by records is told as scrolled into view even when the click's own
            // Scrolled flag is false.
            string what = kr.Scrolled || mr.StillBy == "click etw" ? "scrolled into view" : kr.ClickSelChanged ? "new cell" : "same cell";
            string up = kr.ClickUpTicks != 0 ? string.Format(", up +{0:0.0}", Ms(mr.InputTicks, kr.ClickUpTicks)) : "";
            return "click " + what + up + note;
        }

        /// <summary>
        /// The key's text before the first '#' plus its count of '#'. For example, "W1#2#3" becomes
        /// "W1/2", so a key with a different number of '#' parts counts as a different layout.
        /// </summary>
        static string SheetOf(string scrollKey)                 // window/sheet identity for the walk judgements
        {
            int hash = scrollKey.IndexOf('#');
            return (hash < 0 ? scrollKey : scrollKey.Substring(0, hash)) + "/" + scrollKey.Count(c => c == '#');
        }

        static double Ms(long from, long to)
        {
            // Ticks are turned into milliseconds with the Stopwatch frequency. A missing or
            // inverted pair gives -1, never a negative span.
            return from == 0 || to < from ? -1 : (to - from) * 1000.0 / Stopwatch.Frequency;
        }

        /// A scroll's settle: the records judge it where they can; else the scroll mirror's own at-rest record, else matching
        /// screen samples, else the 250 ms cap.
        static bool ScrollStill(StillPort io, FollowSession fs, ScrollRun sr, MotionRun mr)
        {
            long now = io.ClockMs();
            long sinceMotion = now - fs.LastMotionMs;
            // Nothing is judged until 32 ms of quiet after the last scroll input. The re-arm
            // covers just the time that remains, and an open key bound is dropped.
            if (sinceMotion < 32)
            {
                _keyWaiting = false;
                io.Arm((int)(32 - sinceMotion));
                return false;
            }

            RecordJudge judge;
            // A zero FirstQpc means no scroll input was stamped, so the records are skipped and
            // the mirror and samples decide.
            if (sr.FirstQpc != 0
                && !io.ButtonHeld())            // a scroll with a button down is always the pixels' settle
            {
                judge = ScrollByRecords(io, sr, mr, sinceMotion);
                if (judge == RecordJudge.Wait) return false;
                if (judge == RecordJudge.Still) return ScrollSettled(io, fs, mr, now);
            }
            _keyWaiting = false;                             // a bound on its way out is over
            // A mirror still in motion holds the settle for up to 2000 ms after the last input.
            // After that the run is capped, logged and judged anyway.
            if (io.MirrorMoving()) // screen samples have nothing to match while the mirror is still busy
            {
                if (sinceMotion < 2000) { io.Arm(16); return false; }
                _mirrorMovingCaps++;
                LogMirrorMovingCap(io, sinceMotion);
            }

            // From 250 ms after the last motion, no sampling is done and the settle is forced as
            // "cap".
            bool timedOut = sinceMotion >= 250;
            mr.StillBy = timedOut ? "cap" : "pixels";
            long lastRecord = io.MirrorLastChange();
            // The stop time is never earlier than the input, even when the mirror's last change is
            // older.
            mr.StoppedTicks = lastRecord > mr.InputTicks ? lastRecord : mr.InputTicks;
            if (!timedOut && io.MirrorStillByRecord())         // the scroll mirror's records say it has settled
            {
                mr.StillBy = "etw";
                _etwStill++;
            }
            else if (!timedOut)                                // else: the grid's newest frame, matched sample after sample
            {
                bool firstLook = !sr.GridReady;
                // GridReady is set on the first look, which tells Sample this is the first look of
                // the run.
                if (firstLook) sr.GridReady = true;
                long sig; bool flat;
                bool sampled = io.Sample(firstLook, out sig, out flat);
                if (!sampled && !_pixelLogged)
                {
                    _pixelLogged = true;
                    // Each of these two log lines is written once, guarded by its flag. The
                    // fallback it names is the 120 ms rule on the next line.
                    io.Info("pixel", "Trace follow: grid pixels cannot be sampled (DC failure, remote desktop or hidden window) - scroll settle uses scrollbars plus the 120 ms rule");
                }
                if (sampled && flat && !_blankLogged)
                {
                    _blankLogged = true;
                    io.Info("blank", "Trace follow: the sampled grid pixels are all one colour (headings and gridlines off?) - scroll settle uses scrollbars plus the 120 ms rule there");
                }
                bool sampleOk = sampled && !flat;
                _pixelOk = sampleOk;

                // A new signature restarts the count at 1, so only a run of equal samples counts
                // toward a settle.
                if (!sr.HavePrev || sig != sr.PrevSig) { sr.PrevSig = sig; sr.PrevAt = now; sr.HavePrev = true; sr.SameCount = 1; }
                else sr.SameCount++;

                // A settle needs 3 equal samples spanning at least 50 ms. Flat or failed samples
                // also need 120 ms since motion, because an unreadable grid always matches itself.
                if (!(sr.SameCount >= 3 && now - sr.PrevAt >= 50 && (sampleOk || sinceMotion >= 120))) { io.Arm(16); return false; }
            }
            if (timedOut) _capHits++;
            mr.StillSaw = mr.StillBy == "etw" ? "the scroll mirror's records say the grid stands"
                : mr.StillBy == "cap" ? string.Format("the {0} ms cap after the last scroll input (the screen samples never matched)", 250)
                : string.Format("{0} matching screen samples over {1} ms", sr.SameCount, now - sr.PrevAt);

            return ScrollSettled(io, fs, mr, now);
        }

        static void LogMirrorMovingCap(StillPort io, long sinceInput)
        {
            io.Rated("mirror-moving-cap", k => string.Format(
                "Trace follow: the scroll mirror still showed motion {0} ms after the last scroll input - its at-rest record never came; settling anyway (#{1}, {2} this session)",
                sinceInput, k, _mirrorMovingCaps));
        }

        /// The scroll path's one settle exit - latency sample, settle stored, and a verify armed after a pixels settle.
        static bool ScrollSettled(StillPort io, FollowSession fs, MotionRun mr, long now)
        {
            // The latency sample is measured from the last motion, not from the input, and the
            // list is held to 512 entries.
            if (_latencyMs.Count < 512) _latencyMs.Add(now - fs.LastMotionMs);
            _scrollSettles++;
            _keyWaiting = false;
            fs.Scroll = null;
            mr.StillTicks = io.Qpc();
            // A verify pass is armed only after a settle by screen samples, and each one uses a
            // unit of the session's budget.
            _verifyArmed = fs.VerifyBudget > 0 && mr.StillBy == "pixels";
            if (_verifyArmed) fs.VerifyBudget--;
            io.Stats();
            return true;
        }

        /// The scroll side's judgement from the trace's records - the same feed the keyboard uses, under the scroll's own bound.
        static RecordJudge ScrollByRecords(StillPort io, ScrollRun sr, MotionRun mr, long sinceMs)
        {
            long now = io.Qpc();
            if (sr.HandledQpc == 0) sr.HandledQpc = now;
            long judgedQpc; string why;
            // This first read runs from the latest scroll input, so that earlier inputs' records
            // do not end the settle too soon.
            Rest verdict = io.RecordsSince(sr.LastQpc, sr.HandledQpc, out judgedQpc, out why);
            if (verdict == Rest.NotRead) return RecordJudge.None;
            if (verdict == Rest.Nothing)
            {
                // Nothing since the last scroll input: look again from the first one.
                verdict = io.RecordsSince(sr.FirstQpc, sr.HandledQpc, out judgedQpc, out why);
                if (verdict == Rest.Nothing || verdict == Rest.Arrived)
                {
                    // A scroll is not judged before both its late time since the input and
                    // RecordAfterHandledMs since handling have passed.
                    if (sinceMs < sr.LateMs || Ms(sr.HandledQpc, now) < RecordAfterHandledMs) return ScrollWait(io, sr, long.MaxValue, "no record since the last scroll input yet", sinceMs);
                    // No record at all: an unchanged scroll position is no move, anything else goes to the screen samples.
                    if (verdict == Rest.Nothing)
                    {
                        string have = io.ScrollKey(), drawn = io.DrawnScroll();
                        int late = sr.LateMs;
                        // A null or moved scroll position with no record hands the run to the
                        // screen samples by returning None.
                        if (have == null || have != drawn)
                        {
                            _scrollNoRecord++;
                            io.Rated("scroll-no-record", k => string.Format(
                                "Trace follow: a scroll wrote no record of Excel's within {0} ms and the scroll position {1} - the screen samples judge it (#{2})",
                                late, have == null ? "could not be read" : "moved", k));
                            return RecordJudge.None;
                        }
                        _scrollNoMove++;
                        return ScrollJudged(sr, mr, "scroll no move", mr.InputTicks, string.Format(
                            "no record within {0} ms; Excel's scroll position the same as the last settle's", late));
                    }
                }
            }
            switch (verdict)
            {
                case Rest.NotRead: return ScrollWait(io, sr, 0L, why, sinceMs);
                case Rest.Moving: return ScrollWait(io, sr, long.MaxValue, why, sinceMs);
                case Rest.Settling: return ScrollWait(io, sr, judgedQpc, why, sinceMs);
                case Rest.Arrived:                         // every judged layer has come to rest
                    // The mirror's picture moving after Excel's newest record is the fresher truth: wait for its record.
                    long lastChange = io.MirrorLastChange();
                    // The mirror counts as ahead when it is still moving and last changed more
                    // than PictureAheadMs after the records' rest.
                    if (lastChange != 0 && io.MirrorMoving() && Ms(judgedQpc, lastChange) > PictureAheadMs)
                    {
                        _scrollPictureHolds++;
                        return ScrollWait(io, sr, long.MaxValue, "the mirror's picture moved after Excel's newest record", sinceMs);
                    }
                    _etwStill++;
                    return ScrollJudged(sr, mr, "etw", judgedQpc > mr.InputTicks ? judgedQpc : mr.InputTicks, "records: every layer that moved is at rest (" + why + ")");
                default:
                    return RecordJudge.None;
            }
        }

        /// Extends a scroll's record wait - to when its records have come to rest (long.MaxValue = none yet,
        /// 0 = nothing to wait for), under the 2000 ms bound; at the bound the screen-sample judgement takes it.
        static RecordJudge ScrollWait(StillPort io, ScrollRun sr, long wakeAt, string why, long sinceMs)
        {
            // At 2000 ms the record wait gives up and returns None, so ScrollStill goes on to the
            // mirror and the samples.
            if (sinceMs >= 2000)
            {
                _scrollBound++;
                _keyWaiting = false;
                string reason = why;
                io.Rated("scroll-bound|" + SaidAddr.Replace(reason, "#"), k => string.Format(
                    "Trace follow: a scroll's settle hit its {0} ms bound - {1} (#{2} of this kind)", MirrorMovingCapMs, reason, k));
                return RecordJudge.None;
            }
            sr.Waits++;
            sr.WaitWhy = why;
            Interlocked.Exchange(ref _keyWakeAt, wakeAt);
            _keyWaiting = true;
            // Record waits always re-look after 16 ms, unlike the key path's single arm to its
            // bound.
            io.Arm(16);                                             // re-looks when the next record may have landed
            return RecordJudge.Wait;
        }

        /// A scroll's judged settle by records.
        static RecordJudge ScrollJudged(ScrollRun sr, MotionRun mr, string by, long stoppedTicks, string saw)
        {
            mr.StillBy = by;
            mr.StoppedTicks = stoppedTicks;
            mr.StillSaw = saw + (sr.Waits > 0 ? string.Format("; waited {0} look(s), last: {1}", sr.Waits, sr.WaitWhy) : "; no wait");
            return RecordJudge.Still;
        }

        /* Recording */

        /// The session state's record: the flags, counters and runs a look runs under.
        static void RecState(StringBuilder sb, bool inSettle, bool inTick)
        {
            // This builds hand-written JSON with short keys. The key order and the counter order
            // are the format that readers parse.
            sb.Append("{\"ins\":").Append(inSettle ? 1 : 0).Append(",\"int\":").Append(inTick ? 1 : 0)
              .Append(",\"kw\":").Append(_keyWaiting ? 1 : 0)
              .Append(",\"ka\":").Append(Interlocked.Read(ref _keyWakeAt))
              .Append(",\"va\":").Append(_verifyArmed ? 1 : 0).Append(",\"po\":").Append(_pixelOk ? 1 : 0)
              .Append(",\"pl\":").Append(_pixelLogged ? 1 : 0).Append(",\"bl\":").Append(_blankLogged ? 1 : 0)
              .Append(",\"el\":").Append(_editHoldLogged ? 1 : 0).Append(",\"cnt\":[");
            // Each counter's place in the array carries its meaning, so new counters go at the
            // end.
            long[] cnt = RecCounters();
            for (int i = 0; i < cnt.Length; i++) { if (i > 0) sb.Append(','); sb.Append(cnt[i]); }
            sb.Append("],\"s\":");
            FollowSession fs = _session;
            if (fs == null) { sb.Append("null}"); return; }
            sb.Append("{\"vh\":").Append(fs.ViewsHidden ? 1 : 0)
              .Append(",\"am\":").Append(fs.ArmedMs)
              .Append(",\"lm\":").Append(fs.LastMotionMs).Append(",\"vb\":").Append(fs.VerifyBudget)
              .Append(",\"ek\":"); RecStr(sb, fs.EveryKey);
            sb.Append(",\"k\":");
            if (fs.Key != null)
            {
                KeyRun kr = fs.Key;
                sb.Append("{\"sq\":").Append(kr.StartQpc).Append(",\"so\":").Append(kr.Soft ? 1 : 0).Append(",\"ch\":").Append(kr.Chord ? 1 : 0)
                  .Append(",\"rt\":"); RecStr(sb, kr.Route);
                sb.Append(",\"sc\":").Append(kr.Scrolled ? 1 : 0).Append(",\"cl\":").Append(kr.Click ? 1 : 0)
                  .Append(",\"cs\":").Append(kr.ClickSelChanged ? 1 : 0).Append(",\"cu\":").Append(kr.ClickUpTicks).Append(",\"se\":").Append(kr.SelEventTicks).Append(",\"w\":").Append(kr.Waits)
                  .Append(",\"ww\":"); RecStr(sb, kr.WaitWhy);
                sb.Append(",\"hq\":").Append(kr.HandledQpc).Append("}");
            }
            else sb.Append("null");
            sb.Append(",\"h\":");
            if (fs.Held != null) sb.Append("{\"sh\":").Append(fs.Held.Shift ? 1 : 0).Append(",\"vk\":").Append(fs.Held.Vk).Append(",\"bt\":").Append(fs.Held.Button).Append("}");
            else sb.Append("null");
            sb.Append(",\"sc\":"); RecScroll(sb, fs.Scroll);
            sb.Append(",\"m\":");
            if (fs.Motion != null)
            {
                MotionRun mr = fs.Motion;
                sb.Append("{\"it\":").Append(mr.InputTicks).Append(",\"st\":").Append(mr.StoppedTicks).Append(",\"sl\":").Append(mr.StillTicks)
                  .Append(",\"by\":"); RecStr(sb, mr.StillBy);
                sb.Append(",\"saw\":"); RecStr(sb, mr.StillSaw);
                sb.Append(",\"rn\":"); RecStr(sb, mr.RunNote);
                sb.Append(",\"tk\":").Append((int)mr.TimingKind).Append(",\"cw\":").Append(mr.CalcWait ? 1 : 0).Append(",\"cwm\":").Append(mr.CalcWaitMs);
                // A calc look that is the same object as the scroll run is written as "=sc", so
                // the scroll run is not written twice.
                sb.Append(",\"lk\":"); if (mr.CalcLook != null && ReferenceEquals(mr.CalcLook, fs.Scroll)) sb.Append("\"=sc\""); else RecScroll(sb, mr.CalcLook);
                sb.Append("}");
            }
            else sb.Append("null");
            sb.Append("}}");
        }
        static void RecScroll(StringBuilder sb, ScrollRun r)
        {
            if (r == null) { sb.Append("null"); return; }
            sb.Append("{\"fq\":").Append(r.FirstQpc).Append(",\"lq\":").Append(r.LastQpc).Append(",\"hq\":").Append(r.HandledQpc).Append(",\"lt\":").Append(r.LateMs)
              .Append(",\"w\":").Append(r.Waits).Append(",\"ww\":"); RecStr(sb, r.WaitWhy);
            sb.Append(",\"gr\":").Append(r.GridReady ? 1 : 0).Append(",\"hp\":").Append(r.HavePrev ? 1 : 0)
              .Append(",\"ps\":").Append(r.PrevSig).Append(",\"pa\":").Append(r.PrevAt).Append(",\"sm\":").Append(r.SameCount).Append("}");
        }
        /// The look counters in their recorded order.
        static long[] RecCounters()
        {
            // The order here is the order of the recorded "cnt" array and must not be changed.
            return new long[] { _keyEtw, _keyNoMove, _keyView, _keyCap, _keyPixels, _holdMissed,
                _clickEtw, _clickNoMove, _clickView, _clickCap, _clickPixels, _scrollNoMove, _scrollBound, _scrollPictureHolds,
                _scrollNoRecord, _etwStill, _capHits, _scrollSettles, _mirrorMovingCaps, _calcWaits, _editHolds,
                _keyWaitMs.Count, _clickWaitMs.Count, _latencyMs.Count };
        }

        /// <summary>
        /// This escapes quotes, backslashes and control characters as JSON needs, so any string can
        /// be embedded.
        /// </summary>
        static void RecStr(StringBuilder sb, string s)
        {
            if (s == null) { sb.Append("null"); return; }
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture)); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        static void TrailLook(bool byTimer, FollowSession fs)
        {
            // The trail is a ring of 16 slots. The count keeps growing, so count mod 16 is the
            // slot written and the oldest look is overwritten.
            int slot = _trailCount++ % 16;
            _trailQ[slot] = Stopwatch.GetTimestamp();
            // An end time of 0 means the look has not ended, and LookTrail prints it as "-".
            _trailEndQ[slot] = 0;
            // Where the arming came from and what period it asked for.
            _trailArmQ[slot] = _armQ;
            _trailArmMs[slot] = fs.ArmedMs;
            _trailTimer[slot] = byTimer;
            // Both read flags are cleared so that a slot reused from an older look never shows
            // stale mirror notes.
            _trailPicRead[slot] = _trailMovingRead[slot] = false;
            LiveIo.ClearMirrorNotes();
        }

        static void TrailSaw()                                  // after the look's mirror reads: the picture this look showed and the moving state
        {
            if (_trailCount == 0) return;
            // This writes into the slot of the newest look, the one TrailLook just opened.
            int slot = (_trailCount - 1) % 16;
            _trailPicRead[slot] = LiveIo.PicNoted;
            _trailPic[slot] = LiveIo.PicNote;
            _trailMovingRead[slot] = LiveIo.MovingNoted;
            _trailMoving[slot] = LiveIo.MovingNote;
        }

        static void TrailReset() { _trailCount = 0; }

        static void TrailLookEnd()
        {
            if (_trailCount == 0) return;
            int slot = (_trailCount - 1) % 16;
            // Only the first end is kept, so a look is not stretched by a second call.
            if (_trailEndQ[slot] == 0) _trailEndQ[slot] = Stopwatch.GetTimestamp();
        }

        /// The looks trail for an arrival's trace message: each look's offset, whether a timer or a wake ran it, its arm,
        /// how long it took and what the mirror showed.
        static string LookTrail(long clockFrom, long stillTicks)
        {
            int total = _trailCount;
            if (total == 0) return "";
            // Offsets are measured from clockFrom when it is given, else from the still time,
            // which is marked "from still".
            long origin = clockFrom != 0 ? clockFrom : stillTicks;
            double toMs = 1000.0 / Stopwatch.Frequency;
            var sb = new StringBuilder(", looks [");
            if (clockFrom == 0) sb.Append("from still; ");
            // Only the last 16 looks are still held, and the number of dropped looks is printed
            // first.
            int start = total > 16 ? total - 16 : 0;
            if (start > 0) sb.Append(start).Append(" earlier; ");
            for (int i = start; i < total; i++)
            {
                int slot = i % 16;
                if (i > start) sb.Append("; ");
                sb.Append(((_trailQ[slot] - origin) * toMs).ToString("+0.0;-0.0", CultureInfo.InvariantCulture))
                  .Append(_trailTimer[slot] ? " timer" : " wake")
                  .Append(" arm ").Append(_trailArmMs[slot]).Append('/')
                  .Append(_trailArmQ[slot] == 0 ? "-" : ((_trailQ[slot] - _trailArmQ[slot]) * toMs).ToString("0.0", CultureInfo.InvariantCulture))
                  .Append(" took ").Append(_trailEndQ[slot] == 0 ? "-" : ((_trailEndQ[slot] - _trailQ[slot]) * toMs).ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(!_trailPicRead[slot] && !_trailMovingRead[slot] ? " mirror unread"
                      : (!_trailPicRead[slot] ? " pic unread" : _trailPic[slot] == 0 ? " pic -" : " pic " + ((_trailPic[slot] - origin) * toMs).ToString("+0.0;-0.0", CultureInfo.InvariantCulture))
                      + (!_trailMovingRead[slot] ? " moving unread" : _trailMoving[slot] ? " moving" : " still"));
            }
            return sb.Append(']').ToString();
        }

        /// The overlay is showing and the user is in its pane.
        internal static bool FindingsShowing => FindingsRun.Showing && ExplorerWindow.UserIsInPane;

        /// The selection-change event: a selection move with no run under way starts a soft run, then the motion is noted.
        internal static void OnSelectionChange()
        {
            FollowSession fs = _session;
            // Repeated selection events provoked by the settle are dropped before anything is
            // counted or started.
            if (!AnyOn || fs == null || RepeatsTheSettle()) return;
            // Whether a key run was open is taken before a soft run may start, so a soft run is
            // never treated as a click run.
            bool clickRun = fs.Key != null;
            _seq++;
            KeyRun run = fs.Key;
            if (run != null && run.Click) run.ClickSelChanged = true;   // a new cell = the click's own selection event
            // A soft run starts only when nothing else is under way, the move is not our own, and
            // content has been quiet for 120 ms. This keeps a recalculation's own selection echo
            // from being counted.
            if (fs.Key == null && fs.Scroll == null && fs.Held == null && !ButtonHeld()
                && Reveal.OwnMoves == 0 && !ShadowRecorder.IsSelfWriting
                && Clock.ElapsedMilliseconds - fs.ContentAtMs >= 120)
            {
                var soft = StartKeyRun(fs);
                soft.Soft = true;
                soft.Chord = false;
                soft.Route = "selection";
                soft.HandledQpc = 0;    // no byte chain to diagnose - the settle's "handled" term is a byte run's alone
                OverlayHost.RecordNudge();
            }
            // The earlier input time is taken before Motion, which may replace it, so a click run
            // keeps its original input time.
            long? armedFrom = fs.Motion?.InputTicks;
            Motion(retry: false, MotionKind.Selection);
            if (clickRun)                               // the mouse run's selection event
            {
                MotionRun mr = fs.Motion;
                if (mr != null)
                {
                    if (fs.Key != null && fs.Key.SelEventTicks == 0) fs.Key.SelEventTicks = mr.InputTicks;
                    if (armedFrom != null) mr.InputTicks = armedFrom.Value;    // the run's arming started earlier
                }
            }
            PostEvery();
        }

        /// What the selection's address is, for detecting the repeated selection events the settle provokes
        static string SelectionKey(Application app)
        {
            try
            {
                string sheet = CellKey(app);
                if (sheet == null || !(app.Selection is Range sel)) return null;
                return sheet + "|" + sel.Address[true, true, XlReferenceStyle.xlA1];
            }
            catch { return null; }
        }

        static bool RepeatsTheSettle()
        {
            var app = (Application)ExcelDnaUtil.Application;
            if (_inSettle)
            {
                // Inside the settle, only an event that repeats the settle's own selection is
                // swallowed. Any other selection is real motion.
                if (_settleSelKey == null || SelectionKey(app) != _settleSelKey) return false;
                _selRepeats++;
                // The first five repeats log their stack; after that the log is rate-limited and
                // carries no frames.
                if (_selRepeatStacks++ < 5)
                    Log.Info($"Trace follow: a repeated selection event inside the settle, picture kept (#{_selRepeats}), delivered by: {OurFrames()}");
                else
                    OverlayHost.LogRated("tf-sel-repeat", _ =>
                        $"Trace follow: a repeated selection event inside the settle, picture kept (#{_selRepeats})");
                return true;
            }
            FollowSession fs = _session;
            // After the settle the event is only logged and still counts as motion, because the
            // method returns false.
            if (fs != null && fs.Key == null && !fs.ViewsHidden && _lastSelKey != null && SelectionKey(app) == _lastSelKey)
                OverlayHost.LogRated("tf-sel-after", k =>
                    $"Trace follow: a selection event repeated the drawn selection after the settle, redrawn as motion (#{k})");
            return false;
        }

        /// The add-in's frames of the current stack, innermost first, for the repeat-selection instrumentation.
        static string OurFrames()
        {
            // Two frames are skipped so that this helper and its caller are left out. At most 12
            // of the add-in's frames are kept.
            return string.Join(" < ", new StackTrace(2)
                .GetFrames().Select(f => f.GetMethod())
                .Where(m => (m?.DeclaringType?.Namespace == null || m.DeclaringType.Namespace == "Lanvino")
                    || m?.DeclaringType?.Assembly == typeof(TraceFollow).Assembly)
                .Select(m => m.DeclaringType?.Name + "." + m.Name).Take(12));
        }

        internal static void OnAfterCalculate()
        {
            FollowSession fs = _session;
            if (!AnyOn || ShadowRecorder.IsSelfWriting || fs == null) return;
            fs.CalcEndedAtMs = Clock.ElapsedMilliseconds;
            // A kick only while the timer is armed and no run is under way.
            if (_timer?.Enabled == true && fs.Key == null && fs.Scroll == null && fs.Held == null) Arm(16);
        }

        /// The shadow's content callback: a content change ends a soft run and counts as motion.
        internal static void OnContentChange(bool calcOnly = false)
        {
            FollowSession fs = _session;
            if (!AnyOn || fs == null) return;
            // The generation moves on for every content change, even one that only kicks the look.
            _gen++;
            fs.ContentAtMs = Clock.ElapsedMilliseconds;
            KeyRun run = fs.Key;
            // A content change ends a soft run, because the selection's move is no longer what is
            // on screen.
            if (run != null && run.Soft) EndKeyRun(fs);
            // A calculation's end while the views are hidden and nothing moves only kicks the look.
            if (calcOnly && fs.ViewsHidden && CurrentMotion == MotionKind.None) Kick();
            else
                Motion(retry: false, MotionKind.Other);
        }

        /// Excel has been activated again: anything may have changed behind its back.
        internal static void OnActivate()
        {
            if (!AnyOn) return;
            // Both the sequence and the generation move on, because either can have changed while
            // Excel was inactive.
            _seq++; _gen++;            // the modal pair can recalc behind Excel's back
            Motion(retry: false, MotionKind.Other);
            PostEvery();
        }

        /// A wheel scroll's settle
        internal static void OnScrolled()
        {
            if (!AnyOn) return;
            _seq++;
            // The scroll is noted before Motion, so the motion sees an open scroll run with a 250
            // ms late time.
            NoteScroll(250);
            Motion(retry: false, MotionKind.Scroll);
        }

        /// Whether a settle is scheduled right now.
        internal static bool SettlePending
        {
            get
            {
                FollowSession fs = _session;
                return AnyOn && fs is { ViewsHidden: true };
            }
        }
    }
}
