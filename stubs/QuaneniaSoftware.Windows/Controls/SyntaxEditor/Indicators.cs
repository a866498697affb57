// Stands in for the indicator tags of the suite's WPF syntax editor (QuaneniaSoftware.Windows.Controls.SyntaxEditor
// .Implementation, APS.SyntaxEditor.Wpf): tags that the indicator margin shows as a glyph on their line (bookmarks,
// breakpoints, bulbs …), the tagger that holds them by line, and the pointer buttons that click them. The stand-in
// editor has no indicator margin (EditorView.cs), so glyphs are not drawn and not clicked; the tags and their
// tagger work as they do in the suite.
using System;
using System.Windows;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;

namespace QuaneniaSoftware.Windows.Input
{
	public enum InputPointerButtonKind
	{
		Primary,
		Secondary,
		Middle,
		Left = Primary,
		Right = Secondary
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation
{
	public abstract class IndicatorTagBase : IIndicatorTag
	{
		/// <summary>Where a 16-pixel glyph goes to be centred in the bounds.</summary>
		protected Point GetLocation (Rect bounds) => new (Math.Round (bounds.X + (bounds.Width - 16) / 2), Math.Round (bounds.Y + (bounds.Height - 16) / 2));

		public abstract void DrawGlyph (TextViewDrawContext context, ITextViewLine viewLine, TagSnapshotRange<IIndicatorTag> tagRange, Rect bounds);
	}

	/// <summary>An indicator that also classifies the text of its line.</summary>
	public abstract class IndicatorClassificationTagBase : IndicatorTagBase, IClassificationTag
	{
		public virtual IClassificationType ClassificationType => null;
	}

	public abstract class BookmarkIndicatorTag : IndicatorTagBase
	{
	}

	public abstract class BreakpointIndicatorTag : IndicatorTagBase
	{
		public bool IsEnabled { get; set; } = true;
	}

	/// <summary>A tagger of indicators, each on a line (its range is the line's text).</summary>
	public abstract class IndicatorClassificationTaggerBase<T> : CollectionTagger<T> where T : ITag
	{
		protected IndicatorClassificationTaggerBase (string key, ICodeDocument document) : base (key, null, document, false) { }

		public TagVersionRange<T> Add (ITextSnapshotLine line, T tag)
			=> Add (new TextSnapshotRange (Document.CurrentSnapshot, line.TextRange), tag);

		public void RaiseTagsChanged (TagsChangedEventArgs e) => OnTagsChanged (e);
	}
}
