using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuaneniaSoftware.Windows.Controls.DataGrid;
using LINQPad.ExecutionModel;
using LINQPad.IO;
using LINQPad.RemoteGrid;
using Microsoft.Win32;

namespace LINQPad.UI.RemoteGrid
{
	internal class GridExporter
	{
		const int XlsxRowLimit = 1000000;

		GridClient gridClient;

		public GridExporter(GridClient gridClient) => this.gridClient = gridClient;

		public void ExportToClipboard(bool includeHeaders = false)
		{
			if (!gridClient.HasGridSelection)
			{
				// With no grid selection, only the current cell's formatted value is copied, and
				// nothing happens when any step is null or the text is empty.
				if (gridClient.CurrentVirtualRow?.RowIndex is {} vr &&
					gridClient.CurrentIColumn?.ColumnIndex is {} ci &&
					gridClient.DataSource.GetValueByRowAndColumn(vr, ci).Value is { } cv &&
					new GridValueConverter(gridClient, true).FormatValue(cv)?.ToString() is { } cs &&
					cs.Length > 0)
				{
					UIProgram.SetClipboardText(cs);
				}
			}
			else
			{
				string text = null, html = null;
				var selection = gridClient.GetGridSelection(false, includeHeaders);

				RunWithUI("Copying...", async cancelToken =>
				{
					// The lambda assigns the outer locals; if the dialog is canceled or fails,
					// text stays null and the clipboard is left untouched.
					text = await gridClient.GridServer.Eval(s => s.GetText(selection)).WithCancellation(cancelToken);

					// HTML is fetched only off Mac; on Windows it is added as a second clipboard
					// format beside plain text.
					html = GlobalConstants.IsMac
						? null
						: await gridClient.GridServer.Eval(s => s.GetHtml(selection)).WithCancellation(cancelToken);

					return true;
				});

				if (text == null)
					return;

				var d = new DataObject();
				d.SetText(text);
				if (html != null) d.SetData(DataFormats.Html, HtmlToClipboardContent(html));

				Clipboard.SetDataObject(d);
			}
		}

		public void ExportToSpreadsheet(bool exportToFile = false, bool includeHeaders = false, bool treatAsDates = false)
		{
			// When exportToFile is false, filePath stays null and the server decides where the
			// spreadsheet goes, so ExportWithUI will not try to show a file afterwards.
			var filePath = exportToFile ? GetExportFileName(GlobalConstants.IsMac ? "XLSX" : "Excel", "xlsx") : null;
			if (exportToFile && filePath == null) return;

			var selection = FilterSelection(GetGridSelection(includeHeaders));

			ExportWithUI(GetExportCaptionExcel(), filePath,
				cancelToken => gridClient.GridServer.Eval(s => s.ToSpreadsheet(filePath, selection, treatAsDates)).WithCancellation(cancelToken));
		}

		public void ExportToCsv(bool cultureRobust = false)
		{
			var selection = FilterSelection(GetGridSelection(true));
			var filePath = GetExportFileName("CSV", "csv");
			if (filePath == null) return;

			ExportWithUI(GetExportCaption(), filePath,
				cancelToken => gridClient.GridServer.Eval(s => s.ToCsv(filePath, selection, cultureRobust)).WithCancellation(cancelToken));
		}

		public void ExportToHtml()
		{
			var selection = FilterSelection(GetGridSelection(true));
			var filePath = GetExportFileName("HTML", "html");
			if (filePath == null) return;

			ExportWithUI(GetExportCaption(), filePath,
				cancelToken => gridClient.GridServer.Eval(s => s.ToHtml(filePath, selection)).WithCancellation(cancelToken));
		}

		string GetExportCaption() => "Exporting " + gridClient.Grid.Items.Count + " rows...";

		/// <summary>
		/// For example, 1,200,000 rows gives a caption naming the 1000000-row limit instead of the
		/// real count.
		/// </summary>
		string GetExportCaptionExcel() => gridClient.Grid.Items.Count > XlsxRowLimit ? $"Exporting {XlsxRowLimit} rows... ({XlsxRowLimit} is the limit for the .xlsx format)" : GetExportCaption();

		string GetExportFileName(string name, string extension)
		{
			var dialog = new SaveFileDialog
			{
				Title = "Export Results",
				DefaultExt = extension,
				Filter = $"{name} files (*.{extension})|*.{extension}"
			};

			// A canceled dialog or a blank file name gives null, which every caller treats as an
			// abort.
			return dialog.ShowDialog(MainForm.Instance) == true && !string.IsNullOrWhiteSpace(dialog.FileName) ? dialog.FileName : null;
		}

		public void ExportWithUI(string caption, string filePath, Func<CancellationToken, Task<bool>> exporter)
		{
			if (!RunWithUI(caption, exporter))
				return;

			if (filePath != null && File.Exists(filePath))
				FileUtil.OpenExplorerWithSelectedFile(filePath);
		}
		
		/// <summary>
		/// The task starts before the dialog opens; the result comes back only when the dialog
		/// returns true and the task has completed, otherwise default (false for exports).
		/// </summary>
		TResult RunWithUI<TResult>(string caption, Func<CancellationToken, Task<TResult>> exporter)
		{
			var cts = new CancellationTokenSource();
			// Canceling the token, for example from the dialog, also tells the grid server to stop
			// its background work.
			cts.Token.Register(CancelBackgroundTasks);

			Task<TResult> task = exporter(cts.Token);

			var edit = new WorkerWindow(task, caption, true, null, cts, null)
			{
				Owner = MainForm.Instance
			};

			if (edit.ShowDialog(true) != true) 
				return default;

			return task.IsCompleted ? task.GetResult() : default;
		}

		UIGridSelection GetGridSelection(bool includeHeaders)
		{
			// When nothing is selected, true is passed as the first argument and the result is
			// filtered here; the public methods filter again, which gives the same column list.
			var selection = gridClient.GetGridSelection(!gridClient.HasGridSelection, includeHeaders);

			if (!gridClient.HasGridSelection)
				selection = FilterSelection(selection);

			return selection;
		}

		UIGridSelection FilterSelection(UIGridSelection selection)
		{
			selection = selection with
			{
				RealColumnIndexes = selection.RealColumnIndexes.Where(i => gridClient.Metadata.Fields[i] is { } df && df.Kind != DataFieldKind.RadAutoGeneratedColumn).ToArray()
			};

			return selection;
		}
		
		static string HtmlToClipboardContent(string html)
		{
			if (GlobalConstants.IsMac)
				return html;

			// Builds the Windows CF_HTML clipboard format: a header of byte offsets, then the HTML
			// wrapped in fragment markers.
			using var cf = new MemoryStream();
			using var bw = new BinaryWriter(cf, Encoding.UTF8);

			bw.Write(Encoding.UTF8.GetBytes("Version:0.9\r\nStartHTML:"));
			int startHtml = (int)cf.Length;
			// Each offset first gets an eight-character placeholder; the real values are written
			// back later with D8 formatting, which is the same width, so no byte after them moves.
			string zeroes = "00000000";
			bw.Write(Encoding.UTF8.GetBytes(zeroes));

			bw.Write(Encoding.UTF8.GetBytes("\r\nEndHTML:"));
			int endHtml = (int)cf.Length;
			bw.Write(Encoding.UTF8.GetBytes(zeroes));

			bw.Write(Encoding.UTF8.GetBytes("\r\nStartFragment:"));
			int startFragment = (int)cf.Length;
			bw.Write(Encoding.UTF8.GetBytes(zeroes));

			bw.Write(Encoding.UTF8.GetBytes("\r\nEndFragment:"));
			int endFragment = (int)cf.Length;
			bw.Write(Encoding.UTF8.GetBytes(zeroes));

			bw.Write(Encoding.UTF8.GetBytes("\r\n"));
			// StartHTML/EndHTML span the whole html wrapper, while StartFragment/EndFragment span
			// only the grid HTML between the comment markers.
			int fragStart = (int)cf.Length;
			string frag1 = "<html><body><!--StartFragment-->";
			bw.Write(Encoding.UTF8.GetBytes(frag1));

			int contentStart = (int)cf.Length;
			bw.Write(Encoding.UTF8.GetBytes(html));
			int contentEnd = (int)cf.Length;

			string frag2 =
				"<!--EndFragment--></body></html>";

			bw.Write(Encoding.UTF8.GetBytes(frag2));
			int fragEnd = (int)cf.Length;

			cf.Seek(startHtml, SeekOrigin.Begin);
			bw.Write(Encoding.UTF8.GetBytes(fragStart.ToString("D8")));

			cf.Seek(endHtml, SeekOrigin.Begin);
			bw.Write(Encoding.UTF8.GetBytes(fragEnd.ToString("D8")));

			cf.Seek(startFragment, SeekOrigin.Begin);
			bw.Write(Encoding.UTF8.GetBytes(contentStart.ToString("D8")));

			cf.Seek(endFragment, SeekOrigin.Begin);
			bw.Write(Encoding.UTF8.GetBytes(contentEnd.ToString("D8")));

			// The stream is read back from the start so the returned string holds the patched
			// header.
			cf.Seek(0, SeekOrigin.Begin);
			byte[] bytes = new byte[cf.Length];
			cf.Read(bytes, 0, (int)cf.Length);
			return Encoding.UTF8.GetString(bytes);
		}

		
		void CancelBackgroundTasks()
		{
			gridClient.GridServer.Run(s => s.CancelBackgroundTasks());
		}
	}
}
