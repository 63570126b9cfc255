using System.Drawing;

namespace Lanvino
{
    /// <summary>A cell a label can open a peek on: another book's or sheet's, in the colour its line carries.</summary>
    internal sealed class PeekRef
    {
        internal readonly string Book, Sheet;
        internal readonly int Row, Col;
        internal Color Colour;
        internal PeekRef(string book, string sheet, int row, int col) { Book = book; Sheet = sheet; Row = row; Col = col; }
        internal string Describe() => (Book == null ? "" : "[" + Book + "]") + Sheet + "!" + CellGeometry.A1(Row, Col, Row, Col);
    }
}
