/*
 * Immutable snapshot of a window handle, two edit-state flags and an integer generation, all set
 * once by the constructor.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino {
  internal readonly struct EditPoll {
    internal readonly IntPtr Focus;
    internal readonly bool ClassEdit;
    internal readonly bool Editing;
    internal readonly int Gen;
    internal EditPoll(IntPtr focus, bool classEdit, bool editing, int gen) {
      Focus = focus; ClassEdit = classEdit; Editing = editing; Gen = gen;
    }
  }
}
