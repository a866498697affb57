using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor;

namespace QuaneniaSoftware.Products.SyntaxEditor {

	/// <summary>
	/// The Go To Line dialog box: asks for a line number and moves the caret of the editor to it.
	/// </summary>
	internal class GoToLineForm : Form {

		private QuaneniaSoftware.SyntaxEditor.SyntaxEditor syntaxEditor;
		private Label label;
		private NumericUpDown lineNumber;
		private Button okButton;
		private Button cancelButton;

		internal GoToLineForm(QuaneniaSoftware.SyntaxEditor.SyntaxEditor syntaxEditor) {
			this.syntaxEditor = syntaxEditor;
			int lineCount = syntaxEditor.Document.Lines.Count;

			this.Text = "Go To Line";
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ClientSize = new Size(260, 90);

			this.label = new Label() { Text = String.Format("Line number (1 - {0}):", lineCount), Location = new Point(10, 10), AutoSize = true };
			this.lineNumber = new NumericUpDown() { Minimum = 1, Maximum = Math.Max(1, lineCount), Location = new Point(10, 30), Width = 240 };
			this.lineNumber.Value = Math.Max(1, Math.Min(lineCount, syntaxEditor.Caret.DocumentPosition.Line + 1));
			this.okButton = new Button() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(94, 60), Width = 75 };
			this.cancelButton = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(175, 60), Width = 75 };
			this.okButton.Click += new EventHandler(this.okButton_Click);
			this.Controls.AddRange(new Control[] { this.label, this.lineNumber, this.okButton, this.cancelButton });
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
		}

		/// <summary>
		/// Gets or sets the one-based line number shown in the dialog box.
		/// </summary>
		internal int LineNumber {
			get { return (int)this.lineNumber.Value; }
			set { this.lineNumber.Value = Math.Max(this.lineNumber.Minimum, Math.Min(this.lineNumber.Maximum, value)); }
		}

		private void okButton_Click(object sender, EventArgs e) {
			int offset = this.syntaxEditor.Document.Lines[this.LineNumber - 1].StartOffset;
			this.syntaxEditor.SelectedView.Selection.SelectRange(offset, 0);
			this.syntaxEditor.SelectedView.ScrollToCaret();
		}

	}

}
