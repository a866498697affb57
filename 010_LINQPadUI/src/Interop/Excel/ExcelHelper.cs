namespace LINQPad.Interop.Excel;

/// <summary>The spreadsheet program that exported grids open in.</summary>
static class ExcelHelper
{
	/// <summary>Its name in menu items ("Open in Excel").</summary>
	public static string SpreadSheetApplicationName => GlobalConstants.IsMac ? "Spreadsheet" : "Excel";
}
