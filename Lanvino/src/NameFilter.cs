using System;

namespace Lanvino
{
    /// <summary>The Name Manager's filters, as the bits its filter menu sends; one of each pair at a time.</summary>
    [Flags]
    internal enum NameFilter
    {
        None = 0,
        ScopedToSheet = 1,
        ScopedToBook = 2,
        WithErrors = 4,
        WithoutErrors = 8,
        DefinedNames = 16,
        TableNames = 32,
    }

    /// <summary>The Name Manager's sortable columns, in the page's order.</summary>
    internal enum NameColumn { Name, Value, RefersTo, Scope, Comment }
}
