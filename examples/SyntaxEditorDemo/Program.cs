using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor;

namespace SyntaxEditorDemo {

	/// <summary>
	/// Hosts the syntax-editor control: opens a file (default: Samples/Example.cs) with the language of its extension.
	/// <c>SyntaxEditorDemo.exe [file] [--run-jobs]</c>: with --run-jobs the editor's jobs are run on the sample (whatever file
	/// is given) through its keyboard commands and public members, each printed with its result; the window then stays open
	/// for a few seconds.
	/// </summary>
	static class Program {

		[STAThread]
		static int Main(string[] args) {
			Application.EnableVisualStyles();
			string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples", "Example.cs");
			string path = sample;
			bool runJobs = false;
			foreach (string arg in args) {
				if (arg == "--run-jobs")
					runJobs = true;
				else
					path = arg;
			}
			// The jobs look for the sample's text, so they run on the sample whatever file is given
			DemoForm form = new DemoForm(runJobs ? sample : path);
			if (runJobs)
				form.Shown += delegate { form.BeginInvoke(new MethodInvoker(delegate { new JobRunner(form).Run(); })); };
			Application.Run(form);
			return form.ExitCode;
		}

	}

	/// <summary>
	/// An editor whose key handling can be driven as the keyboard drives it (key down, then key press for characters).
	/// </summary>
	class DemoEditor : SyntaxEditor {

		public void Press(Keys keyData) {
			KeyEventArgs e = new KeyEventArgs(keyData);
			this.OnKeyDown(e);
			if ((!e.Handled) && ((keyData & (Keys.Control | Keys.Alt)) == 0) && (keyData == Keys.Return))
				this.OnKeyPress(new KeyPressEventArgs('\r'));
		}

		public void Type(string text) {
			foreach (char ch in text)
				this.OnKeyPress(new KeyPressEventArgs(ch));
		}

	}

	class DemoForm : Form {

		internal readonly DemoEditor Editor = new DemoEditor();
		internal readonly Label Status = new Label();
		internal int ExitCode;

		public DemoForm(string path) {
			this.Text = "Syntax editor - " + Path.GetFileName(path);
			this.ClientSize = new Size(800, 560);
			this.Editor.Dock = DockStyle.Fill;
			this.Editor.Font = new Font(FontFamily.GenericMonospace, 10f);
			this.Status.Dock = DockStyle.Bottom;
			this.Status.Height = 20;
			this.Controls.Add(this.Editor);
			this.Controls.Add(this.Status);
			this.Editor.Document.Language = DynamicLanguageLoader.GetDynamicLanguage(GetLanguageName(path), 1f);
			this.Editor.Document.LoadFile(path);
			this.Editor.SelectionChanged += delegate { this.UpdateStatus(); };
			this.UpdateStatus();
		}

		private void UpdateStatus() {
			DocumentPosition position = this.Editor.Caret.DocumentPosition;
			this.Status.Text = String.Format("Ln {0}, Col {1}   {2}   {3} lines", position.Line + 1, position.Character + 1, this.Editor.Document.Language.Key, this.Editor.Document.Lines.Count);
		}

		internal static string GetLanguageName(string path) {
			switch (Path.GetExtension(path).ToLowerInvariant()) {
				case ".vb": return "VBDotNet";
				case ".sql": return "SQL";
				case ".xml": return "XML";
				case ".json": return "JSON";
				default: return "CSharp";
			}
		}

	}

}
