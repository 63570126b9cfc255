/*
 * Paints temporary highlights onto Excel worksheets as expression conditional-format rules, each
 * tagged in its formula with a sentinel and a slot number so later passes can find, reuse, park or
 * delete it. A paint merges its layers by face, gives each a slot, reads the live rules, and can
 * plan every write first so it is refused if one would clear Excel's undo. It then writes rules
 * from the last layer to the first, sets their priorities and parks the slots it does not need.
 * Per-sheet state lives in SheetPool records kept in Pools, and a slot-position cache is shared by
 * every FindSlot call; that cache must be dropped whenever the rule collection changes. After an
 * edit, OnSheetChanged hides the affected colours and marks their pools stale. A timer then hands
 * a settle pass to Excel's main thread, which repaints the active stale sheet once Excel is ready
 * and the user has been quiet long enough.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino {

    /// <summary>
    /// <para><b>Temporary run colours.</b> Each colour layer is one Excel conditional-format rule
    /// whose formula carries a sentinel and a slot number, so the rule can be found again.
    /// Rules that are no longer needed are parked on an off-screen corner cell with a blank fill.</para>
    ///
    /// <para>Painting remembers WHICH sheets it painted in <c>Pools</c>, finds a sheet's record by
    /// workbook and sheet name, and after an edit hides the stale colours and repaints them once
    /// Excel is settled.</para>
    /// </summary>
    internal static class Painting {

        /// <summary>Excel's XlNone.</summary>
        internal const int XlNone = -4142;

        // XlFormatConditionType.xlExpression.
        private const int XlExpression = 2;

        /// <summary>XlColorIndex.xlColorIndexAutomatic.</summary>
        private const int XlAutomatic = -4105;

        /// <summary>
        /// Excel's continuous line style. WriteRule writes it to each border edge, and EdgeIs and
        /// FaceMatches compare edges against it.
        /// </summary>
        private const int XlContinuous = 1;

        /// <summary>
        /// IsPaintRule looks for either of these two texts anywhere in a rule's formula, and
        /// RemoveNames deletes workbook names spelled the same way.
        /// </summary>
        private const string NameOn = "Lanvino_On";
        private const string NameOff = "Lanvino_Off";

        /// <summary>
        /// Prefix of every slot rule's formula. It compares two constant texts, so it is TRUE in
        /// every cell. SlotFormula appends "*n" with n = slot + 1, so slot 3's rule reads this
        /// prefix followed by "*4", and IsOurs reads the slot back only when the prefix is followed
        /// by "*".
        /// </summary>
        private const string Sentinel = "=(\"Lanvino_On\"<>\"\")";

        /// <summary>The status line when there is no worksheet to act on.</summary>
        internal const string NoWorksheet = "cymelor: no active worksheet";

        /// <summary>Middle of a "not painted" status line.</summary>
        internal const string EngineRefused = "the engine refused (see the log)";

        /// <summary>
        /// When true, ScanSlot deletes extra rules it finds for one slot. Ordinary paints set it,
        /// keep-undo paints clear it, and HideRules switches it off for the length of a hide.
        /// </summary>
        private static bool _healDupes;
        /// <summary>
        /// In UndoMode.Plan, holds the description of the first write that would clear Excel's
        /// undo; null while none has been met.
        /// </summary>
        private static string? _planClears;

        /// <summary>
        /// Appended to a write's description to make the refusal text that Plan and a missed plan
        /// report.
        /// </summary>
        internal const string ClearsUndo = " - a write that clears Excel's Ctrl+Z";

        /// <summary>
        /// Set by Hide when it clears a sheet that was saved while painted; TakeHideNote hands it
        /// out once.
        /// </summary>
        private static string? _hideNote;

        /// <summary>
        /// A quoted marker that IsCymelorRule also accepts, so counts and sweeps catch rules that
        /// IsPaintRule alone would miss.
        /// </summary>
        private const string LegacyMark = "\"Lanvino_Mark\"";

        // Slot number -> 1-based position in the sheet's rule collection, for one sheet.
        private static Excel.Worksheet? _slotIndexWs;
        /// <summary>
        /// Valid only for _slotIndexWs. Adding, deleting, retargeting or reprioritising a rule can
        /// move positions, which is why each of those writes calls ForgetSlotIndex first.
        /// </summary>
        private static Dictionary<int, int>? _slotIndex;
        /// <summary>
        /// Slots seen more than once when the index was built; FindSlot skips the index for these
        /// and goes to ScanSlot.
        /// </summary>
        private static HashSet<int>? _slotDupes;
        /// <summary>
        /// Counts failed duplicate deletions this session; only the first three are logged.
        /// </summary>
        private static int _dupDeleteFailures;

        /// <summary>
        /// StyleSlot puts the first 64 plain ordinals in slots 0-63 and the first 64 bold ordinals
        /// in 64-127.
        /// </summary>
        private const int BoldSlotBase = 64;
        /// <summary>
        /// The single slot for an IsNumber layer. Style ordinals past 63 are placed above it, and
        /// CanReuseSlots checks the formula of any slot at or above it.
        /// </summary>
        private const int NumberSlot = 128;

        /// <summary>Where a font-only slot's numbers start — far above any cell slot.</summary>
        private const int FontOnlySlotBase = 1000000;

        /// <summary>Longest address text handed to one Range lookup.</summary>
        private const int MaxAddressChars = 240;

        /// <summary>Mutating COM calls issued by the current paint.</summary>
        private static int ComCalls;

        /// <summary>Reading COM calls issued by the current paint.</summary>
        private static int ScanCalls;

        /// <summary>Monotonic per paint.</summary>
        private static long _paintStamp;

        /// <summary>Quiet time required after the last push before a stale sheet is repainted.</summary>
        private const int SettleMs = 250;

        /// <summary>Retry wait while Excel is busy or the sheet is unreadable.</summary>
        private const int BusyMs = 150;

        /// <summary>Longest wait for the engine's idle reader before the settle reads for itself.</summary>
        private const int IdleWaitMaxMs = 2000;

        /// <summary>
        /// Key under which both activation handlers are added, so StopRepaints can remove them
        /// together.
        /// </summary>
        private const string RepaintEvents = "paint repaint";

        /// <summary>
        /// One-shot timer, created lazily by Arm and disposed by StopRepaints.
        /// </summary>
        private static Timer? _settleTimer;
        /// <summary>
        /// Whether the activation handlers are registered, so HoldActivation adds them once and
        /// StopRepaints removes them only when present.
        /// </summary>
        private static bool _activateHeld;
        /// <summary>
        /// Environment.TickCount at the last PushSettle; QuietMs measures from it and Run logs the
        /// time since it.
        /// </summary>
        private static int _pushTick;
        /// <summary>
        /// Tick at which a settle began waiting for the idle reader. Null means no wait is under
        /// way, and IdleRefreshed uses that as its gate.
        /// </summary>
        private static int? _idleWaitSince;

        /// <summary>Supplies the asker that repaints a feature after an edit.</summary>
        internal static Func<string, Repainter>? RepainterFor { get; set; }

        /// <summary>Edits heard by <see cref="OnSheetChanged"/>.</summary>
        internal static long EditsHeard { get; private set; }

        /// <summary>True iff the LAST pass wrote paint.</summary>
        internal static bool LastPaintWrote { get; private set; }

        /// <summary>
        /// The newest stamp handed out. Each paint gives its pool the next value, so a caller can
        /// compare stamps to tell whether a sheet was painted again.
        /// </summary>
        internal static long LastPaintStamp => _paintStamp;

        /// <summary>Writes by the hide machinery.</summary>
        internal static long HideWriteSerial { get; private set; }

        /// <summary>Native undo clears by the hide machinery.</summary>
        internal static long HideNativeUndoSerial { get; private set; }

        /// <summary>Priority writes so far.</summary>
        internal static long PriorityWrites { get; private set; }

        /// <summary>Native undo clears by the paint machinery.</summary>
        internal static long PaintNativeUndoSerial { get; private set; }

        /// <summary>
        /// RunOp splits its time between the snapshot sync and the engine query; Run resets both
        /// and logs them for each repaint.
        /// </summary>
        internal static long LastOpSyncMs { get; private set; }
        internal static long LastOpQueryMs { get; private set; }

        /// <summary>
        /// Hides every one of our rules everywhere. `keep` exempts one feature's highlights.
        /// </summary>
        internal static (int sheets, int failed) HideEverything(string? keep = null) {
            // With no pool there is nothing painted, so Excel is not even asked for the
            // application.
            if (Pools.Count == 0) return (0, 0);
            Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
            int sheets = 0, failed = 0;
            long undo = HideNativeUndoSerial;
            foreach (SheetPool p in Pools.ToList()) {
                // Skips pools with no feature and no unfinished cleanup, and the kept feature's
                // pools, so only sheets carrying paint or a pending cleanup are hidden.
                if ((p.Feature == null && !p.CleanupPending) || (keep != null && p.Feature == keep)) continue;
                if (Hide(app, p)) sheets++; else failed++;
            }
            // A changed serial means at least one hide cleared Excel's native undo, so the action
            // history is told a tool write happened.
            if (HideNativeUndoSerial != undo) {
                ActionHistory.NoteToolWrite(app, true);
                Log.Info($"Paints hidden ({sheets}) — history re-armed on what remains beneath them");
            }
            return (sheets, failed);
        }

        /// <summary>
        /// Removes a sheet's colours and forgets its pool; the workbook's legacy names go too
        /// once no pool is left on it.
        /// </summary>
        internal static bool ScrubSheet(Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, out bool hadPaint) {
            hadPaint = false;
            SheetPool? pool = Find(wb, ws);
            // hadPaint stays false for an untracked sheet.
            if (pool == null) return true; // not ours: nothing to repay
            // Reports whether the sheet carried paint, or an unfinished cleanup, before the scrub
            // ran.
            hadPaint = pool.Feature != null || pool.CleanupPending;
            bool removed = Scrub(pool);
            // Names go only after a successful scrub, because DropNames keeps them while any pool
            // on the workbook remains.
            if (removed) DropNames(wb);
            return removed;
        }

        /// <summary>Drops the workbook's legacy names when no pool on it remains.</summary>
        internal static void DropNames(Microsoft.Office.Interop.Excel.Workbook wb) {
            // Same compares workbook names, so any pool on a workbook of this name keeps the
            // names.
            if (Pools.Any(p => Same(p.Wb, wb))) return;
            bool saved;
            // The Saved flag is read before deleting names and put back after, so the deletion
            // does not mark the workbook unsaved. If the flag cannot be read, the workbook is
            // taken as saved.
            try { saved = wb.Saved; } catch { saved = true; }
            RemoveNames(wb);
            try { wb.Saved = saved; } catch { }
        }

        private static bool Same(Microsoft.Office.Interop.Excel.Workbook a, Microsoft.Office.Interop.Excel.Workbook b) {
            // Any COM failure, such as a closed workbook, counts as a different workbook.
            try { return a.Name == b.Name; } catch { return false; }
        }

        /// <summary>Clears every pool at session end.</summary>
        internal static void RestoreAll() {
            if (Pools.Count == 0) return;
            foreach (SheetPool p in Pools.ToList()) {
                string? feature = p.Feature;
                // A failed scrub is logged only for a pool that still carried a feature. Scrub
                // itself leaves that pool with CleanupPending set.
                if (!Scrub(p) && feature != null) Log.Error($"Could not remove {feature} rules (sheet gone or protected)", null);
            }
        }

        private static void RepaintsMayEnd() {
            // Once no pool owes a repaint, the settle timer and activation handlers are released.
            if (!AnyStale()) StopRepaints();
        }

        /// <summary>Appends to a status line which feature will repaint, and when.</summary>
        private static void AddRepaintTail(Excel.Application app, Excel.Workbook wb, ref string msg) {
            SheetPool? active = null;
            try {
                if (app.ActiveSheet is Excel.Worksheet ws && ws.Parent is Excel.Workbook book) active = Find(book, ws);
            } catch (COMException) { }
            // A stale active sheet is repainted by the next settle. RunSettle repaints only the
            // active sheet, so a stale sheet elsewhere in the workbook waits until it is shown.
            if (active?.Stale is { } own) {
                msg = msg + " · " + own.Feature + " repaints once Excel settles";
                return;
            }
            if (Pools.FirstOrDefault(p => p.Stale != null && Same(p.Wb, wb))?.Stale is { } other)
                msg = msg + " · " + other.Feature + " repaints when its sheet is next shown";
        }

        /// <summary>
        /// Records the status bar's serial right after a hide line, so BarIsOurs can tell whether
        /// anything has written to the bar since.
        /// </summary>
        private static void NoteHideLine()
            => _hideLine = StatusBarSafe.Serial;

        /// <summary>Builds a &amp;HBBGGRR run colour from 8-bit channels.</summary>
        internal static int Rgb(int r, int g, int b) => r + g * 256 + b * 65536;

        /// <summary>The sheet's pool, found by workbook and sheet name; pools whose sheet is gone are dropped.</summary>
        private static SheetPool? Find(Excel.Workbook wb, Excel.Worksheet ws) {
            string wbWanted, wsWanted;
            try {
                wbWanted = wb.Name;
                wsWanted = ws.Name;
            } catch {
                return null;
            }
            SheetPool? found = null;
            foreach (SheetPool p in Pools.ToList()) {
                string wbName = "", wsName = "";
                // HeldRefs.Of runs the name reads and classifies the held references. Gone pools
                // are removed here, so Find also prunes Pools, which is why it walks a copy.
                HeldRefs.Presence presence = HeldRefs.Of("a painted sheet", () => {
                    wbName = p.Wb.Name;
                    wsName = p.Ws.Name;
                    return null!;
                });
                if (presence == HeldRefs.Presence.Gone) {
                    if (p.Feature != null) Log.Error($"Dropping unrestorable {p.Feature} paint (sheet deleted or workbook closed)", null);
                    Pools.Remove(p);
                } else if (presence == HeldRefs.Presence.Unread) {
                    // When the names cannot be read, a pool can still match by COM reference
                    // identity.
                    if (found == null && ReferenceEquals(p.Ws, ws) && ReferenceEquals(p.Wb, wb)) found = p;
                } else if (found == null && wbName == wbWanted && wsName == wsWanted) {
                    found = p;
                }
            }
            return found;
        }

        /// <summary>
        /// Overload for callers that do not need the reason.
        /// </summary>
        internal static ClearResult ClearSheet(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, out string? feature)
            => ClearSheet(app, wb, ws, out feature, out _);

        internal static ClearResult ClearSheet(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, out string? feature, out string? why) {
            feature = null;
            why = null;
            SheetPool? pool = Find(wb, ws);
            // && binds tighter than ||. The sheet is Clean when it has no pool, or its pool has
            // neither a feature nor a pending cleanup.
            if (pool == null || pool.Feature == null && !pool.CleanupPending) return ClearResult.Clean;
            feature = pool.Feature;
            // Hide parks every rule and clears the pool's feature; on failure why holds the
            // protection classification.
            if (!Hide(app, pool, out why)) return ClearResult.Failed;
            return ClearResult.Restored;
        }

        /// <summary>Clears the active sheet when it carries this feature, paints it otherwise.</summary>
        internal static void Toggle(string feature, string logName, Action<Excel.Application, Excel.Workbook, Excel.Worksheet> paint) {
            Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
            if (!(app.ActiveSheet is Excel.Worksheet ws && ws.Parent is Excel.Workbook wb)) {
                Log.Info($"{logName}: no active worksheet");
                StatusBarSafe.Set(app, NoWorksheet);
                return;
            }
            // The same feature on the sheet means clear. Any other state goes to the paint
            // callback, which decides how to treat another feature's paint.
            if (FeatureOn(wb, ws) == feature) {
                ClearSheet(app, wb, ws, out _);
                return;
            }
            paint(app, wb, ws);
        }

        /// <summary>
        /// Overload that discards the refusal text.
        /// </summary>
        internal static bool ResponseReady(Excel.Application? say, JsonElement resp, string logName, params (string, PaintResponse.Shape)[] fields)
            => ResponseReady(say, resp, logName, out _, fields);

        internal static bool ResponseReady(Excel.Application? say, JsonElement resp, string logName, out string? refusal, params (string, PaintResponse.Shape)[] fields) {
            refusal = null;
            // Missing names the first listed field that is absent or of the wrong shape; null
            // means every field is usable.
            string? missing = PaintResponse.Missing(resp, fields);
            if (missing == null) return true;
            refusal = "the engine's answer has no usable '" + missing + "' (add-in and engine out of step)";
            Log.Error($"{logName} refused: {refusal}", null);
            // The status line, shown only when an application is given, tells the user the sheet
            // was left unchanged.
            if (say != null) StatusBarSafe.Set(say, "cymelor: " + logName + " not painted - " + refusal + " · the sheet is as it was");
            return false;
        }

        /// <summary>Syncs the workbook's snapshot and runs one engine query; null when it failed.</summary>
        internal static JsonDocument? RunOp(Excel.Workbook wb, string logName, object query, Excel.Application? say = null, bool sheets = false) {
            var sw = Stopwatch.StartNew();
            // The workbook's snapshot is synced before the query, so the engine reads the cells as
            // they are now.
            SnapshotBuilder.Instance.Sync(wb);
            LastOpSyncMs = sw.ElapsedMilliseconds;
            string request = JsonSerializer.Serialize<object>(query);
            // Test-only fault injection runs only when LANVINO_OP_FAULT named faults; it parses
            // the request back to match its op and sheet.
            if (OpFaults.Count > 0 && Faulted(request)) {
                Log.Error($"{logName} query failed: LANVINO_OP_FAULT (test only)", null);
                if (say != null) SayRefused(say, logName, sheets);
                return null;
            }
            JsonDocument doc = JsonDocument.Parse(NativeCore.QueryBook(SnapshotBuilder.BookId(wb, true), request));
            LastOpQueryMs = sw.ElapsedMilliseconds - LastOpSyncMs;
            JsonElement root = doc.RootElement;
            // On success the caller owns the returned document and must dispose it; on failure it
            // is disposed here and null is returned.
            if (root.TryGetProperty("ok", out JsonElement ok) && ok.GetBoolean()) return doc;
            Log.Error(logName + " query failed: " + (root.TryGetProperty("error", out JsonElement error) ? error.GetString() : "?"), null);
            doc.Dispose();
            if (say != null) SayRefused(say, logName, sheets);
            return null;
        }

        private static void SayRefused(Excel.Application app, string logName, bool sheets) {
            // sheets switches the wording for features that touch several sheets.
            StatusBarSafe.Set(app, "cymelor: " + logName + " not painted - " + EngineRefused + " · " + (sheets ? "the sheets are as they were" : "the sheet is as it was"));
        }

        /// <summary>Test-only injected query failures: "op:sheet;op:sheet".</summary>
        private static List<(string op, string sheet)> ParseOpFaults(string? spec) {
            var faults = new List<(string op, string sheet)>();
            if (string.IsNullOrWhiteSpace(spec)) return faults;
            // Entries split on ';' and each on its first ':'. For example "sum:Data;count:Totals"
            // gives (sum, Data) and (count, Totals), while parts with no colon or a leading colon
            // are skipped.
            foreach (string part in spec!.Split(';')) {
                int colon = part.IndexOf(':');
                if (colon > 0) faults.Add((part.Substring(0, colon).Trim(), part.Substring(colon + 1).Trim()));
            }
            if (faults.Count > 0)
                Log.Info("LANVINO_OP_FAULT (test only): " + string.Join("; ", faults.Select(f => f.op + " on '" + f.sheet + "'")));
            return faults;
        }

        private static bool Faulted(string request) {
            try {
                using JsonDocument doc = JsonDocument.Parse(request);
                string? op = doc.RootElement.TryGetProperty("op", out JsonElement o) ? o.GetString() : null;
                string? sheet = doc.RootElement.TryGetProperty("sheet", out JsonElement s) ? s.GetString() : null;
                return OpFaults.Any(f => f.op == op && f.sheet == sheet);
            } catch {
                return false;
            }
        }

        internal static Dictionary<string, int> CountClasses(JsonElement resp, out List<string> parts) {
            parts = new List<string>();
            var counts = new Dictionary<string, int>();
            foreach (JsonElement c in resp.GetProperty("classes").EnumerateArray()) {
                string name = c.GetProperty("name").GetString() ?? "";
                int cells = c.GetProperty("cells").GetInt32();
                // A repeated class name overwrites its earlier count, but both entries stay in
                // parts.
                counts[name] = cells;
                parts.Add($"{cells} {name}");
            }
            return counts;
        }

        internal static List<Layer> LayersFromClasses(JsonElement resp, Func<string, bool> known, Func<string, int> colorFor) {
            var layers = new List<Layer>();
            foreach (JsonElement c in resp.GetProperty("classes").EnumerateArray()) {
                string name = c.GetProperty("name").GetString() ?? "";
                // Only classes the caller knows become layers, one per class, in response order.
                if (known(name)) AddLayer(layers, colorFor(name), c.GetProperty("rects"));
            }
            return layers;
        }

        internal static void AddLayer(List<Layer> layers, int color, JsonElement rects) {
            var layer = new Layer(color);
            // Every rect of the array is added, even when there are none. MergeByColor later drops
            // an empty layer because KeepSlot is false here.
            layer.Add(rects);
            layers.Add(layer);
        }

        internal static void PaintClassMap(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, string feature, JsonElement resp,
            string overlayClass, string overlayLabel, string overlayCountField, string overlayRectsField,
            Func<string, bool> known, Func<string, int> colorFor, Func<List<string>, string> summaryOf) {
            Dictionary<string, int> counts = CountClasses(resp, out List<string> parts);
            int overlay = resp.GetProperty(overlayCountField).GetInt32();
            // The overlay count replaces any class entry of the same name, and it is added to the
            // summary only when positive.
            counts[overlayClass] = overlay;
            if (overlay > 0) parts.Add($"{overlay} {overlayLabel}");
            List<Layer> layers = LayersFromClasses(resp, known, colorFor);
            // The overlay is added last. Unless its face merges into an earlier layer,
            // ApplyPriorities gives it priority 1, so its fill wins over class colours where they
            // overlap.
            AddLayer(layers, colorFor(overlayClass), resp.GetProperty(overlayRectsField));
            // displace is true and replaceCurrent false, so another feature's paint on the sheet
            // is hidden rather than refused.
            PaintSheet(app, wb, ws, feature, layers, summaryOf(parts), false, true, null, PaintRecord.Of(counts, colorFor, null, null));
        }

        internal static bool IsActive(Excel.Application app, string feature) {
            // Matches the active workbook and sheet by name; any COM failure counts as not active.
            try {
                string? book = app.ActiveWorkbook?.Name;
                string? sheet = (app.ActiveSheet as Excel.Worksheet)?.Name;
                if (book == null || sheet == null) return false;
                foreach (SheetPool p in Pools) {
                    if (p.Feature != feature) continue;
                    try {
                        if (p.Wb.Name == book && p.Ws.Name == sheet) return true;
                    } catch { }
                }
                return false;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Overload without the refusal text: no screen kept on, no undo planning.
        /// </summary>
        internal static bool PaintSheet(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, string feature, List<Layer> layers, string summary,
            bool replaceCurrent = false, bool displace = false, List<IAction>? collect = null, PaintRecord? record = null)
            => PaintSheet(app, wb, ws, feature, layers, summary, out _, replaceCurrent, displace, collect, record, false, false);

        /// <summary>
        /// Paints the layers onto the sheet, reusing the sheet's slot rules where they exist. With
        /// <paramref name="keepUndo"/> the paint is planned first and refused if any write would
        /// clear Excel's undo stack.
        /// </summary>
        internal static bool PaintSheet(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, string feature, List<Layer> layers, string summary,
            out string? refusal, bool replaceCurrent = false, bool displace = false, List<IAction>? collect = null, PaintRecord? record = null,
            bool keepScreenOn = false, bool keepUndo = false) {
            refusal = null;
            // Cleared first, so every early refusal below reports that nothing was written.
            LastPaintWrote = false;
            AddIn.RequireWriteReady();
            // ShapeSupported sets its own status line when it refuses.
            if (!ShapeSupported(app, layers)) {
                refusal = "an unsupported paint shape";
                return false;
            }
            SheetPool? pool = Find(wb, ws);
            // A keep-undo paint needs an existing pool to plan against.
            if (keepUndo && pool == null) {
                refusal = "the sheet's paint is no longer tracked";
                return false;
            }
            // A keep-undo paint refuses an unfinished cleanup rather than retrying it, since that
            // retry is not planned.
            if (keepUndo && pool!.CleanupPending) {
                refusal = "an earlier highlight cleanup on this sheet is unfinished";
                return false;
            }
            // An ordinary paint retries an unfinished cleanup first; if that retry fails, its
            // reason becomes the refusal.
            if (pool != null && pool.CleanupPending && !Hide(app, pool, out refusal)) return false;
            // True when the sheet carries a different feature's paint.
            bool other = pool?.Feature != null && pool.Feature != feature;
            // With displace, the other feature is hidden further down. Otherwise MayPaintOver
            // allows only an unpainted sheet, or replaceCurrent over the same feature.
            if (!(displace && other) && !MayPaintOver(pool, feature, replaceCurrent)) {
                refusal = "the sheet holds another feature's paint";
                return false;
            }
            if (RefusedByProtection(app, ws)) {
                refusal = "'" + ws.Name + "' is protected";
                return false;
            }
            var sw = Stopwatch.StartNew();
            // Counters are reset so FinishPaint's log line reports this paint alone.
            ComCalls = 0;
            ScanCalls = 0;
            // Drops any cache from an earlier sheet or pass, so slot positions are read fresh.
            ForgetSlotIndex();
            List<Layer> merged = MergeByColor(layers);
            // For layers [plain red, bold blue, plain green, IsNumber] the slots are 0, 64, 1 and
            // 128.
            List<int> slots = AssignSlots(merged);
            if (!CanReuseSlots(ws, merged, slots, out string reason)) {
                StatusBarSafe.Set(app, "cymelor: " + reason);
                Log.Info(feature + " refused: " + reason);
                refusal = reason;
                return false;
            }
            // Displacement waits until every check has passed, so a refused paint leaves the other
            // feature's colours on.
            if (displace && other && !Hide(app, pool!, out string? why)) {
                refusal = "the " + pool!.Feature + " paint here would not come off - " + why;
                return false;
            }
            LiveRules live;
            if (keepUndo) {
                string? planned = Plan(app, ws, pool!, feature, merged, slots, out live);
                if (planned != null) {
                    ForgetSlotIndex();
                    refusal = planned;
                    return false;
                }
            } else {
                // An ordinary paint heals duplicate slot rules while it reads the live rules.
                _healDupes = true;
                live = ReadLiveRules(app, ws, pool, feature, merged, slots);
            }
            // live.Unchanged is true only when pool.Feature equals feature, so pool is non-null
            // here. When every slot already has its target, face and priority, and all other rules
            // are parked, only the stamp and record change, and LastPaintWrote stays false.
            if (live.Unchanged && UnusedRulesHidden(ws, new HashSet<int>(slots), pool!)) {
                ForgetSlotIndex();
                pool!.PaintStamp = ++_paintStamp;
                pool.Record = record;
                StatusBarSafe.Set(app, summary);
                return true;
            }
            // The Saved flag is restored in the finally block, so painting does not mark the
            // workbook unsaved.
            bool saved = wb.Saved;
            var quiet = new ExcelQuiet(app, !keepScreenOn, false, false, false, "Paint", false);
            LastPaintWrote = true;
            // In Keep mode a write that would clear undo throws WouldClearUndo instead of running,
            // even after a clean plan.
            if (keepUndo) _undoMode = UndoMode.Keep;
            // Duplicates are healed only when undo need not be kept, because deleting a rule
            // clears it.
            _healDupes = !keepUndo;
            try {
                pool ??= CreatePool(wb, ws);
                pool.HiddenProof = null;
                int created = 0, reused = 0;
                var keep = new HashSet<int>(slots);
                // Walks from the last layer to the first, the same order Plan walks.
                for (int i = merged.Count - 1; i >= 0; i--)
                    WriteRule(ws, pool, slots[i], merged[i], live.Targets[i], live.SameTarget[i], live.SameFace[i], ref created, ref reused);
                // Layer i gets priority count - i, so the last layer sits on top.
                ApplyPriorities(ws, merged.Count, slots);
                // Parks and blanks every rule of ours outside the slots just written.
                HideRules(ws, keep, pool);
                // From here on StyledSlots is trusted, which lets HideRules skip font resets for
                // slots it knows are unstyled.
                pool.StyleStateKnown = true;
                // The mode is reset before FinishPaint, so nothing after the writes is held to the
                // plan.
                _undoMode = UndoMode.Any;
                // journal is true for ordinary paints, which go into paint history. A keep-undo
                // paint only stamps its pool.
                FinishPaint(app, wb, ws, pool, feature, layers, summary, replaceCurrent, merged.Count, created, reused, sw, collect, record, !keepUndo);
                return true;
            } catch (Exception ex) {
                // In KeepSkip the unwind skips hides that would clear undo and reports them as
                // refused, so the cleanup stays pending instead.
                if (keepUndo) _undoMode = UndoMode.KeepSkip;
                Exception? cleanup = UnwindFailedPaint(ws, pool, feature, ex);
                _undoMode = UndoMode.Any;
                // The WouldClearUndo may arrive on its own, or inside the AggregateException that
                // HideRules throws.
                WouldClearUndo? missed = PlanMissed(ex);
                if (missed != null) {
                    Log.Error($"{feature} repaint: the plan said every write keeps Excel's Ctrl+Z, but the write path met one that clears it ({missed.Message}) - not written, the colours stay off", null);
                    refusal = missed.Message + ClearsUndo;
                } else {
                    // Any other failure is described through the sheet's format-cells permission.
                    refusal = Protection.Classify(ws, SheetPermission.FormatCells, ex, null).Text;
                }
                if (cleanup != null)
                    refusal = refusal + "; highlight cleanup incomplete - " + Protection.Classify(ws, SheetPermission.FormatCells, cleanup, null).Text;
                StatusBarSafe.Set(app, "cymelor: colours not painted - " + refusal);
                return false;
            } finally {
                _undoMode = UndoMode.Any;
                _healDupes = false;
                quiet.Dispose();
                try { wb.Saved = saved; } catch { }
                ForgetSlotIndex();
            }
        }

        private static WouldClearUndo? PlanMissed(Exception ex) {
            // Keep mode throws WouldClearUndo directly from WriteRule or ApplyPriorities.
            if (ex is WouldClearUndo direct) return direct;
            // HideRules collects failures into an AggregateException; the first WouldClearUndo
            // inside it is taken.
            if (ex is AggregateException all) return all.InnerExceptions.OfType<WouldClearUndo>().FirstOrDefault();
            return null;
        }

        /// <summary>Whether a write of this undo effect may go ahead in the current mode.</summary>
        private static bool Writes(UndoEffect effect, string what) {
            // Plan never writes: every call returns false and only the first clearing write is
            // noted, so the plan walks the real paint's code without touching the sheet. Keep
            // throws on a clearing write, KeepSkip skips it, and Any allows everything.
            switch (_undoMode) {
                case UndoMode.Plan:
                    if (effect == UndoEffect.Clears && _planClears == null) _planClears = what;
                    return false;
                case UndoMode.Keep:
                    if (effect == UndoEffect.Clears) throw new WouldClearUndo(what);
                    break;
                case UndoMode.KeepSkip:
                    if (effect == UndoEffect.Clears) return false;
                    break;
            }
            return true;
        }

        /// <summary>Walks the paint without writing; returns the first undo-clearing write it would need, or null.</summary>
        private static string? Plan(Excel.Application app, Excel.Worksheet ws, SheetPool pool, string feature, List<Layer> merged, List<int> slots, out LiveRules live) {
            // Starts with no clearing write recorded and puts every Writes call into plan mode.
            _planClears = null;
            _undoMode = UndoMode.Plan;
            try {
                live = ReadLiveRules(app, ws, pool, feature, merged, slots);
                // Writes are walked only when the read found something to change, mirroring
                // PaintSheet's early return for an unchanged sheet.
                if (_planClears == null && (!live.Unchanged || !UnusedRulesHidden(ws, new HashSet<int>(slots), pool))) {
                    int created = 0, reused = 0;
                    // Stops at the first clearing write, since one is enough to refuse.
                    for (int i = merged.Count - 1; i >= 0 && _planClears == null; i--)
                        WriteRule(ws, pool, slots[i], merged[i], live.Targets[i], live.SameTarget[i], live.SameFace[i], ref created, ref reused);
                    if (_planClears == null) ApplyPriorities(ws, merged.Count, slots);
                    if (_planClears == null) HideRules(ws, new HashSet<int>(slots), pool);
                }
                // For example, a needed bold face yields "a bold face would be drawn" followed by
                // ClearsUndo.
                return _planClears == null ? null : _planClears + ClearsUndo;
            } catch (Exception e) {
                live = new LiveRules(0);
                Log.Info($"{feature} repaint: its colour rules could not all be read for the plan ({e.GetType().Name}: {e.Message})");
                return "its colour rules could not all be read, so whether the repaint keeps Excel's Ctrl+Z is not known";
            } finally {
                // Mode and slot cache are reset even when reading throws.
                _undoMode = UndoMode.Any;
                ForgetSlotIndex();
            }
        }

        private static bool ShapeSupported(Excel.Application app, List<Layer> layers) {
            // Layers of Predicate.Always are unlimited.
            List<Layer> conditional = layers.Where(l => l.Condition != Predicate.Always).ToList();
            // At most one conditional layer is allowed, and it must be IsNumber, not bold, and
            // cover exactly one rect. There is one NumberSlot, and SlotFormula anchors its
            // ISNUMBER reference on the target's top-left cell.
            if (conditional.Count > 1 || conditional.Any(l => l.Condition != Predicate.IsNumber || l.FontBold || l.Rects.Count != 1)) {
                StatusBarSafe.Set(app, "cymelor: unsupported conditional paint shape — colours not painted");
                return false;
            }
            return true;
        }

        private static bool MayPaintOver(SheetPool? pool, string feature, bool replaceCurrent) {
            // Refuses when any feature's paint is present, unless replaceCurrent is set and it is
            // the same feature. Painting "A" over "A" therefore needs replaceCurrent.
            if (pool?.Feature != null && (!replaceCurrent || pool.Feature != feature)) {
                Log.Error($"{feature}: sheet still holds another feature's paint — refusing to paint over it", null);
                return false;
            }
            return true;
        }

        private static bool RefusedByProtection(Excel.Application app, Excel.Worksheet ws) {
            try {
                // Refuses only when contents are protected, protection is not UI-only, and
                // formatting cells is not allowed. A failed read counts as not refused.
                if (ws.ProtectContents && !ws.ProtectionMode && !ws.Protection.AllowFormattingCells) {
                    string line = "cymelor: '" + ws.Name + "' is protected — colours not painted";
                    StatusBarSafe.Set(app, line);
                    Log.Info(line);
                    return true;
                }
            } catch { }
            return false;
        }

        private static List<int> AssignSlots(List<Layer> merged) {
            var slots = new List<int>(merged.Count);
            int plain = 0, bold = 0, fontOnly = 0;
            foreach (Layer layer in merged) {
                // ShapeSupported allows at most one IsNumber layer, so NumberSlot is never
                // assigned twice.
                if (layer.Condition == Predicate.IsNumber) slots.Add(NumberSlot);
                else if (layer.FontOnly) slots.Add(checked(FontOnlySlotBase + fontOnly++));
                else slots.Add(StyleSlot(layer.FontBold, layer.FontBold ? bold++ : plain++));
            }
            return slots;
        }

        private static LiveRules ReadLiveRules(Excel.Application app, Excel.Worksheet ws, SheetPool? pool, string feature, List<Layer> merged, List<int> slots) {
            var live = new LiveRules(merged.Count) {
                Targets = merged.Select(l => l.Rects.Count == 0 ? Park(ws) : UnionOf(app, ws, l.Rects)).ToList(),
                Unchanged = pool?.Feature == feature
            };
            for (int i = 0; i < merged.Count; i++) {
                Excel.FormatCondition? rule = FindSlot(ws, slots[i]);
                live.Exists[i] = rule != null;
                live.SameTarget[i] = rule != null
                    && rule.AppliesTo.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing)
                       == live.Targets[i].get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                live.SameFace[i] = rule != null && FaceMatches(rule, merged[i]);
                // Font-only slots are placed with SetLastPriority, so their priority is not
                // checked. Other slots must sit at count - i: with 3 layers, layer 0 needs
                // priority 3.
                live.InPlace[i] = slots[i] >= FontOnlySlotBase || rule != null && rule.Priority == merged.Count - i;
                live.Unchanged &= live.SameTarget[i] && live.SameFace[i] && live.InPlace[i];
            }
            return live;
        }

        /// <summary>Creates or retargets one slot's rule and sets its fill, font and borders.</summary>
        private static void WriteRule(Excel.Worksheet ws, SheetPool pool, int slot, Layer layer, Excel.Range target, bool sameTarget, bool sameFace, ref int created, ref int reused) {
            Excel.FormatCondition? rule = FindSlot(ws, slot);
            bool fresh = false;
            // In Plan mode every Writes returns false, so a missing rule is recorded as an
            // undo-clearing need, because adding it means placing it. In the other modes the add
            // goes ahead.
            if (rule == null) {
                if (!Writes(UndoEffect.Keeps, "a colour rule is added")) {
                    Writes(UndoEffect.Clears, "a colour rule it needs is not on the sheet, and a new one would be added and placed");
                    return;
                }
                ComCalls++;
                // Adding a rule shifts positions, so the slot cache is dropped.
                ForgetSlotIndex();
                rule = (Excel.FormatCondition)target.FormatConditions.Add((Excel.XlFormatConditionType)XlExpression, Type.Missing, SlotFormula(slot, layer, target));
                bool stops = false;
                try { stops = rule.StopIfTrue; } catch { }
                // Stop If True on a new rule would stop Excel from evaluating the rules below it.
                // Switching it off counts as an undo-clearing write.
                if (stops && Writes(UndoEffect.Clears, "a new colour rule's Stop If True would be switched off")) {
                    try { rule.StopIfTrue = false; } catch { }
                }
                created++;
                fresh = true;
            } else if (!sameTarget && Writes(UndoEffect.Keeps, "a colour rule is retargeted")) {
                ComCalls++;
                ForgetSlotIndex();
                rule.ModifyAppliesToRange(target);
                reused++;
            }
            // The rule is found again after each write, because a write can move it in the
            // collection.
            rule = FindSlot(ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after retarget");
            if (!sameFace && !layer.FontOnly && Writes(UndoEffect.Keeps, "a colour rule's fill is set")) {
                ComCalls++;
                // A kept slot with no rects gets no fill, so the rule stays but paints nothing.
                if (layer.Rects.Count == 0) rule.Interior.Pattern = XlNone;
                else rule.Interior.Color = layer.Color;
            }
            rule = FindSlot(ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after colour");
            // A font-only layer carries no fill, border or bold, only a font colour.
            if (layer.FontOnly) {
                if (!sameFace && layer.FontColor is int only && Writes(UndoEffect.Keeps, "a font-only colour is set")) {
                    ComCalls++;
                    rule.Font.Color = only;
                }
                return;
            }
            // A styled face is always written. An unstyled reused rule is also reset when the
            // style state is unknown or the slot was styled before, so leftover font or border is
            // cleared; a fresh unstyled rule is skipped.
            bool styled = layer.FontColor != null || layer.BorderColor != null || layer.FontBold;
            if (!sameFace && (styled || !fresh && (!pool.StyleStateKnown || pool.StyledSlots.Contains(slot)))) {
                bool addBold = layer.FontBold && !HoldsBold(rule);
                bool font = Writes(UndoEffect.Keeps, "a colour rule's font colour is set");
                // Drawing bold clears undo, while a font colour keeps it; each is counted only if
                // its mode allows it.
                bool bold = addBold && Writes(UndoEffect.Clears, "a bold face would be drawn");
                if (font | bold) {
                    ComCalls++;
                    try {
                        if (font) {
                            // With no font colour the rule goes back to automatic.
                            if (layer.FontColor is int fontColor) rule.Font.Color = fontColor;
                            else rule.Font.ColorIndex = XlAutomatic;
                        }
                        if (bold) {
                            rule.Font.Bold = true;
                            // Counts clearing writes that actually ran; Run compares this serial
                            // to learn whether a repaint cleared undo.
                            PaintNativeUndoSerial++;
                        }
                    } catch (Exception ex) {
                        // A refused style write is logged once per slot and the fill is left on.
                        StyleWriteFailed(slot, "font", ex);
                    }
                    rule = FindSlot(ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after font");
                }
                if (layer.BorderColor is int border) {
                    foreach (int edge in BorderEdges) {
                        // The edge style is written only when not already continuous, since that
                        // write clears undo. The colour, which keeps undo, is set on every pass.
                        if (!EdgeIs(rule, edge, XlContinuous) && Writes(UndoEffect.Clears, "a border face would be drawn")) {
                            ComCalls++;
                            try {
                                rule.Borders[(Excel.XlBordersIndex)edge].LineStyle = XlContinuous;
                                PaintNativeUndoSerial++;
                            } catch (Exception ex) {
                                StyleWriteFailed(slot, $"border style (edge {edge})", ex);
                            }
                            rule = FindSlot(ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after edge style");
                        }
                        if (Writes(UndoEffect.Keeps, "a border edge's colour is set")) {
                            ComCalls++;
                            try {
                                rule.Borders[(Excel.XlBordersIndex)edge].Color = border;
                            } catch (Exception ex) {
                                StyleWriteFailed(slot, $"border colour (edge {edge})", ex);
                            }
                            rule = FindSlot(ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after edge colour");
                        }
                    }
                } else if (!fresh && !BordersNone(rule) && Writes(UndoEffect.Clears, "a reused colour rule's border would be reset")) {
                    ComCalls++;
                    try {
                        rule.Borders.LineStyle = XlNone;
                        PaintNativeUndoSerial++;
                    } catch (Exception ex) {
                        StyleWriteFailed(slot, "border reset", ex);
                    }
                    rule = FindSlot(ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after border reset");
                }
            }
            // A plan must not change what the pool believes about its slots.
            if (_undoMode == UndoMode.Plan) return;
            // Records whether the slot now carries a font or border face, for later resets and
            // hides.
            if (styled) pool.StyledSlots.Add(slot);
            else pool.StyledSlots.Remove(slot);
        }

        private static bool HoldsBold(Excel.FormatCondition rule) {
            try {
                // An unreadable bold counts as not bold, so bold is written.
                return rule.Font.Bold is bool bold && bold;
            } catch {
                return false;
            }
        }

        private static bool EdgeIs(Excel.FormatCondition rule, int edge, int style) {
            object lineStyle;
            try {
                lineStyle = rule.Borders[(Excel.XlBordersIndex)edge].LineStyle;
            } catch (COMException) {
                return false;
            }
            // An unset or mixed edge counts as not matching the style.
            if (lineStyle == null || lineStyle is DBNull) return false;
            return Convert.ToInt32(lineStyle, CultureInfo.InvariantCulture) == style;
        }

        private static bool BordersNone(Excel.FormatCondition rule) {
            try {
                foreach (int edge in BorderEdges)
                    if (!UnsetOr(rule.Borders[(Excel.XlBordersIndex)edge].LineStyle, XlNone)) return false;
                return true;
            } catch {
                return false;
            }
        }

        private static void StyleWriteFailed(int slot, string what, Exception ex) {
            try {
                // Add returns false for a slot already logged, so each slot's refusal is logged
                // once.
                if (_styleFailSlots.Add(slot))
                    Log.Warn($"Paint: slot {slot}'s {what} write was refused ({ex.GetType().Name}: {ex.Message}) - the fill is on, "
                        + "the font/border face may be missing; later refusals on this slot are not logged");
            } catch { }
        }

        private static void ApplyPriorities(Excel.Worksheet ws, int count, List<int> slots) {
            // With slots [0, 64, 1], slot 1 gets priority 1, slot 64 gets 2 and slot 0 gets 3.
            for (int i = count - 1; i >= 0; i--) {
                Excel.FormatCondition? rule = FindSlot(ws, slots[i]);
                if (rule == null) {
                    // In a plan a missing rule is recorded as needing placement; in a real paint a
                    // vanished slot throws and the paint unwinds.
                    if (_undoMode == UndoMode.Plan)
                        Writes(UndoEffect.Clears, "a colour rule it needs is not on the sheet, and a new one would be placed");
                    else
                        throw new InvalidOperationException($"slot {slots[i]} vanished before priority");
                } else if (slots[i] >= FontOnlySlotBase) {
                    if (Writes(UndoEffect.Clears, "a font-only colour would be ordered last")) {
                        ComCalls++;
                        ForgetSlotIndex();
                        // Each font-only rule is moved to the bottom, after every cell colour.
                        // This counts as clearing undo.
                        rule.SetLastPriority();
                        PaintNativeUndoSerial++;
                    }
                } else {
                    int priority = count - i;
                    // Only rules out of place are moved. Setting Priority clears undo, and moves
                    // other rules, so the cache is dropped.
                    if (rule.Priority != priority && Writes(UndoEffect.Clears, "its colour rules are out of order (another rule was put above them) and would be reordered")) {
                        ComCalls++;
                        ForgetSlotIndex();
                        rule.Priority = priority;
                        PriorityWrites++;
                        PaintNativeUndoSerial++;
                    }
                }
            }
        }

        private static void FinishPaint(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, SheetPool pool, string feature, List<Layer> layers, string summary,
            bool replaceCurrent, int ruleCount, int created, int reused, Stopwatch sw, List<IAction>? collect, PaintRecord? record, bool journal) {
            // A finished paint clears any pending cleanup and takes ownership of the sheet for
            // this feature.
            pool.CleanupPending = false;
            pool.Feature = feature;
            pool.Layers = layers;
            pool.Record = record;
            // The asker used after an edit to repaint this feature.
            pool.AskAgain = RepainterFor?.Invoke(feature);
            // The paint is current, so no repaint is owed.
            pool.Stale = null;
            // CoAuthorNote returns text only for an AutoSave workbook not yet warned.
            string? note = CoAuthorNote(wb);
            if (note != null) summary = summary + " · " + note;
            sw.Stop();
            Log.Info($"{feature} {(journal ? "painted" : "repainted")} [{ws.Name}] — {ruleCount} rule(s) ({created} created, {reused} retargeted), {ComCalls:N0} mutating + {ScanCalls:N0} scan COM calls, {sw.ElapsedMilliseconds} ms");
            Log.Info(summary);
            // A keep-undo repaint only stamps the pool: no status line and no history entry.
            if (!journal) {
                pool.PaintStamp = ++_paintStamp;
                return;
            }
            StatusBarSafe.Set(app, summary);
            // replaceCurrent drops the sheet's earlier history entry before the new one is
            // recorded.
            if (replaceCurrent) PaintHistory.Forget(wb, ws);
            // With collect, the caller gathers entries from several sheets; otherwise the entry is
            // recorded and history armed now.
            if (collect != null) {
                collect.Add(PaintHistory.Entry(wb, ws, feature, layers, summary, record));
            } else {
                PaintHistory.Record(wb, ws, feature, layers, summary, record);
                PaintHistory.Arm(app);
            }
            pool.PaintStamp = ++_paintStamp;
        }

        private static Exception? UnwindFailedPaint(Excel.Worksheet ws, SheetPool? pool, string feature, Exception ex) {
            Log.Error($"{feature} paint failed — hiding Lanvino rules", ex);
            Exception? cleanup = null;
            try {
                // Every rule of ours is parked, including slots the failed paint had just written.
                HideRules(ws, null, pool);
            } catch (Exception e) {
                cleanup = e;
                Log.Error($"{feature} cleanup incomplete — keeping rules for retry", e);
            }
            if (pool != null) {
                // If the cleanup failed, the pool keeps its feature and CleanupPending, so the
                // next paint or clear retries the hide.
                pool.CleanupPending = cleanup != null;
                if (cleanup == null) pool.Feature = null;
                pool.Layers = null;
                pool.Record = null;
                pool.AskAgain = null;
                pool.Stale = null;
                // History is forgotten only when the sheet really came clean.
                if (cleanup == null) PaintHistory.Forget(pool.Wb, pool.Ws);
            }
            return cleanup;
        }

        private static bool UnsetOr(object value, int expected) {
            // An unset or mixed value counts as matching.
            bool unset = value == null || value is DBNull;
            return unset || Convert.ToInt32(value, CultureInfo.InvariantCulture) == expected;
        }

        /// <summary>Whether the rule already shows the layer's fill, font and borders.</summary>
        private static bool FaceMatches(Excel.FormatCondition rule, Layer layer) {
            try {
                // A font-only layer matches on font colour alone; without a wanted colour it never
                // matches.
                if (layer.FontOnly) {
                    if (!(layer.FontColor is int wanted)) return false;
                    object color = rule.Font.Color;
                    if (color == null || color is DBNull) return false;
                    return Convert.ToInt32(rule.Font.Color, CultureInfo.InvariantCulture) == wanted;
                }
                // A kept empty slot matches only when its fill pattern is XlNone.
                if (layer.Rects.Count == 0) {
                    object pattern = rule.Interior.Pattern;
                    return pattern != null && !(pattern is DBNull)
                        && Convert.ToInt32(rule.Interior.Pattern, CultureInfo.InvariantCulture) == XlNone;
                }
                // Fill colour must match, and the pattern must be solid or unset.
                if (Convert.ToInt32(rule.Interior.Color, CultureInfo.InvariantCulture) != layer.Color
                    || !UnsetOr(rule.Interior.Pattern, (int)Excel.XlPattern.xlPatternSolid)) return false;
                // With a font colour it must match exactly; without one the font must be automatic
                // or unset.
                if (layer.FontColor is int font) {
                    if (Convert.ToInt32(rule.Font.Color, CultureInfo.InvariantCulture) != font) return false;
                } else if (!UnsetOr(rule.Font.ColorIndex, XlAutomatic)) {
                    return false;
                }
                if (layer.FontBold) {
                    if (!(rule.Font.Bold is bool bold && bold)) return false;
                } else if (!UnsetOr(rule.Font.Bold, 0)) {
                    return false;
                }
                // Each edge must be continuous in the border colour, or have no line when the
                // layer has no border.
                foreach (int edge in BorderEdges) {
                    Excel.Border b = rule.Borders[(Excel.XlBordersIndex)edge];
                    if (layer.BorderColor is int border) {
                        if (Convert.ToInt32(b.LineStyle, CultureInfo.InvariantCulture) != XlContinuous
                            || Convert.ToInt32(b.Color, CultureInfo.InvariantCulture) != border) return false;
                    } else if (!UnsetOr(b.LineStyle, XlNone)) {
                        return false;
                    }
                }
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>Whether every rule of ours outside <paramref name="keep"/> is parked and blank.</summary>
        private static bool UnusedRulesHidden(Excel.Worksheet ws, ISet<int> keep, SheetPool pool) {
            Excel.FormatConditions all = ws.Cells.FormatConditions;
            int count = all.Count;
            string kept = string.Join(",", keep.OrderBy(k => k));
            // HiddenProof caches an earlier success. If the rule count and kept-slot list (for
            // example "0,1,64") are unchanged, the scan is skipped.
            if (pool.HiddenProof is { } proof && proof.ruleCount == count && proof.slots == kept) return true;
            string parkAt = Park(ws).get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            var unreadable = new List<Exception>();
            for (int i = 1; i <= count; i++) {
                if (!(all.Item(i) is Excel.FormatCondition rule)) continue;
                bool ours = IsOurs(rule, out int slot, unreadable);
                // One unreadable rule means hiding cannot be proven.
                if (unreadable.Count > 0) return false;
                if (!ours || keep.Contains(slot)) continue;
                // A rule with no slot number never counts as hidden, and neither does a rule off
                // the park cell.
                if (slot < 0 || rule.AppliesTo.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) != parkAt) return false;
                // Font-only rules have no fill, so only cell-colour slots must have a blank
                // pattern.
                if (slot < FontOnlySlotBase && !Equals(rule.Interior.Pattern, XlNone)) return false;
            }
            // Stored only after every rule checked out.
            pool.HiddenProof = (count, kept);
            return true;
        }

        private static bool Hide(Excel.Application app, SheetPool pool) => Hide(app, pool, out _);

        /// <summary>Hides every rule on the pool's sheet and forgets its paint.</summary>
        private static bool Hide(Excel.Application app, SheetPool pool, out string? why) {
            why = null;
            string name = "?";
            try { name = pool.Ws.Name; } catch { }
            bool saved;
            // If the Saved flag cannot be read, the workbook is taken as saved.
            try { saved = pool.Wb.Saved; } catch { saved = true; }
            string? feature = pool.Feature;
            // Read before the hide, so history can be re-armed afterwards if it was armed.
            bool armed = ShadowRecorder.WasArmed;
            long undo = HideNativeUndoSerial;
            bool hidden = false;
            var sw = Stopwatch.StartNew();
            try {
                // No kept slots, so every rule of ours is parked and blanked.
                int count = HideRules(pool.Ws, null, pool);
                pool.CleanupPending = false;
                pool.Feature = null;
                pool.Layers = null;
                pool.Record = null;
                pool.AskAgain = null;
                pool.Stale = null;
                // The sheet's paint-history entry goes with the paint.
                PaintHistory.Forget(pool.Wb, pool.Ws);
                hidden = true;
                StatusBarSafe.Clear(app);
                Log.Info($"{feature} restored [{name}] — {count} rule(s) hidden, {sw.ElapsedMilliseconds} ms");
            } catch (Exception e) {
                Log.Error($"{feature} restore failed — highlights left in place", e);
                why = Protection.Classify(pool.Ws, SheetPermission.FormatCells, e, null).Text;
                StatusBarSafe.Set(app, "cymelor: could not remove highlights on '" + name + "' - " + why + " — fix and press the shortcut again");
            } finally {
                // Restores Saved. A sheet saved while painted is instead marked unsaved, since the
                // file on disk still holds the colours.
                try { pool.Wb.Saved = hidden && pool.SavedWhilePainted ? false : saved; } catch { }
                // During history replay nothing is noted. Otherwise a clearing hide counts as a
                // tool write, and a quiet hide re-arms history if it was armed.
                if (!ActionHistory.Replaying) {
                    if (HideNativeUndoSerial != undo) ActionHistory.NoteToolWrite(app, true);
                    else if (hidden && armed) ActionHistory.Arm(app, false, false);
                }
            }
            // Reported once: the flag is cleared and the note left for TakeHideNote.
            if (hidden && pool.SavedWhilePainted) {
                pool.SavedWhilePainted = false;
                string line = "cymelor: highlights removed — the file was saved while painted, so save again to update it on disk";
                StatusBarSafe.Set(app, line);
                Log.Info(line);
                _hideNote = "'" + name + "' was saved while coloured - save again to update the file on disk";
            }
            return hidden;
        }

        internal static string? TakeHideNote() {
            // Hands the note out once and clears it.
            string? note = _hideNote;
            _hideNote = null;
            return note;
        }

        /// <summary>Deletes every rule of ours on the pool's sheet; the pool goes when that succeeds.</summary>
        private static bool Scrub(SheetPool pool) {
            bool saved;
            try { saved = pool.Wb.Saved; } catch { saved = true; }
            bool removed = true;
            try {
                // Deletes rather than parks, including rules marked only by the legacy mark.
                Rules(pool.Ws, true, out int unreadable, out bool failed);
                if (unreadable > 0 | failed) removed = false;
            } catch {
                // A sheet whose name cannot be read is taken as gone, so its pool can be dropped.
                bool gone = false;
                try { _ = pool.Ws.Name; } catch { gone = true; }
                if (!gone) removed = false;
                else if (pool.Feature != null) Log.Error($"Dropping unrestorable {pool.Feature} paint (sheet deleted or workbook closed)", null);
            }
            if (removed) {
                Pools.Remove(pool);
                if (pool.Feature != null) PaintHistory.Forget(pool.Wb, pool.Ws);
            } else {
                // A failed scrub keeps the pool with CleanupPending but drops its paint details,
                // so it is not repainted.
                pool.CleanupPending = true;
                pool.Layers = null;
                pool.Record = null;
                pool.AskAgain = null;
                pool.Stale = null;
            }
            RepaintsMayEnd();
            // Saved is restored, or set false when the workbook was saved while painted.
            try { pool.Wb.Saved = saved && !pool.SavedWhilePainted; } catch { }
            return removed;
        }

        private static bool IsPaintRule(string formula)
            => formula.IndexOf(NameOn, StringComparison.OrdinalIgnoreCase) >= 0 || formula.IndexOf(NameOff, StringComparison.OrdinalIgnoreCase) >= 0;

        internal static bool IsCymelorRule(string formula)
            => IsPaintRule(formula) || formula.IndexOf(LegacyMark, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Counts, or deletes, every rule of ours on the sheet.</summary>
        private static int Rules(Excel.Worksheet ws, bool delete, out int unreadable, out bool failed) {
            int found = 0;
            unreadable = 0;
            failed = false;
            Excel.FormatConditions all = ws.Cells.FormatConditions;
            // Walks backwards, so a deletion does not shift rules not yet visited.
            for (int i = all.Count; i >= 1; i--) {
                Excel.FormatCondition? rule;
                try {
                    rule = all.Item(i) as Excel.FormatCondition;
                } catch (Exception e) {
                    unreadable++;
                    if (delete) Log.Error("Could not read a rule during cleanup", e);
                    continue;
                }
                if (rule == null) continue;
                string formula;
                try {
                    formula = rule.Formula1 ?? "";
                } catch (Exception e) {
                    unreadable++;
                    if (delete) Log.Error("A rule's formula could not be read during cleanup - left in place", e);
                    continue;
                }
                // Rules that are not ours are left alone and not counted.
                if (!IsCymelorRule(formula)) continue;
                if (!delete) {
                    found++;
                    continue;
                }
                // Each deletion invalidates the slot cache and any hidden proof for this sheet.
                ForgetSlotIndex();
                ForgetHiddenProof(ws);
                try {
                    rule.Delete();
                    found++;
                } catch (Exception e) {
                    failed = true;
                    Log.Error("Lanvino rule could not be deleted — remove it via Conditional Formatting → Manage Rules", e);
                }
            }
            return found;
        }

        internal static int SweepSheet(Excel.Worksheet ws, out int unreadable, out bool failed) {
            try {
                // Used by sweeps over whole sheets; any failure outside the rule loop is reported
                // as failed with nothing removed.
                return Rules(ws, true, out unreadable, out failed);
            } catch (Exception e) {
                unreadable = 0;
                failed = true;
                Log.Error("Lanvino rule sweep failed on a sheet", e);
                return 0;
            }
        }

        internal static int CountOnSheet(Excel.Worksheet ws, out int unreadable) {
            try {
                // Counts without deleting; a failure is reported as one unreadable rule.
                return Rules(ws, false, out unreadable, out _);
            } catch {
                unreadable = 1;
                return 0;
            }
        }

        private static void ForgetHiddenProof(Excel.Worksheet ws) {
            foreach (SheetPool p in Pools)
                if (ReferenceEquals(p.Ws, ws)) p.HiddenProof = null;
        }

        /// <summary>Whether the rule is ours; <paramref name="slot"/> is -1 for an old build's rule.</summary>
        private static bool IsOurs(Excel.FormatCondition fc, out int slot, List<Exception>? unreadable = null) {
            slot = -1;
            string formula;
            try {
                formula = fc.Formula1 ?? "";
            } catch (Exception e) {
                unreadable?.Add(e);
                return false;
            }
            if (!IsPaintRule(formula)) return false;
            // A paint rule without the slot prefix is still ours, but stays at slot -1.
            if (!formula.StartsWith(Sentinel + "*", StringComparison.OrdinalIgnoreCase)) return true;
            Match m = SlotNumber.Match(formula);
            // The first "*digits" after the prefix is slot + 1. "...*129*ISNUMBER(B2)" gives slot
            // 128; a zero or unreadable number leaves slot -1.
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= 1)
                slot = n - 1;
            return true;
        }

        private static string SlotFormula(int slot, Layer layer, Excel.Range target) {
            // For slot 0 this gives the sentinel followed by "*1"; checked stops overflow for huge
            // slots.
            string formula = $"{Sentinel}*{checked(slot + 1)}";
            if (layer.Condition != Predicate.IsNumber) return formula;
            // The ISNUMBER reference is relative, so Excel shifts it to each cell. For a target
            // starting at B2 it reads ISNUMBER(B2).
            return formula + "*ISNUMBER("
                + ((Excel.Range)target.Cells[1, 1]).get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) + ")";
        }

        /// <summary>Refuses when an old number-slot rule on the sheet has a predicate or bold face this paint cannot reuse.</summary>
        private static bool CanReuseSlots(Excel.Worksheet ws, List<Layer> layers, List<int> slots, out string reason) {
            reason = "";
            // Slots below NumberSlot carry the bare sentinel formula, so only number and high
            // style slots need checking.
            if (slots.All(s => s < NumberSlot)) return true;
            // Slot keys are unique, because AssignSlots hands out each number once.
            Dictionary<int, Layer> bySlot = slots.Select((slot, i) => (slot, i)).ToDictionary(x => x.slot, x => layers[x.i]);
            try {
                Excel.FormatConditions all = ws.Cells.FormatConditions;
                for (int i = 1; i <= all.Count; i++) {
                    if (!(all.Item(i) is Excel.FormatCondition rule) || !IsOurs(rule, out int slot) || slot < NumberSlot
                        || !bySlot.TryGetValue(slot, out Layer? layer)) continue;
                    // WriteRule never rewrites a formula and only ever turns bold on. A
                    // number-range rule whose formula differs from what this paint would write, or
                    // which is bold where the layer is not, cannot be reused.
                    if (string.Equals(rule.Formula1, SlotFormula(slot, layer, rule.AppliesTo), StringComparison.OrdinalIgnoreCase)
                        && !(!layer.FontBold && rule.Font.Bold is bool bold && bold)) continue;
                    reason = "an old cymelor colour rule has an incompatible predicate or bold face. Use Erase cymelor, then retry.";
                    return false;
                }
                return true;
            } catch (Exception e) {
                // If the rules cannot be read, reuse cannot be verified, so nothing is painted.
                reason = "could not verify old cymelor colour rules; nothing painted. " + e.Message;
                return false;
            }
        }

        private static void ForgetSlotIndex() {
            // The next FindSlot rebuilds the index from the sheet.
            _slotIndex = null;
            _slotDupes = null;
            _slotIndexWs = null;
        }

        internal static void ForgetPools() {
            // Registered with Books.Hold as its forget callback; the repaint machinery stops too.
            Pools.Clear();
            ForgetSlotIndex();
            StopRepaints();
        }

        private static void BuildSlotIndex(Excel.Worksheet ws) {
            var index = new Dictionary<int, int>();
            var dupes = new HashSet<int>();
            Excel.FormatConditions all = ws.Cells.FormatConditions;
            // The count is read once; positions are 1-based.
            for (int count = all.Count, i = 1; i <= count; i++) {
                ScanCalls++;
                Excel.FormatCondition? rule;
                try {
                    rule = all.Item(i) as Excel.FormatCondition;
                } catch {
                    continue;
                }
                ScanCalls++;
                // Rules with no slot number are left out of the index.
                if (rule != null && IsOurs(rule, out int slot) && slot >= 0) {
                    if (index.ContainsKey(slot)) dupes.Add(slot);
                    else index[slot] = i;
                }
            }
            // Duplicated slots leave the index, so FindSlot scans for them instead of trusting one
            // position.
            foreach (int dupe in dupes) index.Remove(dupe);
            _slotIndex = index;
            _slotDupes = dupes;
            _slotIndexWs = ws;
        }

        /// <summary>The slot's rule on the sheet, through the cached index, falling back to a full scan.</summary>
        private static Excel.FormatCondition? FindSlot(Excel.Worksheet ws, int slot) {
            // A stale position drops the cache, rebuilds it and tries once more; a duplicated
            // slot, or a second miss, falls to a full scan.
            for (int attempt = 0; attempt < 2; attempt++) {
                if (_slotIndex == null || !ReferenceEquals(_slotIndexWs, ws)) BuildSlotIndex(ws);
                if (_slotDupes!.Contains(slot)) break;
                // A slot absent from a freshly built index has no rule on the sheet.
                if (!_slotIndex!.TryGetValue(slot, out int at)) return null;
                Excel.FormatCondition? rule = null;
                ScanCalls++;
                try {
                    rule = ws.Cells.FormatConditions.Item(at) as Excel.FormatCondition;
                } catch { }
                ScanCalls++;
                // The rule at the cached position must still carry this slot, otherwise the cache
                // is stale.
                if (rule != null && IsOurs(rule, out int found) && found == slot) return rule;
                ForgetSlotIndex();
            }
            Excel.FormatCondition? scanned = ScanSlot(ws, slot, out bool deleted);
            if (deleted) ForgetSlotIndex();
            return scanned;
        }

        /// <summary>Scans for the slot's rule; while healing, duplicates of it are deleted.</summary>
        private static Excel.FormatCondition? ScanSlot(Excel.Worksheet ws, int slot, out bool deleted) {
            Excel.FormatConditions all = ws.Cells.FormatConditions;
            Excel.FormatCondition? first = null;
            deleted = false;
            // Walks backwards. The first rule met for the slot, the highest position, is kept, and
            // lower ones are the duplicates.
            for (int i = all.Count; i >= 1; i--) {
                ScanCalls++;
                Excel.FormatCondition? rule;
                try {
                    rule = all.Item(i) as Excel.FormatCondition;
                } catch {
                    continue;
                }
                ScanCalls++;
                if (rule == null || !IsOurs(rule, out int found) || found != slot) continue;
                if (first == null) {
                    first = rule;
                    continue;
                }
                // Plan mode records the deletion as clearing undo without doing it; healing
                // deletes.
                if ((_healDupes || _undoMode == UndoMode.Plan)
                    && Writes(UndoEffect.Clears, "a duplicate colour rule (a painted cell pasted on the sheet, or an interrupted session's) would be deleted")) {
                    try {
                        rule.Delete();
                        deleted = true;
                        HideWriteSerial++;
                        HideNativeUndoSerial++;
                    } catch (Exception e) {
                        if (++_dupDeleteFailures <= 3)
                            Log.Warn($"Paint: a duplicate Lanvino rule in slot {slot} could not be deleted ({e.GetType().Name}: {e.Message}); it stays on the sheet"
                                + (_dupDeleteFailures == 3 ? " (further failures this session are not logged)" : ""));
                    }
                }
            }
            if (first == null) return null;
            // A deletion below the kept rule can shift it, so after any deletion the scan repeats
            // to fetch it fresh.
            if (!deleted) return first;
            Log.Info($"Deleted duplicate Lanvino rule(s) in slot {slot} (interrupted session)");
            for (int i = all.Count; i >= 1; i--) {
                ScanCalls++;
                Excel.FormatCondition? rule;
                try {
                    rule = all.Item(i) as Excel.FormatCondition;
                } catch {
                    continue;
                }
                ScanCalls++;
                if (rule != null && IsOurs(rule, out int found) && found == slot) return rule;
            }
            return null;
        }

        /// <summary>Parks and blanks every rule of ours outside <paramref name="keep"/>; throws when any could not be hidden.</summary>
        private static int HideRules(Excel.Worksheet ws, ISet<int>? keep = null, SheetPool? pool = null) {
            // The cache is dropped before and after, because hiding retargets and deletes rules.
            ForgetSlotIndex();
            // Outside a plan, any earlier hidden proof is void once a hide starts.
            if (pool != null && _undoMode != UndoMode.Plan) pool.HiddenProof = null;
            // Healing is off during a hide, so Refind's fallback to FindSlot does not delete
            // duplicates; the previous value is restored afterwards.
            bool heal = _healDupes;
            _healDupes = false;
            try {
                var refused = new List<Exception>();
                int hidden = HideRulesCore(ws, keep, pool, refused);
                // Every refused rule is gathered and thrown together, so callers learn the cleanup
                // is incomplete.
                if (refused.Count > 0) throw new AggregateException("Highlight cleanup incomplete", refused);
                return hidden;
            } finally {
                _healDupes = heal;
                ForgetSlotIndex();
            }
        }

        private static int HideRulesCore(Excel.Worksheet ws, ISet<int>? keep, SheetPool? pool, List<Exception> refused) {
            Excel.FormatConditions all = ws.Cells.FormatConditions;
            Excel.Range park = Park(ws);
            string parkAt = park.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            int ours = 0;
            // Walks backwards, so deleting a legacy rule does not shift rules not yet visited.
            for (int i = all.Count; i >= 1; i--) {
                ScanCalls++;
                Excel.FormatCondition? rule;
                try {
                    rule = all.Item(i) as Excel.FormatCondition;
                } catch (Exception e) {
                    refused.Add(e);
                    continue;
                }
                ScanCalls++;
                if (rule == null || !IsOurs(rule, out int slot, refused)) continue;
                ours++;
                // A rule with no slot number cannot be parked by slot, so it is deleted, which
                // clears undo. In KeepSkip it is left and reported as refused.
                if (slot < 0) {
                    if (!Writes(UndoEffect.Clears, "an old build's colour rule would be deleted")) {
                        if (_undoMode == UndoMode.KeepSkip)
                            refused.Add(new InvalidOperationException("an old build's colour rule was left for a later command"));
                    } else {
                        ForgetSlotIndex();
                        try {
                            rule.Delete();
                            HideWriteSerial++;
                            HideNativeUndoSerial++;
                            Log.Info("Deleted a legacy Lanvino rule (pre-slot format)");
                        } catch (Exception e) {
                            Log.Error("Could not delete a legacy Lanvino rule", e);
                            refused.Add(e);
                        }
                    }
                    continue;
                }
                if (keep != null && keep.Contains(slot)) continue;
                try {
                    bool parked = false;
                    try {
                        parked = rule.AppliesTo.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing) == parkAt;
                    } catch { }
                    // Moving to the park cell keeps undo; rules already parked are not touched.
                    if (!parked && Writes(UndoEffect.Keeps, "a colour rule is hidden at the corner")) {
                        ComCalls++;
                        ForgetSlotIndex();
                        rule.ModifyAppliesToRange(park);
                        HideWriteSerial++;
                        rule = Refind(all, i, ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after corner retarget");
                    }
                    // Font-only rules have no fill or border, so parking is enough.
                    if (slot >= FontOnlySlotBase) continue;
                    object pattern;
                    try {
                        pattern = rule.Interior.Pattern;
                    } catch {
                        pattern = DBNull.Value;
                    }
                    // The fill is blanked unless its pattern already reads XlNone.
                    if (!(pattern != null && !(pattern is DBNull) && Convert.ToInt32(pattern, CultureInfo.InvariantCulture) == XlNone)
                        && Writes(UndoEffect.Keeps, "a hidden colour rule's fill is blanked")) {
                        ComCalls++;
                        rule.Interior.Pattern = XlNone;
                        HideWriteSerial++;
                    }
                    // When the pool knows the slot carries no font or border face, the resets are
                    // skipped.
                    if (pool != null && pool.StyleStateKnown && !pool.StyledSlots.Contains(slot)) continue;
                    rule = Refind(all, i, ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after blank");
                    if (Writes(UndoEffect.Keeps, "a hidden colour rule's font is reset")) {
                        ComCalls++;
                        rule.Font.ColorIndex = XlAutomatic;
                        HideWriteSerial++;
                        rule = Refind(all, i, ws, slot) ?? throw new InvalidOperationException($"slot {slot} vanished after font shed");
                    }
                    // With no border left the slot is unstyled, so it is dropped from StyledSlots
                    // outside a plan.
                    if (BordersNone(rule)) {
                        if (_undoMode != UndoMode.Plan && pool != null) pool.StyledSlots.Remove(slot);
                        continue;
                    }
                    // Resetting borders clears undo. In KeepSkip the rule is left and reported as
                    // refused, so the cleanup stays pending.
                    if (!Writes(UndoEffect.Clears, "a hidden colour rule's border would be reset")) {
                        if (_undoMode == UndoMode.KeepSkip)
                            refused.Add(new InvalidOperationException("a hidden colour rule's border was left for a later command"));
                        continue;
                    }
                    ComCalls++;
                    rule.Borders.LineStyle = XlNone;
                    HideWriteSerial++;
                    HideNativeUndoSerial++;
                    pool?.StyledSlots.Remove(slot);
                } catch (Exception e) {
                    Log.Error("Could not hide a Lanvino rule — the highlight may persist", e);
                    refused.Add(e);
                }
            }
            return ours;

            // Reuses the rule still at the same position if it carries the wanted slot, otherwise
            // finds it through FindSlot.
            static Excel.FormatCondition? Refind(Excel.FormatConditions conditions, int at, Excel.Worksheet sheet, int wanted) {
                Excel.FormatCondition? fc = null;
                try { fc = conditions.Item(at) as Excel.FormatCondition; } catch { }
                return fc != null && IsOurs(fc, out int s) && s == wanted ? fc : FindSlot(sheet, wanted);
            }
        }

        internal static int StyleSlot(bool bold, int ordinal) {
            // Ordinals below 64 map to 0-63 plain or 64-127 bold: plain 5 gives 5, bold 5 gives
            // 69. From 64 on they interleave above NumberSlot: plain 64 gives 129, bold 64 gives
            // 130, plain 65 gives 131.
            if (ordinal < 0) throw new ArgumentOutOfRangeException(nameof(ordinal));
            if (ordinal >= BoldSlotBase) return checked(NumberSlot + 1 + 2 * (ordinal - BoldSlotBase) + (bold ? 1 : 0));
            return ordinal + (bold ? BoldSlotBase : 0);
        }

        /// <summary>Joins layers with the same face into one layer each, in first-seen order.</summary>
        private static List<Layer> MergeByColor(List<Layer> layers) {
            var merged = new List<Layer>();
            var byFace = new Dictionary<(int, int, int, bool, Predicate, bool), Layer>();
            foreach (Layer layer in layers) {
                // Empty layers are dropped unless they keep their slot.
                if (layer.Rects.Count == 0 && !layer.KeepSlot) continue;
                // Null colours map to int.MinValue, so "no font colour" and "no border" are keys
                // of their own.
                var face = (layer.Color, layer.FontColor ?? int.MinValue, layer.BorderColor ?? int.MinValue, layer.FontBold, layer.Condition, layer.FontOnly);
                if (byFace.TryGetValue(face, out Layer? into)) {
                    into.Rects.AddRange(layer.Rects);
                } else {
                    // Merging works on copies, so the caller's layers keep their own rect lists. A
                    // merged layer's KeepSlot is taken from its first layer.
                    var copy = new Layer(layer.Color) {
                        FontColor = layer.FontColor,
                        BorderColor = layer.BorderColor,
                        FontBold = layer.FontBold,
                        Condition = layer.Condition,
                        FontOnly = layer.FontOnly,
                        KeepSlot = layer.KeepSlot
                    };
                    copy.Rects.AddRange(layer.Rects);
                    byFace[face] = copy;
                    merged.Add(copy);
                }
            }
            return merged;
        }

        private static SheetPool CreatePool(Excel.Workbook wb, Excel.Worksheet ws) {
            // Every new pool enters Pools; nothing else adds to it.
            var pool = new SheetPool(wb, ws);
            Pools.Add(pool);
            return pool;
        }

        private static void RemoveNames(Excel.Workbook wb) {
            // A name that is not defined is skipped, and a failed delete is ignored.
            foreach (string name in new[] { NameOn, NameOff }) {
                Excel.Name defined;
                try {
                    defined = wb.Names.Item(name, Type.Missing, Type.Missing);
                } catch {
                    continue;
                }
                try {
                    defined.Delete();
                    Log.Info($"Deleted legacy defined name {name} (an older build's sentinel)");
                } catch { }
            }
        }

        /// <summary>The off-screen corner cell hidden rules are parked on.</summary>
        internal static Excel.Range Park(Excel.Worksheet ws) {
            (int row, int col) = ParkCell(ws.Rows.Count, ws.Columns.Count);
            // The cell lies about one sixteenth of the grid back from the last row and column.
            return (Excel.Range)ws.Cells[row, col];
        }

        /// <summary>
        /// For a 1,048,576-row, 16,384-column grid: row 1,048,576 - 65,536 + 1 = 983,041 and column
        /// 16,384 - 1,024 + 1 = 15,361.
        /// </summary>
        internal static (int row, int col) ParkCell(int rows, int cols) => (rows - rows / 16 + 1, cols - cols / 16 + 1);

        /// <summary>One range over all rects, looked up in batches of address text.</summary>
        internal static Excel.Range UnionOf(Excel.Application app, Excel.Worksheet ws, List<(int r1, int c1, int r2, int c2)> rects) {
            // Rects are joined into comma-separated address batches of at most 240 characters, one
            // Range lookup per batch, and the batches are combined with Union. Forty rects like
            // "A1:B2", six characters each with the comma, fill one batch. With no rects the
            // result is null, which is why ReadLiveRules targets the park cell for empty layers.
            Excel.Range? union = null;
            var batch = new List<string>();
            int budget = 0;
            foreach (var (r1, c1, r2, c2) in rects) {
                string a1 = CellGeometry.A1(r1, c1, r2, c2);
                if (budget + a1.Length + 1 > MaxAddressChars) Flush();
                batch.Add(a1);
                budget += a1.Length + 1;
            }
            Flush();
            return union!;

            // Looks up the current batch, joins it to the union so far and starts a new batch.
            void Flush() {
                if (batch.Count == 0) return;
                ScanCalls++;
                Excel.Range part = ws.get_Range(string.Join(",", batch), Type.Missing);
                if (union == null) {
                    union = part;
                } else {
                    ScanCalls++;
                    union = app.Union(union, part);
                }
                batch.Clear();
                budget = 0;
            }
        }

        /// <summary>The rectangle with the holes cut out, as rectangles.</summary>
        internal static List<(int r1, int c1, int r2, int c2)> Minus((int r1, int c1, int r2, int c2) rect, List<(int r1, int c1, int r2, int c2)> holes) {
            // Each hole splits every piece it overlaps into at most four: a full-width band above,
            // one below, and left and right parts within the overlapping rows. (1,1,5,5) minus
            // (2,2,3,3) gives (1,1,1,5), (4,1,5,5), (2,1,3,1) and (2,4,3,5).
            var pieces = new List<(int r1, int c1, int r2, int c2)> { rect };
            foreach (var (hr1, hc1, hr2, hc2) in holes) {
                var next = new List<(int r1, int c1, int r2, int c2)>();
                foreach (var (r1, c1, r2, c2) in pieces) {
                    // A piece the hole misses is kept whole.
                    if (hr2 < r1 || hr1 > r2 || hc2 < c1 || hc1 > c2) {
                        next.Add((r1, c1, r2, c2));
                        continue;
                    }
                    if (hr1 > r1) next.Add((r1, c1, hr1 - 1, c2));
                    if (hr2 < r2) next.Add((hr2 + 1, c1, r2, c2));
                    int top = Math.Max(r1, hr1);
                    int bottom = Math.Min(r2, hr2);
                    if (hc1 > c1) next.Add((top, c1, bottom, hc1 - 1));
                    if (hc2 < c2) next.Add((top, hc2 + 1, bottom, c2));
                }
                pieces = next;
            }
            return pieces.Select(p => (p.r1, p.c1, p.r2, p.c2)).ToList();
        }

        /// <summary>
        /// One sheet's colour layer: rectangles that share one fill, font, border and predicate.
        /// </summary>
        internal sealed class Layer {
            /// <summary>
            /// The fill colour is fixed at construction; the other face settings can be changed.
            /// </summary>
            public Layer(int color) => Color = color;
            /// <summary>Each rect is (r1, c1, r2, c2), 1-based and ordered.</summary>
            public List<(int r1, int c1, int r2, int c2)> Rects { get; } = new();
            /// <summary>&amp;HBBGGRR.</summary>
            public int Color { get; }
            /// <summary>Whether a cell must hold a NUMBER to take this colour (Excel's ISNUMBER).</summary>
            public Predicate Condition { get; set; }
            /// <summary>Optional font / border paint carried by the same rule.</summary>
            public int? FontColor { get; set; }
            /// <summary>
            /// When set, all four edges are drawn continuous in this colour. When null, WriteRule
            /// resets the borders of a reused rule.
            /// </summary>
            public int? BorderColor { get; set; }
            /// <summary>
            /// Puts the layer in the bold slot range; drawing bold clears Excel's undo.
            /// </summary>
            public bool FontBold { get; set; }

            /// <summary>A FONT-ONLY colour: no fill, just a font colour, ordered after every cell colour.</summary>
            public bool FontOnly { get; set; }

            /// <summary>Keeps the layer's slot even when it has no rectangles.</summary>
            public bool KeepSlot { get; set; }

            public void Add(int r1, int c1, int r2, int c2) => Rects.Add((r1, c1, r2, c2));

            /// <summary>Wire geometry out of the response — [r1,c1,r2,c2].</summary>
            public void Add(JsonElement rects) {
                // Each element must be an array of four integers.
                foreach (JsonElement r in rects.EnumerateArray()) Rects.Add((r[0].GetInt32(), r[1].GetInt32(), r[2].GetInt32(), r[3].GetInt32()));
            }
        }

        /// <summary>What a paint counted: each class's cell count and colour, plus a note.</summary>
        internal sealed class PaintRecord {
            /// <summary>
            /// Asked is stored as given and not read in this class.
            /// </summary>
            public PaintRecord(IReadOnlyDictionary<string, (int cells, int color)> classes, string? note, object? asked = null) {
                Classes = classes;
                Note = note;
                Asked = asked;
            }

            public IReadOnlyDictionary<string, (int cells, int color)> Classes { get; }
            public string? Note { get; }
            public object? Asked { get; }

            /// <summary>
            /// Pairs each class's count with the colour colorFor gives it.
            /// </summary>
            public static PaintRecord Of(IReadOnlyDictionary<string, int> counts, Func<string, int> colorFor, string? note, object? asked = null)
                => new(counts.ToDictionary(kv => kv.Key, kv => (kv.Value, colorFor(kv.Key))), note, asked);
        }

        private sealed class SheetPool {
            /// <summary>
            /// The pool holds both COM objects. Find matches them by name, or by reference identity
            /// when names cannot be read.
            /// </summary>
            public SheetPool(Excel.Workbook wb, Excel.Worksheet ws) { Wb = wb; Ws = ws; }
            public Excel.Workbook Wb { get; }
            public Excel.Worksheet Ws { get; }
            /// <summary>The feature whose paint is on the sheet; null once a hide succeeded.</summary>
            public string? Feature;
            /// <summary>The last paint's colour layers.</summary>
            public List<Layer>? Layers;

            /// <summary>What the last paint counted.</summary>
            public PaintRecord? Record;

            /// <summary>A hide or scrub did not finish; the next paint or clear retries it.</summary>
            public bool CleanupPending;

            /// <summary>Rule count and kept slots last proved hidden.</summary>
            public (int ruleCount, string slots)? HiddenProof;

            /// <summary>Stamp of the last paint on this sheet.</summary>
            public long PaintStamp;

            /// <summary>Set when the workbook was saved while this sheet was painted.</summary>
            public bool SavedWhilePainted;

            /// <summary>True once a paint has recorded which slots carry a font or border face.</summary>
            public bool StyleStateKnown;

            /// <summary>The asker that repaints this sheet's feature.</summary>
            public Repainter? AskAgain;

            /// <summary>A repaint owed after an edit hid the colours.</summary>
            public (string Feature, Repainter Ask, PaintRecord? Record)? Stale;

            /// <summary>Slots whose font/border face is believed present.</summary>
            public readonly HashSet<int> StyledSlots = new();
        }

        /// <summary>
        /// Thrown in Keep mode by a write that would clear undo.
        /// </summary>
        private sealed class WouldClearUndo : Exception {
            public WouldClearUndo(string what) : base(what) { }
        }

        /// <summary>
        /// Each array is indexed like the merged layer list.
        /// </summary>
        private sealed class LiveRules {
            public readonly bool[] Exists;
            public readonly bool[] SameTarget;
            public readonly bool[] SameFace;
            public readonly bool[] InPlace;
            /// <summary>
            /// True when no slot needs a change.
            /// </summary>
            public bool Unchanged;
            /// <summary>
            /// One target range per merged layer; empty layers target the park cell.
            /// </summary>
            public List<Excel.Range> Targets = new();

            public LiveRules(int count) {
                Exists = new bool[count];
                SameTarget = new bool[count];
                SameFace = new bool[count];
                InPlace = new bool[count];
            }
        }

        /// <summary>
        /// Nothing is an alias of Clean.
        /// </summary>
        internal enum ClearResult { Clean, Restored, Failed, Nothing = Clean }

        internal enum Predicate { Always, IsNumber }

        private enum UndoEffect { Keeps, Clears }

        /// <summary>
        /// Any writes freely; Plan records without writing; Keep throws on undo-clearing writes;
        /// KeepSkip skips them.
        /// </summary>
        private enum UndoMode { Any, Plan, Keep, KeepSkip }

        /// <summary>
        /// The four outer edges, cast to XlBordersIndex wherever they are used.
        /// </summary>
        private static readonly int[] BorderEdges = {
            (int)Excel.Constants.xlLeft, (int)Excel.Constants.xlTop, (int)Excel.Constants.xlBottom, (int)Excel.Constants.xlRight
        };
        /// <summary>
        /// One record per painted sheet, including sheets whose cleanup is still pending.
        /// </summary>
        private static readonly List<SheetPool> Pools = new();
        /// <summary>
        /// Registers ForgetPools and ReapClosedPools with Books.Hold when the type is initialised.
        /// </summary>
        private static readonly bool HeldByBook = Books.Hold("Painting", ForgetPools,
            () => ReapClosedPools());
        /// <summary>
        /// Read once from the environment when the type is initialised.
        /// </summary>
        private static readonly List<(string op, string sheet)> OpFaults = ParseOpFaults(Environment.GetEnvironmentVariable("LANVINO_OP_FAULT"));
        /// <summary>
        /// Finds the first "*" followed by digits.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SlotNumber
            = new(@"\*(\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Full workbook names already warned about AutoSave, ignoring case.
        /// </summary>
        private static readonly HashSet<string> AutoSaveWarned = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 means no hide line has been shown yet.
        /// </summary>
        private static long _hideLine = -1;
        private static UndoMode _undoMode = UndoMode.Any;
        /// <summary>
        /// Slots whose refused style write has already been logged.
        /// </summary>
        private static readonly HashSet<int> _styleFailSlots = new();

        /// <summary>
        /// A SINGLE repaint ask.
        /// </summary>
        internal delegate (bool painted, string note) Repainter(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, PaintRecord? last);

        /// <summary>Runs one repaint ask after clearing <see cref="LastPaintWrote"/>.</summary>
        internal static (bool painted, string note) Reask(Repainter ask, Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, PaintRecord? last) { LastPaintWrote = false; return ask(app, wb, ws, last); }

        /// <summary>A sheet changed with paint on it: its colours (and, for workbook-wide
        /// features, the same feature's colours on the workbook's other sheets) are hidden and
        /// marked stale, and a settle repaints them once Excel is quiet.</summary>
        /// <returns>True if a hide cleared Excel's native undo.</returns>
        internal static bool OnSheetChanged(Microsoft.Office.Interop.Excel.Worksheet ws) {
            // Every edit is counted, even with no pools.
            EditsHeard++;
            if (Pools.Count == 0) return false;

            if (ws.Parent is not Microsoft.Office.Interop.Excel.Workbook wb) return false;
            // Any edit restarts the quiet period, even on an unpainted sheet. When nothing is
            // stale this call stops the watch instead.
            PushSettle();

            SheetPool? pool = Find(wb, ws);
            // An unpainted sheet still matters if a workbook-wide feature is painted elsewhere in
            // its workbook; otherwise nothing is done.
            if (pool == null || pool.Feature == null && !pool.CleanupPending) {
                if (!Pools.Any(p => SpansWorkbook(p.Feature) && Same(p.Wb, wb))) return false;
                pool = null;
            }
            // When every layer is conditional, the rules are left in place and no hide happens.
            if (pool != null && pool.Layers is { Count: > 0 } layers && layers.All(l => l.Condition != Predicate.Always))
                return false;

            Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
            string? feature = pool?.Feature;
            long hideUndo = HideNativeUndoSerial;
            // Which features lost their colours on the workbook's other sheets, and how many sheets each.
            List<(string feature, int lost)> strayed = new();
            // Workbook-wide features on the workbook's other sheets are hidden too, and each is
            // marked stale with its asker so it can be repainted.
            foreach (var p in Pools.ToList()) {
                if (ReferenceEquals(p, pool) || !SpansWorkbook(p.Feature) || !Same(p.Wb, wb)) continue;

                // Non-null, since SpansWorkbook matches only named features.
                string f = p.Feature!;
                Repainter? ask = p.AskAgain;
                // Captured before Hide, which clears AskAgain and Record.
                PaintRecord? last = p.Record;
                if (!Hide(app, p)) continue;

                if (ask != null) p.Stale = (f, ask, last);
                int s = strayed.FindIndex(o => o.feature == f);
                // Counts sheets per feature: two Reach Map sheets give ("Reach Map", 2).
                if (s < 0) strayed.Add((f, 1)); else strayed[s] = (strayed[s].feature, strayed[s].lost + 1);
            }
            int strangerTotal = strayed.Sum(o => o.lost);
            string strayNote = string.Join(" · ", strayed.Select(o => $"{o.feature} removed from {o.lost} other sheet(s)"));

            Repainter? ask2 = pool?.AskAgain;
            PaintRecord? last2 = pool?.Record;
            // The edited sheet is hidden, and marked stale only when it has an asker.
            bool edited = pool != null && Hide(app, pool);
            if (edited && ask2 != null && feature != null) pool!.Stale = (feature, ask2, last2);
            string? primary = null;
            // One workbook-wide feature gives one total line. Example: the edited sheet plus 2
            // others gives "removed from 3 sheet(s)".
            if (SpansWorkbook(feature) && (edited || strangerTotal > 0) && strayed.All(o => o.feature == feature)) {
                primary = $"cymelor: {feature} colours removed from {(edited ? 1 : 0) + strangerTotal} sheet(s) — sheet changed";
            } else if (edited) {
                primary = $"cymelor: {feature ?? "Old cymelor"} colours removed — sheet changed"
                    + (strangerTotal > 0 ? " · " + strayNote : "");
            } else if (strayed.Count == 1) {
                primary = $"cymelor: {strayed[0].feature} colours removed from {strangerTotal} other sheet(s) — the workbook changed";
            } else if (strayed.Count > 1) {
                primary = "cymelor: colours removed — the workbook changed: " + strayNote;
            }
            if (primary != null) {
                AddRepaintTail(app, wb, ref primary);
                // The line is shown only when the edited sheet was hidden or had no paint; a
                // failed Hide has already shown its own line.
                if (pool == null || edited) { StatusBarSafe.Set(app, primary); NoteHideLine(); }
                Log.Info(primary);
            }
            // Stale flags are now set, so this push arms the timer; the first push may have
            // stopped it.
            PushSettle();
            // True when any hide here cleared Excel's native undo.
            return HideNativeUndoSerial != hideUndo;

            // Only these two feature names count as workbook-wide.
            static bool SpansWorkbook(string? f) => f == "Reach Map" || f == "Totals Coverage";
        }

        /// <summary>Hides rules of ours that arrived on an untracked sheet with a sheet copy.</summary>
        internal static int HideStrays(Excel.Worksheet ws, out bool nativeUndoCleared) {
            // The cheap checks run first: a sheet with no rules, a tracked sheet, or none of ours
            // returns 0 without writing.
            nativeUndoCleared = false;
            long undo = HideNativeUndoSerial;
            string name = "?";
            try {
                name = ws.Name;
                if (ws.Cells.FormatConditions.Count == 0) return 0;
                if (ws.Parent is Excel.Workbook wb && Find(wb, ws) != null) return 0;
                if (CountOnSheet(ws, out _) == 0) return 0;
                // No pool, so every styled reset is attempted for each rule.
                int hidden = HideRules(ws, null, null);
                Log.Info($"Copied paint: hid {hidden} cymelor rule(s) on new sheet '{name}' (they came with a sheet copy)");
                return hidden;
            } catch (Exception e) {
                Log.Error($"Copied paint: cymelor rules on new sheet '{name}' could not all be hidden - Remove All Colours takes them off", e);
                return 0;
            } finally {
                // Set in finally, so it is reported even when hiding fails part-way.
                nativeUndoCleared = HideNativeUndoSerial != undo;
            }
        }

        internal static int ReapClosedPools() {
            int reaped = 0;
            foreach (SheetPool p in Pools.ToList()) {
                // A pool goes when either its workbook or its sheet reference is gone.
                if (HeldRefs.Gone(p.Wb) || HeldRefs.Gone(p.Ws)) {
                    Pools.Remove(p);
                    reaped++;
                }
            }
            if (reaped > 0) RepaintsMayEnd();
            return reaped;
        }

        internal static void OnWorkbookSaved(Excel.Workbook wb) {
            foreach (SheetPool p in Pools.ToList()) {
                try {
                    // Only pools carrying paint or a pending cleanup are marked; Hide and Scrub
                    // use the mark to keep the workbook unsaved.
                    if (p.Wb.Name == wb.Name && (p.Feature != null || p.CleanupPending)) p.SavedWhilePainted = true;
                } catch (Exception) {
                    // A pool whose workbook cannot be read and is gone is dropped.
                    if (HeldRefs.Gone(p.Wb)) Pools.Remove(p);
                }
            }
        }

        /// <summary>
        /// Null for an untracked or unpainted sheet.
        /// </summary>
        internal static string? FeatureOn(Excel.Workbook wb, Excel.Worksheet ws) => Find(wb, ws)?.Feature;

        internal static PaintRecord? RecordOn(Excel.Workbook wb, Excel.Worksheet ws) {
            SheetPool? pool = Find(wb, ws);
            // A hidden pool gives no record.
            if (pool == null || pool.Feature == null) return null;
            return pool.Record;
        }

        internal static (string Feature, List<Layer> Layers, PaintRecord? Record)? PaintOn(Excel.Workbook wb, Excel.Worksheet ws) {
            SheetPool? pool = Find(wb, ws);
            // Needs a feature and its layers; a pending cleanup has neither.
            if (pool == null || pool.Feature == null || pool.Layers == null) return null;
            return (pool.Feature, pool.Layers, pool.Record);
        }

        /// <summary>
        /// 0 means the sheet has no pool.
        /// </summary>
        internal static long PaintStampOn(Excel.Workbook wb, Excel.Worksheet ws) => Find(wb, ws)?.PaintStamp ?? 0;

        /// <summary>
        /// Arms the settle timer while a sheet is stale; without stale sheets the watch ends.
        /// </summary>
        private static void PushSettle() {
            // Each push moves the deadline: edits 100 ms apart keep pushing it, and the settle
            // runs 250 ms after the last one.
            if (!AnyStale()) { StopRepaints(); return; }
            _pushTick = Environment.TickCount;
            HoldActivation();
            Arm(SettleMs);
        }

        private static void StopRepaints() {
            // The timer field is emptied before disposing, so a concurrent Arm builds a new timer
            // rather than using a disposed one.
            _idleWaitSince = null;
            Timer? t = _settleTimer;
            _settleTimer = null;
            try { t?.Dispose(); } catch (ObjectDisposedException) { }
            // The handlers are removed only when they were added.
            if (!_activateHeld) return;
            _activateHeld = false;
            ExcelEvents.Remove(RepaintEvents);
        }

        private static bool AnyStale() => Pools.Any(p => p.Stale != null);

        /// <summary>Sets the settle timer; the callback hands off to the main thread through QueueAsMacro.</summary>
        private static void Arm(int ms) {
            try {
                // The timer fires on a pool thread. QueueAsMacro runs RunSettle on Excel's main
                // thread, where COM calls are made.
                _settleTimer ??= new Timer(_ => { try { ExcelAsyncUtil.QueueAsMacro(RunSettle); } catch { } },
                    null, Timeout.Infinite, Timeout.Infinite);
                // One-shot; each Arm re-times the same timer, so the latest call decides when it
                // fires.
                _settleTimer.Change(ms, Timeout.Infinite);
            } catch (Exception e) {
                Log.Error("Repaint after an edit: the settle timer could not be armed - the colours stay off until painted again", e);
            }
        }

        /// <summary>While a sheet is stale, sheet and workbook activation push the settle too.</summary>
        private static void HoldActivation() { if (_activateHeld) return; try {
            // While anything is stale, switching sheet or workbook pushes the settle, so a stale
            // sheet is repainted soon after it is shown.
            ExcelEvents.SheetActivate.Add(EventOrder.Idle, RepaintEvents, (_) => { PushSettle(); });
            ExcelEvents.WorkbookActivate.Add(EventOrder.Idle, RepaintEvents, (_) => { PushSettle(); });
            _activateHeld = true;
        } catch (Exception e) { Log.Error("Repaint after an edit: the sheet activation events could not be held - another sheet's colours stay off until painted again", e); } }

        /// <summary>
        /// The engine's idle reader published a snapshot; a settle waiting on it runs now.
        /// </summary>
        internal static void IdleRefreshed(Microsoft.Office.Interop.Excel.Workbook wb) {
            // Runs only while a settle is waiting for the idle reader.
            if (_idleWaitSince == null) return; // no settle waiting on this road
            try {
                RunSettle();
            } catch (Exception e) {
                Log.Error("Repaint after an edit failed after the idle refresh - the colours stay off until painted again", e);
            }
        }

        /// <summary>
        /// The smaller of time since the last push and the user's idle time. Pushed 400 ms ago with
        /// input 100 ms ago gives 100; Math.Max(0, …) stops a negative difference.
        /// </summary>
        private static int QuietMs() => (int)Math.Min((uint)Math.Max(0, Environment.TickCount - _pushTick), UserInput.IdleForMs());

        /// <summary>
        /// One settle pass (main thread): once Excel is settled and quiet, repaints the active
        /// sheet if it is stale; otherwise re-arms.
        /// </summary>
        private static void RunSettle() {
            try {
                if (!AnyStale()) { StopRepaints(); return; }

                Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
                // Busy means waiting input, Excel not ready or interactive, calculating, or a
                // snapshot sync in progress; each retries after 150 ms.
                if (UserInput.Waiting() || !Settled(app) || SnapshotBuilder.Instance.Syncing) { Arm(BusyMs); return; }
                int quiet = QuietMs();
                // Quiet for 100 ms re-arms for 150 ms; a re-arm is never shorter than 15 ms.
                if (quiet < SettleMs) { Arm(Math.Max(15, SettleMs - quiet)); return; }

                Microsoft.Office.Interop.Excel._Worksheet? active = app.ActiveSheet as Microsoft.Office.Interop.Excel._Worksheet;
                // With no worksheet active, the pass ends without re-arming; the activation
                // handlers push again when a sheet is shown.
                if (!(active is Microsoft.Office.Interop.Excel.Worksheet ws && ws.Parent is Microsoft.Office.Interop.Excel.Workbook wb)) return;

                SheetPool? p = Find(wb, ws);
                (string f, Repainter ask, PaintRecord? record)? r = (p != null) ? p.Stale : default;
                // The active sheet owes nothing; other stale sheets wait for their activation
                // push.
                if (r == null) return;

                string awaitRoad;
                // A settle waiting for the idle reader returns here and runs again from
                // IdleRefreshed or the timer.
                if (AwaitIdleRefresh(wb, out awaitRoad)) return;

                p!.Stale = null; // consume before asking: the ask may leave the sheet stale again
                Run(app, wb, ws, r.Value.f, r.Value.ask, r.Value.record, awaitRoad);
                // The repaint may leave this or another sheet stale; the watch ends only when none
                // is.
                if (!AnyStale()) StopRepaints();
            } catch (Exception e) {
                Log.Error("Repaint after an edit failed - the colours stay off until painted again", e);
            }
        }

        /// <summary>
        /// True when the settle should wait a bounded moment for the engine's idle reader to read
        /// a pending edit; <paramref name="road"/> says how the repaint will read otherwise.
        /// </summary>
        private static bool AwaitIdleRefresh(Microsoft.Office.Interop.Excel.Workbook wb, out string road) {
            string? id = SnapshotBuilder.BookId(wb, false);
            // No pending edit means the snapshot is current, so the repaint goes ahead.
            if (id != null && !SnapshotBuilder.Instance.HasPending(id)) {
                road = _idleWaitSince is int since ? $"idle reader's refresh after {Environment.TickCount - since} ms" : "nothing to read";
                _idleWaitSince = null;
                return false;
            }
            // If the idle reader does not refresh this workbook, waiting would not help.
            if (IdleRefreshes?.Invoke(wb) != true) {
                road = "own sync (the idle reader does not take this book)";
                _idleWaitSince = null;
                return false;
            }
            _idleWaitSince ??= Environment.TickCount;
            int waited = Environment.TickCount - _idleWaitSince.Value;
            // The wait is capped at 2000 ms from its start, after which the repaint syncs by
            // itself.
            if (waited >= IdleWaitMaxMs) {
                road = $"own sync (the idle reader had not read the edit after {waited} ms)";
                _idleWaitSince = null;
                return false;
            }
            road = "";
            // Waited 600 ms re-arms for 1,400 ms; IdleRefreshed may run the settle sooner.
            Arm(IdleWaitMaxMs - waited);
            return true;
        }

        private static bool Settled(Microsoft.Office.Interop.Excel.Application app) {
            try {
                // Ready, interactive and not calculating; a COM failure counts as not settled.
                return app.Ready && app.Interactive
                       && app.CalculationState != Microsoft.Office.Interop.Excel.XlCalculationState.xlCalculating;
            }
            catch (COMException) { return false; }
        }

        /// <summary>
        /// True while the status bar still carries our last hide line, or Excel's own default.
        /// </summary>
        private static bool BarIsOurs(Microsoft.Office.Interop.Excel.Application app) {
            // The bar still shows our last hide line.
            if (StatusBarSafe.Serial == _hideLine) return true;
            // Excel returns a non-string when it shows its own default text, and that counts as
            // ours too.
            try { return app.StatusBar is not string; }
            catch (COMException) { return false; }
        }

        private static string UndoTopKind(int depth, string top) {
            // A negative depth means the undo list could not be read.
            if (depth < 0) return "unread";
            if (depth == 0) return "none";
            // The newest entry is ours when its text mentions cymelor.
            return top.IndexOf("cymelor", StringComparison.OrdinalIgnoreCase) < 0 ? "Excel's" : "ours";
        }

        /// <summary>Called after a settle repaint, for the ribbon and legend.</summary>
        internal static Action? Repainted { get; set; }

        /// <summary>Whether the engine's idle reader refreshes this workbook.</summary>
        internal static Func<Microsoft.Office.Interop.Excel.Workbook, bool>? IdleRefreshes { get; set; }

        private static string CoAuthorNote(Microsoft.Office.Interop.Excel.Workbook wb) {
            try {
                // Read by late binding, since AutoSaveOn is looked up by name at run time; a
                // missing property or any failure gives no note.
                object wat = wb.GetType().InvokeMember("AutoSaveOn", System.Reflection.BindingFlags.GetProperty, null, wb, null);
                if (wat is not bool on || !on) return null!;
                // The note is shown once per workbook full name.
                if (!AutoSaveWarned.Add(wb.FullName)) return null!; // tell once per book, not per paint
                return "AutoSave is ON — these temporary highlights sync to co-authors and can be saved into the file";
            } catch { return null!; }
        }

        private static void Run(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Workbook wb, Microsoft.Office.Interop.Excel.Worksheet ws, string feature, Repainter ask, PaintRecord? last, string road) {
            string name = "?";
            try { name = ws.Name; } catch (COMException) { }

            // Time since the last push, logged as time after the edit.
            int ms = Environment.TickCount - _pushTick;
            // Serials captured before the ask, so the finally block can tell whether any write in
            // the repaint cleared undo.
            long undoSerial = HideNativeUndoSerial, paintUndoSerial = PaintNativeUndoSerial, priorityWrites = PriorityWrites;
            var sw = Stopwatch.StartNew();
            (bool painted, string note) answer = (false, "");
            LastPaintWrote = false;
            LastOpSyncMs = LastOpQueryMs = 0;
            bool undoKept = true;
            int undoDepth = -1;
            string head = "";
            // The ask runs inside a silent history transaction, so the repaint is not journalled
            // as a user step.
            using (var tx = ActionHistory.BeginSilent(app, $"{feature} repaint")) {
                tx.Attempting();
                try {
                    answer = ask(app, wb, ws, last);
                } catch (Exception e) {
                    Log.Error($"{feature} repaint [{name}] threw", e);
                    answer = (false, $"cymelor: {feature} colours off on '{name}': the repaint failed (see the log); run {feature} again");
                } finally {
                    // Undo is kept only when neither the hide nor the paint serial moved.
                    undoKept = HideNativeUndoSerial == undoSerial && PaintNativeUndoSerial == paintUndoSerial;
                    undoDepth = ExcelUndoList.Depth(app, out head);
                    // A repaint that wrote nothing still reports whether undo was cleared; a
                    // writing repaint that kept undo says so.
                    if (!LastPaintWrote) tx.WroteNothing(!undoKept);
                    else if (undoKept) tx.NativeUndoPreserved();
                    if (!undoKept)
                        Log.Error($"{feature} repaint [{name}]: an undo-clearing write landed in a repaint planned to keep Ctrl+Z - the older history is re-armed over it", null);
                }
            }
            Log.Info($"[repaint] {feature} [{name}] {(answer.painted ? "landed" : "not painted")} in {sw.ElapsedMilliseconds} ms " +
                     $"(sync {LastOpSyncMs} ms, engine {LastOpQueryMs} ms), " +
                     $"{PriorityWrites - priorityWrites} priority write(s), native undo {(undoKept ? "kept" : "CLEARED")}, " +
                     $"excel undo list {undoDepth} (newest {UndoTopKind(undoDepth, head)}), " +
                     $"{ms} ms after the edit, read by {road}");
            if (!answer.painted) Log.Info(answer.note);

            // The note replaces the bar only while it is still ours, so other messages are not
            // overwritten.
            if (BarIsOurs(app)) StatusBarSafe.Set(app, answer.note);
            // Refreshes the ribbon and legend; a failure there is logged and does not undo the
            // repaint.
            try { Repainted?.Invoke(); } catch (Exception e) { Log.Error("Repaint after an edit: the ribbon or legend refresh failed", e); }
        }
    }
}
