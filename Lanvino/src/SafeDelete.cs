using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
	/// <summary>
	/// Safe Delete: keeps track of the stash holders whose stashes live in open
	/// workbooks, and makes the stash sheets.
	/// </summary>
	internal static partial class SafeDelete
	{
		#region Keeping the stash away from a save

		private const int MaxProbes = 65536;

		private static bool _resaving;

		private const string SavedWhy = "the workbook was saved";

		private static bool _closeCommand;

		private static bool _exitCommand;

		/// <summary>
		/// Starts tracking a stash holder, once.
		/// </summary>
		internal static void Hold(IStashHolder holder)
		{
			if (!Live.Contains(holder))
			{
				Live.Add(holder);
			}
		}

		/// <summary>
		/// Stops tracking a stash holder.
		/// </summary>
		internal static void Release(IStashHolder holder)
		{
			Live.Remove(holder);
		}

		internal static int DropAll(string why, bool unsavedOnly = false)
		{
			int failed = 0;

			// Iterates over a snapshot because a holder's DropStashes may call Release and change
			// Live mid-loop.
			foreach (IStashHolder h in Live.ToList())
			{
				try
				{
					if (!h.HasStash) { continue; }
					// With unsavedOnly, holders whose workbook is already saved keep their stash
					// and stay tracked.
					if (unsavedOnly && h.Book.Saved) { continue; }
					// A false result counts as a failure just like an exception; the loop still
					// goes on to the other holders.
					if (!h.DropStashes(why)) { failed++; }
				}
				catch (Exception ex)
				{
					failed++;
					Log.Error($"Safe Delete: a stash could not be deleted ({why})", ex);
				}
			}

			// Only a full drop forgets every holder, including the ones that failed; a partial
			// drop keeps them tracked.
			if (!unsavedOnly)
			{
				Live.Clear();
			}

			return failed;
		}

		/// <summary>
		/// Leave the workbook alone and take no responsibility for the stashes in it.
		/// Returns how many of the tracked holders still had a stash.
		/// </summary>
		internal static int ForgetAll()
		{
			int n = 0;
			// A holder that throws while being asked is simply not counted, so one broken holder
			// cannot stop the clear.
			foreach (IStashHolder h in Live) { try { if (h.HasStash) { n++; } } catch { } }
			Live.Clear();
			return n;
		}

		private const int MaxKeptCells = 200000;

		private static int _makingSheet;

		/// <summary>
		/// The only way the add-in creates a stash sheet: it is added to the workbook and
		/// given the first free numbered stash name.
		/// </summary>
		internal static Excel.Worksheet AddStashSheet(Excel.Workbook wb)
		{
			var sheet = (Excel.Worksheet)wb.Worksheets.Add();

			int n = 1;
			// Takes the lowest free number, so a gap left by a removed sheet is reused, e.g. with
			// _1 and _3 present the new sheet gets _2.
			while (SheetNamed(wb, "LanvinoUndo_" + n) != null) { n++; }

			sheet.Name = "LanvinoUndo_" + n;
			return sheet;
		}

		#endregion

		#region The sheets that check lanvino against Excel

		private const int VK_CONTROL = 0x11;
		private const uint WM_CLOSE = 0x0010;

		[DllImport("user32.dll")]
		private static extern short GetKeyState(int vk);

		[DllImport("user32.dll")]
		private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

		#endregion

		#region Closing with the formulas under the pointer

		internal const string SeriesSourceGone = "#series-source-gone (0x800A07E7)";

		#endregion

		#region Hiding stashes from Excel's jump surfaces

		private const int MaxRefersToChars = 2086;

		#endregion
	}
}
