using System;
using QuaneniaSoftware.SyntaxEditor;
using Xunit;

namespace QuaneniaSoftware.SyntaxEditor.Tests {

	/// <summary>
	/// Ranges that follow the edits of a document (code snippet fields, parameter info) move with the text.
	/// </summary>
	public class TextRangeTests {

		private static DocumentModification Modify(Action<Document> edit) {
			Document document = new Document();
			document.Text = "0123456789";
			DocumentModification modification = null;
			document.TextChanged += delegate(object sender, DocumentModificationEventArgs e) { modification = e.Modification; };
			edit(document);
			return modification;
		}

		[Fact]
		public void InsertionBeforeTheRangeMovesIt() {
			TextRange range = new TextRange(4, 6);
			Assert.True(range.AdjustForModification(Modify(d => d.InsertText(DocumentModificationType.Typing, 1, "ab")), false, false, false));
			Assert.Equal(new TextRange(6, 8), range);
		}

		[Fact]
		public void InsertionAtTheEndGrowsTheRangeOnlyWhenAsked() {
			TextRange grown = new TextRange(4, 6);
			grown.AdjustForModification(Modify(d => d.InsertText(DocumentModificationType.Typing, 6, "x")), false, false, true);
			Assert.Equal(new TextRange(4, 7), grown);
			TextRange kept = new TextRange(4, 6);
			Assert.False(kept.AdjustForModification(Modify(d => d.InsertText(DocumentModificationType.Typing, 6, "x")), false, false, false));
			Assert.Equal(new TextRange(4, 6), kept);
		}

		[Fact]
		public void DeletionReachingIntoTheRangeDeletesItOrShrinksIt() {
			TextRange deleted = new TextRange(4, 6);
			deleted.AdjustForModification(Modify(d => d.DeleteText(DocumentModificationType.Delete, 3, 2)), true, false, false);
			Assert.True(deleted.IsDeleted);
			TextRange shrunk = new TextRange(4, 6);
			shrunk.AdjustForModification(Modify(d => d.DeleteText(DocumentModificationType.Delete, 3, 2)), false, false, false);
			Assert.Equal(new TextRange(3, 4), shrunk);
		}

		[Fact]
		public void InsertionOutsideDeletesTheRangeWhenAsked() {
			TextRange range = new TextRange(4, 6);
			range.AdjustForModification(Modify(d => d.InsertText(DocumentModificationType.Typing, 8, "x")), false, true, false);
			Assert.True(range.IsDeleted);
		}

	}

}
