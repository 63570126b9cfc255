/*
 * Decides which linked workbooks in a model a colleague could not follow, starting from the
 * engine's JSON of findings and "file" asks. A path is resolved for each ask, from the ask itself,
 * from a single same-named source in Excel's link list, or from an open workbook. All paths are
 * then classified in one engine round trip, and each is judged once against the file system.
 * Findings judged "missing" or "personal" are kept with their reason, and unjudged link-list
 * sources become findings of their own. Anything that cannot be judged is tallied by reason into
 * the abstentions, and a static cache of classifications persists between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>Judges the links in a model that point somewhere a colleague cannot follow: a linked
    /// file that is missing or not reachable from this computer, or one that sits on this computer only.
    /// Whatever cannot be judged is counted into the abstentions with its reason.</summary>
    internal static class LinkCheck
    {
        /// <summary>Judges every linked path the engine asked about, then every source in Excel's link
        /// list that no cell formula covered. Paths are classified in one batched ask first; each path is
        /// judged once. On failure the engine's list is returned unjudged with the reason.</summary>
        internal static string Stage(Excel.Application app, Excel.Workbook wb, string json)
        {
            // Any exception below is handled by the catch, which returns the input document with a
            // single abstention added.
            try
            {
                var doc = JsonNode.Parse(json).AsObject();
                // A missing "findings" or "asks" member behaves as an empty array.
                var arr = doc["findings"] as JsonArray ?? new JsonArray();
                var asked = doc["asks"] as JsonArray ?? new JsonArray();
                // Reasons are counted and kept in ordinal order. Example: two asks with no known
                // path add 1 each to the same reason, giving a count of 2.
                var abstain = new SortedDictionary<string, int>(StringComparer.Ordinal);
                void Abstain(string reason) => abstain[reason] = abstain.TryGetValue(reason, out var count) ? count + 1 : 1;
                // Excel's link list grouped by file name: a formula naming only the file borrows the path
                // when exactly one listed source carries that name.
                var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                if (ExternalLinks.TryReadSources(wb, out var listed, out var readWhy))
                {
                    foreach (string src in listed)
                    {
                        // Sources are grouped by XBook.FileName, ignoring case. If two sources
                        // yield the same name, that list holds 2 entries and the fallback below
                        // refuses to use either.
                        string fileName = XBook.FileName(src);
                        if (!byName.TryGetValue(fileName, out var same)) byName[fileName] = same = new List<string>();
                        same.Add(src);
                    }
                }
                else
                    Abstain("Excel's link list could not be read (" + readWhy + ")");
                // Open workbooks by name, used both to skip unsaved books and as the last place to
                // find a path.
                var open = OpenBooks(app);
                // Per-call memo, so each path goes through Judge only once even when several asks
                // and the link list name it.
                var judged = new Dictionary<string, (string Cls, string Why, string Tag)>(StringComparer.Ordinal);
                (string Cls, string Why, string Tag) JudgeOnce(string p)
                {
                    if (!judged.TryGetValue(p, out var result))
                    {
                        string cls = Judge(p, out var reason, out var kind);
                        judged[p] = result = (cls, reason, kind);
                    }
                    return result;
                }
                // Keyed by finding index. Only findings whose path judged to a class are stored
                // here, and only these survive into the output.
                var prior = new Dictionary<int, (string Cls, string Tag, string Detail)>();
                // Holds classification keys rather than raw paths, so paths the engine gives the
                // same key count as one source.
                var handled = new HashSet<string>(StringComparer.Ordinal);
                // Names already reported as not checkable, so the link-list pass does not report them again.
                var unsaved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var pending = new List<(int I, JsonObject F, string P)>();
                foreach (JsonNode? nf in asked)
                {
                    // Only asks of kind "file" that point at an existing finding object are
                    // processed; all others are skipped without a reason.
                    if (!(nf is JsonObject ask) || (string?)ask["ask"] != "file") continue;
                    int ix = (int?)ask["finding"] ?? -1;
                    if (ix < 0 || ix >= arr.Count || !(arr[ix] is JsonObject f)) continue;
                    string text = (string?)ask["text"] ?? "";
                    var books = ask["books"] as JsonArray;
                    // Only the first entry in "books" is consulted.
                    var named = books != null && books.Count > 0 ? books[0] as JsonObject : null;
                    string name = (string?)named?["name"] ?? XBook.FileName(text);
                    string? path = (string?)named?["path"];
                    // A workbook that is open with an empty Path has never been saved. The check
                    // runs before any path lookup, so even an explicit path is not judged.
                    if (IsOpenUnsaved(open, name))
                    {
                        unsaved.Add(name);
                        Abstain("'" + name + "' is open in this Excel but not saved yet, so its file cannot be checked");
                        continue;
                    }
                    // Borrows the link list's path only when exactly one listed source has this
                    // file name.
                    if (string.IsNullOrEmpty(path) && byName.TryGetValue(name, out var sameName) && sameName.Count == 1)
                        path = sameName[0];
                    // Last fallback: the full name of an open workbook with this name.
                    if (string.IsNullOrEmpty(path))
                        path = open.TryGetValue(name, out var known) ? known.FullName : null;
                    if (string.IsNullOrEmpty(path))
                    {
                        // Recording the name here stops the link-list pass below from reporting
                        // the same book again.
                        unsaved.Add(name);
                        Abstain("where a linked workbook lives is not known (the formula and Excel's link list name no path)");
                        continue;
                    }
                    pending.Add((ix, f, path));
                }
                // One batched classification covering the asks' paths and the listed sources, so
                // the Classify calls below usually hit the cache.
                ClassifyAll(pending.Select(p => p.P).Concat(listed));
                foreach (var (ix, f, path) in pending)
                {
                    // The fix carries the resolved path of the book it re-points to.
                    if (f["fixes"] is JsonArray fx)
                        foreach (var item in fx)
                        {
                            var inj = item?["inject"];
                            var book = inj?["book"] as JsonObject;
                            if (book != null) book["path"] = path;
                        }
                    // Classify can throw when the path is not cached and the engine fails; that
                    // ends the whole stage in the catch.
                    handled.Add(Classify(path).Key);
                    var jg = JudgeOnce(path);
                    // A class keeps the finding. No class with a reason (a web address) becomes an
                    // abstention. No class with an empty reason drops the finding silently.
                    if (jg.Cls != null)
                        prior[ix] = (jg.Cls, jg.Tag, (string?)f["detail"] + " " + jg.Why);
                    else if (jg.Why.Length > 0)
                        Abstain(jg.Why);
                }
                var kept = new JsonArray();
                // Only findings stored in prior are copied, in their original order. Judged-fine,
                // abstained and skipped asks all disappear.
                for (int i = 0; i < arr.Count; i++)
                {
                    if (prior.TryGetValue(i, out var v) && arr[i] is JsonObject f)
                    {
                        // The clone is needed because a JsonNode cannot have two parents, and the
                        // row still belongs to arr.
                        var row = f.DeepClone().AsObject();
                        row["class"] = v.Cls;
                        row["tag"] = v.Tag;
                        row["detail"] = v.Detail;
                        kept.Add(row);
                    }
                }
                // Every listed source no cell formula judged becomes a finding of its own.
                foreach (var src in listed)
                {
                    // Skips sources already judged through a formula (matched by key) and names
                    // already reported as not checkable.
                    if (handled.Contains(Classify(src).Key) || unsaved.Contains(XBook.FileName(src))) continue;
                    // Catches unsaved open books that no ask named.
                    if (IsOpenUnsaved(open, XBook.FileName(src)))
                    {
                        Abstain("'" + XBook.FileName(src) + "' is open in this Excel but not saved yet, so its file cannot be checked");
                        continue;
                    }
                    var jg = JudgeOnce(src);
                    var j = jg.Cls; var why = jg.Why; var tag = jg.Tag;
                    if (j == null)
                    {
                        if (why.Length > 0) Abstain(why);
                        continue;
                    }
                    // Sheet and cell are empty because the link is not attached to any cell.
                    kept.Add(new JsonObject
                    {
                        ["sheet"] = "",
                        ["cell"] = "",
                        ["class"] = j,
                        ["tag"] = tag,
                        ["detail"] = "No cell formula links to " + src + " - the link sits in a defined name, a chart or a control. " + why,
                        ["related"] = new JsonArray(),
                        ["fixes"] = new JsonArray()
                    });
                }
                doc["findings"] = kept;
                // The asks were consumed here, so they are removed from the output.
                doc.Remove("asks");
                // Passes the only two classes this stage produces, each with its display label.
                FindingsStage.KeepClasses(doc, new (string, string)[]
                {
                    ("missing", "Linked file missing or not reachable"), ("personal", "Linked file on this computer only")
                });
                FindingsStage.MergeAbstentions(doc, abstain);
                Log.Info($"[link-check] asks={asked.Count} listed={listed.Count} findings={kept.Count}");
                return doc.ToJsonString();
            }
            catch (Exception e)
            {
                Log.Error("Link check stage failed; the engine's list is shown unjudged", e);
                try
                {
                    // Re-parses the original text, so changes made before the failure are
                    // discarded. If even this fails, the raw input is returned.
                    var doc = JsonNode.Parse(json).AsObject();
                    FindingsStage.MergeAbstentions(doc, new Dictionary<string, int>
                    {
                        ["the link sources could not be checked (" + NameDelete.FirstLine(e.Message) + ")"] = 1
                    });
                    return doc.ToJsonString();
                }
                catch { return json; }
            }
        }

        /// <summary>
        /// Shared by every call and keyed by exact path (ordinal), so classifications outlive a
        /// single Stage run.
        /// </summary>
        private static readonly Dictionary<string, PathInfo> _classes = new Dictionary<string, PathInfo>(StringComparer.Ordinal);

        private sealed class PathInfo
        {
            public readonly string Kind, Key, Personal, Drive;
            public PathInfo(string kind, string key, string personal, string drive)
            { Kind = kind; Key = key; Personal = personal; Drive = drive; }
        }

        /// <summary>Classifies every path not yet cached in one ask. A failed or mismatched answer leaves
        /// the paths uncached, so each is then asked for on its own.</summary>
        private static void ClassifyAll(IEnumerable<string> paths)
        {
            // Null or empty paths and cached paths are skipped, and duplicates are collapsed
            // before the ask.
            var todo = paths.Where(p => !string.IsNullOrEmpty(p) && !_classes.ContainsKey(p)).Distinct(StringComparer.Ordinal).ToList();
            if (todo.Count == 0) return;
            try
            {
                var rows = new JsonArray();
                foreach (string p in todo) rows.Add(p);
                using var reply = EngineAsk.Ask(null, "link_path", new JsonObject { ["paths"] = rows }, true);
                var root = reply.Root;
                if (!root.TryGetProperty("results", out var res) || res.ValueKind != JsonValueKind.Array || res.GetArrayLength() != todo.Count) return;
                // Clears the whole cache instead of evicting entries. Example: 500 cached plus 20
                // new gives 520, which is over 512, so the cache is cleared and then holds the 20
                // new entries.
                if (_classes.Count + todo.Count > 512) _classes.Clear();
                int n = 0;
                foreach (var c in res.EnumerateArray()) _classes[todo[n++]] = Info(todo[n - 1], c);
            }
            catch (Exception e)
            {
                // The failure is only logged, because Classify retries each path individually.
                Log.Info("Link check: the batched path classification failed; asking per path (" + NameDelete.FirstLine(e.Message) + ")");
            }
        }

        /// <summary>The engine's classification of one path, cached by path.</summary>
        private static PathInfo Classify(string path)
        {
            if (_classes.TryGetValue(path, out var cached)) return cached;
            const string kind = "link_path";
            using var reply = EngineAsk.Ask(null, kind, new JsonObject { ["paths"] = new JsonArray(path) }, true);
            var root = reply.Root;
            // Unlike ClassifyAll, this throws, and the exception reaches Stage's catch through
            // Judge.
            if (!root.TryGetProperty("results", out var res) || res.GetArrayLength() != 1)
                throw new InvalidOperationException("the engine did not classify the link path");
            var info = Info(path, res[0]);
            // The cache is cleared only once it already holds more than 512 entries, so it can
            // briefly reach 513.
            if (_classes.Count > 512) _classes.Clear();
            return _classes[path] = info;
        }

        private static PathInfo Info(string path, JsonElement c)
        {
            // A member that is absent or not a string reads as null.
            string S(string n) => c.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            // Defaults: kind "relative", and a key equal to the lower-cased path.
            return new PathInfo(S("kind") ?? "relative", S("key") ?? path.ToLowerInvariant(), S("personal"), S("drive"));
        }

        /// <summary>Judges one linked path: returns the class ("missing" or "personal") with the reason in
        /// why, or null when there is nothing to report. A web address is never checked for existence.</summary>
        internal static string Judge(string path, out string why, out string tag)
        {
            why = "";
            tag = "parsed";
            var info = Classify(path);
            // A web path is only tested for the engine's personal flag; it never reaches
            // File.Exists.
            if (info.Kind == "web")
            {
                if (info.Personal != null)
                {
                    why = "It sits " + info.Personal + ", which colleagues usually cannot open.";
                    return "personal";
                }
                why = "a linked workbook at a web address (existence not checked - cymelor makes no outbound call)";
                return null;
            }
            // The engine's personal description takes precedence over the local drive check.
            string drive = info.Personal ?? LocalDrive(info.Drive);
            bool reachable;
            // File.Exists also returns false when access is denied, so false alone cannot tell
            // missing from unreachable; FolderListable decides.
            try { reachable = File.Exists(path); } catch { reachable = false; }

            if (!reachable)
            {
                // Example: with drive "on this computer's C: drive", the sentence ends ", and it
                // sat on this computer's C: drive."
                string where = drive == null ? "." : ", and it sat " + drive + ".";
                if (FolderListable(path))
                {
                    why = "The file is not in its folder" + where;
                }
                else
                {
                    why = "The file is not reachable from this computer (missing, access denied or its share is down)" + where;
                    // "inferred" marks a verdict that could not be confirmed by listing the
                    // folder.
                    tag = "inferred";
                }
                return "missing";
            }
            // The file exists, but it lives on a personal or local location.
            if (drive != null)
            {
                why = "It sits " + drive + ": a colleague opening the model cannot reach it.";
                return "personal";
            }
            return null;
        }

        /// <summary>True when the path's folder exists and its entries can be read, so a missing file is
        /// known to be absent rather than merely unreachable.</summary>
        private static bool FolderListable(string path)
        {
            try
            {
                // Forward slashes are turned into backslashes before the folder part is taken.
                string dir = Path.GetDirectoryName(path.Replace('/', '\\'));
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                using var e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator();
                // An empty folder still counts as listable, because the result of MoveNext is
                // ignored.
                e.MoveNext(); // may throw on a share that is gone, or an unreadable one
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only fixed, removable and optical drives count as local. Example: "C" on a fixed disk
        /// gives "on this computer's C: drive", while a network drive gives null.
        /// </summary>
        private static string LocalDrive(string letter)
        {
            if (string.IsNullOrEmpty(letter)) return null;
            try
            {
                // DriveInfo throws on a letter it cannot parse; the catch turns that into null.
                var type = new DriveInfo(letter).DriveType;
                if (type == DriveType.Fixed || type == DriveType.Removable || type == DriveType.CDRom)
                    return "on this computer's " + letter + ": drive";
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Open with an empty Path means the workbook has never been saved.
        /// </summary>
        private static bool IsOpenUnsaved(Dictionary<string, (string Path, string FullName)> open, string name)
            => open.TryGetValue(name, out var a) && string.IsNullOrEmpty(a.Path);

        private static Dictionary<string, (string Path, string FullName)> OpenBooks(Excel.Application app)
        {
            // First copy of a name wins.
            var m = new Dictionary<string, (string Path, string FullName)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Each workbook is read in its own try, so one failing COM call skips only that
                // book. The outer catch logs the error and returns whatever was collected.
                foreach (Excel.Workbook b in app.Workbooks)
                    try
                    {
                        string name = b.Name;
                        // Null Path or FullName values are stored as "".
                        if (!m.ContainsKey(name)) m[name] = (b.Path ?? "", b.FullName ?? "");
                    }
                    catch { }
            }
            catch (Exception e) { Log.Error("Link check: could not list the open workbooks", e); }
            return m;
        }
    }
}
