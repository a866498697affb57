using System;
using System.Windows.Forms;
using QuaneniaSoftware.SyntaxEditor;
using Xunit;

namespace QuaneniaSoftware.SyntaxEditor.Tests {

	/// <summary>
	/// Outlining in a hosted editor: the display lines of a collapsed node are hidden and the indicator states follow.
	/// </summary>
	public class OutliningTests {

		[Fact]
		public void CollapsingANodeHidesItsLinesAndChangesTheIndicators() {
			using (Form form = new Form()) {
				SyntaxEditor editor = new SyntaxEditor();
				editor.Dock = DockStyle.Fill;
				form.Controls.Add(editor);
				form.Show();
				editor.Document.Text = "class A {\n\tint x;\n\tint y;\n}\nend";
				editor.Document.Outlining.Mode = OutliningMode.Manual;
				OutliningNode node = editor.Document.Outlining.Add(new OutliningNodeParseData("Block", false), 8, 27);
				// Nodes added by hand are shown once the editor refreshes its outlining
				editor.RefreshOutlining();
				DisplayLineCollection lines = editor.SelectedView.DisplayLines;

				Assert.Equal(5, lines.Count);
				Assert.Equal(DisplayLineOutliningState.ExpandedBlockStart, lines[0].OutliningState);
				Assert.Equal(DisplayLineOutliningState.InBlock, lines[1].OutliningState);
				Assert.Equal(DisplayLineOutliningState.ExpandedBlockEnd, lines[3].OutliningState);

				node.ToggleExpansion();
				Assert.Equal(2, lines.Count);
				Assert.Equal(DisplayLineOutliningState.ContractedBlock, lines[0].OutliningState);
				Assert.Equal("end", lines[1].Text);
				form.Close();
			}
		}

		[Fact]
		public void CollapsingANodeMovesTheCaretOutOfTextItHides() {
			using (Form form = new Form()) {
				SyntaxEditor editor = new SyntaxEditor();
				editor.Dock = DockStyle.Fill;
				form.Controls.Add(editor);
				form.Show();
				editor.Document.Text = "class A {\n\tvoid M() {\n\t\tint x;\n\t}\n}\nend";
				editor.Document.Outlining.Mode = OutliningMode.Manual;
				OutliningNode outer = editor.Document.Outlining.Add(new OutliningNodeParseData("Block", false), 8, 35);
				editor.Document.Outlining.Add(new OutliningNodeParseData("Block", false), 20, 33);
				editor.RefreshOutlining();
				// The caret sits in the inner block, which stays expanded while the outer one collapses
				editor.SelectedView.Selection.SelectRange(new TextRange(26, 28));

				outer.ToggleExpansion();
				Assert.Equal(8, editor.SelectedView.Selection.StartOffset);
				Assert.Equal(8, editor.Caret.Offset);
				form.Close();
			}
		}

	}

}
