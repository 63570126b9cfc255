using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Lanvino;

internal static class RichText
{
	/// <summary>Finds the cells of one sheet's used range whose XML carries character formatting. Throws where the XML cannot be read or a cell cannot be placed.</summary>
	internal static HashSet<(int R, int C)> Cells(string xml, int row0, int col0, MergeOutside outside)
	{
		// The XML is read with no resolver and DTDs prohibited, so nothing outside the given
		// string is ever fetched or expanded.
		var doc = new XmlDocument { XmlResolver = null };
		using (var sr = new StringReader(xml))
		using (var xr = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
			doc.Load(xr);

		var ns = new XmlNamespaceManager(doc.NameTable);
		ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
		const string SS = "urn:schemas-microsoft-com:office:spreadsheet";
		var rows = doc.SelectNodes("//ss:Table/ss:Row", ns)
			?? throw new InvalidOperationException("Character formatting could not be read");
		// A document with no Table at all fails here too, instead of passing as one with no
		// formatted cells.
		if (doc.SelectSingleNode("//ss:Table", ns) == null)
			throw new InvalidOperationException("Character formatting could not be read");

		var found = new HashSet<(int, int)>();
		var cursor = new XmlssCursor(outside);
		foreach (XmlElement row in rows)
		{
			// The cursor places each row from its Index and Span, since XML Spreadsheet leaves
			// skipped rows out.
			if (!cursor.Row(row.GetAttribute("Index", SS), row.GetAttribute("Span", SS)))
				throw new InvalidOperationException("Character formatting could not be read (a row's place)");
			foreach (XmlElement cell in row.SelectNodes("ss:Cell", ns)!)
			{
				// Cells are placed through Index and any merges, and a merge reaching outside the
				// band is handled by the given MergeOutside choice.
				if (!cursor.Cell(cell.GetAttribute("Index", SS), cell.GetAttribute("MergeAcross", SS), cell.GetAttribute("MergeDown", SS), out var place))
					throw new InvalidOperationException("Character formatting could not be read (a cell's place)");
				var data = cell.SelectSingleNode("ss:Data", ns) as XmlElement;
				// A cell whose data holds character markup is one this engine will not guess at.
				if (data != null && data.ChildNodes.Cast<XmlNode>().Any(n => n is XmlElement))
				{
					// Column 0 means the cell sits beside a merge at the band's edge and has no
					// column of its own, so the whole read is refused.
					if (place.Col == 0)
						throw new InvalidOperationException("Character formatting could not be placed beside a merge at the band's edge");
					// Place and cursor are 1-based and row0, col0 are the range's origin: row 1,
					// column 1 of a range at (5, 3) maps to (5, 3).
					found.Add((row0 + cursor.First - 1, col0 + place.Col - 1));
				}
			}
		}
		return found;
	}
}
