using System;

namespace Lanvino
{
    /// <summary>
    /// The retained findings, judged against the book that produced them.
    /// This watches the host for changes that do not announce themselves,
    /// and only ever frees the list.
    /// </summary>
    internal sealed class FindingsLifetime
    {
        private string _book;
        private string _version;
        private bool _observed;

        /// <summary>The list is being produced just now: the changes the
        /// acquisition makes do not free it.</summary>
        internal bool Acquiring { get; set; }

        /// <summary>The open file, by the name the workbook itself reports.</summary>
        internal Func<string> LiveName;

        /// <summary>Raised once when the list is freed.</summary>
        internal event Action Changed;

        /// <summary>A book became the source: names it and forgets any version
        /// until one is observed.</summary>
        internal void Open(string book)
        {
            _book = book;
            _version = null;
            _observed = true;
        }

        /// <summary>No book stands for the list any more: the pair is dropped
        /// without reading a version, and the next open takes it from scratch.</summary>
        internal void Leave()
        {
            _book = null;
            _version = null;
            _observed = false;
        }

        /// <summary>The list was read from this version of its book: later
        /// answers are compared against it.</summary>
        internal void Observe(string version)
        {
            _version = version;
            _observed = true;
        }

        /// <summary>A workbook with this name changed: when it is the open
        /// file, the list is freed.</summary>
        internal void WorkbookChanged(string name)
        {
            // The changed name is compared with the live name, not with _book, so a rename of the
            // source still frees the list.
            if (_book != null && string.Equals(name, LiveName?.Invoke(), StringComparison.OrdinalIgnoreCase))
                Invalidate();
        }

        /// <summary>An answer was accepted, with the version it came at: a
        /// version other than the observed one frees the list.</summary>
        internal void Accepted(string book, string name, string version)
        {
            // Nothing is freed before a version is observed, nor while the list is being produced.
            if (!Acquiring && book == _book && _version != null && version != _version)
                Invalidate();
        }

        /// <summary>A workbook was closed: the answer has no book left to act on.</summary>
        internal void Closed(string book)
        {
            // Book names are compared here exactly and case matters, unlike in WorkbookChanged.
            if (book == _book) Invalidate();
        }

        /// <summary>
        /// Changed fires at most once per Open or Observe; Leave also silences it until the next
        /// one.
        /// </summary>
        private void Invalidate()
        {
            // One report per list: after the first, there is nothing left to free.
            if (!_observed) return;
            _observed = false;
            Changed?.Invoke();
        }
    }
}
