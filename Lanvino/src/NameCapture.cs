using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>One defined name - there with its definition, or absent - before an edit and after it,
    /// put back to either side by name.</summary>
    internal sealed class NameCapture : ICaptured
    {
        private readonly Excel.Workbook _wb;
        private readonly bool _present;
        /// <summary>The definition in R1C1 before the edit; null where only the A1 text was read.</summary>
        private readonly string _beforeR1C1;
        private readonly bool _visible;
        /// <summary>Whether a restore may take the name out, or add it anew once it is gone.</summary>
        private readonly bool _delete;
        private bool _sealed, _afterPresent;
        private string _afterR1C1;

        private NameCapture(Excel.Workbook wb, string full, bool present, string refersTo, string r1c1,
                            bool visible, bool delete, bool rebuild, string unread)
        {
            _wb = wb;
            Full = full;
            _present = present;
            RefersTo = refersTo ?? "";
            _beforeR1C1 = r1c1;
            _visible = visible;
            _delete = delete;
            DecayRebuild = rebuild;
            BeforeUnread = unread;
        }

        internal string Full { get; }
        /// <summary>The definition before the edit, as read (A1); "" for a name that was absent.</summary>
        internal string RefersTo { get; }
        /// <summary>Why the definition before could not be read; then it cannot be put back.</summary>
        internal string BeforeUnread { get; }
        /// <summary>The definition reads #REF! in a sheet part, so it is put back by defining it on a
        /// scratch sheet that is then deleted.</summary>
        internal bool DecayRebuild { get; }
        /// <summary>A name spelled the same in another scope stops the name being added.</summary>
        internal bool RefuseTwin { get; set; }
        /// <summary>The definition read back after the write (A1).</summary>
        internal string AfterRefersTo { get; private set; }
        /// <summary>Excel stored the new definition as the one the name already had.</summary>
        internal bool Unchanged => _sealed && _present && _afterPresent && string.Equals(_afterR1C1, _beforeR1C1, StringComparison.Ordinal);

        /// <summary>A name that is there, with its definition as already read.</summary>
        internal static NameCapture Of(Excel.Workbook wb, Excel.Name n, string full, string refersTo,
                                       bool delete = false, bool rebuild = false, string unread = null)
        {
            bool visible = true;
            try { visible = n.Visible; } catch { }
            string r1c1 = unread == null && NameDefinition.ReadR1C1(n, out var text) == null ? text : null;
            return new NameCapture(wb, full, true, refersTo, r1c1, visible, delete, rebuild, unread);
        }

        /// <summary>A name that is there, its definition read here.</summary>
        internal static NameCapture Read(Excel.Workbook wb, Excel.Name n, string full, bool delete)
        {
            string unread = NameDefinition.Read(n, out var refersTo);
            return Of(wb, n, full, refersTo, delete, false, unread);
        }

        /// <summary>A name that is not there yet.</summary>
        internal static NameCapture Absent(Excel.Workbook wb, string full)
            => new NameCapture(wb, full, false, "", null, true, true, false, null);

        public string What => "name '" + Full + "'";
        public long ApproxBytes => 128 + 2L * (Full.Length + RefersTo.Length + (_beforeR1C1?.Length ?? 0) + (_afterR1C1?.Length ?? 0));
        public bool Alive(out string why) => ActionScope.ResolveWorkbook(_wb, out why);
        public bool OnSheet(string wbName, string wsName) => false;

        public void Seal()
        {
            var live = NameDelete.LiveByName(_wb);
            if (!live.TryGetValue(Full, out var nm)) { SealDeleted(); return; }
            string why = NameDefinition.ReadR1C1(nm, out var text);
            if (why != null) throw new InvalidOperationException(why);
            _sealed = _afterPresent = true;
            _afterR1C1 = text;
            AfterRefersTo = NameDefinition.Read(nm, out var a1) == null ? a1 : null;
        }

        /// <summary>The name was deleted: its after-state is absent.</summary>
        internal void SealDeleted()
        {
            _sealed = true;
            _afterPresent = false;
            _afterR1C1 = AfterRefersTo = null;
        }

        /// <summary>The definition after the write, in R1C1; null, or why it was not read.</summary>
        internal string AfterR1C1(out string literal)
        {
            literal = _afterR1C1 ?? "";
            return _sealed && _afterPresent && _afterR1C1 != null ? null : "the name was not read back after the write";
        }

        public bool Holds(Side side)
        {
            try { return Now(NameDelete.LiveByName(_wb), out _, out _) is bool present && Is(side, present, _nowText); }
            catch { return false; }
        }

        public Restored Restore(Side side, out string note, Action attempting = null)
        {
            Dictionary<string, Excel.Name> live;
            try { live = NameDelete.LiveByName(_wb); }
            catch (Exception ex) { note = "the defined names could not be read (" + NameDelete.FirstLine(ex.Message) + ")"; return Restored.Failed; }
            return Put(side, live, attempting, RefuseTwin, out note);
        }

        // ---- the state now --------------------------------------------------

        private string _nowText;

        /// <summary>Whether the name is there now, its R1C1 text in _nowText; null when it could not be read.</summary>
        private bool? Now(Dictionary<string, Excel.Name> live, out Excel.Name nm, out string why)
        {
            why = null;
            _nowText = null;
            if (!live.TryGetValue(Full, out nm)) return false;
            why = NameDefinition.ReadR1C1(nm, out var text);
            if (why != null) return null;
            _nowText = text;
            return true;
        }

        private bool Is(Side side, bool present, string text)
        {
            bool wantPresent = side == Side.Before ? _present : _afterPresent;
            if (present != wantPresent) return false;
            if (!present) return true;
            string want = side == Side.Before ? _beforeR1C1 : _afterR1C1;
            return want != null && string.Equals(text, want, StringComparison.Ordinal);
        }

        /// <summary>Puts the name back to one side, judged against the list read once for the whole run.</summary>
        private Restored Put(Side side, Dictionary<string, Excel.Name> live, Action attempting, bool refuseTwin, out string note)
        {
            note = "";
            if (side == Side.After && !_sealed) { note = What + ": the after-state was not sealed, so there is nothing to redo"; return Restored.Failed; }
            bool wantPresent = side == Side.Before ? _present : _afterPresent;
            if (side == Side.Before && _present && BeforeUnread != null) { note = What + ": its definition was not read (" + BeforeUnread + "), so it cannot be put back"; return Restored.Failed; }
            var now = Now(live, out var nm, out var why);
            if (now == null) { note = What + ": " + why; return Restored.Failed; }
            if (Is(side, now.Value, _nowText)) return Restored.Already;
            // Sealed: a name that holds neither side was changed since, and is left as it is.
            if (_sealed && !Is(side == Side.Before ? Side.After : Side.Before, now.Value, _nowText))
            { note = What + " was changed since (it reads " + (now.Value ? _nowText : "nothing, it is gone") + ") - left as it is"; return Restored.Diverged; }
            if (!_delete && (!wantPresent || !now.Value)) { note = What + " is no longer in the workbook"; return Restored.Gone; }
            try
            {
                attempting?.Invoke();
                if (!wantPresent) nm.Delete();
                else if (side == Side.Before && DecayRebuild) Rebuild(_wb, Full, RefersTo, _visible);
                else
                {
                    if (!now.Value && Twin(live, Full, refuseTwin) is string twin) { note = What + ": " + twin; return Restored.Failed; }
                    string r1c1 = side == Side.Before ? _beforeR1C1 : _afterR1C1;
                    if (r1c1 == null) Write(_wb, nm, Full, RefersTo, false, _visible);
                    else Write(_wb, nm, Full, r1c1, true, _visible);
                }
            }
            catch (Exception ex) { note = What + " could not be put back: " + NameDelete.FirstLine(ex.Message); return Restored.Failed; }
            var back = Now(NameDelete.LiveByName(_wb), out _, out why);
            if (back is bool b && Is(side, b, _nowText)) return Restored.Done;
            note = What + " did not take its recorded state" + (why != null ? " (" + why + ")" : back == true ? " (it reads " + _nowText + ")" : "");
            return Restored.Failed;
        }

        // ---- writing -----------------------------------------------------------

        /// <summary>Sets the name's definition in place, or adds it through its scope when it is not there.</summary>
        private static void Write(Excel.Workbook wb, Excel.Name nm, string full, string text, bool r1c1, bool visible)
        {
            if (nm != null)
            {
                if (r1c1) nm.RefersToR1C1 = text; else nm.RefersTo = text;
                return;
            }
            LinkedNames.Split(full, out var sheet, out var bare);
            Excel.Names names = sheet == null ? wb.Names : ((Excel.Worksheet)wb.Worksheets[sheet]).Names;
            if (r1c1) names.Add(bare, Type.Missing, visible, RefersToR1C1: text);
            else names.Add(bare, text, visible);
        }

        /// <summary>A definition reading #REF! in its sheet part cannot be typed: it is defined on a scratch
        /// sheet standing in for the sheet that went, and the scratch sheet is deleted so it decays again.</summary>
        private static void Rebuild(Excel.Workbook wb, string full, string refersTo, bool visible)
        {
            using (new ExcelQuiet(wb.Application, true, true, false, false, "Name rebuild", true))
            {
                var scratch = (Excel.Worksheet)wb.Worksheets.Add();
                try
                {
                    int n = 1;
                    while (SafeDelete.SheetNamed(wb, StashSheets.NameDoctorScratchPrefix + n) != null) n++;
                    scratch.Name = StashSheets.NameDoctorScratchPrefix + n;
                    var live = NameDelete.LiveByName(wb);
                    Write(wb, live.TryGetValue(full, out var nm) ? nm : null, full, RefTokens.SubstituteSheet(refersTo, scratch.Name), false, visible);
                }
                finally { SafeDelete.DeleteHidden(scratch, "the scratch sheet of a rebuilt name"); }
            }
        }

        /// <summary>Why a name spelled the same in another scope stops the add; null when none does.</summary>
        private static string Twin(Dictionary<string, Excel.Name> live, string full, bool refuse)
        {
            if (!refuse) return null;
            string bare = NameDelete.Bare(full);
            var twin = live.Keys.FirstOrDefault(k => !string.Equals(k, full, StringComparison.OrdinalIgnoreCase)
                                                     && string.Equals(NameDelete.Bare(k), bare, StringComparison.OrdinalIgnoreCase));
            return twin == null ? null : "'" + twin + "' shares its spelling, and Excel could aim the write at that one";
        }

        /// <summary>The text to assign for an A1 definition: one with relative references goes in as R1C1
        /// taken from the active cell, so its offsets stay as typed. `respelled` says when that could not be done.</summary>
        internal static (string Assign, bool Relative) ForWrite(Excel.Application app, string refersTo, out string respelled)
        {
            respelled = null;
            if (!RefTokens.Read(refersTo, null, null).Relative) return (refersTo, false);
            try
            {
                var at = app.ActiveCell;
                if (at != null && app.ConvertFormula(refersTo, Excel.XlReferenceStyle.xlA1, Excel.XlReferenceStyle.xlR1C1, Type.Missing, at) is string r1c1)
                    return (r1c1, true);
                respelled = "no active cell to read its relative references from - written as typed";
            }
            catch (Exception ex) { respelled = "its relative references could not be read from the active cell (" + NameDelete.FirstLine(ex.Message) + ") - written as typed"; }
            return (refersTo, false);
        }

        // ---- runs over many names ------------------------------------------------

        /// <summary>Each name to its A1 definition; the after-state is read back and sealed.</summary>
        internal static NameRestoreRun Define(Excel.Application app, Excel.Workbook wb, IEnumerable<(NameCapture, string)> todo, NameRestore how)
            => Run(wb, how, todo.Select(t => (t.Item1, t.Item2, false)), false, (c, nm, text, _) =>
            {
                var (assign, relative) = ForWrite(app, text, out var respelled);
                if (respelled != null) Log.Info(how.Label + ": '" + c.Full + "' - " + respelled);
                Write(wb, nm, c.Full, assign, relative, c._visible);
            });

        /// <summary>Each name to an R1C1 text, through its scope where asked; Exact only where it reads back as written.</summary>
        internal static NameRestoreRun DefineExact(Excel.Application app, Excel.Workbook wb, IEnumerable<(NameCapture, string, bool)> todo, NameRestore how)
            => Run(wb, how, todo, true, (c, nm, text, byScope) => Write(wb, byScope ? null : nm, c.Full, text, true, c._visible));

        private static NameRestoreRun Run(Excel.Workbook wb, NameRestore how, IEnumerable<(NameCapture C, string Text, bool ByScope)> todo,
                                          bool exact, Action<NameCapture, Excel.Name, string, bool> write)
        {
            var run = new NameRestoreRun();
            Dictionary<string, Excel.Name> live;
            try { live = NameDelete.LiveByName(wb); }
            catch (Exception ex) { run.Unreadable = NameDelete.FirstLine(ex.Message); return run; }
            bool attempted = false;
            foreach (var (c, text, byScope) in todo)
            {
                string note = "";
                Restored r;
                try
                {
                    if (!live.TryGetValue(c.Full, out var nm) && Twin(live, c.Full, how.RefuseTwin || c.RefuseTwin) is string twin)
                    { run.Results.Add((c, Restored.Failed, c.What + ": " + twin)); continue; }
                    if (!attempted) { attempted = true; how.Attempting?.Invoke(); }
                    write(c, nm, text, byScope);
                    // What Excel kept is read back and sealed, so the answer judges that, not the write.
                    c.Seal();
                    r = !c._afterPresent ? Restored.Failed
                        : !exact ? Restored.Done
                        : string.Equals(c._afterR1C1, text, StringComparison.Ordinal) ? Restored.Exact : Restored.Diverged;
                    if (r != Restored.Done && r != Restored.Exact)
                        note = c.What + (c._afterPresent ? " reads " + c._afterR1C1 + " after the write, not " + text : " is not there after the write");
                }
                catch (Exception ex) { r = Restored.Failed; note = c.What + ": " + NameDelete.FirstLine(ex.Message); }
                run.Results.Add((c, r, note));
            }
            return run;
        }

        /// <summary>Every capture back to one side, against one reading of the name list.</summary>
        internal static NameRestoreRun RestoreAll(Excel.Application app, Excel.Workbook wb, IEnumerable<NameCapture> names, Side side, NameRestore how)
        {
            var run = new NameRestoreRun();
            Dictionary<string, Excel.Name> live;
            try { live = NameDelete.LiveByName(wb); }
            catch (Exception ex) { run.Unreadable = NameDelete.FirstLine(ex.Message); return run; }
            bool attempted = false;
            Action once = () => { if (!attempted) { attempted = true; how.Attempting?.Invoke(); } };
            foreach (var c in names)
            {
                Restored r;
                string note;
                try { r = c.Put(side, live, once, how.RefuseTwin || c.RefuseTwin, out note); }
                catch (Exception ex) { r = Restored.Failed; note = c.What + ": " + NameDelete.FirstLine(ex.Message); }
                if (r == Restored.Failed) Log.Info(how.Label + ": " + note);
                run.Results.Add((c, r, note));
            }
            return run;
        }
    }
}
