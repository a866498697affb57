using System;
using System.IO;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor;

namespace SyntaxEditorDemo {

	/// <summary>
	/// Runs the editor's jobs on the loaded sample through its keyboard commands and public members and prints each result.
	/// </summary>
	class JobRunner {

		private readonly DemoForm form;
		private readonly DemoEditor editor;
		private int failures;

		public JobRunner(DemoForm form) {
			this.form = form;
			this.editor = form.Editor;
		}

		private EditorView View {
			get { return this.editor.SelectedView; }
		}

		private string Text {
			get { return this.editor.Document.GetText(LineTerminator.Newline); }
		}

		private string Line(int index) {
			return this.editor.Document.Lines[index].Text;
		}

		private void Check(string job, bool ok, string detail) {
			Console.WriteLine("{0} {1}: {2}", (ok ? "ok    " : "FAILED"), job, detail);
			Console.Out.Flush();
			if (!ok)
				this.failures++;
		}

		private void Step(string job, Action action) {
			try {
				action();
			}
			catch (Exception ex) {
				this.Check(job, false, ex.GetType().Name + ": " + ex.Message);
			}
		}

		private string StyleAt(string fragment) {
			IToken token = this.editor.Document.Tokens.GetTokenAtOffset(this.Text.IndexOf(fragment));
			return token.Key + "/" + token.HighlightingStyle.Key;
		}

		public void Run() {
			string samples = Path.GetDirectoryName(this.editor.Document.Filename);
			this.editor.Focus();

			this.Step("1 colouring (C#)", delegate {
				this.Check("1 colouring (C#)", this.StyleAt("public") == "ReservedWordToken/ReservedWordStyle" && this.StyleAt("unknown").EndsWith("StringDefaultStyle") && this.StyleAt("Line comment").EndsWith("CommentDefaultStyle"),
					"public=" + this.StyleAt("public") + ", \"unknown\"=" + this.StyleAt("unknown") + ", // comment=" + this.StyleAt("Line comment"));
			});
			this.Step("1 colouring (SQL)", delegate {
				Document sql = new Document();
				sql.Language = DynamicLanguageLoader.GetDynamicLanguage("SQL", 1f);
				sql.LoadFile(Path.Combine(samples, "Query.sql"));
				string text = sql.GetText(LineTerminator.Newline);
				string select = sql.Tokens.GetTokenAtOffset(text.IndexOf("SELECT")).HighlightingStyle.Key;
				string literal = sql.Tokens.GetTokenAtOffset(text.IndexOf("A%")).HighlightingStyle.Key;
				string count = sql.Tokens.GetTokenAtOffset(text.IndexOf("COUNT")).HighlightingStyle.Key;
				this.Check("1 colouring (SQL)", select == "ReservedWordStyle" && literal == "StringDefaultStyle" && count == "FunctionStyle", "SELECT=" + select + ", 'A%'=" + literal + ", COUNT=" + count);
			});

			// 2. Typing and keyboard commands
			this.Step("2 type", delegate {
				this.editor.Press(Keys.Control | Keys.End);
				this.editor.Press(Keys.Return);
				this.editor.Type("int typed = 1;");
				int last = this.editor.Document.Lines.Count - 1;
				this.Check("2 type", this.Line(last).Trim() == "int typed = 1;", "last line '" + this.Line(last) + "'");
			});
			this.Step("2 stream select + delete", delegate {
				this.editor.Press(Keys.Shift | Keys.Home);
				string selected = this.View.SelectedText;
				this.editor.Press(Keys.Delete);
				int last = this.editor.Document.Lines.Count - 1;
				this.Check("2 stream select + delete", selected.Trim() == "int typed = 1;" && this.Line(last).Trim().Length == 0, "selected '" + selected + "', line now '" + this.Line(last) + "'");
				this.editor.Press(Keys.Back);
			});
			this.Step("2 block select", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				this.editor.Press(Keys.Alt | Keys.Shift | Keys.Down);
				for (int i = 0; i < 5; i++)
					this.editor.Press(Keys.Alt | Keys.Shift | Keys.Right);
				string selected = this.View.SelectedText.Replace("\r\n", "|").Replace("\n", "|");
				this.Check("2 block select", this.View.Selection.Mode == SelectionModes.Block && selected == "using|using", "mode " + this.View.Selection.Mode + ", text '" + selected + "'");
			});
			this.Step("2 indent / 3 grouped undo", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				this.editor.Press(Keys.Shift | Keys.Down);
				this.editor.Press(Keys.Shift | Keys.Down);
				this.editor.Press(Keys.Tab);
				bool indented = this.Line(0).StartsWith("\t") || this.Line(0).StartsWith(" ");
				bool second = this.Line(1).StartsWith("\t") || this.Line(1).StartsWith(" ");
				this.Check("2 indent", indented && second, "lines '" + this.Line(0) + "', '" + this.Line(1) + "'");
				this.editor.Press(Keys.Shift | Keys.Tab);
				this.Check("2 outdent", this.Line(0) == "using System;" && this.Line(1) == "using System.Collections.Generic;", "lines '" + this.Line(0) + "', '" + this.Line(1) + "'");
				this.editor.Press(Keys.Control | Keys.Z);
				bool undoneOutdent = this.Line(0) != "using System;" && this.Line(1) != "using System.Collections.Generic;";
				this.editor.Press(Keys.Control | Keys.Z);
				this.Check("3 undo (two lines in one step)", undoneOutdent && this.Line(0) == "using System;" && this.Line(1) == "using System.Collections.Generic;", "after 1st undo both indented: " + undoneOutdent + ", after 2nd: '" + this.Line(0) + "'");
				this.editor.Press(Keys.Control | Keys.Y);
				this.Check("3 redo", this.Line(0) != "using System;" && this.Line(1) != "using System.Collections.Generic;", "line 1 '" + this.Line(0) + "'");
				this.editor.Press(Keys.Control | Keys.Z);
			});
			this.Step("2 comment / uncomment", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				this.editor.Press(Keys.Shift | Keys.Down);
				this.View.CommentLines();
				string commented = this.Line(0);
				this.View.UncommentLines();
				this.Check("2 comment / uncomment", commented.StartsWith("//") && this.Line(0) == "using System;", "commented '" + commented + "', uncommented '" + this.Line(0) + "'");
			});
			this.Step("2 change case", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				this.editor.Press(Keys.Control | Keys.Shift | Keys.Right);
				this.editor.Press(Keys.Control | Keys.Shift | Keys.U);
				string upper = this.Line(0);
				this.editor.Press(Keys.Control | Keys.U);
				string lower = this.Line(0);
				this.View.ToggleCharacterCasing();
				string toggled = this.Line(0);
				this.View.ToggleCharacterCasing();
				this.Check("2 change case", upper.StartsWith("USING") && lower.StartsWith("using") && toggled.StartsWith("USING"), "'" + upper + "', '" + lower + "', toggled '" + toggled + "'");
			});
			this.Step("2 transpose", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				this.editor.Press(Keys.Right);
				this.editor.Press(Keys.Control | Keys.T);
				string transposed = this.Line(0);
				this.editor.Press(Keys.Control | Keys.Z);
				this.Check("2 transpose", transposed.StartsWith("suing"), "'" + transposed + "'");
			});
			this.Step("2 duplicate line", delegate {
				int lines = this.editor.Document.Lines.Count;
				this.editor.Press(Keys.Control | Keys.Home);
				this.View.DuplicateLine();
				bool ok = this.editor.Document.Lines.Count == lines + 1 && this.Line(0) == this.Line(1);
				this.Check("2 duplicate line", ok, "lines " + lines + " -> " + this.editor.Document.Lines.Count + ", '" + this.Line(1) + "'");
				this.editor.Press(Keys.Control | Keys.Z);
			});

			// 4. Clipboard
			this.Step("4 copy / paste / cut", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				this.editor.Press(Keys.Control | Keys.Shift | Keys.Right);
				this.editor.Press(Keys.Control | Keys.C);
				string clipboard = Clipboard.GetText();
				this.editor.Press(Keys.End);
				this.editor.Press(Keys.Control | Keys.V);
				string pasted = this.Line(0);
				this.editor.Press(Keys.Shift | Keys.Home);
				this.editor.Press(Keys.Control | Keys.X);
				string cut = this.Line(0);
				this.editor.Press(Keys.Control | Keys.Z);
				this.editor.Press(Keys.Control | Keys.Z);
				this.Check("4 copy / paste / cut", clipboard.Trim() == "using" && pasted == "using System;using " && cut.Length == 0 && this.Line(0) == "using System;", "clipboard '" + clipboard + "', pasted '" + pasted + "', after cut '" + cut + "'");
			});

			// 5. Find, replace, incremental search, go to line
			this.Step("5 find / replace", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				bool found = this.View.FindReplace.FindNext("Name", true, false, false);
				int foundAt = this.View.Selection.TextRange.StartOffset;
				bool replaced = this.View.FindReplace.Replace("Name", "Title", true, false);
				int count = this.View.FindReplace.ReplaceAll("Name", "Title", true, false);
				bool none = this.Text.IndexOf("Name") == -1;
				this.editor.Press(Keys.Control | Keys.Z);
				this.editor.Press(Keys.Control | Keys.Z);
				this.Check("5 find / replace", found && foundAt == this.Text.IndexOf("Name") && replaced && count == 2 && none && this.Text.Split(new string[] { "Name" }, StringSplitOptions.None).Length == 4,
					"found at " + foundAt + ", replace-all count " + count);
			});
			this.Step("5 incremental search", delegate {
				this.editor.Press(Keys.Control | Keys.Home);
				this.editor.Press(Keys.Control | Keys.I);
				this.editor.Type("Cust");
				string selected = this.View.SelectedText;
				bool active = this.View.FindReplace.IncrementalSearch.Active;
				this.editor.Press(Keys.Escape);
				this.Check("5 incremental search", active && selected == "Cust" && !this.View.FindReplace.IncrementalSearch.Active, "selected '" + selected + "'");
			});
			this.Step("5 go to line", delegate {
				Timer timer = new Timer() { Interval = 300 };
				Exception error = null;
				timer.Tick += delegate {
					foreach (Form open in Application.OpenForms) {
						if (open.GetType().Name == "GoToLineForm") {
							timer.Stop();
							try {
								foreach (Control control in open.Controls) {
									if (control is NumericUpDown)
										((NumericUpDown)control).Value = 8;
								}
								((Button)open.AcceptButton).PerformClick();
							}
							catch (Exception ex) {
								error = ex;
							}
							open.Close();
							return;
						}
					}
				};
				timer.Start();
				this.editor.ShowGoToLineForm(this.form);
				if (error != null)
					throw error;
				this.Check("5 go to line", this.editor.Caret.DocumentPosition.Line == 7, "caret on line " + (this.editor.Caret.DocumentPosition.Line + 1));
			});

			// 6. Outlining and bracket highlighting
			this.Step("6 outlining", delegate {
				this.editor.Document.Outlining.Mode = OutliningMode.Manual;
				int start = this.Text.IndexOf("{", this.Text.IndexOf("class Customer"));
				int end = this.Text.IndexOf("\n\t}", start) + 3;
				OutliningNode node = this.editor.Document.Outlining.Add(new OutliningNodeParseData("ClassBlock", false), start, end);
				int expandedLines = this.View.DisplayLines.Count;
				node.ToggleExpansion();
				int collapsedLines = this.View.DisplayLines.Count;
				node.ToggleExpansion();
				this.Check("6 outlining collapse / expand", collapsedLines < expandedLines && this.View.DisplayLines.Count == expandedLines, expandedLines + " display lines, collapsed " + collapsedLines);
			});
			this.Step("6 bracket highlighting", delegate {
				this.editor.BracketHighlightingVisible = true;
				int open = this.Text.IndexOf("{ get;");
				this.View.Selection.SelectRange(open, 0);
				IToken bracket = this.View.BracketHighlighting.BracketToken;
				IToken match = this.View.BracketHighlighting.MatchingBracketToken;
				this.Check("6 bracket highlighting", bracket != null && match != null && this.Text[match.StartOffset] == '}', "bracket at " + (bracket == null ? -1 : bracket.StartOffset) + ", match at " + (match == null ? -1 : match.StartOffset));
			});

			// 7. IntelliPrompt
			this.Step("7 member list", delegate {
				this.editor.Press(Keys.Control | Keys.End);
				this.editor.IntelliPrompt.MemberList.Clear();
				this.editor.IntelliPrompt.MemberList.Add(new IntelliPromptMemberListItem("Id", 0, "int Customer.Id"));
				this.editor.IntelliPrompt.MemberList.Add(new IntelliPromptMemberListItem("Name", 0, "string Customer.Name"));
				this.editor.IntelliPrompt.MemberList.Add(new IntelliPromptMemberListItem("ToString", 0, "string Customer.ToString()"));
				this.editor.IntelliPrompt.MemberList.Show();
				this.Check("7 member list", this.editor.IntelliPrompt.MemberList.Visible, "visible with " + this.editor.IntelliPrompt.MemberList.Count + " items");
				this.editor.IntelliPrompt.MemberList.Abort();
			});
			this.Step("7 quick info", delegate {
				this.editor.IntelliPrompt.QuickInfo.Show(this.Text.IndexOf("Name"), "<b>string</b> Customer.Name");
				this.Check("7 quick info", this.editor.IntelliPrompt.QuickInfo.Visible, "visible");
				this.editor.IntelliPrompt.QuickInfo.Hide();
			});
			this.Step("7 code snippet", delegate {
				this.editor.Press(Keys.Control | Keys.End);
				CodeSnippet snippet = new CodeSnippet("Property", "C#", "public $type$ $name$ { get; set; }$end$");
				snippet.Declarations.Add(new CodeSnippetLiteral("type", "int", "The type"));
				snippet.Declarations.Add(new CodeSnippetLiteral("name", "Count", "The name"));
				this.editor.IntelliPrompt.CodeSnippets.Activate(snippet);
				int last = this.editor.Document.Lines.Count - 1;
				this.Check("7 code snippet", this.Line(last).Contains("public int Count { get; set; }"), "last line '" + this.Line(last) + "'");
				this.editor.Press(Keys.Escape);
				this.editor.Press(Keys.Control | Keys.Z);
			});

			// 8. Export, save and reload, print preview
			this.Step("8 export / save / reload", delegate {
				string html = this.editor.Document.GetTextAsHtml(HtmlExportType.InlineFragment, LineTerminator.CarriageReturnNewline);
				string rtf = this.editor.Document.GetTextAsRtf(this.editor.Font, LineTerminator.CarriageReturnNewline);
				string path = Path.Combine(Path.GetTempPath(), "SyntaxEditorDemo-saved.cs");
				this.editor.Document.SaveFile(path, LineTerminator.CarriageReturnNewline);
				string saved = File.ReadAllText(path).Replace("\r\n", "\n");
				this.editor.Document.LoadFile(path);
				File.Delete(path);
				this.Check("8 HTML export", html.Contains("<span style=\"color: #0000FF; \">public</span>"), html.Length + " characters");
				this.Check("8 RTF export", rtf.StartsWith("{\\rtf") && rtf.Contains("\\colortbl"), rtf.Length + " characters");
				this.Check("8 save / reload", this.Text == saved, "reloaded " + this.editor.Document.Lines.Count + " lines");
			});
			this.Step("8 print preview", delegate {
				// Under Mono, print preview needs an installed printer (CUPS with cups-pdf)
				if (System.Drawing.Printing.PrinterSettings.InstalledPrinters.Count == 0)
					throw new InvalidOperationException("no printer is installed");
				Timer timer = new Timer() { Interval = 1500 };
				bool shown = false;
				timer.Tick += delegate {
					foreach (Form open in Application.OpenForms) {
						if (open is PrintPreviewDialog) {
							// A preview that fails to draw shows its error in a message box over the dialog: close every modal form
							shown = true;
							timer.Stop();
							for (int i = Application.OpenForms.Count - 1; i > 0; i--) {
								Form modal = Application.OpenForms[i];
								if (modal.Modal) {
									shown = shown && modal == open;
									modal.Close();
								}
							}
							return;
						}
					}
				};
				timer.Start();
				this.editor.PrintPreview();
				this.Check("8 print preview", shown, "preview dialog shown and closed");
			});

			// Leave a collapsed method, a highlighted bracket pair and the member list on screen while the window stays up
			this.Step("leave on screen", delegate {
				int body = this.Text.IndexOf("{", this.Text.IndexOf("ToString()"));
				OutliningNode method = this.editor.Document.Outlining.Add(new OutliningNodeParseData("Method", false), body, this.Text.IndexOf("}", body) + 1);
				method.ToggleExpansion();
				this.View.Selection.SelectRange(this.Text.IndexOf("{ get;"), 0);
				this.editor.IntelliPrompt.MemberList.Show();
			});
			Console.WriteLine("{0} failed", this.failures);
			this.form.ExitCode = (this.failures == 0 ? 0 : 1);
			Timer close = new Timer() { Interval = 4000 };
			close.Tick += delegate { close.Stop(); this.form.Close(); };
			close.Start();
		}

	}

}
