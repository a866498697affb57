using LINQPad.ExecutionModel;

namespace LINQPad.RemoteGrid;

/// <summary>
/// A table that a query dumped, served from the query process to the program's results grid (which calls it through
/// a <see cref="Proxy{T}"/>): its records, sorting, searching, export, link clicks and (where the grid allows
/// editing) edits.
/// </summary>
public interface IGridServer
{
	/// <summary>The grid that shows this table (told when an item changes).</summary>
	void SetClient (Proxy<IGridClient> client);
	/// <summary>True when the table's rows can be edited.</summary>
	bool StartEditSession ();
	/// <summary>The grid has gone: the table lets its items go.</summary>
	void RemoveRemote ();
	/// <summary>Sorts the items by a field (descending when sorted by it already).</summary>
	void Sort (int fieldIndex);
	/// <summary>Deletes items; gives an error message, or null.</summary>
	string DeleteRows (int[] itemIndexes);
	int GetItemCount ();
	/// <summary>The values of an item's fields (see <see cref="RecordSerializer"/>).</summary>
	byte[] GetRecord (int itemIndex);
	/// <summary>Writes an item's edited values (see <see cref="RecordSerializer"/>); gives an error message, or null.</summary>
	string SaveChanges (byte[] itemData, int itemIndex, bool isNew);
	string GetText (UIGridSelection selection);
	string GetHtml (UIGridSelection selection);
	/// <summary>Writes the selection as an Excel workbook to filePath (or, with no path, opens it in the spreadsheet program).</summary>
	bool ToSpreadsheet (string filePath, UIGridSelection selection, bool plain);
	bool ToCsv (string filePath, UIGridSelection selection, bool cultureRobust);
	bool ToHtml (string filePath, UIGridSelection selection);
	/// <summary>Stops the exports that are running.</summary>
	void CancelBackgroundTasks ();
	/// <summary>A link cell was clicked: its value is dumped; gives the cell's new text, or null to keep it.</summary>
	string HandleLinkClick (int fieldIndex, int itemIndex);
	/// <summary>The first item whose field's text starts with text, or null.</summary>
	int? Search (int fieldIndex, string text);
}
