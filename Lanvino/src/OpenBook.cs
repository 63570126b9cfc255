using System.Text.Json;

namespace Lanvino {
  // `openBook` is the page asking us to raise a workbook OTHER than the one it
  // is open over. The target is read in full, and its book is required.
  sealed class OpenBook {
    internal NavTarget Target { get; }
    internal string Book => Target.Book;

    internal OpenBook(NavTarget target) {
      Target = target;
    }

    internal static Answer<OpenBook> Read(JsonElement m) {
      // Passing true makes `book` required here, unlike `navigate`, where it may be absent.
      return WebMessage.Read("openBook", m, r => new OpenBook(NavTarget.Of(r, "", true)));
    }

  }
}
