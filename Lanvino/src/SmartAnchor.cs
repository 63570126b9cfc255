/*
 * Watches edits for a committed single-cell formula or a multi-cell fill and asks the engine which
 * references would drift when copied. If some would, it outlines them and holds Tab so the user
 * can accept the $ locks. OnChange queues a Pending into _settle (OnSelection can also take a
 * queued entry), and Settled sends it to Recommend for one cell or to RecommendCopies for a range.
 * Both build a Rec and hand it to Arm, which publishes it in _rec, bumps _gen and draws the
 * outline; Accept re-checks the target and writes it, while Dismiss, End and Displaced clear it.
 * AnchorSelection asks the same engine over a selection and writes every lock at once, with no
 * offer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// Offers to lock with $ the references of a just-entered formula, or of a written
/// fill, that would drift when copied; Tab applies the locks, any other key leaves
/// the formula as it is. <see cref="AnchorSelection"/> does the same on demand for
/// a selected block of cells.
internal static partial class SmartAnchor
{
    internal const string Label = "Smart Anchor";
    private const string AcceptId = "smart_anchor_accept";
    private const string Slot = "smart_anchor";
    private const int SlotZ = 30;
    private const int TabPriority = 30;
    /// <summary>
    /// Passed to the ReadySettle queue, which has Settled as the callback that receives each queued
    /// Pending.
    /// </summary>
    private const int EnteredMs = 2000;
    /// <summary>
    /// The reason given to Dismiss by the third OfferEvents callback.
    /// </summary>
    private const string Switch = "sheet, workbook or window switch";
    /// <summary>
    /// In AnchorSelection both loops stop once this many formula cells have been read. With 3000
    /// formulas selected, the first 2000 are asked and the status text says the rest were not read.
    /// </summary>
    private const int PressCap = 2000;                 // formulas read at most by one on-demand press

    private static Rec? _rec;
    private static int _gen;                           // dismissal generation - async callbacks from a since-dismissed recommendation must not clean up the next one
    private static TabOwner? _tabOwner;
    /// <summary>
    /// Set from DevAccess at Install and forced to true by Toggle. IsOn needs it as well as the
    /// setting.
    /// </summary>
    private static bool _gdevAllowed;
    /// <summary>
    /// A side channel written by Ask when it returns null with a refusal. Callers reset it before
    /// each Ask so an earlier reason is not reported again.
    /// </summary>
    private static string? _askRefusal;
    /// <summary>
    /// Holds the engine's warning when Ask returns null because no option survived. Recommend
    /// checks it before _askRefusal, so a warning wins over a refusal.
    /// </summary>
    private static string? _askWarn;

    private static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(0, 122, 120);
    /// <summary>
    /// When the variable is exactly "1", OnChange accepts a single formula change without
    /// TypingWatch reporting a typed commit.
    /// </summary>
    private static readonly bool TestEnter = Environment.GetEnvironmentVariable("LANVINO_SMART_ANCHOR_ENTER") == "1";
    /// <summary>
    /// MovedOn starts this countdown and cancels it again when the active cell comes back. When it
    /// expires, the offer is dismissed and the handoff is raised.
    /// </summary>
    private static readonly OfferLinger _linger = new OfferLinger(Label, () =>
    {
        Dismiss("timeout (3 s after moving on)");
        OfferHandoff.Raise();
    });
    private static long _chipSerial = -1L;
    /// <summary>
    /// Holds queued Pending records between the change event and the moment Settled runs.
    /// </summary>
    private static readonly ReadySettle<Pending> _settle = new ReadySettle<Pending>(Label, EnteredMs, Settled);
    /// <summary>
    /// OnSelection and OnChange receive Excel's selection and change events; the third callback
    /// handles a sheet, workbook or window switch.
    /// </summary>
    private static readonly OfferEvents _events = new OfferEvents(Label, OnSelection, OnChange, () => Dismiss(Switch));

    /// <summary>
    /// One reference the engine would lock. Text is the reference as written and Anchored is its $
    /// form; R1..C2 come from a four-number "rect" array and stay zero without one. For fill
    /// offers, Text and Anchored hold the same text.
    /// </summary>
    private sealed class Lock
    {
        internal int R1, C1, R2, C2;
        internal string Text = "";
        internal string Anchored = "";
        internal string Rule = "";
        internal string Reason = "";          // the engine's reason, shown in the toast
        internal string Sheet = "";
    }
    /// <summary>
    /// One way to anchor the formula. Name falls back to "lock " plus the direction, so an
    /// unlabelled "down" option reads "lock down". Count reads "as written" when the option has no
    /// locks.
    /// </summary>
    private sealed class Opt
    {
        internal string Direction = "both";
        internal string Anchored = "";
        internal List<Lock> Locks = new();
        internal string Label = "";
        internal string Kind = "";            // "meaning" for the two-reading offer
        internal string Name => Label.Length > 0 ? Label : "lock " + Direction;
        internal string Count => Locks.Count == 0 ? "as written"
                                                  : Locks.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    /// A written fill's press as a whole: its range and every cell's corrected formula,
    /// written as one fix.
    private sealed class Copy
    {
        /// <summary>
        /// The band the engine judged same-shape. RecommendCopies may widen it by one seed cell
        /// beyond EventRange.
        /// </summary>
        internal string Range = "";
        /// The range the change event reported, compared with the top of the undo chain.
        internal string EventRange = "";
        internal int R1, C1, R2, C2;          // the band's rectangle at offer time
        internal string Label = "";
        internal List<(string, string, string)> Edits = new();  // (sheet, A1 target, formula) per cell at offer time
        /// <summary>
        /// Both are read at offer time. Stale compares the live last corner against LastFormula.
        /// </summary>
        internal string FirstFormula = "", LastFormula = "";
        internal Range? Last;                              // live, for the stale check
        /// <summary>
        /// True when any drifted item carried evidence "certain"; otherwise Pill adds "inferred".
        /// </summary>
        internal bool Certain;
    }
    /// <summary>
    /// The live offer; at most one is held, in _rec.
    /// </summary>
    private sealed class Rec
    {
        internal required Workbook Wb;
        internal required Worksheet Ws;
        internal required Range Cell;
        internal int Row, Col;
        internal int ActiveRow, ActiveCol;      // the active cell as the offer computed it — the linger's move-off reference
        internal Copy? Fill;                    // a fill's press, corrected as one band in one write
        /// <summary>
        /// For sheet Data, a fill gives 'Data'! followed by the band's address, and a single cell
        /// gives 'Data'! followed by the cell's A1 address.
        /// </summary>
        internal string Where => Fill is { } f ? "'" + SheetName + "'!" + f.Range
                                               : "'" + SheetName + "'!" + CellGeometry.A1(Row, Col);
        internal string SheetName = "";         // cached at offer
        internal string Formula = "";           // the entry's formula, to detect an edit under a waiting Tab
        internal string Anchored = "";          // the fix's formula with every reported reference anchored
        internal string Pill = "";              // the offer's status-bar text (set at arming)
        internal List<Lock> Locks = new();
        internal List<Opt> Options = new();     // Tab accepts Options[0], Shift+Tab [1]
        internal List<string> Kept = new();     // references left as written, with the reason
        internal string Warn = "";             // a direction risk (the engine's warn string): the write is still offered
                                               //  and the warning is said beside it
    }
    /// <summary>
    /// A null Range marks a single typed entry at Row and Col. A non-null Range is a bulk write's
    /// address without $, and Row and Col are its top-left cell.
    /// </summary>
    private sealed class Pending
    {
        internal readonly Worksheet Ws;
        internal readonly string? Range;
        internal readonly int Row;
        internal readonly int Col;

        internal Pending(Worksheet ws, string? range, int row, int col)
        {
            Ws = ws;
            Range = range;
            Row = row;
            Col = col;
        }
    }

    /// <summary>
    /// Created on first use, so Install, Toggle and Shutdown all share the same owner.
    /// </summary>
    private static TabOwner Owner => _tabOwner ??= new TabOwner(Slot, Label, TabPriority, AcceptId, Displaced, EndFromInput);

    internal static bool IsOn() => Settings.Current.SmartAnchor && _gdevAllowed;
    private static Excel.Application App() => OfferApp.Get();
    internal static bool OfferLive => _rec != null;

    /// <summary>
    /// The guard, the slot-dropped handler and the live check are registered every time. Events and
    /// typed-edit watching start only when IsOn holds.
    /// </summary>
    internal static void Install()
    {
        // Tells the overlay host that an offer is in place while this slot is drawn or still
        // waiting to be drawn.
        OverlayHost.RegisterOfferGuard(Label, (row, col) => OverlayHost.SlotVisible(Slot) || OverlayHost.SlotPending(Slot));
        OverlayHost.OnSlotDropped(Slot, why => Dismiss("not drawn after the grid moved: " + why));
        OfferRefusal.RegisterLive(Label, () => OfferLive);
        _gdevAllowed = DevAccess.Allows(Slot);
        if (IsOn())
        {
            _events.Attach(App());
            TypingWatch.WantTypedEdits(Label, true);
        }
    }

    /// <summary>
    /// Dismiss runs before the linger and settle queue are disposed, because Dismiss cancels the
    /// linger.
    /// </summary>
    internal static void Shutdown()
    {
        OverlayHost.UnregisterOfferGuard(Label);
        Dismiss("unload");
        OfferStats.LogSummary(Label);
        _linger.Dispose();
        TabArm.Leave(Owner);
        if (OfferApp.Known is { } app) Detach(app);
        _settle.Dispose();
    }

    /// <summary>
    /// The new state comes from IsOn, not from the setting alone. Forcing _gdevAllowed to true lets
    /// a toggle turn the feature on even when DevAccess had refused it.
    /// </summary>
    internal static void Toggle()
    {
        var app = App();
        var turningOn = !IsOn();
        _gdevAllowed = true;
        Log.Info(Label + (turningOn ? " on" : " off"));
        // The setting switch: off means no watching, no outlines, no Tab.
        Settings.Current.SmartAnchor = turningOn;
        // A failed save still leaves the in-memory setting changed; only the status text notes it.
        var saveNote = Settings.Save() ? "" : " (the setting could not be saved; it lasts this session)";

        if (!turningOn)
        {
            Dismiss("toggled off");
            TabArm.Unwatch(Owner);
            Detach(app);
            TypingWatch.WantTypedEdits(Label, false);
            StatusBarSafe.Set(app, $"Smart Anchor off - Tab is Excel's own again{saveNote}.");
            return;
        }

        _events.Attach(app);
        TypingWatch.WantTypedEdits(Label, true);
        StatusBarSafe.Set(app, "Smart Anchor on - after you type a formula and press Enter, or fill or paste " +
            $"one, cymelor outlines the references worth locking with $; Tab locks them (the whole fill), " +
            $"any other key leaves the formula as it is{saveNote}.");
    }

    private static void Detach(Excel.Application app)
    {
        _events.Detach(app);
        _settle.Clear();
    }

    /// <summary>
    /// Takes a queued entry only if its Range is null (a typed entry). With none, and an offer live
    /// outside a self-write, the change is just a move and MovedOn handles the countdown. Otherwise
    /// any offer is dismissed, and only a real entry outside a self-write is recommended.
    /// </summary>
    private static void OnSelection(object sh, Range target)
    {
        try
        {
            var pending = _settle.Take(p => p != null && p.Range == null);
            if (pending == null && _rec is { } rec && !ShadowRecorder.IsSelfWriting)
            {
                MovedOn(rec);
                return;
            }
            Dismiss("other edit");
            if (pending == null || ShadowRecorder.IsSelfWriting)
            {
                OnceLog.Gate(Label, pending == null
                    ? "selection change with no SheetChange entry record (not an entry)"
                    : "selection change during cymelor's own write");
                return;
            }
            OnceLog.Gate(Label, "entry accepted at SelectionChange (SheetChange record trusted)");
            Recommend(App(), pending.Ws, pending.Row, pending.Col);
        }
        catch (Exception ex)
        {
            Log.Info($"{Label}: the selection could not be read ({ex.GetType().Name})");
            Dismiss("error");
        }
    }

    /// <summary>
    /// If the active cell cannot be read, row and col stay 0. That can match neither reference
    /// point, since both come from 1-based rows, so the countdown starts.
    /// </summary>
    private static void MovedOn(Rec rec)
    {
        var row = 0;
        var col = 0;
        try
        {
            var active = App().ActiveCell;
            row = active?.Row ?? 0;
            col = active == null ? 0 : active.Column;
        }
        catch
        {
        }
        // Two reference points count as being back on the offer. One is where the active cell was
        // at offer time (for example one row down after Enter); the other is the offer's own cell.
        if ((row == rec.ActiveRow && col == rec.ActiveCol) || (row == rec.Row && col == rec.Col))
        {
            if (_linger.Cancel())
                OfferStats.Note(Label, "countdown cancelled (back on the cell)", null);
        }
        else if (_linger.Start())
        {
            OfferStats.Note(Label, "countdown started (3 s)", "moved off the offer's cell");
        }
    }

    /// <summary>
    /// Only the offer's top-left Row and Col are tested, and the sheet name is compared
    /// case-insensitively. A change to B2:D5 touches an offer at C3 (row 3, column 3). A read
    /// failure returns true, so the offer counts as stale.
    /// </summary>
    private static bool TouchesOffer(Rec rec, object sh, Range target)
    {
        try
        {
            if (!(sh is Worksheet ws) || !string.Equals(ws.Name, rec.SheetName, StringComparison.OrdinalIgnoreCase))
                return false;
            var top = target.Row;
            var left = target.Column;
            var bottom = top + target.Rows.Count - 1;
            var right = left + target.Columns.Count - 1;
            return rec.Row >= top && rec.Row <= bottom && rec.Col >= left && rec.Col <= right;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Writes made by this code are ignored. A live offer is dismissed first, with "stale target"
    /// if the changed range covers its cell. The change then takes the bulk path for a single-area
    /// multi-cell write, or the single-formula path.
    /// </summary>
    private static void OnChange(object sh, Range target)
    {
        if (ShadowRecorder.IsSelfWriting) return;
        try
        {
            var rec = _rec;
            Dismiss(rec != null ? (TouchesOffer(rec, sh, target) ? "stale target (its cell changed)" : "other edit") : null);
            // The reason and typed outputs are used only on the single-cell path below.
            var committed = TypingWatch.TypedCommit(sh, target, out var reason, out var typed);

            // CountLarge is converted to Int64 so counts above the int range still compare
            // correctly.
            if (sh is Worksheet bulkWs && target.Areas.Count == 1
                && Convert.ToInt64(target.CountLarge, CultureInfo.InvariantCulture) > 1L)
            {
                if (!TypingWatch.UserBulkWrite(sh, target, out var bulkWhy, false))
                {
                    OnceLog.Say(Label, "write not judged - " + bulkWhy, true, "bulk|" + bulkWhy);
                    return;
                }
                // Queued with a relative A1 address such as B2:B10 and its top-left cell, for
                // RecommendCopies once it settles.
                _settle.Queue(new Pending(bulkWs, target.Address[false, false, XlReferenceStyle.xlA1].Replace("$", ""), target.Row, target.Column));
                return;
            }

            // HasFormula is matched with "is true" because it is not a plain true for every range.
            if (!(sh is Worksheet ws && Convert.ToInt64(target.CountLarge, CultureInfo.InvariantCulture) == 1L && target.HasFormula is true))
            {
                if (typed)
                    OnceLog.Miss(Label, "the edit was typed and committed but the cell holds no formula (a value or text was entered - the = may not have reached the cell)");
                else
                    OnceLog.Say(Label, "the edit was not a single formula cell", false, null);
                return;
            }

            // The test switch skips the typed-commit requirement; everything else still applies.
            if (!TestEnter && !committed)
            {
                if (typed)
                    OnceLog.Miss(Label, "entry not armed - " + reason);
                else
                    OnceLog.Say(Label, "entry not armed - " + reason, true, "typed|" + reason);
                return;
            }
            OnceLog.Gate(Label, TestEnter
                ? "entry accepted at SheetChange (test switch)"
                : "entry accepted at SheetChange (a typed edit committed with Enter, an arrow or a click)");
            _settle.Queue(new Pending(ws, null, target.Row, target.Column));
        }
        catch (Exception ex)
        {
            Log.Info($"{Label}: the edit could not be read ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Typed entries go straight to Recommend. Bulk writes are first checked against Excel's own
    /// undo, so restored cells are not judged as a new fill.
    /// </summary>
    private static void Settled(Excel.Application app, Pending? p)
    {
        if (p == null) return;
        if (p.Range == null)
        {
            Recommend(app, p.Ws, p.Row, p.Col);
            return;
        }
        if (TypingWatch.IsRecognisedUndo(p.Ws, p.Range))
        {
            OnceLog.Say(Label, "write not judged - Excel's own undo put those cells back", false, null);
            return;
        }
        RecommendCopies(app, p.Ws, p.Range, p.Row, p.Col);
    }

    /// <summary>
    /// The checks run in order: a global write refusal, sheet protection, the cell still holding a
    /// formula, and a legacy array. Each stops with a message before the engine is asked.
    /// </summary>
    private static void Recommend(Excel.Application app, Worksheet ws, int row, int col)
    {
        var refusal = AddIn.WriteRefusal();
        if (refusal != null)
        {
            Log.Info($"{Label}: not armed - {refusal}");
            OfferRefusal.Say(Label, ws.Name, CellGeometry.A1(row, col), "writes are refused right now (" + refusal + ")", true);
            return;
        }
        var cell = (Range)ws.Cells[row, col];
        var protection = Protection.ContentsAt(ws, cell);
        if (protection != default)
        {
            OfferRefusal.Say(Label, ws.Name, CellGeometry.A1(row, col), Protection.WhyLocked(ws, protection), false);
            return;
        }
        if (!(cell.HasFormula is true))
        {
            OnceLog.Say(Label, "the cell is no longer a formula", false, null);
            return;
        }
        if (cell.HasArray is true)
        {
            OfferRefusal.Say(Label, ws.Name, CellGeometry.A1(row, col), "it is part of a legacy array formula, which cannot be rewritten one cell at a time", false);
            return;
        }
        var formula = FormulaAccessor.Read(cell) as string;
        if (string.IsNullOrEmpty(formula)) return;

        var wb = (Workbook)ws.Parent;
        var sheet = ws.Name;
        try
        {
            // The workbook snapshot is synced before the engine is asked. A failure stops here
            // with a refusal instead of asking anyway.
            WantHomeFormats(wb, sheet);
            SnapshotBuilder.Instance.Sync(wb);
        }
        catch (Exception ex)
        {
            OfferRefusal.Say(Label, sheet, CellGeometry.A1(row, col), "it could not refresh its view of the workbook (" + NameDelete.FirstLine(ex.Message) + ")", false);
            return;
        }

        // Cleared so that a null answer below reflects only this Ask.
        _askRefusal = null;
        _askWarn = null;
        var answer = Ask(formula!, sheet, row, col, ReadInputs(wb), wb);
        if (answer == null)
        {
            if (_askWarn != null)
            {
                OfferStats.Note(Label, "warned: no $ makes it right", "'" + sheet + "'!" + CellGeometry.A1(row, col));
                OfferRefusal.Say(Label, sheet, CellGeometry.A1(row, col), _askWarn, false);
                return;
            }
            if (_askRefusal != null)
            {
                OfferRefusal.Say(Label, sheet, CellGeometry.A1(row, col), "the engine declined: " + _askRefusal, false);
                return;
            }
            OnceLog.Say(Label, "no reference worth locking", false, null);
            return;
        }

        // The first option supplies the default Anchored and Locks. ActiveRow and ActiveCol fall
        // back to the entry cell when no active cell is returned.
        var (options, kept, warn) = answer.Value;
        var active = app.ActiveCell;
        var rec = new Rec
        {
            Wb = wb, Ws = ws, Cell = cell, Row = row, Col = col, SheetName = sheet, Formula = formula!,
            Anchored = options[0].Anchored, Locks = options[0].Locks, Options = options, Kept = kept, Warn = warn,
            ActiveRow = active != null ? active.Row : row,
            ActiveCol = active != null ? active.Column : col,
        };
        // A second option whose Kind is "meaning" means two readings; any other second option
        // means two copy directions.
        if (options.Count > 1)
            OfferStats.Note(Label, options[1].Kind == "meaning" ? "two meanings: both offered" : "direction ambiguous: both locks offered", rec.Where);
        Arm(app, rec);
        OnceLog.Say(Label, $"first lock offered at {rec.Where} ({rec.Locks.Count} lock(s), {rec.Options.Count} direction option(s))", true, "offer");
    }

    /// <summary>
    /// Checks write refusal, protection and the snapshot like Recommend does. It then asks the
    /// engine whether the write is one formula copied, and arms a single fill offer that rewrites
    /// every drifted cell at once.
    /// </summary>
    private static void RecommendCopies(Excel.Application app, Worksheet ws, string range, int row, int col)
    {
        var sheet = ws.Name;
        var refusal = AddIn.WriteRefusal();
        if (refusal != null)
        {
            Log.Info($"{Label}: fill not judged - {refusal}");
            OfferRefusal.Say(Label, sheet, range, "writes are refused right now (" + refusal + ")", true);
            return;
        }
        // Stays null if the address cannot be resolved; the protection check then receives null.
        Range? cells = null;
        try
        {
            cells = ws.Range[range];
        }
        catch
        {
        }
        var protection = Protection.ContentsAt(ws, cells);
        if (protection != default)
        {
            OfferRefusal.Say(Label, sheet, range, Protection.WhyLocked(ws, protection), false);
            return;
        }
        var wb = (Workbook)ws.Parent;
        try
        {
            WantHomeFormats(wb, sheet);
            SnapshotBuilder.Instance.Sync(wb);
        }
        catch (Exception ex)
        {
            OfferRefusal.Say(Label, sheet, range, "it could not refresh its view of the workbook (" + NameDelete.FirstLine(ex.Message) + ")", false);
            return;
        }

        // A one-row or one-column write is also judged together with the seed cell before it.
        var tries = new List<string>();
        var eventRange = range;
        var (r1, c1, r2, c2) = Bounds(range);
        // A row write C2:E2 is first tried as B2:E2, and a column write B3:B10 as B2:B10, with the
        // write itself tried last. A write starting in column A or row 1, or a two-dimensional
        // block, is tried only as itself.
        if (r1 == r2 && c1 > 1) tries.Add(Join(r1, c1 - 1, r2, c2));
        if (c1 == c2 && r1 > 1) tries.Add(Join(r1 - 1, c1, r2, c2));
        tries.Add(range);

        JsonDocument? judged = null;
        var reason = "";
        // The first candidate the engine calls same_shape wins and its document is kept. A reply
        // without ok=true ends the whole judgment, while a not-same-shape reply moves on and keeps
        // its reason for the final message.
        foreach (var candidate in tries)
        {
            string answer;
            try
            {
                answer = NativeCore.QueryBook(SnapshotBuilder.BookId(wb, true),
                    JsonSerializer.Serialize(new { op = "anchor_copies", sheet, range = candidate }));
            }
            catch (Exception ex)
            {
                OfferRefusal.Say(Label, sheet, range, "the engine could not be asked (" + ex.GetType().Name + ")", false);
                return;
            }
            var doc = JsonDocument.Parse(answer);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                reason = Get(root, "reason");
                if (reason.Length == 0) reason = Get(root, "error");
                doc.Dispose();
                OfferRefusal.Say(Label, sheet, range, "the engine declined: " + (reason.Length > 0 ? reason : "no reason given"), false);
                return;
            }
            if (root.TryGetProperty("same_shape", out var same) && same.ValueKind == JsonValueKind.True)
            {
                SayDirectionWhy(root);
                judged = doc;
                range = candidate;
                break;
            }
            reason = Get(root, "reason");
            doc.Dispose();
        }
        if (judged == null)
        {
            OnceLog.Say(Label, "the write is not a same-shape fill - " + reason, false, null);
            OfferStats.Note(Label, "fill not judged: not one formula copied", null);
            return;
        }

        using (judged)
        {
            var root = judged.RootElement;
            if (!root.TryGetProperty("fix", out var fix) || fix.ValueKind != JsonValueKind.Object)
            {
                OfferStats.Note(Label, "fill judged: nothing drifted", null);
                OnceLog.Say(Label, "the fill reads as one formula copied with nothing drifted", false, null);
                return;
            }
            // EventRange keeps the address the change event reported, even when Range was widened
            // by the seed. FillIsOnChain compares that address with the undo chain.
            var copy = new Copy { Range = range, EventRange = eventRange, Label = Get(fix, "label") };
            (copy.R1, copy.C1, copy.R2, copy.C2) = Bounds(range);
            if (fix.TryGetProperty("edits", out var edits) && edits.ValueKind == JsonValueKind.Array)
            {
                foreach (var edit in edits.EnumerateArray())
                {
                    var formula = Get(edit, "formula");
                    var target = Get(edit, "cell");
                    var editSheet = Get(edit, "sheet");
                    // One edit that is not formula text, has no target, or names another sheet
                    // empties the whole list. The fix is then dropped as a whole, never applied in
                    // part.
                    if (formula.Length < 2 || formula[0] != '=' || target.Length == 0 || !string.Equals(editSheet, sheet, StringComparison.Ordinal))
                    {
                        copy.Edits.Clear();
                        break;
                    }
                    copy.Edits.Add((editSheet, target, formula));
                }
            }
            if (copy.Edits.Count == 0)
            {
                OnceLog.Say(Label, "the engine's fix was not finished formula text for this sheet", false, null);
                return;
            }

            var locks = new List<Lock>();
            if (root.TryGetProperty("drifted", out var drifted) && drifted.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in drifted.EnumerateArray())
                {
                    // Certain is ORed over every drifted item, so one certain item marks the whole
                    // fill certain.
                    var certain = Get(item, "evidence") == "certain";
                    copy.Certain |= certain;
                    locks.Add(new Lock
                    {
                        Text = Get(item, "text"),
                        Anchored = Get(item, "text"),
                        Rule = "copies",
                        Sheet = sheet,
                        Reason = Get(item, "reason") + "; " + (certain ? "certain" : "inferred") + ": the last copy reads " + Get(item, "last_reads"),
                    });
                }
            }

            // Last is kept as a live range so Stale can re-read the band's last corner at accept
            // time.
            var first = (Range)ws.Cells[copy.R1, copy.C1];
            var last = (Range)ws.Cells[copy.R2, copy.C2];
            copy.Last = last;
            copy.FirstFormula = FormulaAccessor.Read(first) as string ?? "";
            copy.LastFormula = FormulaAccessor.Read(last) as string ?? "";
            var active = app.ActiveCell;
            var rec = new Rec
            {
                Wb = wb, Ws = ws, Cell = first, Row = copy.R1, Col = copy.C1, SheetName = sheet,
                Formula = copy.FirstFormula, Locks = locks, Fill = copy,
                ActiveRow = active != null ? active.Row : copy.R1,
                ActiveCol = active != null ? active.Column : copy.C1,
            };
            // The fill's single option leaves Anchored empty; Accept writes fills from Fill.Edits,
            // not from the option.
            rec.Options.Add(new Opt { Direction = "both", Anchored = "", Locks = locks });
            Arm(app, rec);
            OnceLog.Say(Label, $"first fill offer at {rec.Where} ({locks.Count} drifted reference(s), {copy.Edits.Count} cells)", true, "offer-fill");
        }
    }

    /// <summary>
    /// A missing property reads as "", so callers test Length instead of null.
    /// </summary>
    private static string Get(JsonElement e, string name) => JsonRead.Str(e, name) ?? "";

    private static void SayDirectionWhy(JsonElement root)
    {
        if (root.TryGetProperty("direction", out var direction) && direction.ValueKind == JsonValueKind.Object)
        {
            var why = Get(direction, "why");
            if (why.Length > 0)
                OnceLog.Say(Label, "the copy direction was not read from the layout - " + why, true, "direction-why:" + why);
        }
    }

    /// <summary>
    /// Joins the two corners' A1 addresses with a colon.
    /// </summary>
    private static string Join(int r1, int c1, int r2, int c2) => CellGeometry.A1(r1, c1) + ":" + CellGeometry.A1(r2, c2);

    /// <summary>
    /// Strips $ and splits on the colon; a single cell gives the same corner twice. An unparsable
    /// part becomes (0, 0). Min and Max normalise reversed corners, so "D5:B2" gives (2, 2, 5, 4).
    /// </summary>
    private static (int, int, int, int) Bounds(string a1)
    {
        var parts = a1.Replace("$", "").Split(':');
        var first = CellGeometry.ParseA1(parts[0]) ?? (0, 0);
        var second = parts.Length <= 1 ? first : CellGeometry.ParseA1(parts[1]) ?? (0, 0);
        return (Math.Min(first.Item1, second.Item1), Math.Min(first.Item2, second.Item2),
                Math.Max(first.Item1, second.Item1), Math.Max(first.Item2, second.Item2));
    }

    private static void WantHomeFormats(Workbook wb, string sheet) => SnapshotBuilder.Instance.WantFormats(wb, sheet, null);

    /// <summary>
    /// The layout flag is sent only when a workbook is passed, and only then are the "options"
    /// read. Write's read-back calls this without one and gets the plain formula/anchors form. A
    /// null return leaves its reason in _askRefusal or _askWarn.
    /// </summary>
    private static (List<Opt>, List<string>, string)? Ask(string formula, string sheet, int row, int col, List<object> inputs, Workbook? layoutBook = null)
    {
        var layout = layoutBook != null;
        var query = new Dictionary<string, object>
        {
            ["formula"] = formula,
            ["sheet"] = sheet,
            ["cell"] = CellGeometry.A1(row, col),
            ["inputs"] = inputs,
        };
        if (layout) query["layout"] = true;

        EngineAsk.Reply reply;
        try
        {
            reply = EngineAsk.Ask(layoutBook, Slot, query, false);
        }
        catch (Exception ex)
        {
            Log.Info($"{Label}: the engine could not be asked ({ex.GetType().Name}: {NameDelete.FirstLine(ex.Message)})");
            _askRefusal = "it could not be asked (" + ex.GetType().Name + ")";
            return null;
        }

        using (reply)
        {
            var root = reply.Root;
            if (!reply.Ok)
            {
                var reason = root.TryGetProperty("reason", out var why) ? why.GetString() ?? "" : "";
                Log.Info($"{Label}: nothing recommended for '{sheet}'!{CellGeometry.A1(row, col)} - {reason}");
                _askRefusal = reason.Length > 0 ? reason : "no reason given";
                return null;
            }
            if (layout) SayDirectionWhy(root);

            var options = new List<Opt>();
            // Options with no formula are skipped. Options with no locks are skipped unless their
            // kind is "meaning".
            if (layout && root.TryGetProperty("options", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                var kinded = false;
                foreach (var item in list.EnumerateArray())
                {
                    var anchored = Get(item, "formula");
                    var locks = item.TryGetProperty("anchors", out var anchors) ? ReadAnchors(anchors) : new List<Lock>();
                    var kind = Get(item, "kind");
                    kinded |= kind.Length > 0;
                    if (anchored.Length == 0) continue;
                    if (locks.Count == 0 && kind != "meaning") continue;
                    var direction = Get(item, "direction");
                    options.Add(new Opt
                    {
                        Direction = direction.Length > 0 ? direction : "both",
                        Anchored = anchored,
                        Locks = locks,
                        Label = Get(item, "label"),
                        Kind = kind,
                    });
                }
                // With no kinds given, options are ordered across, then down, then the rest.
                // Engine options [down, across] therefore become [across, down], and Tab takes
                // across.
                if (!kinded)
                    options = options.OrderBy(o => o.Direction == "across" ? 0 : o.Direction == "down" ? 1 : 2).ToList();
                // If every surviving option has zero locks (only "meaning" readings left), nothing
                // is worth offering.
                if (options.All(o => o.Locks.Count == 0))
                    options.Clear();
            }
            else if (root.TryGetProperty("formula", out var fixedFormula) && fixedFormula.ValueKind == JsonValueKind.String)
            {
                var fixedLocks = root.TryGetProperty("anchors", out var fixedAnchors) ? ReadAnchors(fixedAnchors) : new List<Lock>();
                var anchored = fixedFormula.GetString() ?? "";
                if (fixedLocks.Count > 0 && anchored.Length > 0)
                    options.Add(new Opt { Direction = "both", Anchored = anchored, Locks = fixedLocks });
            }

            // The warning is always logged, but it is returned as _askWarn only when no option is
            // left; otherwise it travels in the tuple.
            var warn = Get(root, "warn");
            if (warn.Length > 0)
                Log.Info($"{Label}: '{sheet}'!{CellGeometry.A1(row, col)} - {warn}");
            if (options.Count == 0)
            {
                if (warn.Length > 0) _askWarn = warn;
                return null;
            }

            var kept = new List<string>();
            if (root.TryGetProperty("kept", out var keptList) && keptList.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in keptList.EnumerateArray())
                    kept.Add(Get(item, "text") + " (" + Get(item, "reason") + ")");
            }
            return (options, kept, warn);
        }
    }

    /// <summary>
    /// A non-array argument yields an empty list. Each item's rect is copied only when it has
    /// exactly four numbers.
    /// </summary>
    private static List<Lock> ReadAnchors(JsonElement arr)
    {
        var locks = new List<Lock>();
        if (arr.ValueKind != JsonValueKind.Array) return locks;
        foreach (var item in arr.EnumerateArray())
        {
            var anchor = new Lock
            {
                Text = Get(item, "text"),
                Anchored = Get(item, "anchored"),
                Rule = Get(item, "rule"),
                Reason = Get(item, "reason"),
                Sheet = Get(item, "sheet"),
            };
            if (item.TryGetProperty("rect", out var rect) && rect.ValueKind == JsonValueKind.Array && rect.GetArrayLength() == 4)
            {
                anchor.R1 = rect[0].GetInt32();
                anchor.C1 = rect[1].GetInt32();
                anchor.R2 = rect[2].GetInt32();
                anchor.C2 = rect[3].GetInt32();
            }
            locks.Add(anchor);
        }
        return locks;
    }

    /// <summary>
    /// A workbook without the defined name gives an empty list, so nothing is treated as an input.
    /// Each area becomes one rectangle, and the sheet is taken from the name's whole range.
    /// </summary>
    private static List<object> ReadInputs(Workbook wb)
    {
        var inputs = new List<object>();
        Excel.Name name;
        try
        {
            name = wb.Names.Item("Lanvino_InputsArea");
        }
        catch
        {
            return inputs;
        }
        try
        {
            var area = name.RefersToRange;
            var sheet = area.Worksheet.Name;
            foreach (Range block in area.Areas)
            {
                inputs.Add(new
                {
                    sheet,
                    r1 = block.Row,
                    c1 = block.Column,
                    r2 = block.Row + block.Rows.Count - 1,
                    c2 = block.Column + block.Columns.Count - 1,
                });
            }
        }
        catch (Exception ex)
        {
            Log.Info($"{Label}: the marked inputs area could not be read ({ex.GetType().Name}) - inputs are not recommended");
        }
        return inputs;
    }

    /// <summary>
    /// Dismiss(null) first clears any earlier offer without a stats note. Then _rec is set and _gen
    /// bumped, which makes queued callbacks from the previous offer do nothing. The note from
    /// TabArm.Claim is passed into the pill text.
    /// </summary>
    private static void Arm(Excel.Application app, Rec rec)
    {
        Dismiss(null);
        _rec = rec;
        _gen++;
        var tabNote = TabArm.Claim(Owner, rec.Options.Count > 1);
        rec.Pill = Pill(rec, tabNote);

        var drawn = "";
        try
        {
            drawn = OverlayHost.ShowStandalone(Slot, SlotZ, frame => Scene(frame, rec), true);
        }
        catch (Exception ex)
        {
            drawn = "the outline could not be drawn (" + ex.GetType().Name + ")";
            Log.Error("Smart Anchor: the overlay failed", ex);
        }

        var keptNote = rec.Kept.Count == 0 ? "" : "; left as written: " + string.Join("; ", rec.Kept.Take(2))
            + (rec.Kept.Count > 2 ? $" and {rec.Kept.Count - 2} more" : "");
        var toast = "Smart Anchor: " + rec.Pill + " in " + rec.Where + " - " + Describe(rec.Locks) + keptNote + ". Any other key leaves it as it is.";
        if (rec.Fill != null)
            toast = "Smart Anchor: " + rec.Pill + " - " + Describe(rec.Locks) + ". Any other key leaves the fill as it is.";
        if (rec.Warn.Length > 0)
            toast += " Warning: " + rec.Warn + ".";

        // Drawn text beginning "n/a: " never cancels the offer. Any other non-empty text, or empty
        // text while the slot is neither visible nor pending, dismisses the offer and reports on
        // the status bar that Tab was not taken.
        if (!drawn.StartsWith("n/a: ", StringComparison.Ordinal)
            && (drawn.Length > 0 || (!OverlayHost.SlotVisible(Slot) && !OverlayHost.SlotPending(Slot))))
        {
            var why = drawn.Length > 0 ? drawn : "the cell is off screen";
            Log.Info($"{Label}: no outline for {rec.Where} - {why}; Tab not taken");
            OfferStats.Note(Label, "not shown: no outline on screen", rec.Where);
            Dismiss(null);
            OfferHandoff.Raise();
            var keptShort = rec.Kept.Count == 0 ? "" : "; left as written: " + string.Join("; ", rec.Kept.Take(2));
            StatusBarSafe.Set(app, "Smart Anchor: " + Describe(rec.Locks) + " in " + rec.Where + keptShort
                + " - no outline could be shown (" + why + "), so Tab was not taken; nothing changed.");
            return;
        }

        Log.Info(toast);
        OfferStats.Note(Label, "shown", rec.Where);
        if (rec.Warn.Length > 0)
        {
            OfferStats.Note(Label, "warned beside an offer: no $ fits one reference", rec.Where);
            StatusBarSafe.Set(app, "Smart Anchor at " + rec.Where + ": " + rec.Warn + " - the other references are offered on Tab.");
        }
    }

    /// <summary>
    /// Builds one of three texts: a fill (first two reference names plus "+N"), two options, or a
    /// single option. For a fill with 4 drifted references A1, B1, C1, D1 and no note, it reads
    /// "Tab: lock A1, B1 +2 in the fill (...)".
    /// </summary>
    private static string Pill(Rec rec, string tabNote)
    {
        var count = rec.Locks.Count;
        var noun = "reference" + (count == 1 ? "" : "s");
        if (rec.Fill is { } fill)
        {
            var names = string.Join(", ", rec.Locks.Take(2).Select(l => l.Text)) + (count > 2 ? $" +{count - 2}" : "");
            var where = $"the fill ({fill.Edits.Count} cells{(fill.Certain ? "" : ", inferred")})";
            if (tabNote.Length != 0) return names + " drifted in " + where + tabNote;
            return "Tab: lock " + names + " in " + where;
        }
        if (rec.Options.Count > 1)
        {
            var first = rec.Options[0];
            var second = rec.Options[1];
            if (tabNote.Length > 0)
            {
                if (first.Label.Length != 0 || second.Label.Length != 0)
                    return first.Name + " (" + first.Count + ") or " + second.Name + " (" + second.Count + ")" + tabNote;
                return $"lock {first.Direction} ({first.Locks.Count}) or {second.Direction} ({second.Locks.Count}){tabNote}";
            }
            // If Shift+Tab is not bound, the second option is still named, but the text says it
            // cannot be reached.
            if (!TabArm.ShiftTabBound)
                return "Tab: " + first.Name + " (" + first.Count + "); " + second.Name + " (" + second.Count + ") needs Shift+Tab, which is not free";
            return "Tab: " + first.Name + " (" + first.Count + ") · Shift+Tab: " + second.Name + " (" + second.Count + ")";
        }
        var only = rec.Options[0];
        var how = only.Label.Length > 0 ? " (" + only.Label + ")"
                : only.Direction is "across" or "down" ? " (copying " + only.Direction + ")" : "";
        if (tabNote.Length != 0) return $"{count} {noun} worth locking{tabNote}";
        return $"Tab: lock {count} {noun}{how}";
    }

    /// <summary>
    /// held is read before Dismiss, because Dismiss clears _rec and leaves the Tab ownership this
    /// test looks at.
    /// </summary>
    internal static void AcceptRefused()
    {
        var held = _rec != null || ReferenceEquals(TabArm.Owner, Owner);
        Dismiss("accept refused");
        if (held)
            Log.Info("Smart Anchor: the accept was refused - nothing written; Tab is Excel's own again");
    }

    /// <summary>
    /// Runs when a higher Tab claim takes over. It unwatches instead of leaving, and it skips
    /// Cleanup; it clears the status bar only if the serial check matches.
    /// </summary>
    private static void Displaced()
    {
        if (_rec != null)
            OfferStats.Note(Label, "dismissed: displaced by a higher Tab claim", null);
        _rec = null;
        _linger.Cancel();
        try
        {
            OverlayHost.HideStandalone(Slot);
        }
        catch
        {
        }
        if (_chipSerial >= 0L && OfferApp.Known is { } app && _chipSerial == StatusBarSafe.Serial)
            StatusBarSafe.Clear(app);
        _chipSerial = -1L;
        TabArm.Unwatch(Owner);
    }

    /// <summary>
    /// Can be called with no offer live; it then just cancels, hides and releases. A null reason
    /// records no stats note.
    /// </summary>
    internal static void Dismiss(string? why = null)
    {
        if (_rec != null && why != null)
            OfferStats.Note(Label, "dismissed: " + why, null);
        _linger.Cancel();
        _rec = null;
        try
        {
            OverlayHost.HideStandalone(Slot);
        }
        catch
        {
        }
        Cleanup();
    }

    private static void Cleanup()
    {
        TabArm.Leave(Owner);
        if (_chipSerial >= 0L && OfferApp.Known is { } app && _chipSerial == StatusBarSafe.Serial)
            StatusBarSafe.Clear(app);
        _chipSerial = -1L;
    }

    /// <summary>
    /// Navigation keys keep the offer, since selection events handle moving off. A mouse input
    /// defers the move check to a queued macro. Esc and any other input end the offer.
    /// </summary>
    private static void EndFromInput(bool releaseNow)
    {
        if (_rec == null) return;
        switch (TabArm.LastInput)
        {
            case OfferInput.NavKey:
                return;
            case OfferInput.Mouse:
                QueueMovedCheck();
                return;
            case OfferInput.Esc:
                End("Esc", releaseNow);
                return;
            default:
                End("other edit (a key started an edit or a command)", releaseNow);
                return;
        }
    }

    /// <summary>
    /// The outline is hidden at once, but Cleanup and the handoff run later in a queued macro, and
    /// only if no new offer was armed meanwhile. If End captures gen 5 and Arm runs before the
    /// macro, _gen becomes 6 and the macro skips.
    /// </summary>
    private static void End(string why, bool releaseNow)
    {
        if (_rec == null) return;
        OfferStats.Note(Label, "dismissed: " + why, null);
        _rec = null;
        _linger.Cancel();
        var gen = _gen;
        try
        {
            OverlayHost.HideStandalone(Slot);
        }
        catch
        {
        }
        if (releaseNow) TabArm.Release(Owner);
        try
        {
            ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    if (_gen == gen && _rec == null)
                    {
                        Cleanup();
                        OfferHandoff.Raise();
                    }
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Re-reads the active cell after Excel has handled the click. It only runs if this offer is
    /// still the live one and the application is ready.
    /// </summary>
    private static void QueueMovedCheck()
    {
        var gen = _gen;
        try
        {
            ExcelDna.Integration.ExcelAsyncUtil.QueueAsMacro(() =>
            {
                try
                {
                    if (_gen == gen && _rec is { } rec && App().Ready)
                        MovedOn(rec);
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shift is read before Dismiss, and Dismiss runs first so the offer ends on every path. With
    /// no offer or a stale target, Tab is replayed as Excel's own move.
    /// </summary>
    internal static void Accept()
    {
        var app = App();
        var rec = _rec;
        var shift = TabArm.LastTabWasShift;
        Dismiss(null);
        if (rec == null)
        {
            OfferStats.Note(Label, "Tab after the offer ended", null);
            NativeTab(app, "the recommendation had already ended", shift);
            return;
        }
        var stale = Stale(app, rec);
        if (stale != null)
        {
            OfferStats.Note(Label, "dismissed: stale target", stale);
            NativeTab(app, stale, shift);
            return;
        }
        // Shift+Tab picks the second option only when there is one; otherwise the first is used.
        var opt = shift && rec.Options.Count > 1 ? rec.Options[1] : rec.Options[0];
        if (rec.Fill != null)
        {
            WriteFill(app, rec);
            OfferStats.Note(Label, "applied (fill)", rec.Where);
            return;
        }
        Write(app, rec, opt);
        OfferStats.Note(Label, rec.Options.Count > 1 ? "applied (" + (opt.Label.Length > 0 ? opt.Label : opt.Direction) + " of two)" : "applied", rec.Where);
        // Only the single-cell path raises the handoff here; the fill path returns before it.
        OfferHandoff.Raise();
    }

    /// <summary>
    /// Returns null when the write can go ahead, or a reason otherwise. It needs the same sheet and
    /// workbook to be active, the offer's cell to still hold the formula seen at offer time and,
    /// for a fill, the last corner to be unchanged.
    /// </summary>
    private static string? Stale(Excel.Application app, Rec rec)
    {
        try
        {
            if (!(app.ActiveSheet is Worksheet active) || active.Name != rec.Ws.Name
                || !string.Equals(((Workbook)active.Parent).FullName, rec.Wb.FullName, StringComparison.OrdinalIgnoreCase))
                return "another sheet is active";
            var formula = FormulaAccessor.Read(rec.Cell) as string;
            if (formula == null || formula != rec.Formula)
                return rec.Where + " changed";
            if (rec.Fill is { } fill && (FormulaAccessor.Read(fill.Last) as string ?? "") != fill.LastFormula)
                return rec.Where + " changed";
            return null;
        }
        catch (Exception ex)
        {
            return rec.Where + " could not be read (" + ex.GetType().Name + ")";
        }
    }

    private static void Write(Excel.Application app, Rec rec, Opt opt)
    {
        var cell = rec.Cell;
        // An option with no locks (a "meaning" reading) writes nothing and only says the cell was
        // left as written.
        if (opt.Locks.Count == 0)
        {
            StatusBarSafe.Set(app, "Smart Anchor: " + rec.Where + " left as written (" + opt.Name + ").");
            return;
        }
        using var tx = ActionHistory.Begin(app, Label);
        var captures = new CaptureSet(Label, true);
        // The cell's prior state goes into the journal only when the capture fits the formula
        // caps; the journal entry is added before the write is attempted.
        if (captures.Fits(JournalCaps.Formulas, 1L, 1L))
            captures.Take(TypedCells.SafeAddr(cell), () => CellsCapture.Of(cell));
        var entry = captures.Entry(Label, ActionScope.NameOf(rec.Ws, "sheet"), null);
        if (entry != null) tx.Journal(entry);

        try
        {
            tx.Attempting();
            FormulaAccessor.Write(cell, opt.Anchored);
        }
        catch (Exception ex)
        {
            Log.Error($"{Label}: {rec.Where} rejected the locked formula", ex);
            // On a rejected write the transaction is told nothing was written, and the status text
            // classifies the error against contents protection.
            tx.WroteNothing(true);
            StatusBarSafe.Set(app, "Smart Anchor: " + rec.Where + " not changed - " + Protection.Classify(rec.Ws, SheetPermission.Contents, ex, cell).Text);
            return;
        }

        var readBack = "";
        try
        {
            var written = FormulaAccessor.Read(cell) as string ?? "";
            // If Excel stores different text than was written, the stored formula is asked again
            // without layout. Its first option's lock count is reported as still unlocked; Ask
            // returns null when it has no options, so an answer always has a first option.
            if (written != opt.Anchored && Ask(written, rec.SheetName, rec.Row, rec.Col, ReadInputs(rec.Wb)) is { } again)
                readBack = $" - but Excel kept {again.Item1[0].Locks.Count} of them unlocked";
        }
        catch (Exception ex)
        {
            readBack = " - the cell could not be read back (" + ex.GetType().Name + ")";
        }
        var count = opt.Locks.Count;
        var how = opt.Label.Length > 0 ? " (" + opt.Label + ")" : rec.Options.Count > 1 ? " for copying " + opt.Direction : "";
        var warning = rec.Warn.Length > 0 ? "; warning: " + rec.Warn : "";
        StatusBarSafe.SetWithTail(app,
            $"{Label}: locked {count} reference{(count == 1 ? "" : "s")}{how} in {rec.Where} - {Describe(opt.Locks)}{readBack}{warning}",
            tx.UndoClause(" · Ctrl+Z undoes it"));
    }

    /// <summary>
    /// Applies the fill's edits as one fix, named after the first edit's cell. The undo-chain check
    /// runs before the rewrite, so it sees the chain as the fill left it.
    /// </summary>
    private static void WriteFill(Excel.Application app, Rec rec)
    {
        var fill = rec.Fill!;
        var fix = new FindingFix(rec.SheetName, fill.Edits[0].Item2, fill.Label, fill.Edits);
        var onChain = FillIsOnChain(rec, fill);
        FindingsFixOutcome outcome;
        try
        {
            outcome = FormulaRewrite.ApplyFixes(app, rec.Wb, new[] { fix });
        }
        catch (Exception ex)
        {
            Log.Error($"{Label}: the fill rewrite of {rec.Where} failed", ex);
            StatusBarSafe.Set(app, "Smart Anchor: the fill in " + rec.Where + " was not changed - " + NameDelete.FirstLine(ex.Message));
            return;
        }
        var note = outcome.Note(Label);
        var undo = outcome.UndoClause;
        // When the note ends with the undo clause, the clause is cut off here and added back as
        // the tail after the fill's own remark.
        var text = undo.Length > 0 && note.EndsWith(undo, StringComparison.Ordinal) ? note.Substring(0, note.Length - undo.Length) : note;
        if (outcome.Applied > 0)
            text += onChain
                ? " · the fill itself is the step before it: a second Ctrl+Z undoes it"
                : " · the fill itself is not on cymelor's undo (writing the lock cleared Excel's own), so Ctrl+Z will not take it back";
        if (undo.Length > 0)
        {
            StatusBarSafe.SetWithTail(app, text, undo);
            return;
        }
        StatusBarSafe.Set(app, text);
    }

    /// Runs the offer on demand over the selection and writes every lock it finds.
    internal static void AnchorSelection()
    {
        // For more than one cell, the engine first judges the selection as copies of one formula;
        // if it is, the engine's fix edits are used. Otherwise each formula cell is asked on its
        // own with layout and locked for its first option; then all edits are applied as one fix.
        var app = App();
        if (!(app.ActiveSheet is Worksheet ws) || !(app.Selection is Range selection))
        {
            StatusBarSafe.Set(app, "Smart Anchor: select formula cells on a worksheet first.");
            return;
        }
        if (selection.Areas.Count != 1)
        {
            StatusBarSafe.Set(app, "Smart Anchor: select one block of cells (not several areas).");
            return;
        }
        Dismiss("other command");
        var wb = (Workbook)ws.Parent;
        var sheet = ws.Name;
        try
        {
            WantHomeFormats(wb, sheet);
            SnapshotBuilder.Instance.Sync(wb);
        }
        catch (Exception ex)
        {
            StatusBarSafe.Set(app, "Smart Anchor: it could not refresh its view of the workbook (" + NameDelete.FirstLine(ex.Message) + ") - nothing changed.");
            return;
        }

        var address = selection.Address[false, false, XlReferenceStyle.xlA1].Replace("$", "");
        var edits = new List<(string, string, string)>();
        var label = "lock the references worth a $";
        string? extra = null;
        var asCopies = false;

        // A single cell skips the copies judgment and goes straight to the per-cell path.
        if (Convert.ToInt64(selection.CountLarge, CultureInfo.InvariantCulture) > 1L)
        {
            try
            {
                using var reply = EngineAsk.Ask(wb, "anchor_copies", new { sheet, range = address }, false);
                var root = reply.Root;
                if (reply.Ok && root.TryGetProperty("same_shape", out var same) && same.ValueKind == JsonValueKind.True)
                {
                    asCopies = true;
                    SayDirectionWhy(root);
                    if (root.TryGetProperty("fix", out var fix) && fix.ValueKind == JsonValueKind.Object)
                    {
                        var fixLabel = Get(fix, "label");
                        if (fixLabel.Length > 0) label = fixLabel;
                        if (fix.TryGetProperty("edits", out var list) && list.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in list.EnumerateArray())
                                edits.Add((Get(item, "sheet"), Get(item, "cell"), Get(item, "formula")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed copies query falls back to reading each formula instead of stopping.
                Log.Info($"{Label}: the copies could not be judged ({ex.GetType().Name}) - each formula is read on its own");
            }
        }

        if (!asCopies)
        {
            object formulas;
            try
            {
                formulas = FormulaAccessor.Read(selection);
            }
            catch (Exception ex)
            {
                StatusBarSafe.Set(app, "Smart Anchor: " + address + " could not be read (" + NameDelete.FirstLine(ex.Message) + ").");
                return;
            }
            var top = selection.Row;
            var left = selection.Column;
            var rows = selection.Rows.Count;
            var cols = selection.Columns.Count;
            var read = 0;
            var ambiguous = 0;
            var inputs = ReadInputs(wb);
            for (var r = 0; r < rows && read < PressCap; r++)
            {
                for (var c = 0; c < cols && read < PressCap; c++)
                {
                    // A 1x1 selection reads back as a single value, not an array, so it is used
                    // directly. Cells whose text is not at least "=" plus one character are
                    // skipped and not counted.
                    if (!((rows == 1 && cols == 1 ? formulas : CellValues.At(formulas, r, c)) is string formula)
                        || formula.Length < 2 || formula[0] != '=')
                        continue;
                    read++;
                    _askRefusal = null;
                    _askWarn = null;
                    if (Ask(formula, sheet, top + r, left + c, inputs, wb) is not { } answer) continue;
                    var first = answer.Item1[0];
                    if (first.Locks.Count == 0) continue;
                    // Counts cells with two readings; each is locked for its first reading and
                    // reported in the extra note.
                    if (answer.Item1.Count > 1) ambiguous++;
                    edits.Add((sheet, CellGeometry.A1(top + r, left + c), first.Anchored));
                }
            }
            if (read >= PressCap)
                extra = $"only the first {PressCap:N0} formulas were read - select less for the rest";
            if (ambiguous > 0)
                extra = (extra == null ? "" : extra + "; ")
                    + $"{ambiguous:N0} could be copied either way and were locked for the first reading (the toggle's Tab / Shift+Tab offers both)";
            // read counts formula cells seen, not cells changed, so zero means the block held no
            // formula at all.
            if (read == 0)
            {
                StatusBarSafe.Set(app, "Smart Anchor: no formula in " + address + ".");
                return;
            }
        }

        if (edits.Count == 0)
        {
            StatusBarSafe.Set(app, "Smart Anchor: nothing in '" + sheet + "'!" + address + " needs a $ - it reads right as it is"
                + (extra == null ? "." : " (" + extra + ")."));
            return;
        }
        // One malformed or foreign-sheet edit refuses the whole press, as in RecommendCopies.
        if (edits.Any(e => e.Item3.Length < 2 || e.Item3[0] != '=' || !string.Equals(e.Item1, sheet, StringComparison.Ordinal)))
        {
            StatusBarSafe.Set(app, "Smart Anchor: the engine's rewrite was not finished formula text for this sheet - nothing changed.");
            return;
        }

        FindingsFixOutcome outcome;
        try
        {
            outcome = FormulaRewrite.ApplyFixes(app, wb, new[] { new FindingFix(sheet, edits[0].Item2, label, edits) });
        }
        catch (Exception ex)
        {
            Log.Error($"{Label}: the press on '{sheet}'!{address} failed", ex);
            StatusBarSafe.Set(app, "Smart Anchor: '" + sheet + "'!" + address + " was not changed - " + NameDelete.FirstLine(ex.Message));
            return;
        }
        var note = outcome.Note(Label);
        var undo = outcome.UndoClause;
        var text = undo.Length > 0 && note.EndsWith(undo, StringComparison.Ordinal) ? note.Substring(0, note.Length - undo.Length) : note;
        // Rewrites the outcome's wording in place; this only has an effect when the note contains
        // that exact phrase.
        text = text.Replace($"{outcome.Applied} fix(es) applied", $"{outcome.Applied} cell(s) locked in '{sheet}'!{address}");
        if (extra != null) text += " · " + extra;
        Log.Info($"{Label}: press on '{sheet}'!{address} - {edits.Count} cell(s) rewritten ({(asCopies ? "judged as copies" : "read from the layout")})");
        if (undo.Length > 0)
        {
            StatusBarSafe.SetWithTail(app, text, undo);
            return;
        }
        StatusBarSafe.Set(app, text);
    }

    /// <summary>
    /// Compares the top user edit's Where with workbook name, " / ", sheet, "!" and the event's
    /// range, for example "Book1.xlsx / Data!B3:B10". Any failure counts as not on the chain.
    /// </summary>
    private static bool FillIsOnChain(Rec rec, Copy fill)
    {
        try
        {
            var top = ActionHistory.PeekTopUserEdit(false);
            if (top == null) return false;
            return top.Where == rec.Wb.Name + " / " + rec.SheetName + "!" + fill.EventRange;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies Excel's Tab move. In a single cell or a multi-area selection it steps one column
    /// right (left with Shift), within column 1 and the last column. Inside one block it wraps: in
    /// B2:D3 with D2 active, Tab lands on B3, and Shift+Tab from B2 lands on D3.
    /// </summary>
    private static void NativeTab(Excel.Application app, string why, bool shift = false)
    {
        Log.Info($"{Label}: Tab arrived after the recommendation ended ({why}) - nothing written; the active cell moves as Excel's Tab would");
        try
        {
            var active = app.ActiveCell;
            if (active == null || !(app.Selection is Range selection)) return;
            if (Convert.ToInt64(selection.CountLarge, CultureInfo.InvariantCulture) <= 1L || selection.Areas.Count != 1)
            {
                if (shift)
                {
                    if (active.Column > 1) active.Offset[0, -1].Select();
                }
                else if (active.Column < SheetSizes.LastCol)
                {
                    active.Offset[0, 1].Select();
                }
                return;
            }
            var top = selection.Row;
            var left = selection.Column;
            var rows = selection.Rows.Count;
            var cols = selection.Columns.Count;
            var row = active.Row - top;
            var col = active.Column - left + (shift ? -1 : 1);
            // Past the right edge, the move wraps to the first column of the next row, and from
            // the last row back to the first; the left-edge case mirrors it.
            if (col >= cols)
            {
                col = 0;
                row = (row + 1) % rows;
            }
            else if (col < 0)
            {
                col = cols - 1;
                row = (row + rows - 1) % rows;
            }
            ((Range)selection.Cells[row + 1, col + 1]).Activate();
        }
        catch (Exception ex)
        {
            Log.Info($"{Label}: the Tab move could not be made ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Lists the first three locks as their $ text with the reason, then "N more"; for five locks
    /// the text ends in "2 more".
    /// </summary>
    private static string Describe(List<Lock> locks)
    {
        var parts = locks.Take(3).Select(l => l.Anchored + " (" + l.Reason + ")").ToList();
        if (locks.Count > 3) parts.Add($"{locks.Count - 3} more");
        return string.Join("; ", parts);
    }
}
