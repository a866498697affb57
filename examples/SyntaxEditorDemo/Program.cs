using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor;

namespace SyntaxEditorDemo {

	/// <summary>
	/// Hosts the syntax-editor control: opens a file (default: Samples/Example.cs) with the language of its extension.
	/// </summary>
	static class Program {

		[STAThread]
		static void Main(string[] args) {
			Application.EnableVisualStyles();
			string path = (args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples", "Example.cs"));
			Application.Run(new DemoForm(path));
		}

	}

	class DemoForm : Form {

		private readonly SyntaxEditor editor = new SyntaxEditor();

		public DemoForm(string path) {
			this.Text = "Syntax editor - " + Path.GetFileName(path);
			this.ClientSize = new Size(800, 560);
			this.editor.Dock = DockStyle.Fill;
			this.editor.Font = new Font(FontFamily.GenericMonospace, 10f);
			this.Controls.Add(this.editor);
			this.editor.Document.Language = DynamicLanguageLoader.GetDynamicLanguage(GetLanguageName(path), 1f);
			this.editor.Document.LoadFile(path);
		}

		internal static string GetLanguageName(string path) {
			switch (Path.GetExtension(path).ToLowerInvariant()) {
				case ".cs": return "CSharp";
				case ".vb": return "VBDotNet";
				case ".sql": return "SQL";
				case ".xml": return "XML";
				case ".json": return "JSON";
				default: return "CSharp";
			}
		}

	}

}
