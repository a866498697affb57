using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace LINQPad;

/// <summary>Spreadsheets made from query results, saved as Excel workbooks (.xlsx) or opened in the spreadsheet program.</summary>
static class Spreadsheet
{
	/// <summary>
	/// One sheet of cells. Numbers, booleans and dates are written as such (dates with a date format); other
	/// values as their text.
	/// </summary>
	public class Worksheet
	{
		public string Name { get; }
		public IReadOnlyList<object[]> Rows { get; }
		public bool HasHeaderRow { get; }

		Worksheet (string name, IReadOnlyList<object[]> rows, bool hasHeaderRow)
		{
			Name = name;
			Rows = rows;
			HasHeaderRow = hasHeaderRow;
		}

		/// <summary>
		/// A sheet of the data's rows; with treatFirstRowAsHeaders the headers come first, in bold. The sheet is
		/// named sheetName, or "Sheet1".
		/// </summary>
		public static Worksheet FromData (TabularDataSource data, string sheetName = null, bool treatFirstRowAsHeaders = true)
		{
			var rows = new List<object[]> ();
			bool headers = treatFirstRowAsHeaders && data.Headers != null;
			if (headers) rows.Add (data.Headers.Cast<object> ().ToArray ());
			rows.AddRange (data.Rows.Select (r => r.Select (TabularDataSource.StripMeta).ToArray ()));
			return new Worksheet (string.IsNullOrWhiteSpace (sheetName) ? "Sheet1" : sheetName, rows, headers);
		}

		/// <summary>Writes the sheet as an Excel workbook (Office Open XML) to path.</summary>
		public void Save (string path)
		{
			using var file = File.Create (path);
			using var zip = new ZipArchive (file, ZipArchiveMode.Create);

			void Add (string name, string xml)
			{
				using var writer = new StreamWriter (zip.CreateEntry (name, CompressionLevel.Optimal).Open (), new UTF8Encoding (false));
				writer.Write (xml);
			}

			const string header = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
			Add ("[Content_Types].xml", header +
				"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
				"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
				"<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
				"<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
				"<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
				"<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
				"</Types>");
			Add ("_rels/.rels", header +
				"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
				"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
				"</Relationships>");
			Add ("xl/workbook.xml", header +
				"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
				"<sheets><sheet name=\"" + Escape (Name.Length > 31 ? Name.Substring (0, 31) : Name) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
			Add ("xl/_rels/workbook.xml.rels", header +
				"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
				"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
				"<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
				"</Relationships>");
			// Cell styles: 0 = plain, 1 = bold (headers), 2 = date and time.
			Add ("xl/styles.xml", header +
				"<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
				"<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd hh:mm:ss\"/></numFmts>" +
				"<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
				"<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
				"<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
				"<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
				"<cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
				"<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
				"<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/></cellXfs>" +
				"<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
				"</styleSheet>");

			var sheet = new StringBuilder (header);
			sheet.Append ("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
			for (int r = 0; r < Rows.Count; r++)
			{
				sheet.Append ("<row r=\"").Append (r + 1).Append ("\">");
				var row = Rows[r];
				for (int c = 0; c < row.Length; c++)
					AppendCell (sheet, CellName (c, r), row[c], HasHeaderRow && r == 0);
				sheet.Append ("</row>");
			}
			sheet.Append ("</sheetData></worksheet>");
			Add ("xl/worksheets/sheet1.xml", sheet.ToString ());
		}

		/// <summary>Saves the sheet to a new file in the temp folder and opens it with the program that the shell has for .xlsx files.</summary>
		public void Open ()
		{
			var folder = Path.Combine (Settings.TempFolder, "Spreadsheets");
			Directory.CreateDirectory (folder);
			var path = Path.Combine (folder, "results_" + IO.TempFileRef.GetRandomName (8) + ".xlsx");
			Save (path);
			Process.Start (new ProcessStartInfo (path) { UseShellExecute = true });
		}

		static void AppendCell (StringBuilder sb, string cellName, object value, bool bold)
		{
			if (value == null || value == DBNull.Value) return;
			string style = bold ? " s=\"1\"" : "";
			switch (value)
			{
				case bool b:
					sb.Append ("<c r=\"").Append (cellName).Append ("\" t=\"b\"").Append (style).Append ("><v>").Append (b ? 1 : 0).Append ("</v></c>");
					return;
				case DateTime dt:
					AppendNumber (sb, cellName, dt.ToOADate (), bold ? style : " s=\"2\"");
					return;
				case DateTimeOffset dto:
					AppendNumber (sb, cellName, dto.DateTime.ToOADate (), bold ? style : " s=\"2\"");
					return;
				case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
					var d = Convert.ToDouble (value, CultureInfo.InvariantCulture);
					if (!double.IsNaN (d) && !double.IsInfinity (d))
					{
						AppendNumber (sb, cellName, d, style);
						return;
					}
					break;
			}
			sb.Append ("<c r=\"").Append (cellName).Append ("\" t=\"inlineStr\"").Append (style).Append ("><is><t xml:space=\"preserve\">")
				.Append (Escape (value.ToString ())).Append ("</t></is></c>");
		}

		static void AppendNumber (StringBuilder sb, string cellName, double value, string style) =>
			sb.Append ("<c r=\"").Append (cellName).Append ('"').Append (style).Append ("><v>")
				.Append (value.ToString ("R", CultureInfo.InvariantCulture)).Append ("</v></c>");

		/// <summary>A1-style name of a cell: column 0, row 0 is A1; column 26 is AA.</summary>
		static string CellName (int col, int row)
		{
			var letters = "";
			for (int c = col + 1; c > 0; c = (c - 1) / 26)
				letters = (char)('A' + (c - 1) % 26) + letters;
			return letters + (row + 1);
		}

		/// <summary>XML-escapes text and drops the control characters that XML 1.0 can't hold.</summary>
		static string Escape (string s) =>
			SecurityElement.Escape (new string (s.Where (ch => ch >= ' ' || ch == '\t' || ch == '\n' || ch == '\r').ToArray ()));
	}
}
