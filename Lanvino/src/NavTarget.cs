using System.Text.Json;

namespace Lanvino {
  /// <summary>A page-supplied navigation target, validated once: `sheet` and
  /// `a1` must be strings; `rc` must be absent, null, or exactly four
  /// integers. `Book` is null for absent where it is optional.</summary>
  sealed class NavTarget {
    internal NavTarget(string sheet, string a1, int[] rc, string book, string path, string bookId) {
      Sheet = sheet; A1 = a1; Rc = rc; Book = book; Path = path; BookId = bookId;
    }

    internal string Sheet { get; }
    internal string A1 { get; }
    internal int[] Rc { get; }
    internal string Book { get; }

    /// <summary>The referenced book's path. Null when absent, never
    /// validated to exist.</summary>
    internal string Path { get; }

    /// <summary>The workbook-entry id, null when absent.</summary>
    internal string BookId { get; }

    /// <summary>(row, col) when a first address is present.</summary>
    internal (int Row, int Col)? First =>
      Rc == null ? ((int Row, int Col)?)null : (Rc[0], Rc[1]);

    internal static Answer<NavTarget> Read(JsonElement m) {
      // `book` is optional for `navigate`, so a target within the open workbook needs no book
      // name.
      return WebMessage.Read("navigate", m, r => Of(r, "", false));
    }

    /// <summary>One destination, read once. `navigate` carries it at top level;
    /// `focus` carries one as a sub-object. `bookRequired` says whether `book`
    /// must be present.</summary>
    internal static NavTarget Of(JsonElement o, string at, bool bookRequired) {
      // `path` may also be an explicit null, while `bookId` may only be absent or a string.
      return new NavTarget(
        ReplyRead.Str(o, "sheet", at), ReplyRead.Str(o, "a1", at), ReplyRead.OptNullInts(o, "rc", at, 4),
        bookRequired ? ReplyRead.Str(o, "book", at) : ReplyRead.OptStr(o, "book", at),
        ReplyRead.OptNullStr(o, "path", at), ReplyRead.OptStr(o, "bookId", at));
    }
  }
}
