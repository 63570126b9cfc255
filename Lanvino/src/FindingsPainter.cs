using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Findings as colour - one fill over the cells each finding points at, and
    /// nothing else.
    ///
    /// The colour is the finding's CLASS, and the check says which class is which.
    /// So this painter does not know what a band or a warning is - it paints each
    /// sheet in as many colours as that check found.
    /// </summary>
    static class FindingsPainter
    {
        internal const string Feature = "Findings";

        internal sealed class ClassInfo
        {
            public ClassInfo(string key, string label, string tone)
            {
                Key = key;
                Label = label;
                Tone = tone;
            }

            public string Key { get; }
            public string Label { get; }
            public string Tone { get; }
        }

        // The classes the current check names, in its own order, and the check's own
        // colour for a class when it has one.
        private static List<ClassInfo> _classes = new List<ClassInfo>();
        private static Func<string, int> _own;

        internal static IEnumerable<(string Key, string Label)> Entries()
            => _classes.Select(c => (c.Key, c.Label));

        // The response's "classes" array: an entry without a string key is skipped,
        // a missing label falls back to the key, a missing tone stays null.
        internal static List<ClassInfo> ParseClasses(JsonElement resp)
        {
            var list = new List<ClassInfo>();
            if (resp.TryGetProperty("classes", out var classes) && classes.ValueKind == JsonValueKind.Array)
                foreach (var c in classes.EnumerateArray())
                {
                    if (!c.TryGetProperty("key", out var key) || key.ValueKind != JsonValueKind.String) continue;
                    var label = c.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String
                        ? l.GetString() : key.GetString();
                    var tone = c.TryGetProperty("tone", out var t) && t.ValueKind == JsonValueKind.String
                        ? t.GetString() : null;
                    list.Add(new ClassInfo(key.GetString(), label, tone));
                }
            return list;
        }

        // The colours a tone fills cells with; Settings can override each.
        internal static readonly Dictionary<string, int> ToneColors = new()
        {
            ["finding"] = Painting.Rgb(255, 128, 128),
            ["soft"] = Painting.Rgb(255, 220, 140),
            ["info"] = Painting.Rgb(217, 217, 217),
        };
        // The human names of the tones.
        internal static readonly (string Key, string Label)[] ToneEntries =
        {
            ("finding", "Finding - the problem itself"),
            ("soft", "Softer finding - worth a look"),
            ("info", "Informational - context, not counted as a finding"),
        };

        // Fixed fallback for a class the key gave no tone to, by the class's position
        // in the key's list.
        private static readonly int[] Palette =
        {
            Painting.Rgb(255, 128, 128), // red
            Painting.Rgb(255, 220, 140), // yellow
            Painting.Rgb(140, 180, 255), // blue
            Painting.Rgb(200, 150, 225), // purple
            Painting.Rgb(140, 220, 170), // green
            Painting.Rgb(255, 170, 120), // amber
            Painting.Rgb(150, 220, 230), // teal
            Painting.Rgb(220, 200, 160), // brown
        };

        // The sheets that carry OUR paint right now. HeldByBook clears them when the
        // book changes: the worksheet objects are this book's, and a second book
        // opened inside the hold would leave the first one's sheets in the list.
        private static readonly List<Worksheet> _painted = new();
        private static readonly bool HeldByBook = Books.Hold(
            "Findings painter", ForgetSheets, () =>
            {
                _painted.RemoveAll(HeldRefs.Gone);
                _displaced.RemoveAll(d => HeldRefs.Gone(d.Ws));
            });

        // Another feature's paint that the findings paint went over, kept so it can
        // be put back when the findings come off.
        private sealed class Displaced
        {
            public Displaced(Worksheet ws, string feature, List<Painting.Layer> layers, Painting.PaintRecord record)
            {
                Ws = ws;
                Feature = feature;
                Layers = layers;
                Record = record;
                EditsAtTaken = Painting.EditsHeard;
            }

            public Worksheet Ws { get; }
            public string Feature { get; }
            public List<Painting.Layer> Layers { get; }
            public Painting.PaintRecord Record { get; }
            // Read when the entry was taken, so HideOn can tell whether the book was
            // edited since this paint landed.
            public long EditsAtTaken { get; }
            // The stamp of the findings paint laid over it; 0 until one landed.
            public long Stamp { get; set; }
        }

        internal static void Paint(Application app, Workbook wb, CheckDef def, JsonElement resp, bool quiet = false)
        {
            // The sheets' half of the paint is silent: the chip is drawn once, after
            // the sheets have all been painted.
            string line = null;
            // The sheet writes always run silently, whatever quiet is. The status line, null when
            // quiet, is shown once afterwards.
            Quietly(app, quiet: true, () =>
                line = PaintSheets(app, wb, def, resp, quiet));

            if (line is not null) StatusBarSafe.SetAndLog(app, line);
        }

        // The sheets' paint. Returns the status line, or null when quiet.
        private static string PaintSheets(Application app, Workbook wb, CheckDef def, JsonElement resp, bool quiet)
        {
            // Replaced before any layer is built, because ColorFor and the record's colours read
            // these fields.
            _classes = ParseClasses(resp);
            _own = def.ClassColor;

            var rects = new FindingRects();
            var unplaced = 0; // a finding with neither sheet nor cell
            var malformed = 0; // a findings[] element that is not an object
            if (resp.TryGetProperty("findings", out var findings) && findings.ValueKind == JsonValueKind.Array)
                foreach (var f in findings.EnumerateArray())
                {
                    // A non-object finding is not skipped here; it goes on to the sheet-and-cell
                    // test below.
                    if (f.ValueKind != JsonValueKind.Object) malformed++;
                    var sheet = JsonRead.StrOrEmpty(f, "sheet");
                    var cell = JsonRead.StrOrEmpty(f, "cell");
                    // A finding with only a sheet or only a cell is still handed to rects; only
                    // one with neither is counted as unplaced.
                    if (sheet.Length == 0 && cell.Length == 0) { unplaced++; continue; }
                    rects.Add(sheet, JsonRead.StrOrEmpty(f, "class"), cell, f);
                }
            if (malformed > 0)
                Log.Info($"Findings paint ({def.Id}): {malformed} malformed finding(s) (not a JSON object) counted as having no cell");

            // The ranges resolve BEFORE the sheets are cleared: a sheet that carried our
            // paint is taken off only when this run has nothing to paint on it.
            rects.Resolve(name => wb.Worksheets[name] as Worksheet);
            var targets = rects.BySheet;
            var unplacedRanges = rects.Unplaced;
            var beyondBudget = rects.Beyond;

            // A sheet painted last run but absent from this run's targets loses its findings paint
            // here. A sheet whose Name read throws has gone from the book, so it is only dropped
            // from the list.
            foreach (var ws in _painted.ToList())
            {
                string name;
                try { name = ws.Name; } catch { _painted.Remove(ws); continue; }
                if (!targets.ContainsKey(name)) HideOn(app, ws);
            }

            var sheets = 0; var counted = 0;
            var displaced_onto = new List<string>(); // the features hidden under the findings
            var refused = new List<string>(); // "'name': why" - a sheet the silent layer would not take
            foreach (var target in targets)
            {
                var name = target.Key;
                var byClass = target.Value;
                Worksheet ws = null;
                // Indexing a sheet name that is not in the book throws; it is treated as not
                // found.
                try { ws = wb.Worksheets[name] as Worksheet; } catch { /* absent */ }
                if (ws is null) { refused.Add($"'{name}' not found"); continue; }

                // One Layer per CLASS, in the key's own order, then any class the key
                // did not name.
                var layers = new List<Painting.Layer>();
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);

                // When the key gives tones, the classes are layered by tone, so the
                // stronger tone lands on top of the weaker.
                var ordered = _classes.Where(c => byClass.ContainsKey(c.Key));
                // Ordering by tone happens only when the key gives at least one tone. OrderBy is
                // stable, so classes of one tone keep the key's order. A class without a tone
                // ranks 2, with "finding", and lands on top.
                if (_classes.Any(c => c.Tone is not null))
                    ordered = ordered.OrderBy(c => Rank(c.Tone));
                // Classes the findings use but the key never named come last, in the order the
                // findings first used them. ColorFor gives them the finding colour.
                foreach (var key in ordered.Select(c => c.Key)
                                           .Concat(byClass.Keys.Where(k => _classes.All(c => c.Key != k))))
                {
                    var layer = new Painting.Layer(ColorFor(key));
                    foreach (var (r0, c0, r1, c1) in byClass[key])
                        layer.Add(r0, c0, r1, c1);
                    layers.Add(layer);
                    counts[key] = byClass[key].Count;
                }
                // Informational classes are painted but not counted as findings.
                var countedHere = byClass
                    .Where(kv => _classes.FirstOrDefault(c => c.Key == kv.Key)?.Tone != "info")
                    .Sum(kv => kv.Value.Count);
                var before = Painting.PaintOn(wb, ws);

                // A displaced entry holds only while the sheet still carries the
                // findings mark; on any other sheet it is stale.
                if (before is null || before.Value.Feature != Feature)
                    _displaced.RemoveAll(d => XBook.SameSheet(d.Ws, ws));
                // A new entry is taken only when another feature's paint is on the sheet, that
                // feature is not "Trace", and no entry is already held. On a repaint the sheet
                // already shows Findings, so the entry from the first paint survives and still
                // holds the original covered paint.
                var displaced = before is not null
                    && before.Value.Feature != Feature && before.Value.Feature != "Trace"
                    && !_displaced.Any(d => XBook.SameSheet(d.Ws, ws))
                        ? new Displaced(ws, before.Value.Feature, before.Value.Layers, before.Value.Record)
                        : null;
                var displacedFeature = displaced?.Feature
                    ?? _displaced.FirstOrDefault(d => XBook.SameSheet(d.Ws, ws))?.Feature;
                var summary = $"cymelor: {def.Label} - {countedHere} finding(s) on '{name}'";
                string why = null;
                var landed = false;
                Write(app, () =>
                {
                    landed = Painting.PaintSheet(app, wb, ws, Feature, layers, summary, out why,
                        true, true, new List<IAction>(),
                        Painting.PaintRecord.Of(counts, ColorFor, $"{def.Label}: the check selected in the Findings view."));
                    return Painting.LastPaintWrote;
                });
                if (landed)
                {
                    sheets++; counted += countedHere;
                    if (!_painted.Contains(ws)) _painted.Add(ws);
                    // The covered paint is kept only if the findings mark is really on the sheet
                    // after the write; otherwise nothing of ours hides it.
                    if (displaced is not null && Painting.FeatureOn(wb, ws) == Feature)
                        _displaced.Add(displaced);
                    var ours = _displaced.FirstOrDefault(d => XBook.SameSheet(d.Ws, ws));
                    // The stamp is refreshed on every landing, so HideOn can tell whether
                    // something else painted this sheet after us.
                    if (ours is not null) ours.Stamp = Painting.PaintStampOn(wb, ws);
                    if (displacedFeature is not null && !displaced_onto.Contains(displacedFeature))
                        displaced_onto.Add(displacedFeature);
                }
                else refused.Add($"'{name}': {why ?? "see the log"}");
            }

            // The reasons the check gave for not judging, with their counts.
            var whys = new List<string>();
            if (resp.TryGetProperty("abstain_reasons", out var ab)
                && ab.ValueKind == JsonValueKind.Object)
                foreach (var p in ab.EnumerateObject())
                    whys.Add(p.Value.TryGetInt32(out var n)
                        ? $"{p.Name} ({n})"
                        : p.Name);

            // What the chip says once about what was not painted.
            var drops = new List<string>();
            if (whys.Count > 0) drops.Add("not judged: " + string.Join("; ", whys));
            if (refused.Count > 0) drops.Add("not painted on " + string.Join("; ", refused));
            if (unplaced > 0) drops.Add($"{unplaced} finding(s) with no cell (a name or chart)");
            if (unplacedRanges > 0) drops.Add($"{unplacedRanges} finding(s) Excel could not place");
            if (beyondBudget > 0) drops.Add($"{beyondBudget} finding(s) past the {5000:N0}-place paint budget");
            if (drops.Count > 0)
                Log.Info($"Findings paint ({def.Id}): sheets={sheets} unplaced={unplacedRanges} beyond={beyondBudget} refused=[{string.Join(" | ", refused)}]");

            if (quiet) return null;
            var running = sheets == 0 && drops.Count == 0 ? $"cymelor: {def.Label} - no findings"
                : sheets == 0 ? $"cymelor: {def.Label}"
                : $"cymelor: {def.Label} - {counted} finding(s) on {sheets} sheet(s)";
            if (displaced_onto.Count > 0)
                running += " · " + string.Join(", ", displaced_onto) + " hidden while Findings is open";
            // Example: 5 findings on 2 sheets with one sheet refused gives "cymelor: X - 5
            // finding(s) on 2 sheet(s) · not painted on 'S': why". With no sheet painted, " - "
            // joins the drops instead.
            return drops.Count != 0 ? running + (sheets == 0 ? " - " : " · ") + string.Join(" · ", drops) : running;
        }

        // The other features' paint hidden under the findings, one entry per sheet.
        private static readonly List<Displaced> _displaced = new();

        internal static int ColorFor(string key)
            => ToneColors.ContainsKey(key) ? ToneColor(key)
                : ColorOf(_classes, _classes.FindIndex(c => c.Key == key), _own);

        // A class's fill colour: the check's own colour when it has one, else its tone's
        // colour, else Settings over the fixed palette hue for the class's position.
        private static int ColorOf(List<ClassInfo> classes, int i, Func<string, int> own)
        {
            // A class missing from the key is painted in the finding colour.
            if (i < 0) return ToneColor("finding");
            // When the check supplies colours, they win for every class, whatever tone it
            // declares.
            if (own is not null) return own(classes[i].Key);
            if (classes[i].Tone is { } toneSet) return ToneColor(ToneOrFinding(toneSet));
            // Wraps by position: the ninth class (i = 8) gets the first palette hue again, red,
            // unless Settings has "findings.<key>".
            return Settings.Color($"findings.{classes[i].Key}", Palette[i % Palette.Length]);
        }

        // Writes each class's colour and tone into the key's JSON, for the legend.
        internal static JsonNode EnrichClasses(JsonNode node, CheckDef def)
        {
            try
            {
                if (node["classes"] is not JsonArray entries) return node;
                // Round-tripped through text so ParseClasses reads the same rules the painter
                // uses.
                using var doc = JsonDocument.Parse(node.ToJsonString());
                var classes = ParseClasses(doc.RootElement);
                // Pairs key entries and parsed classes by position, up to the shorter of the two
                // lists.
                for (var i = 0; i < entries.Count && i < classes.Count; i++)
                {
                    if (entries[i] is not JsonObject entry) continue;
                    entry["color"] = ExcelColor.ToHex(ColorOf(classes, i, def.ClassColor));
                    entry["tone"] = ToneOrFinding(classes[i].Tone);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Findings: classes could not be coloured for the key", ex);
            }
            return node;
        }

        /// <summary>
        /// A missing or unknown tone is reported as "finding", matching the colour ColorOf picks
        /// for it.
        /// </summary>
        private static string ToneOrFinding(string tone)
            => tone is not null && ToneColors.ContainsKey(tone) ? tone : "finding";

        /// <summary>
        /// The colour a tone paints in: Settings wins, then the tone's own colour in
        /// ToneColors, else the finding colour.
        /// </summary>
        internal static int ToneColor(string tone)
            => Settings.Color($"findings.{tone}",
                ToneColors.TryGetValue(tone, out var c) ? c : ToneColors["finding"]);

        // The layering order of a tone: a higher rank is painted later, on top.
        private static int Rank(string tone) => tone switch
        {
            "info" => 0,
            "soft" => 1,
            _ => 2,
        };

        // Takes the findings paint off one sheet and, when it covered another feature's
        // paint, puts that back. Returns what was put back, or null.
        private static string HideOn(Application app, Worksheet ws)
        {
            // Removed from OUR list unconditionally: whatever happens next, this sheet
            // is no longer one the findings paint can strand.
            _painted.Remove(ws);

            var back = _displaced.FirstOrDefault(d => XBook.SameSheet(d.Ws, ws));
            // Taken out of the list before anything can fail, so a failed restore is never retried
            // with a stale copy. A null back leaves the list unchanged.
            _displaced.Remove(back);

            try
            {
                if (ws.Parent is not Workbook wb || Painting.FeatureOn(wb, ws) != Feature)
                    return null;
                // The sheet still shows Findings but carries a different stamp, so a later paint
                // has replaced ours. The old covered paint is not restored over it. A stamp of 0
                // means ours never landed, so this test is skipped.
                if (back is not null && back.Stamp != 0 && Painting.PaintStampOn(wb, ws) != back.Stamp)
                    back = null;

                var r = Painting.ClearResult.Clean;
                Write(app, () =>
                {
                    r = Painting.ClearSheet(app, wb, ws, out _);
                    // A clear result equal to the enum's default counts as having written nothing.
                    return r != default;
                });
                // The covered paint goes back only when the clear reported Restored; any other
                // result leaves the sheet as the clear left it.
                if (back is null || r != Painting.ClearResult.Restored) return null;

                var name = ws.Name;

                // When the book was edited since the covered paint was taken, its
                // feature is asked to paint again instead of restoring the old copy.
                var ask = Painting.RepainterFor?.Invoke(back.Feature);
                // Cells may have moved or changed since the copy was taken. A feature with a
                // repainter is asked again rather than handed its old layers.
                if (ask is not null && back.EditsAtTaken != Painting.EditsHeard)
                {
                    (bool Sent, string Why) again = (false, "");
                    try
                    {
                        Write(app, () =>
                        {
                            again = Painting.Reask(ask, app, wb, ws, back.Record);
                            return Painting.LastPaintWrote;
                        });
                    }
                    catch (Exception ex)
                    { Log.Error($"Findings: {back.Feature} on '{name}' not put back - asking it again threw", ex); return null; }
                    if (!again.Sent)
                    { Log.Info($"Findings: {back.Feature} on '{name}' not put back - the workbook changed while Findings showed, and asking again did not land: {again.Why}"); return null; }
                    return back.Feature + " on '" + name + "' (asked again)";
                }

                var landed = false;
                Write(app, () =>
                {
                    landed = Painting.PaintSheet(app, wb, ws, back.Feature, back.Layers,
                        "cymelor: " + back.Feature + " restored on '" + name + "'", out _,
                        false, false, new List<IAction>(), back.Record);
                    return Painting.LastPaintWrote;
                });
                return landed ? back.Feature + " on '" + name + "'" : null;
            }
            catch (Exception ex)
            {
                Log.Error("Findings: taking the paint off failed", ex);
                return null;
            }
        }

        // Every write the findings paint makes runs in one silent history step.
        private static void Write(Application app, Func<bool> write)
        {
            var hideAt = Painting.HideNativeUndoSerial;
            var paintAt = Painting.PaintNativeUndoSerial;
            using var tx = ActionHistory.BeginSilent(app, "Findings paint");
            tx.Attempting();
            // If write throws, changed stays true, so the step is never marked as having written
            // nothing.
            var changed = true;       // until told otherwise, it may have changed something
            try
            {
                changed = write();
            }
            finally
            {
                // The native undo is reported as preserved only when neither hide nor paint
                // advanced its undo serial during the write.
                if (!changed)
                    tx.WroteNothing(false);
                else if (Painting.HideNativeUndoSerial == hideAt
                      && Painting.PaintNativeUndoSerial == paintAt)
                    tx.NativeUndoPreserved();
            }
        }

        // True while every sheet we painted still carries the findings mark.
        internal static bool StillShowing()
        {
            foreach (var ws in _painted)
                try
                {
                    // A sheet that can no longer be read counts as not showing.
                    if (ws.Parent is not Workbook wb || Painting.FeatureOn(wb, ws) != Feature) return false;
                }
                catch { return false; }
            return true;
        }

        // Coming off: everything it hid goes back.
        internal static void HideAll(Application app)
        {
            var restored = new List<string>();
            foreach (var ws in _painted.ToList())
            {
                var one = HideOn(app, ws);
                if (one is not null) restored.Add(one);
            }
            // HideOn has already removed each painted sheet. These clears also drop displaced
            // entries whose sheets were no longer in the painted list.
            _painted.Clear();
            _displaced.Clear();
            _classes = new List<ClassInfo>();
            _own = null;
            if (restored.Count > 0)
                StatusBarSafe.SetAndLog(app, "cymelor: " + Feature + " paint off" + " · restored " + string.Join(", ", restored));
        }

        /// <summary>
        /// Drops the restore copies only; the findings paint stays on the sheets.
        /// </summary>
        internal static void ForgetDisplaced() => _displaced.Clear();

        // Runs act; when quiet, the status bar is put back to what it showed before.
        internal static void Quietly(Application app, bool quiet, System.Action act)
        {
            if (!quiet) { act(); return; }
            string shown = null;
            var hadText = false;
            try
            {
                // StatusBar returns either the text shown or a non-string when Excel shows its own
                // text. Only a string counts as text to put back.
                object bar = app.StatusBar;
                if (bar is string text) { shown = text; hadText = true; }
            }
            catch { /* the status bar could not be read */ }
            var last = StatusBarSafe.Last;
            try
            {
                act();
            }
            finally
            {
                try
                {
                    if (hadText)
                        StatusBarSafe.Set(app, last.Length > 0 && StatusBarSafe.Fit(last) == shown ? last : shown);
                    else
                        StatusBarSafe.Clear(app);
                }
                catch { /* the status bar could not be set */ }
            }
        }

        internal static string LegendNote(string recorded)
            => recorded ?? "The classes of the check selected in the Findings view. Only that check's colours are on the sheet.";

        internal static void ForgetSheets()
        { _painted.Clear(); _displaced.Clear(); }
    }
}
