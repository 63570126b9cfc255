using System.Text.Json;

namespace Lanvino {
  /// <summary>A page's click asking to step into a reference. `sheet` and
  /// `a1` are required; `book` is optional here.</summary>
  sealed class DrillIn {
    internal DrillIn(string sheet, string a1, string book) {
      Sheet = sheet; A1 = a1; Book = book;
    }

    internal string Sheet { get; }
    internal string A1 { get; }
    internal string Book { get; }

    internal static Answer<DrillIn> Read(JsonElement m) {
      // With `book` absent, Book is null rather than empty.
      return WebMessage.Read("drillIn", m, r =>
        new DrillIn(ReplyRead.Str(r, "sheet"), ReplyRead.Str(r, "a1"), ReplyRead.OptStr(r, "book")));
    }
  }
}
