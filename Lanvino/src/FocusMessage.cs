/*
 * Parses the page's focus message in one pass. It carries an optional navigation target, the root
 * cell and trace direction, a token, the cell the focus is at, and two lists: cells read (refs)
 * and cells to paint (anatomy). Any top-level failure breaks the whole message through
 * WebMessage.Read. The two lists are read item by item by ReplyRead.Each, so a bad item is dropped
 * while the rest survive. Its reason goes into one list that both lists share and that the message
 * keeps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lanvino {
  sealed class FocusMessage {
    internal FocusMessage(NavTarget navigate, string rootSheet, string rootA1, int[] rootRc, string direction, string token, bool noToken, bool wholeRoot, string fn, string atSheet, string atA1, int atRow, int atCol, string label, List<FocusRef> refs, List<FocusFace> anatomy, List<string> unread) {
      Navigate = navigate; RootSheet = rootSheet;
      RootA1 = rootA1; RootRc = rootRc;
      Direction = direction; Token = token; NoToken = noToken; WholeRoot = wholeRoot;
      Fn = fn;
      AtSheet = atSheet; AtA1 = atA1; AtRow = atRow; AtCol = atCol; Label = label;
      Refs = refs; Anatomy = anatomy;
      Unread = unread;
    }

    /// <summary>
    /// Null when navigate is absent or null; otherwise a target whose book may be omitted.
    /// </summary>
    internal NavTarget Navigate { get; }
    internal string RootSheet { get; }
    internal string RootA1 { get; }
    internal int[] RootRc { get; }

    internal string Direction { get; }
    internal string Token { get; }
    internal bool NoToken { get; }
    internal bool WholeRoot { get; }

    internal string Fn { get; }
    internal string AtSheet { get; }
    internal string AtA1 { get; }
    internal int AtRow { get; }
    internal int AtCol { get; }
    internal string Label { get; }
    internal List<FocusRef> Refs { get; }
    internal List<FocusFace> Anatomy { get; }

    /// <summary>Why each bad `refs` or `anatomy` item was dropped at the
    /// boundary.</summary>
    internal List<string> Unread { get; }

    /// <summary>Parses a focus message.</summary>
    internal static Answer<FocusMessage> Read(JsonElement m) {
      return WebMessage.Read("focus", m, r => {
        // Created before the constructor call so that the same list gathers reasons from both Each
        // calls and is then stored as Unread.
        var unread = new List<string>();
        // AtRow and AtCol are clamped at zero, so a posted atRow of -3 is stored as 0. Direction
        // must be "precedents" or "dependents", or the message breaks.
        return new FocusMessage(
          ReplyRead.NullObj(r, "navigate") is JsonElement nav ? NavTarget.Of(nav, "navigate", false) : null, ReplyRead.Str(r, "rootSheet"),
          ReplyRead.Str(r, "rootA1"), ReplyRead.NullInts(r, "rootRc", "", 4),
          WebMessage.Direction(r), ReplyRead.Str(r, "token"), ReplyRead.Bool(r, "noToken"), ReplyRead.Bool(r, "wholeRoot"),
          ReplyRead.Str(r, "fn"),
          ReplyRead.Str(r, "atSheet"), ReplyRead.Str(r, "atA1"), Math.Max(0, ReplyRead.Int(r, "atRow")), Math.Max(0, ReplyRead.Int(r, "atCol")), ReplyRead.Str(r, "label"),
          ReplyRead.Each(r, "refs", "", FocusRef.Of, unread),
          ReplyRead.Each(r, "anatomy", "", FocusFace.Of, unread),
          unread);
      });
    }
  }

  /// <summary>One read slot.</summary>
  sealed class FocusRef {
    internal FocusRef(string sheet, string a1, int[] rc) {
      Sheet = sheet; A1 = a1; Rc = rc;
    }
    internal string Sheet { get; }
    internal string A1 { get; }
    internal int[] Rc { get; }

    /// <summary>One read slot, passed whole as an Each reader, fail-closed -
    /// a Sheet that is not a string throws HERE.</summary>
    internal static FocusRef Of(JsonElement o, string at) {
      // Sheet and a1 must be strings. Any failure here makes Each drop this ref and record why in
      // the shared list.
      return new FocusRef(ReplyRead.Str(o, "sheet", at), ReplyRead.Str(o, "a1", at), ReplyRead.NullInts(o, "rc", at, 4));
    }
  }

  /// <summary>One tint to paint (`fill`, required). `border` / `dark` are
  /// null when absent.</summary>
  sealed class FocusFace {
    internal FocusFace(string sheet, string a1, int[] rc, int fill, int? border, int? dark) {
      Sheet = sheet;
      A1 = a1;
      Rc = rc;
      Fill = fill;
      Border = border;
      Dark = dark;
    }

    internal string Sheet { get; }
    internal string A1 { get; }
    internal int[] Rc { get; }
    internal int Fill { get; }
    internal int? Border { get; }
    internal int? Dark { get; }

    internal static FocusFace Of(JsonElement o, string at) {
      // Fill must be exactly #RRGGBB and becomes an int, so "#FF8000" gives 16744448. Border and
      // dark stay null when absent, but a present malformed value such as "#F80" throws, and the
      // face is dropped into Unread like any other failure.
      return new FocusFace(ReplyRead.Str(o, "sheet", at), ReplyRead.Str(o, "a1", at), ReplyRead.OptInts(o, "rc", at, 4), WebMessage.Rgb(o, "fill", at), WebMessage.OptRgb(o, "border", at), WebMessage.OptRgb(o, "dark", at));
    }
  }
}
