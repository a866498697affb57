using System.IO.Compression;
using System.Xml.Linq;
using LINQPad.ObjectGraph;
using Xunit;

namespace LINQPad.Runtime.Tests;

public class GridExportTests
{
	// The explorer grid's "Export to Excel file" builds a TabularDataSource of its simple columns and saves a worksheet.
	[Fact]
	public void Worksheet_saves_headers_typed_values_and_the_content_of_display_wrappers()
	{
		var rows = new[]
		{
			new object[] { "Alice", 42, new DateTime (2024, 1, 2, 3, 4, 5), true },
			new object[] { new Highlight ("Bob <&>"), 3.5m, null, new DumpContainer (false) },
		}.Select (r => r.Select (TabularDataSource.StripMeta).ToArray ());

		var sheet = Spreadsheet.Worksheet.FromData (new TabularDataSource (["Name", "Age", "Born", "Active"], rows), treatFirstRowAsHeaders: true);
		var path = Path.Combine (Path.GetTempPath (), "grid_export_" + Guid.NewGuid ().ToString ("N") + ".xlsx");
		try
		{
			sheet.Save (path);

			using var zip = ZipFile.OpenRead (path);
			Assert.NotNull (zip.GetEntry ("[Content_Types].xml"));
			XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			var xml = XDocument.Load (zip.GetEntry ("xl/worksheets/sheet1.xml").Open ());
			var cells = xml.Descendants (ns + "c").ToDictionary (c => (string)c.Attribute ("r"));

			Assert.Equal ("Name", cells["A1"].Value);
			Assert.Equal ("1", (string)cells["A1"].Attribute ("s"));       // headers in bold
			Assert.Equal ("42", cells["B2"].Element (ns + "v").Value);      // numbers stay numbers
			Assert.Null (cells["B2"].Attribute ("t"));
			Assert.Equal (new DateTime (2024, 1, 2, 3, 4, 5).ToOADate (), double.Parse (cells["C2"].Value, System.Globalization.CultureInfo.InvariantCulture));
			Assert.Equal ("b", (string)cells["D2"].Attribute ("t"));
			Assert.Equal ("Bob <&>", cells["A3"].Value);                    // the highlight's content, escaped and read back
			Assert.Equal ("3.5", cells["B3"].Value);
			Assert.False (cells.ContainsKey ("C3"));                         // null leaves the cell empty
			Assert.Equal ("0", cells["D3"].Value);                           // the container's content
		}
		finally
		{
			File.Delete (path);
		}
	}
}
