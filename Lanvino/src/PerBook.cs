using System;
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>
    /// One value per workbook, keyed by the book's id and forgotten when that
    /// workbook closes.
    /// </summary>
    internal sealed class PerBook<T>
    {
        private readonly Dictionary<string, T> _byBook = new Dictionary<string, T>(StringComparer.Ordinal);

        /// <param name="owner">The feature's own name, for the directory's
        /// listing.</param>
        internal PerBook(string owner)
        {
            // Registers with Books so a closing book removes only its own entry, and an unmatched
            // close clears every entry.
            Books.HoldById(owner, _byBook.Clear, id => _byBook.Remove(id));
        }

        internal T this[string bookId]
        {
            // Throws KeyNotFoundException for a book with no value; use TryGetValue where absence
            // is expected.
            get { return _byBook[bookId]; }
            set { _byBook[bookId] = value; }
        }

        internal bool TryGetValue(string bookId, out T value)
        {
            return _byBook.TryGetValue(bookId, out value);
        }

        internal bool ContainsKey(string bookId)
        {
            return _byBook.ContainsKey(bookId);
        }

        internal bool Remove(string bookId)
        {
            return _byBook.Remove(bookId);
        }

        internal void Clear()
        {
            _byBook.Clear();
        }

        internal int Count
        {
            get { return _byBook.Count; }
        }
    }
}
