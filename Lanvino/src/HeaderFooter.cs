using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;


namespace Lanvino
{
    // Fills every worksheet's header or footer from a template of named fields
    internal static class HeaderFooter
    {
        /// <summary>
        /// A worksheet header or footer band — everything the two buttons and two undo rows share.
        /// </summary>
        internal enum Band
        {
            Header,
            Footer,
        }

        /// <summary>
        /// The longest a rendered section may be. A template that would not fit is refused whole — nothing
        /// is cut silently.
        /// </summary>
        internal const int MaxPerSection = 253;

        /// <summary>
        /// The longest the three rendered sections may be together.
        /// </summary>
        internal const int MaxPerBand = 249;

        // ---------------- entry points ----------------

        internal static void RunHeader() { Run(Band.Header); }

        internal static void RunFooter() { Run(Band.Footer); }

        private static void Run(Band band)
        {
            Application app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            Workbook wb = app.ActiveWorkbook;
            if (wb == null)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: no workbook");
                return;
            }
            List<Worksheet> sheets = Worksheets(wb);
            if (sheets.Count == 0)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: no worksheets");
                return;
            }

            List<HeaderFooterField> fields = Settings.HeaderFooterFields();
            Dictionary<string, string> templates = Settings.HeaderFooterTemplates(band);

            // Every field at once — one workbook-wide name resolution per field would look frozen
            Dictionary<string, FieldRef> refs = ResolveAll(wb, fields.Select(f => f.Name));
            Dictionary<string, string> current = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            bool any = false;
            foreach (HeaderFooterField f in fields)
            {
                string v = ReadField(refs[f.Name]);
                current[f.Name] = v;
                if (v.Length > 0)
                {
                    any = true;
                }
            }

            // Only names whose definition could not be read and that have no cell are logged. They
            // render as empty.
            List<FieldRef> unread = refs.Values
                .Where(r => r.Cell == null && r.Unread != null)
                .ToList();
            if (unread.Count > 0)
            {
                Log.Info("HeaderFooter: " + unread.Count + " field name(s) not read in full, shown empty "
                    + "and not written; first: '" + unread[0].Name + "' (" + unread[0].Unread + ")");
            }

            List<HeaderFooterField> useFields;
            Dictionary<string, string> useTemplates;
            Dictionary<string, string> values;
            bool overwriteCustom;

            if (Settings.Current.HeaderFooterNoPrompt)
            {
                useFields = fields;
                useTemplates = templates;
                values = current;
                overwriteCustom = Settings.Current.HeaderFooterNoPromptOverwrite;
            }
            else
            {
                string note;
                HeaderFooterDialog.Answer answer = HeaderFooterDialog.Ask(
                    band, fields, templates, current, sheets.Count, !any, out note);
                if (answer == null)
                {
                    // A dialog that could not open is not a Cancel the user chose - say which
                    if (note != null)
                    {
                        StatusBarSafe.SetAndLog(app, "cymelor: the "
                            + Word(band) + "s prompt could not open (" + note + ") - nothing was changed");
                    }
                    return;
                }
                useFields = fields;
                useTemplates = templates;
                values = answer.Values;
                overwriteCustom = answer.OverwriteCustom;
            }

            // This is applied after the no-prompt branch only, so a dialog answer is never
            // overridden by the environment.
            if (Settings.Current.HeaderFooterNoPrompt)
            {
                // Without a prompt the tests supply values through the environment instead
                values = WithTestValues(values);
            }

            string[] rendered;
            string refusal;
            if (!Preflight(useFields, useTemplates, values, out rendered, out refusal))
            {
                StatusBarSafe.SetAndLog(app, "cymelor: " + refusal);
                Log.Info("HeaderFooter refused — " + refusal);
                return;
            }
            // This is the render of the values as they stood before any edit this run. It lets a
            // sheet that matches the old field values count as ours even with no marker stored.
            string[] wasRendered = Render(useTemplates, current);

            Apply(app, wb, band, sheets, useFields, current, values, rendered, wasRendered, overwriteCustom);
        }

        /// <summary>
        /// The last gate before anything is written - a section over its cap stops the
        /// whole band, an empty required field stops it too. Pure.
        /// </summary>
        private static bool Preflight(List<HeaderFooterField> fields,
            Dictionary<string, string> templates, Dictionary<string, string> values,
            out string[] rendered, out string refusal)
        {
            rendered = Render(templates, values);
            refusal = "";

            foreach (HeaderFooterField f in fields)
            {
                string v;
                // A field counts as empty when its value is missing or is whitespace only. It only
                // blocks the run if some section's template uses its placeholder.
                if (values.TryGetValue(f.Name, out v) && v.Trim().Length > 0)
                {
                    continue;
                }
                foreach (KeyValuePair<string, string> kv in templates)
                {
                    // The match is ordinal and case-sensitive, while the values dictionary ignores
                    // case. A placeholder spelled with different case from the field name is not
                    // treated as a use here.
                    if (kv.Value.Contains("{" + f.Name + "}"))
                    {
                        refusal = "'" + f.Label + "' is empty — fill it or take {" + f.Name
                            + "} out of the template. Nothing was changed.";
                        return false;
                    }
                }
            }

            int total = 0;
            for (int s = 0; s < rendered.Length; s++)
            {
                total += rendered[s].Length;
                // Each section is checked against its own cap before the combined total, so the
                // message names the section that is too long.
                if (rendered[s].Length > MaxPerSection)
                {
                    refusal = "the " + Sections[s] + " section is " + rendered[s].Length + " characters — "
                        + "Excel's limit is " + MaxPerSection + ". Nothing was changed.";
                    return false;
                }
            }
            // For example, sections of 100, 100 and 60 characters each pass the per-section cap,
            // but together make 260, which is over 249 and refused.
            if (total > MaxPerBand)
            {
                refusal = "the three sections total " + total + " characters — Excel's limit is "
                    + MaxPerBand + " across a band. Shorten one. Nothing was changed.";
                return false;
            }
            return true;
        }

        // ---------------- rendering ----------------

        /// <summary>
        /// Replaces every {field} in each section's template with its value, one field after another.
        /// </summary>
        internal static string[] Render(Dictionary<string, string> templates, Dictionary<string, string> values)
        {
            string[] outSections = new string[3];
            for (int s = 0; s < 3; s++)
            {
                string t;
                // A missing section template renders as an empty section.
                string r = templates.TryGetValue(Sections[s], out t) ? t : "";
                foreach (KeyValuePair<string, string> kv in values)
                {
                    // Values are substituted one after another. A value that itself contains
                    // "{other}" can be replaced again by a later field.
                    r = r.Replace("{" + kv.Key + "}", kv.Value);
                }
                outSections[s] = r;
            }
            return outSections;
        }

        // ---------------- apply / undo / redo ----------------

        private static void Apply(Application app, Workbook wb, Band band, List<Worksheet> sheets,
            List<HeaderFooterField> fields, Dictionary<string, string> oldValues, Dictionary<string, string> newValues,
            string[] rendered, string[] wasRendered, bool overwriteCustom)
        {
            string[] storedBefore = ReadLastRender(wb, band);
            List<NameCapture> markerBefore = CaptureMarkers(wb, band);

            List<BandCapture> batch = new List<BandCapture>();
            List<string> skipped = new List<string>();
            List<Worksheet> toWrite = new List<Worksheet>();
            foreach (Worksheet s in sheets)
            {
                string[] cur;
                try
                {
                    cur = BandCapture.Read(s, band == Band.Header);
                }
                catch
                {
                    skipped.Add(s.Name);
                    continue;
                }

                if (BandCapture.Same(cur, rendered))
                {
                    continue;
                }
                // A sheet with text of its own is left alone unless the answer says to overwrite it
                if (!overwriteCustom && !IsOursOrEmpty(cur, storedBefore, wasRendered))
                {
                    skipped.Add(s.Name);
                    continue;
                }
                batch.Add(BandCapture.Of(s, band == Band.Header, cur));
                toWrite.Add(s);
            }

            // What actually changed in a field's value - the undo puts back the ones that differ, and a
            // field the user typed over but the template does not use is still named
            List<string> fieldsChanged = new List<string>();
            foreach (HeaderFooterField f in fields)
            {
                string a;
                string b;
                string oldv = oldValues.TryGetValue(f.Name, out a) ? a : "";
                string newv = newValues.TryGetValue(f.Name, out b) ? b : "";
                if (oldv != newv)
                {
                    fieldsChanged.Add(f.Name);
                }
            }
            List<MarkEdit.FieldValue> fieldEdits = new List<MarkEdit.FieldValue>();
            if (fieldsChanged.Count > 0)
            {
                Dictionary<string, FieldRef> resolved = ResolveAll(wb, fieldsChanged);
                // Fields are resolved again right before capture, so the undo snapshot reflects
                // the workbook at write time.
                foreach (string n in fieldsChanged)
                {
                    MarkEdit.FieldValue fv;
                    string why;
                    // A single field that cannot be captured stops the whole run before any write.
                    // Nothing is journaled, so there is nothing half-applied to undo.
                    if (!CaptureField(wb, resolved[n], out fv, out why))
                    {
                        StatusBarSafe.SetAndLog(app, "cymelor: " + why + " Nothing was changed.");
                        Log.Info("HeaderFooter refused — " + why);
                        return;
                    }
                    string nv;
                    fv.NewValue = newValues.TryGetValue(n, out nv) ? nv : "";
                    fieldEdits.Add(fv);
                }
            }

            if (toWrite.Count == 0 && fieldEdits.Count == 0)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: every " + Word(band)
                    + " is already up to date" + Tail(skipped, overwriteCustom));
                return;
            }

            using (WriteTx hist = ActionHistory.Begin(app, "Header / Footer"))
            using (new ExcelQuiet(app, false, false, false, true, "Header / Footer", false))
            {
                // Record the new text cells first - only once one is really in, so a batch the first
                // write kills journals nothing instead of an edit that does not verify
                List<MarkEdit.FieldValue> fieldDone = new List<MarkEdit.FieldValue>();
                foreach (MarkEdit.FieldValue fv in fieldEdits)
                {
                    hist.Attempting();
                    if (!WriteField(app, wb, fv, fv.NewValue))
                    {
                        List<MarkEdit.FieldValue> done = new List<MarkEdit.FieldValue>();
                        List<MarkEdit.FieldValue> undone = new List<MarkEdit.FieldValue>(fieldDone);
                        undone.Add(fv);
                        // Fields are put back newest first, including the one that just failed. A
                        // field whose capture already holds its old value is not touched. Only the
                        // fields that could not be put back are journaled, so Ctrl+Z can try them
                        // again.
                        for (int k = undone.Count - 1; k >= 0; k--)
                        {
                            if (!undone[k].Before.Holds(Side.Before)
                                && !Back(undone[k]))
                            {
                                done.Add(undone[k]);
                            }
                        }
                        // With every field restored there is nothing to journal, and the status
                        // says nothing was changed.
                        if (done.Count > 0)
                        {
                            // The journal row has an empty sheet list, because no band was written
                            // before the stop.
                            hist.Journal(new MarkEdit(wb, band, new List<BandCapture>(),
                                done, storedBefore, markerBefore));
                        }
                        string keep = string.Join(", ", done.Select(d => d.Name));
                        StatusBarSafe.SetAndLog(app, "cymelor: the field '" + fv.Name
                            + "' could not be written — " + (done.Count == 0
                            ? "nothing was changed" : "and " + keep + " could not be put back (see the log)")
                            + (done.Count == 0 ? "" : hist.UndoClause(" · Ctrl+Z tries again")));
                        Log.Error("HeaderFooter: field '" + fv.Name
                            + "' did not verify after its write; the run stopped"
                            + (done.Count == 0 ? ", every field put back" : "; not put back: " + keep), null);
                        return;
                    }
                    fieldDone.Add(fv);
                }

                // Each header, tallied by what its verify-read said after the write
                int wrote = 0;

                bool pc = false;
                bool restorePc = true;
                List<BandCapture> unverified = new List<BandCapture>();
                try
                {
                    // Captured once, then put back once however the loop ends - a sheet that threw
                    // would otherwise leave printing communication off for the rest of the session
                    hist.Attempting();
                    try
                    {
                        // When PrintCommunication cannot be read, restorePc stays true, so the
                        // flag is still switched off and then turned back on afterwards.
                        restorePc = app.PrintCommunication;
                    }
                    catch
                    {
                    }
                    // If printing communication was already off, it is neither touched nor
                    // restored later.
                    if (restorePc)
                    {
                        try
                        {
                            app.PrintCommunication = false;
                            pc = true;
                        }
                        catch
                        {
                        }
                    }
                    for (int i = 0; i < toWrite.Count; i++)
                    {
                        Worksheet s = toWrite[i];
                        BandCapture b = batch[i];
                        // Write first, read back after
                        try
                        {
                            BandCapture.Write(s, band == Band.Header, rendered);
                        }
                        catch
                        {
                        }

                        // A sheet that still reads as it was before is not journaled for undo
                        string[] after = null;
                        try
                        {
                            after = BandCapture.Read(s, band == Band.Header);
                        }
                        catch
                        {
                        }
                        // A sheet counts for undo when its band no longer matches the captured
                        // text. A sheet whose write threw but still reads as before stays out of
                        // the journal, so Ctrl+Z never restores a sheet it did not change.
                        if (after == null || !BandCapture.Same(after, b.Before))
                        {
                            unverified.Add(b);
                        }

                        // Progress counts only sheets whose read-back equals the render. A sheet
                        // that changed to something else is still journaled above, but it is
                        // reported as skipped.
                        if (after != null && BandCapture.Same(after, rendered))
                        {
                            wrote++;
                            // Progress is shown only for more than six sheets, every fifth
                            // verified one.
                            if (toWrite.Count > 6 && wrote % 5 == 0)
                            {
                                StatusBarSafe.Set(app, "cymelor: updating " + Word(band)
                                    + "s — " + wrote + "/" + toWrite.Count);
                            }
                        }
                        else
                        {
                            skipped.Add(s.Name);
                        }
                    }
                }
                finally
                {
                    // The flag is put back only if this run switched it off. pc stays false when
                    // the switch-off threw.
                    if (pc)
                    {
                        try
                        {
                            app.PrintCommunication = restorePc;
                        }
                        catch (Exception e)
                        {
                            Log.Warn($"Header/footer: PrintCommunication could not be put back on - Excel may hold page-setup changes until it is ({e.Message})");
                        }
                    }
                }

                // A run with no verified sheet, no changed sheet and no written field leaves no
                // journal row, so Ctrl+Z has nothing empty to undo.
                if (wrote == 0 && unverified.Count == 0 && fieldDone.Count == 0)
                {
                    hist.WroteNothing(false);
                    StatusBarSafe.SetAndLog(app, "cymelor: no " + Word(band) + " could be written"
                        + Tail(skipped, overwriteCustom));
                    return;
                }

                // Stored whenever any sheet took the render
                if (wrote > 0)
                {
                    WriteLastRender(wb, band, rendered);
                }
                hist.Journal(new MarkEdit(wb, band, unverified, fieldDone, storedBefore, markerBefore));
                StatusBarSafe.SetAndLog(app, "cymelor: " + wrote + " " + Word(band) + "(s) updated"
                    + Tail(skipped, overwriteCustom) + hist.UndoClause(" · Ctrl+Z undoes it"));
                Log.Info("HeaderFooter " + band + ": " + wrote + " written, " + skipped.Count + " skipped, "
                    + fieldEdits.Count + " field value(s) changed");
            }
        }

        /// <summary>
        /// The wording depends on overwriteCustom. With overwrite on, a skipped sheet can only be
        /// one whose write or read failed.
        /// </summary>
        private static string Tail(List<string> skipped, bool overwriteCustom)
        {
            if (skipped.Count == 0) return "";
            string names = string.Join(", ", skipped.Take(3));
            string more = skipped.Count > 3 ? string.Format(" and {0} more", skipped.Count - 3) : "";
            return overwriteCustom
                ? " · " + skipped.Count + " sheet(s) refused the write (" + names + more + ")"
                : " · " + skipped.Count + " sheet(s) left alone, they have their own text ("
                    + names + more + ")";
        }

        /// <summary>
        /// Nothing in it, or exactly what Lanvino last wrote there - a sheet that may be overwritten
        /// without asking.
        /// </summary>
        private static bool IsOursOrEmpty(string[] cur, string[] stored, string[] was)
        {
            if (cur.All(s => s.Trim().Length == 0))
            {
                return true;
            }
            // An all-empty stored render (no marker, or an unreadable one) would otherwise claim
            // every blank-sectioned sheet. The blank case is already covered by the first test.
            if (stored.Any(s => s.Length > 0) && BandCapture.Same(cur, stored))
            {
                return true;
            }
            // Or the render of the field values as they stood before this run
            if (was.Any(s => s.Trim().Length > 0) && BandCapture.Same(cur, was))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Every worksheet of the workbook, as ModelSheets lists them.
        /// </summary>
        internal static List<Worksheet> Worksheets(Workbook wb)
        {
            return ModelSheets.Of(wb, false).ToList();
        }

        // ---------------- the named fields ----------------

        /// <summary>
        /// One Name per distinct field, with the cell it refers to - a read is one workbook-wide
        /// Names walk for all of them.
        /// </summary>
        internal sealed class FieldRef
        {
            public Name Nm;
            public Range Cell;     // the first cell of the range the name refers to
            public string Unread;  // why the definition could not be read, null when it could
            public string Twin;    // a sheet-level name spelled the same way, which would win in Excel
            public string Name = "";
            public string RefersTo = "";
        }

        internal static Dictionary<string, FieldRef> ResolveAll(Workbook wb, IEnumerable<string> names)
        {
            Dictionary<string, FieldRef> found = new Dictionary<string, FieldRef>(StringComparer.OrdinalIgnoreCase);
            foreach (string n in names)
            {
                found[n] = new FieldRef { Name = n };
            }
            Dictionary<string, Name> live;
            try
            {
                // A names list that cannot be read resolves nothing
                live = NameDelete.LiveByName(wb);
            }
            catch
            {
                return found;
            }
            // By parsed spelling, because the collection does not hand a sheet-level name back under its
            // workbook spelling - Item would not find it
            foreach (KeyValuePair<string, Name> kv in live)
            {
                string scope, bare;
                LinkedNames.Split(kv.Key, out scope, out bare);
                FieldRef fr;
                if (!found.TryGetValue(bare, out fr))
                {
                    continue;
                }
                // Only the first workbook-level match is kept. A sheet-level one of the same bare
                // spelling is recorded as Twin, and that refuses the write in CaptureField.
                if (scope == null && fr.Nm == null)
                {
                    fr.Nm = kv.Value;
                }
                else if (scope != null && fr.Twin == null)
                {
                    fr.Twin = kv.Key;
                }
            }
            foreach (FieldRef fr in found.Values)
            {
                if (fr.Nm == null)
                {
                    continue;
                }
                fr.Unread = NameDefinition.Read(fr.Nm, out fr.RefersTo);
                // The first cell of the range the name refers to
                try
                {
                    // Cells[1,1] takes the top-left cell. A multi-cell name therefore reads and
                    // writes only that cell.
                    fr.Cell = fr.Nm.RefersToRange.Cells[1, 1] as Range;
                }
                catch
                {
                    // RefersToRange throws for a constant or formula name. Cell stays null, and
                    // the value then comes from the parsed constant.
                    fr.Cell = null; // a definition with no range, such as a constant
                }
            }
            return found;
        }

        /// <summary>The values the sheets render from - cell first (what the user sees), else the constant.</summary>
        internal static string ReadField(FieldRef f)
        {
            if (f.Nm == null)
            {
                return "";
            }
            if (f.Cell != null)
            {
                try
                {
                    object raw = f.Cell.Value2;
                    if (raw == null)
                    {
                        return "";
                    }
                    // What the cell shows reads first
                    try
                    {
                        // The displayed text is preferred, so a date or number renders the way the
                        // user sees it. The raw Value2 is used only when the text is blank or
                        // cannot be read.
                        string shown = f.Cell.Text as string;
                        if (shown != null && shown.Trim().Length > 0)
                        {
                            return shown.Trim();
                        }
                    }
                    catch
                    {
                        // A cell whose text cannot come back falls through to the raw value
                    }
                    return (Convert.ToString(raw, CultureInfo.CurrentCulture) ?? "");
                }
                catch
                {
                    // A cell that cannot be read shows empty
                    return "";
                }
            }
            // A definition that could not be read shows empty; otherwise the constant is the answer
            if (f.Unread != null)
            {
                return "";
            }
            return ParseConstant(f.RefersTo);
        }

        /// <summary>Captures a field's cell (or its constant) for Ctrl+Z, before anything writes it.</summary>
        private static bool CaptureField(Workbook wb, FieldRef f, out MarkEdit.FieldValue fv, out string why)
        {
            fv = new MarkEdit.FieldValue { Name = f.Name, Ref = f, Value = ReadField(f) };
            why = "";
            if (f.Cell != null)
            {
                try
                {
                    fv.Before = CellsCapture.Of(f.Cell);
                    return true;
                }
                catch (Exception ex)
                {
                    why = "the field '" + f.Name + "' (" + SafeAddr(f.Cell) + ") could not be captured for Ctrl+Z (" + ex.Message + ").";
                    return false;
                }
            }
            if (f.Nm != null && f.Unread != null)
            {
                why = "the field '" + f.Name + "' - " + f.Unread + " - so cymelor won't overwrite it.";
                return false;
            }
            // A definition that is neither a cell nor a constant is not overwritten
            if (f.Nm != null && !IsConstantRef(f.RefersTo))
            {
                why = "the field '" + f.Name + "' refers to " + f.RefersTo
                    + " — not a cell or a constant, so cymelor won't overwrite it.";
                return false;
            }
            // Excel resolves a formula to the sheet-level one before the workbook-level name it was
            // saved under - writing the latter would follow the wrong cell with no error anywhere
            if (f.Twin != null)
            {
                why = "the field '" + f.Name + "' shares its spelling with the sheet-level name " + f.Twin
                    + ", and Excel would write that one instead.";
                return false;
            }

            Name nm = f.Nm;
            NameCapture before = nm != null
                ? NameCapture.Of(wb, nm, ActionScope.NameOf(() => nm.Name, f.Name), f.RefersTo, false, false, f.Unread)
                : NameCapture.Absent(wb, f.Name);
            before.RefuseTwin = true;
            fv.Before = before;
            return true;
        }

        private static bool WriteField(Application app, Workbook wb, MarkEdit.FieldValue fv, string value)
        {
            FieldRef f = fv.Ref;
            try
            {
                if (f.Cell != null)
                {
                    // A leading apostrophe keeps the typed text as text, so Excel does not turn it
                    // into a number or a date
                    f.Cell.Value2 = string.IsNullOrEmpty(value) ? value : "'" + value;
                }
                else if (f.Nm != null)
                {
                    f.Nm.RefersTo = Constant(value);
                }
                else
                {
                    // With no Name yet (absent from the list), a workbook-level name holding the
                    // constant is created. Undo then removes it through NameCapture.Absent.
                    f.Nm = wb.Names.Add(f.Name, Constant(value), Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
            }
            catch (Exception ex)
            {
                Log.Error("HeaderFooter: could not store field '" + f.Name + "'", ex);
                return false;
            }
            // Read back through the value the sheets render from
            FieldRef again = ResolveAll(wb, new[] { f.Name })[f.Name];
            // The written value is compared trimmed, because ReadField trims what the cell shows.
            // A value with surrounding spaces would otherwise never verify.
            return again.Nm != null && string.Equals(ReadField(again), value.Trim(), StringComparison.Ordinal);
        }

        private static bool Back(MarkEdit.FieldValue fv)
        {
            string why;
            Restored how = fv.Before.Restore(Side.Before, out why, null);
            if (how == Restored.Done || how == Restored.Already)
            {
                return true;
            }
            Log.Error("HeaderFooter undo: field '" + fv.Name + "' could not be put back — " + why, null);
            return false;
        }

        /// <summary>
        /// Whether a definition is a constant, as FormulaShape reads it.
        /// </summary>
        private static bool IsConstantRef(string refersTo)
        {
            try
            {
                return FormulaShape.Of(refersTo ?? "").IsConstant;
            }
            catch (Exception e)
            {
                Log.Error("HeaderFooter: a field's definition could not be read", e);
                return false;
            }
        }

        private static string SafeAddr(Range r)
        {
            try { return r.Worksheet.Name + "!" + r.get_Address(false, false); } catch { return "its cell"; }
        }

        /// <summary>
        /// Test-only: LANVINO_HF_VALUES=company=Example;date=2000.01.01 fills the values without a
        /// dialog. Empty on every real machine.
        /// </summary>
        private static Dictionary<string, string> WithTestValues(Dictionary<string, string> values)
        {
            string spec = Environment.GetEnvironmentVariable("LANVINO_HF_VALUES");
            if (string.IsNullOrEmpty(spec))
            {
                return values;
            }
            Dictionary<string, string> o = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            foreach (string pair in spec.Split(';'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                o[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
            }
            Log.Info("LANVINO_HF_VALUES (test only): " + spec);
            return o;
        }

        private static string Constant(string v)
        {
            // Embedded quotes are doubled, so a value like Say "hi" becomes ="Say ""hi""".
            // ParseConstant reads it back as the original text.
            return "=\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Reads a field name's constant back out — the one thing Constant() wrote.</summary>
        private static string ParseConstant(string refersTo)
        {
            return ParseConstants(new[] { refersTo })[0];
        }

        /// <summary>
        /// FormulaShape reads the whole text constant, quotes and all; in the unlikely case
        /// it cannot, the old strip is the answer - a constant is a constant.
        /// </summary>
        private static string[] ParseConstants(IReadOnlyList<string> refersTos)
        {
            FormulaShape.Shape[] shapes;
            try
            {
                shapes = FormulaShape.Of(refersTos.Select(r => r ?? "").ToArray());
            }
            catch (Exception e)
            {
                Log.Error("HeaderFooter: definitions could not be read", e);
                shapes = null;
            }
            string[] answer = new string[refersTos.Count];
            for (int i = 0; i < answer.Length; i++)
            {
                FormulaShape.Shape sh = shapes == null ? null : shapes[i];
                if (sh != null && sh.Kind == "text" && sh.Value != null)
                {
                    answer[i] = sh.Value;
                    continue;
                }
                string s = (refersTos[i] ?? "").Trim();
                // This is the fallback when FormulaShape fails or the text is not a string
                // constant. It only strips a leading "=", so quotes and doubled quotes are kept as
                // they are.
                answer[i] = s.StartsWith("=") ? s.Substring(1).Trim() : s;
            }
            return answer;
        }

        internal static string Word(Band b)
        {
            return b == Band.Header ? "header" : "footer";
        }

        /// <summary>Whether the name is one Excel would accept, as NameRows judges it.</summary>
        internal static bool IsLegalName(string n)
        {
            return NameRows.InvalidName(n) == null;
        }

        // ---------------- the stored render ----------------

        private static readonly string[] Sections = { "left", "centre", "right" };

        private static string MarkerName(Band band, int section)
        {
            return "Lanvino_hf_" + Word(band) + "_" + Sections[section];
        }

        private static string LegacyMarkerName(Band band, int section)
        {
            // The spelling earlier versions wrote
            return "_Lanvino_" + Word(band) + "_" + Sections[section];
        }

        /// <summary>Reads Lanvino's stored render of this band, empty where a section has no marker
        /// or its marker could not be read.</summary>
        internal static string[] ReadLastRender(Workbook wb, Band band)
        {
            string[] soFar = { "", "", "" };
            bool[] resolved = { false, false, false };
            List<string> unread = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                // Current spelling first, the legacy one second
                foreach (string name in new[] { MarkerName(band, i), LegacyMarkerName(band, i) })
                {
                    Name n;
                    try
                    {
                        n = wb.Names.Item(name);
                    }
                    catch
                    {
                        continue;
                    }
                    string refersTo;
                    string why = NameDefinition.Read(n, out refersTo);
                    if (why != null)
                    {
                        unread.Add("'" + name + "' (" + why + ")");
                        break;
                    }
                    // An unreadable current-spelling marker stops the search with break, so the
                    // legacy spelling never stands in for it.
                    soFar[i] = refersTo;
                    resolved[i] = true;
                    break;
                }
            }
            if (unread.Count > 0)
            {
                Log.Info("HeaderFooter: " + unread.Count + " " + Word(band) + " marker(s) not read in full, "
                    + "so they claim no sheet; first: " + unread[0]);
            }
            // A section whose marker was not read comes back empty
            string[] answer = ParseConstants(soFar);
            for (int i = 0; i < 3; i++)
            {
                if (!resolved[i])
                {
                    answer[i] = "";
                }
            }
            return answer;
        }

        /// <summary>Both spellings of each band marker, however they are defined - current first.</summary>
        private static List<NameCapture> CaptureMarkers(Workbook wb, Band band)
        {
            Dictionary<string, Name> live;
            try
            {
                // A names list that cannot be read captures nothing
                live = NameDelete.LiveByName(wb);
            }
            catch
            {
                // A null capture list makes undo fall back to rewriting the markers with the
                // values read before the run.
                return null;
            }
            List<NameCapture> caps = new List<NameCapture>();
            for (int i = 0; i < 3; i++)
            {
                foreach (string spelling in new[] { MarkerName(band, i), LegacyMarkerName(band, i) })
                {
                    // Workbook-level only - a sheet-private name of the same spelling must not be treated as ours
                    string key = live.Keys.FirstOrDefault(n => string.Equals(n, spelling, StringComparison.OrdinalIgnoreCase));
                    if (key == null)
                    {
                        caps.Add(NameCapture.Absent(wb, spelling));
                        continue;
                    }
                    caps.Add(NameCapture.Read(wb, live[key], key, true));
                }
            }
            return caps;
        }

        /// <summary>
        /// Stored as names rather than as cells so two workbooks never collide, under the current
        /// spelling only.
        /// </summary>
        internal static void WriteLastRender(Workbook wb, Band band, string[] rendered)
        {
            for (int i = 0; i < 3; i++)
            {
                string name = MarkerName(band, i);
                // The old underscore spelling goes too, or the marker reads back twice
                try
                {
                    // Each Delete is allowed to fail on its own, because either marker may be
                    // absent. Only a failed Add is logged.
                    try { wb.Names.Item(name).Delete(); } catch { }
                    try { wb.Names.Item(LegacyMarkerName(band, i)).Delete(); } catch { }
                    // The false argument makes the marker a hidden name.
                    wb.Names.Add(name, Constant(rendered[i]), false, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
                catch (Exception ex)
                {
                    Log.Error("HeaderFooter: could not store marker '" + name + "'", ex);
                }
            }
        }

        /// <summary>
        /// What a HeaderFooter journal row puts back when Ctrl+Z runs it and what it writes again on
        /// redo. The band markers are captured as they were before the run and restored with the
        /// sheets' bands.
        /// </summary>
        private sealed class MarkEdit : IAction
        {
            private readonly Workbook _wb;
            private readonly Band _band;
            private readonly List<BandCapture> _before;
            private readonly List<FieldValue> _fields;
            private readonly string[] _markerBefore;
            private readonly List<NameCapture> _markers;
            private readonly string _wbName;

            internal MarkEdit(Workbook wb, Band band, List<BandCapture> before,
                List<FieldValue> fields, string[] markerBefore, List<NameCapture> markers)
            {
                _wb = wb;
                _band = band;
                _before = before;
                _fields = fields;
                _markerBefore = markerBefore;
                _markers = markers;
                _wbName = Safe(wb);
                Where = _wbName;
            }

            public string Label { get { return _band == Band.Header ? "Update Headers" : "Update Footers"; } }

            public string Where { get; }

            public bool OnSheet(string wbName, string wsName)
            {
                // Only the sheets whose band this row holds
                return string.Equals(wbName, _wbName, StringComparison.OrdinalIgnoreCase)
                    && _before.Any(s => s.OnSheet(wbName, wsName));
            }

            public bool Resolve(out string why)
            {
                return ActionScope.ResolveWorkbook(_wb, out why);
            }

            public ActionResult Undo(Application app, out string note)
            {
                int done = 0, gone = 0, diverged = 0, unverified = 0;
                BandCapture.Gated(app, () =>
                {
                    foreach (BandCapture s in _before)
                    {
                        string why;
                        switch (s.Restore(Side.Before, out why, null))
                        {
                            case Restored.Done:
                            case Restored.Already: done++; break;
                            case Restored.Gone: gone++; break;
                            case Restored.Diverged: diverged++; break;
                            default: unverified++; break;
                        }
                    }
                });
                int fieldsBack = 0;
                List<string> fieldsLeft = new List<string>();
                foreach (FieldValue fv in _fields)
                {
                    if (HeaderFooter.Back(fv)) fieldsBack++;
                    else fieldsLeft.Add(fv.Name);
                }
                // One verified batch for both spellings of every band marker
                if (_markers == null)
                {
                    // Without a capture, the pre-run render is written back under the current
                    // spelling only.
                    WriteLastRender(_wb, _band, _markerBefore);
                }
                else
                {
                    var r = NameCapture.RestoreAll(app, _wb, _markers, Side.Before, new NameRestore(HeaderFooter.Word(_band) + " marker"));
                    foreach ((NameCapture cap, Restored how, string note0) in r.Results)
                    {
                        if (how != Restored.Done && how != Restored.Already)
                        {
                            Log.Info("HeaderFooter undo: marker '" + cap.Full + "' not put back - " + note0);
                        }
                    }
                }
                note = done + " " + HeaderFooter.Word(_band) + "(s) put back"
                    + (fieldsBack > 0 ? " · " + fieldsBack + " field value(s) restored" : "")
                    + (fieldsLeft.Count > 0 ? " · field(s) NOT restored: " + string.Join(", ", fieldsLeft) : "")
                    + (unverified > 0 ? " · " + unverified + " sheet(s) did not take the write" : "")
                    + (diverged > 0 ? " · " + diverged + " sheet(s) changed since - left as they are" : "")
                    + (gone > 0 ? " · " + gone + " sheet(s) no longer reachable" : "");
                // Done if anything was restored. Failed if something that should have been
                // restored was not. Skip when every sheet had only diverged or gone.
                return done > 0 || fieldsBack > 0 ? ActionResult.Done
                    : unverified > 0 || fieldsLeft.Count > 0 ? ActionResult.Failed
                    : ActionResult.Skip;
            }

            public ActionResult Redo(Application app, out string note)
            {
                List<string> fieldsLeft = new List<string>();
                foreach (FieldValue fv in _fields)
                {
                    // The Ref captured at run time may point at a Name or cell that has since been
                    // deleted or replaced, so each field is resolved again before its write.
                    fv.Ref = ResolveAll(_wb, new[] { fv.Name })[fv.Name];
                    if (!WriteField(app, _wb, fv, fv.NewValue))
                    {
                        fieldsLeft.Add(fv.Name);
                    }
                }
                // Re-rendered from the fields' CURRENT values (the redone one included), through the
                // current template - not the values stored at capture time
                List<HeaderFooterField> fields = Settings.HeaderFooterFields();
                Dictionary<string, FieldRef> refs = ResolveAll(_wb, fields.Select(f => f.Name));
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (HeaderFooterField f in fields)
                {
                    values[f.Name] = HeaderFooter.ReadField(refs[f.Name]);
                }
                string[] rendered = HeaderFooter.Render(Settings.HeaderFooterTemplates(_band), values);
                int done = 0;
                BandCapture.Gated(app, () =>
                {
                    foreach (BandCapture s in _before)
                    {
                        string why;
                        Restored r = s.Put(rendered, out why, null);
                        if (r == Restored.Done || r == Restored.Already)
                        {
                            done++;
                        }
                    }
                });
                if (done > 0)
                {
                    HeaderFooter.WriteLastRender(_wb, _band, rendered);
                }
                note = done + " " + HeaderFooter.Word(_band) + "(s)"
                    + (fieldsLeft.Count > 0 ? " · field(s) NOT written: " + string.Join(", ", fieldsLeft) : "");
                // A redo that wrote at least one field counts as Done even when no sheet took the
                // band.
                return done > 0 || _fields.Count > fieldsLeft.Count ? ActionResult.Done : ActionResult.Skip;
            }

            internal sealed class FieldValue
            {
                public ICaptured Before;
                public string Name = "";
                public string Value = "";
                public string NewValue = "";
                public FieldRef Ref = new FieldRef();
            }

            private static string Safe(Workbook wb)
            {
                try { return wb.Name; } catch { return "workbook"; }
            }
        }
    }
}
