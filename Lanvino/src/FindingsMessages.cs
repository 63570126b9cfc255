/*
 * Parses the page's findings messages (selecting a finding, stepping to its cell, asking for
 * fixes, and opening a grid), each through WebMessage.Read, so a failed required field marks the
 * whole message Broken. The types share no state, and each Read stands alone. Only FindingsFix
 * reads anything item by item. Its check, run and optional draft are read first, then each array
 * item on its own, so one bad item does not sink the rest.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Lanvino {
  /// <summary>The page selecting a finding of one check's run.</summary>
  sealed class FindingsSelect {
    /// <summary>
    /// Run and n are longs, and quiet is read with Flag rather than the Bool the other messages
    /// use.
    /// </summary>
    internal FindingsSelect(string check, long run, long n, bool quiet) {
      Check = check; Run = run; N = n; Quiet = quiet;
    }

    internal string Check { get; }
    internal long Run { get; }
    internal long N { get; }
    internal bool Quiet { get; }

    internal static Answer<FindingsSelect> Read(JsonElement m) {
      return WebMessage.Read("findingsSelect", m, r =>
        new FindingsSelect(ReplyRead.Str(r, "check"), ReplyRead.Long(r, "run"), ReplyRead.Long(r, "n"), ReplyRead.Flag(r, "quiet")));
    }
  }

  /// <summary>The page stepping to one finding's cell.</summary>
  sealed class FindingsStep {
    internal FindingsStep(string check, long run, string sheet, string cell, long n) {
      Check = check; Run = run; Sheet = sheet; Cell = cell; N = n;
    }

    internal string Check { get; }
    internal long Run { get; }
    internal string Sheet { get; }
    internal string Cell { get; }
    internal long N { get; }

    internal static Answer<FindingsStep> Read(JsonElement m) {
      return WebMessage.Read("findingsStep", m, r =>
        new FindingsStep(ReplyRead.Str(r, "check"), ReplyRead.Long(r, "run"), ReplyRead.Str(r, "sheet"), ReplyRead.Str(r, "cell"), ReplyRead.Long(r, "n")));
    }
  }

  /// <summary>The page asking for fixes to a run's findings. `draft` is
  /// optional; each item is read fail-closed, a bad one noted in
  /// Unread.</summary>
  sealed class FindingsFix {
    /// <summary>
    /// Read fills this after construction, one entry per array element in order. ReplyRead.Item can
    /// return null for a failed read (EvalRow.Of checks for that), so a bad item leaves a null here
    /// and its reason in Unread.
    /// </summary>
    internal List<FixItem> Items { get; } = new List<FixItem>();
    internal List<string> Unread { get; } = new List<string>();

    internal FindingsFix(string check, long run, FixDraft draft) {
      Check = check; Run = run; Draft = draft;
    }

    internal string Check { get; }
    internal long Run { get; }
    internal FixDraft Draft { get; }

    internal static Answer<FindingsFix> Read(JsonElement m) {
      return WebMessage.Read("findingsFix", m, r => {
        // The draft is read only when OptObj yields an object, and "draft" labels its errors.
        // FixDraft.Of is not wrapped in Item, so a bad draft, for example destination "later",
        // breaks the whole message instead of being noted in Unread.
        var fix = new FindingsFix(ReplyRead.Str(r, "check"), ReplyRead.Long(r, "run"),
          ReplyRead.OptObj(r, "draft") is JsonElement draft ? FixDraft.Of(draft, "draft") : null);
        foreach (var (item, at) in ReplyRead.Arr(r, "items", "")) {
          // Index and fix are both required ints, and at locates a failure within the array.
          fix.Items.Add(ReplyRead.Item(() => new FixItem(ReplyRead.Int(item, "index", at), ReplyRead.Int(item, "fix", at)), fix.Unread));
        }
        return fix;
      });
    }
  }

  sealed class FixItem {
    internal FixItem(int index, int fix) {
      Index = index; Fix = fix;
    }

    internal int Index { get; }
    internal int Fix { get; }
  }

  /// <summary>Where a fix goes: `destination` is "auto" or "pick".</summary>
  sealed class FixDraft {
    internal FixDraft(string group, string label, string destination) {
      Group = group; Label = label; Destination = destination;
    }

    internal string Group { get; }
    internal string Label { get; }
    internal string Destination { get; }

    internal static FixDraft Of(JsonElement o, string at) {
      // Group and label must be strings, and OneOf restricts destination to the two listed values.
      return new FixDraft(ReplyRead.Str(o, "group", at), ReplyRead.Str(o, "label", at), ReplyRead.OneOf(o, "destination", at, new[] { "auto", "pick" }));
    }
  }

  sealed class FindingsGrid {
    internal FindingsGrid(string check, string sheet, string cell) {
      Check = check; Sheet = sheet; Cell = cell;
    }

    internal string Check { get; }
    internal string Sheet { get; }
    internal string Cell { get; }

    internal static Answer<FindingsGrid> Read(JsonElement m) {
      return WebMessage.Read("findingsGrid", m, r =>
        new FindingsGrid(ReplyRead.Str(r, "check"), ReplyRead.Str(r, "sheet"), ReplyRead.Str(r, "cell")));
    }
  }
}
