using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Lanvino
{
    /// <summary>The SendKeys-code vocabulary a shortcut binding is written in, and
    /// the one canonical spelling every part of the override machinery compares
    /// by - so two codes name the same combination exactly when their canonical
    /// spellings are equal.</summary>
    internal static class KeyCodes
    {
        /// <summary>The canonical spelling of a code, or "" for no binding at all.
        /// Canonical means every modifier once in the order ^ % +, a braced named
        /// key upper-cased and any other key lower-cased.</summary>
        internal static string Canonical(string code)
        {
            // A null code canonicalises to "", the same spelling as no binding, so callers can
            // pass a missing default straight in.
            if (code == null) return "";
            string rest = code.Trim();
            if (rest.Length == 0) return "";

            bool ctrl = false, alt = false, shift = false;
            int i = 0;
            // At least one char always remains as the key itself, so a code that IS
            // just a modifier char (a user typing "+" into the search box) keeps it
            // as the key.
            while (rest.Length - i > 1)
            {
                // Only a leading run of modifiers is read; a modifier char after the key stays
                // part of the key, and a repeated modifier collapses to one flag.
                char m = rest[i];
                if (m == '^') { ctrl = true; }
                else if (m == '%') { alt = true; }
                else if (m == '+') { shift = true; }
                else break;
                i++;
            }
            string key = rest.Substring(i);
            // The braced form is the spelling for a NAMED key ({F9}, {UP}, {TAB}):
            // case-folded there, as SendKeys reads them any-case. Any other key is
            // lower-cased, so ^S and ^s compare equal.
            key = key.StartsWith("{", StringComparison.Ordinal) ? key.ToUpperInvariant() : key.ToLowerInvariant();
            // Modifiers are rebuilt in the fixed order ^ % + whatever order they were typed in, so
            // "+^{UP}" and "^+{up}" both give "^+{UP}".
            return (ctrl ? "^" : "") + (alt ? "%" : "") + (shift ? "+" : "") + key;
        }

        /// <summary>Resolves the effective bindings of a table of (action,
        /// default, override) rows - a null override meaning none - and lists
        /// every conflict it settled. Rules:
        ///   - Overrides claim their codes first, in row order. An empty override
        ///     is a deliberate unbinding and leaves its action bound to nothing.
        ///   - An override whose code an earlier override already holds is refused.
        ///   - An action without a winning override keeps its default, unless
        ///     that code is already held - then the action is UNBOUND ("").
        ///   - A null binding means the action keeps its default.
        /// Row items: (action, defaultCode, overrideCode).</summary>
        internal static (string[] BCodes, List<string> Issues) ResolveChords(
            IReadOnlyList<(string Action, string DefaultCode, string OverrideCode)> rows)
        {
            // Entries stay null for a row whose default claimed its code or was empty, so a caller
            // reads null as "keeps its default".
            string[] b = new string[rows.Count];
            var issues = new List<string>();
            // Canonical code -> the action holding it.
            var holder = new Dictionary<string, string>(StringComparer.Ordinal);
            // Marks the rows the second pass must skip; an empty override wins without entering
            // holder, so it never blocks anyone's default.
            var overrideWon = new bool[rows.Count];

            for (int i = 0; i < rows.Count; i++)
            {
                // A null override means no override at all, which is different from "" (a
                // deliberate unbinding that still wins).
                string ov = rows[i].OverrideCode;
                if (ov == null) continue;
                string code = Canonical(ov);
                if (code.Length == 0)
                {
                    // A deliberate unbinding - it WINS: no binding, and no code
                    // reserved either.
                    b[i] = "";
                    overrideWon[i] = true;
                }
                else if (holder.TryGetValue(code, out string takenBy))
                {
                    // A refused override does not fall back silently; the row stays unmarked, so
                    // its default gets its own try in the second pass.
                    issues.Add("shortcut override refused - " + rows[i].Action
                        + " -> " + code + " is already held by " + takenBy + "'s override");
                }
                else
                {
                    // The first override in row order takes the code; a later override or default
                    // asking for it is turned away.
                    holder[code] = rows[i].Action;
                    b[i] = code;
                    overrideWon[i] = true;
                }
            }
            // Defaults claim only for rows whose override did not win.
            for (int i = 0; i < rows.Count; i++)
            {
                // Every override claim is settled before any default claims, so an override always
                // beats a default whatever the row order.
                if (overrideWon[i]) continue;
                string code = Canonical(rows[i].DefaultCode);
                // An empty or null default leaves the entry null, and nothing is reported.
                if (code.Length == 0) continue;
                if (holder.TryGetValue(code, out string takenBy))
                {
                    // The code is already claimed: the action ends UNBOUND rather
                    // than leaving two commands on one combination.
                    b[i] = "";
                    // The default loses even to a default from an earlier row, though the message
                    // names that holder as an override.
                    issues.Add("default " + code + " of " + rows[i].Action + " is held by " + takenBy
                        + "'s override - " + rows[i].Action + " is unbound");
                }
                else
                {
                    // The default stays null in the result because a null binding already means
                    // "keeps its default"; holder only reserves the code against later rows.
                    holder[code] = rows[i].Action;
                }
            }
            return (b, issues);
        }

        /// <summary>Every key the SendKeys vocabulary names verbatim, with the
        /// label it is displayed by: the Back key is spelled {BACKSPACE} and shown
        /// as Backspace. Named here once for Describe and FromKeyEvent both - one
        /// table, two directions.</summary>
        private static readonly (Keys Key, string Code, string Description)[] Special = {
            (Keys.Back,     "{BACKSPACE}", "Backspace"), (Keys.Delete, "{DELETE}", "Delete"), (Keys.Insert,   "{INSERT}", "Insert"),
            (Keys.Return,   "{ENTER}", "Enter"),       (Keys.Escape, "{ESC}", "Esc"),      (Keys.Home,     "{HOME}", "Home"),
            (Keys.End,      "{END}", "End"),        (Keys.Prior,  "{PGUP}", "Page Up"),   (Keys.Next,     "{PGDN}", "Page Down"),
            (Keys.Tab,      "{TAB}", "Tab"),      (Keys.Up,     "{UP}", "Up"),       (Keys.Down,     "{DOWN}", "Down"),
            (Keys.Left,     "{LEFT}", "Left"),     (Keys.Right,  "{RIGHT}", "Right"),
            (Keys.F1, "{F1}", "F1"), (Keys.F2, "{F2}", "F2"), (Keys.F3, "{F3}", "F3"), (Keys.F4, "{F4}", "F4"),
            (Keys.F5, "{F5}", "F5"), (Keys.F6, "{F6}", "F6"), (Keys.F7, "{F7}", "F7"), (Keys.F8, "{F8}", "F8"),
            (Keys.F9, "{F9}", "F9"), (Keys.F10, "{F10}", "F10"), (Keys.F11, "{F11}", "F11"), (Keys.F12, "{F12}", "F12"),
        };

        /// <summary>The combination a key event would send - modifiers in
        /// SendKeys' own syntax - or null when the key is a modifier on its own,
        /// names nothing SendKeys can represent, or is a plain key without Ctrl
        /// or Alt that is not a function key.</summary>
        internal static string FromKeyEvent(KeyEventArgs e)
        {
            // Bare modifier and Windows-key presses return null, so the capture can wait for the
            // real key of a combination.
            Keys k = e.KeyCode;
            if (k == Keys.None || (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu)
                || (k == Keys.LWin || k == Keys.RWin)) return null;

            string code = null;
            // F1-F12 are the only keys allowed to bind with no Ctrl or Alt, so +{F2} or {F9} alone
            // count as bindings.
            bool isFn = k >= Keys.F1 && k <= Keys.F12;
            foreach (var s in Special) if (s.Key == k) { code = s.Code; break; }
            if (code == null)
            {
                // Letters come out lower-case and digits as the plain digit character, matching
                // what Canonical would produce anyway.
                if (k >= Keys.A && k <= Keys.Z) code = k.ToString().ToLowerInvariant();
                else if (k >= Keys.D0 && k <= Keys.D9) code = ((char)('0' + ((int)k - (int)Keys.D0))).ToString();
                else return null;
            }
            // Shift alone never makes a binding, so +a is rejected while +{F3} is kept.
            if (!e.Control && !e.Alt && !isFn) return null;    // a plain key is not a binding
            return Canonical((e.Control ? "^" : "") + (e.Alt ? "%" : "") + (e.Shift ? "+" : "") + code);
        }

        /// <summary>The human spelling of a SendKeys code - "^+{RIGHT}" reads
        /// Ctrl+Shift+Right; a code the table does not name falls back to its
        /// own characters, so a default nobody listed still reads true.</summary>
        internal static string Describe(string code)
        {
            // Describe does not canonicalise; it reads modifiers in any order and repeats, and
            // always lists them as Ctrl, Alt, Shift.
            if (string.IsNullOrEmpty(code)) return "(none)";
            var parts = new List<string>();
            int i = 0;
            bool sh = false, ct = false, al = false;
            while (i < code.Length)
            {
                if (code[i] == '+') { sh = true; i++; }
                else if (code[i] == '^') { ct = true; i++; }
                else if (code[i] == '%') { al = true; i++; }
                else break;
            }
            if (ct) parts.Add("Ctrl");
            if (al) parts.Add("Alt");
            if (sh) parts.Add("Shift");
            string key = code.Substring(i);
            foreach (var s in Special)
                if (string.Equals(s.Code, key, StringComparison.OrdinalIgnoreCase)) { key = s.Description; break; }
            // A single-character key is upper-cased for display: "^s" reads Ctrl+S.
            if (key.Length == 1) key = key.ToUpperInvariant();
            parts.Add(key);
            return string.Join("+", parts);
        }

        // What plain Excel does with each of its own shortcut codes.
        private static readonly (string Code, string Use)[] ExcelDefaults = {
            (@"^a","Select All"), (@"^b","Bold"), (@"^c","Copy"), (@"^d","Fill Down"),
            (@"^e","Flash Fill"), (@"^f","Find"), (@"^g","Go To"), (@"^h","Replace"),
            (@"^i","Italic"), (@"^k","Insert Link"), (@"^l","Create Table"), (@"^n","New Workbook"),
            (@"^o","Open"), (@"^p","Print"), (@"^q","Quick Analysis"), (@"^r","Fill Right"),
            (@"^s","Save"), (@"^t","Create Table"), (@"^u","Underline"), (@"^v","Paste"),
            (@"^w","Close Workbook"), (@"^x","Cut"),
            (@"^1","Format Cells"), (@"^2","Bold"), (@"^3","Italic"), (@"^4","Underline"),
            (@"^5","Strikethrough"), (@"^6","Hide or Show Objects"), (@"^8","Show Outline Symbols"),
            (@"^9","Hide Rows"), (@"^0","Hide Columns"),
            (@"^+1","Number Format"), (@"^+2","Time Format"), (@"^+3","Date Format"),
            (@"^+4","Currency Format"), (@"^+5","Percent Format"), (@"^+6","Scientific Format"),
            (@"^+7","Outline Border"),
            (@"^+f","Format Cells (Font tab)"), (@"^+l","Filter"), (@"^+u","Expand the Formula Bar"),
            (@"^+a","Insert Function Arguments"), (@"^+9","Unhide Rows"), (@"^+0","Unhide Columns"),
            (@"^+p","Format Cells (Font tab)"),
            (@"^{LEFT}","Move to the Edge of the Data"), (@"^{RIGHT}","Move to the Edge of the Data"),
            (@"^{UP}","Move to the Edge of the Data"), (@"^{DOWN}","Move to the Edge of the Data"),
            (@"^+{LEFT}","Extend the Selection to the Edge"), (@"^+{RIGHT}","Extend the Selection to the Edge"),
            (@"^+{UP}","Extend the Selection to the Edge"), (@"^+{DOWN}","Extend the Selection to the Edge"),
            (@"^{HOME}","Go to A1"), (@"^{END}","Go to the Last Used Cell"),
            (@"^+{HOME}","Extend the Selection to A1"), (@"^+{END}","Extend the Selection to the Last Cell"),
            (@"^{PGUP}","Previous Sheet"), (@"^{PGDN}","Next Sheet"),
            (@"^{ENTER}","Fill the Selection"), (@"^{DELETE}","Delete to the End of the Line"),
            (@"{F1}","Help"), (@"{F2}","Edit Cell"), (@"{F3}","Paste Name"), (@"{F4}","Repeat / Toggle $ References"),
            (@"{F5}","Go To"), (@"{F6}","Switch Panes"), (@"{F7}","Spelling"), (@"{F8}","Extend Selection Mode"),
            (@"{F9}","Calculate"), (@"{F10}","Ribbon Key Tips"), (@"{F11}","New Chart Sheet"), (@"{F12}","Save As"),
            (@"+{F2}","Insert Note"), (@"+{F3}","Insert Function"), (@"+{F9}","Calculate Sheet"),
            (@"+{F10}","Context Menu"), (@"+{F11}","Insert Sheet"),
            (@"^{F1}","Show or Hide the Ribbon"), (@"^{F3}","Name Manager"), (@"^+{F3}","Create Names from Selection"),
            (@"^{F4}","Close Window"), (@"^{F9}","Minimise Workbook"), (@"^{F10}","Maximise Workbook"),
            (@"^%{F9}","Calculate Everything"),
            (@"%{F4}","Close Excel"), (@"%{F8}","Macros"), (@"%{F11}","VBA Editor"), (@"%{F1}","Insert Chart"),
            (@"%f","the File tab's key tips"), (@"%h","the Home tab's key tips"), (@"%n","the Insert tab's key tips"),
            (@"%p","the Page Layout tab's key tips"), (@"%m","the Formulas tab's key tips"), (@"%a","the Data tab's key tips"),
            (@"%r","the Review tab's key tips"), (@"%w","the View tab's key tips"), (@"%q","Search"),
        };
        // The table keyed by canonical spelling, built on first use.
        private static readonly Lazy<Dictionary<string, string>> ExcelUseByCode =
            new Lazy<Dictionary<string, string>>(() =>
            {
                var d = new Dictionary<string, string>(StringComparer.Ordinal);
                // Keys go through Canonical so a lookup finds its row however the caller spelt the
                // code; a repeated code keeps the last row's use.
                foreach (var row in ExcelDefaults) d[Canonical(row.Code)] = row.Use;
                return d;
            });

        /// <summary>The plain-Excel command a SendKeys code runs, or null when
        /// the table names none for it.</summary>
        internal static string ExcelUse(string code)
            => ExcelUseByCode.Value.TryGetValue(Canonical(code), out var use) ? use : null;
    }
}
