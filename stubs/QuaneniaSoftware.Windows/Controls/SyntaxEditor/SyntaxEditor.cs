// Stands in for the document side and the settings of the suite's WPF SyntaxEditor control
// (QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor and IEditorDocument, APS.SyntaxEditor.Wpf), the
// other part of the SyntaxEditor in EditorView.cs. The editor shows its document's text in a TextBox inside its
// EditorView (read-only when the document is), in the editor's font; typing into an editable one sets the
// document's text. The margin, zoom and clipboard settings are kept as given; this stand-in draws no margins,
// colours no tokens and collapses no outlining nodes.
using System;
using System.Windows;
using System.Windows.Controls;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	/// <summary>The document of an editor: a code document with the editor's outlining mode.</summary>
	public interface IEditorDocument : ICodeDocument
	{
		OutliningMode OutliningMode { get; set; }
	}

	public class EditorDocument : CodeDocument, IEditorDocument
	{
		public OutliningMode OutliningMode { get; set; } = OutliningMode.None;
	}

	public partial class SyntaxEditor
	{
		readonly TextBox _textArea = new ()
		{
			BorderThickness = new Thickness (0),
			Background = null,
			AcceptsReturn = true,
			AcceptsTab = true,
			TextWrapping = TextWrapping.NoWrap,
			IsReadOnly = true
		};
		IEditorDocument _document;
		bool _updatingText;

		public SyntaxEditor ()
		{
			Content = new EditorView { Content = _textArea };
			_textArea.TextChanged += (s, e) =>
			{
				if (!_updatingText && !_document.IsReadOnly)
					_document.SetText (_textArea.Text);
			};
			Document = new EditorDocument ();
		}

		public IEditorDocument Document
		{
			get => _document;
			set
			{
				if (_document != null) _document.TextChanged -= Document_TextChanged;
				_document = value ?? new EditorDocument ();
				_document.TextChanged += Document_TextChanged;
				ShowDocument ();
			}
		}

		void Document_TextChanged (object sender, EventArgs e)
		{
			if (Dispatcher.CheckAccess ()) ShowDocument ();
			else Dispatcher.BeginInvoke (ShowDocument);
		}

		void ShowDocument ()
		{
			_textArea.IsReadOnly = _document.IsReadOnly;
			var text = _document.CurrentSnapshot.Text;
			if (_textArea.Text == text) return;
			_updatingText = true;
			try { _textArea.Text = text; }
			finally { _updatingText = false; }
		}

		public bool IsIndicatorMarginVisible { get; set; } = true;
		public bool IsOutliningMarginVisible { get; set; } = true;
		public bool IsLineNumberMarginVisible { get; set; }
		public bool IsSelectionMarginVisible { get; set; } = true;
		public bool AreLineModificationMarksVisible { get; set; } = true;
		public bool AreMultipleSelectionRangesEnabled { get; set; } = true;
		public bool IsVirtualSpaceAtLineEndEnabled { get; set; }
		public bool CanCutCopyDragWithHtml { get; set; }
		public bool CanCutCopyDragWithRtf { get; set; }
		/// <summary>Milliseconds that a zoom change is animated over.</summary>
		public int ZoomAnimationDuration { get; set; } = 250;
		public double ZoomLevelIncrement { get; set; } = 0.1;
		public double MinZoomLevel { get; set; } = 0.5;
		public double MaxZoomLevel { get; set; } = 4;
	}
}
