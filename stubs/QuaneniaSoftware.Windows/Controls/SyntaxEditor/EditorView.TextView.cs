// Stands in for the members of the suite's editor view and editor (QuaneniaSoftware.Windows.Controls.SyntaxEditor
// .IEditorView and SyntaxEditor, APS.SyntaxEditor.Wpf) that adornments, tags, IntelliPrompt and the diagnostics marks
// read: the view as a text view (its viewport, its layout events, the bounds of its characters as the TextBox lays
// them out), its visible lines, the selection's positions and its changes, the vertical scroll values and a decorator
// over the scroll bar (shown by an adorner at the text area's right edge), the editor's views and IntelliPrompt, and
// the options of a change made through an editor. The view has no margins of its own (EditorView.cs): its margin
// collection is empty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Margins;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public partial interface IEditorView : ITextView
	{
		ITextViewLine GetViewLine (TextPosition position);
		/// <summary>The lines laid out in the viewport, top first.</summary>
		IReadOnlyList<ITextViewLine> VisibleViewLines { get; }
		IEditorViewMarginCollection Margins { get; }
		/// <summary>Raised when the selection (or the caret) moved.</summary>
		event EventHandler<EditorViewSelectionEventArgs> SelectionChanged;
	}

	public partial interface ITextViewLine
	{
		IEditorView View { get; }
		TextPosition StartPosition { get; }
		/// <summary>The offset of the line's first character that is not a space or tab.</summary>
		int FirstNonWhitespaceOffset { get; }
		TextViewLineVisibility Visibility { get; }
		/// <summary>The bounds of the character at the offset, in the text area.</summary>
		TextBounds GetCharacterBounds (int offset);
	}

	public partial interface IEditorViewSelection
	{
		/// <summary>The position of the anchor.</summary>
		TextPosition StartPosition { get; }
		/// <summary>The position of the caret.</summary>
		TextPosition EndPosition { get; }
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Margins
{
	public interface IEditorViewMargin
	{
		string Key { get; }
		FrameworkElement VisualElement { get; }
	}

	public interface IEditorViewMarginCollection : IReadOnlyList<IEditorViewMargin>
	{
		/// <summary>The margin with the key, or null.</summary>
		IEditorViewMargin this[string key] { get; }
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	public partial class EditorView
	{
		EventHandler<EditorViewSelectionEventArgs> _selectionChanged;
		EventHandler<TextViewTextAreaLayoutEventArgs> _textAreaLayout;

		sealed class MarginCollection : List<IEditorViewMargin>, IEditorViewMarginCollection
		{
			public IEditorViewMargin this[string key] => this.FirstOrDefault (m => m.Key == key);
		}

		public IEditorViewMarginCollection Margins { get; } = new MarginCollection ();

		public bool IsDefaultBackgroundColorLight
			=> (SyntaxEditor.Background as SolidColorBrush)?.Color is not { } c || 0.299 * c.R + 0.587 * c.G + 0.114 * c.B > 128;

		public Rect TextAreaViewportBounds => TransformFromTextArea (new Rect (0, 0, Math.Max (0, _textArea.ViewportWidth), Math.Max (0, _textArea.ViewportHeight)));

		public Rect TransformToTextArea (Rect bounds)
			=> _textArea.IsDescendantOf (this) && PresentationSource.FromVisual (this) != null ? TransformToDescendant (_textArea).TransformBounds (bounds) : bounds;

		public ITextViewLine GetViewLine (TextPosition position) => GetViewLine (CurrentSnapshot.PositionToOffset (position));

		public IReadOnlyList<ITextViewLine> VisibleViewLines
		{
			get
			{
				var lines = CurrentSnapshot.Lines;
				var visible = Enumerable.Range (0, lines.Count).Select (i => GetViewLine (lines[i].StartOffset)).Where (l => l.Visibility == TextViewLineVisibility.Visible);
				return visible.ToArray ();
			}
		}

		TextPosition IEditorViewSelection.StartPosition => CurrentSnapshot.OffsetToPosition (Selection.StartOffset);
		TextPosition IEditorViewSelection.EndPosition => CurrentSnapshot.OffsetToPosition (Selection.EndOffset);

		public event EventHandler<EditorViewSelectionEventArgs> SelectionChanged
		{
			add
			{
				if (_selectionChanged == null) _textArea.SelectionChanged += OnTextAreaSelectionChanged;
				_selectionChanged += value;
			}
			remove
			{
				_selectionChanged -= value;
				if (_selectionChanged == null) _textArea.SelectionChanged -= OnTextAreaSelectionChanged;
			}
		}

		void OnTextAreaSelectionChanged (object sender, RoutedEventArgs e) => _selectionChanged?.Invoke (this, new EditorViewSelectionEventArgs (this));

		/// <summary>Raised when the TextBox scrolled or was resized.</summary>
		public event EventHandler<TextViewTextAreaLayoutEventArgs> TextAreaLayout
		{
			add
			{
				if (_textAreaLayout == null)
				{
					_textArea.AddHandler (ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler (OnTextAreaLayout));
					_textArea.SizeChanged += OnTextAreaLayout;
				}
				_textAreaLayout += value;
			}
			remove
			{
				_textAreaLayout -= value;
				if (_textAreaLayout != null) return;
				_textArea.RemoveHandler (ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler (OnTextAreaLayout));
				_textArea.SizeChanged -= OnTextAreaLayout;
			}
		}

		void OnTextAreaLayout (object sender, RoutedEventArgs e) => _textAreaLayout?.Invoke (this, new TextViewTextAreaLayoutEventArgs ());

		sealed partial record ViewLine
		{
			public IEditorView View => Owner;
			public TextPosition StartPosition => new (LineIndex, 0);
			public int FirstNonWhitespaceOffset => Owner.CurrentSnapshot.Lines[LineIndex].FirstNonWhitespaceCharacterOffset;

			public TextViewLineVisibility Visibility
				=> Owner._textArea.ViewportHeight <= 0 || Bounds.Bottom > 0 && Bounds.Top < Owner._textArea.ViewportHeight ? TextViewLineVisibility.Visible : TextViewLineVisibility.Excluded;

			public TextBounds GetCharacterBounds (int offset)
			{
				var rect = Owner._textArea.GetRectFromCharacterIndex (Math.Clamp (offset, 0, Owner.CurrentSnapshot.Length));
				if (!rect.IsEmpty) return new TextBounds (rect);
				// Before the TextBox is laid out: the column at the default character width, on the line's bounds.
				int column = Owner.CurrentSnapshot.OffsetToPosition (offset).Character;
				return new TextBounds (column * Owner.DefaultCharacterWidth - Owner._textArea.HorizontalOffset, Bounds.Top, Owner.DefaultCharacterWidth, Bounds.Height);
			}
		}
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation
{
	/// <summary>The options of a change made through an editor.</summary>
	public class EditorViewTextChangeOptions : QuaneniaSoftware.Text.Implementation.TextChangeOptions
	{
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;

	public partial interface IEditorView
	{
		/// <summary>A decorator over the view's vertical scroll bar, for marks drawn over it.</summary>
		Decorator VerticalScrollBarOverlay { get; }
	}

	public partial interface IEditorViewScroller
	{
		double VerticalScrollViewPortSize { get; }
		double VerticalScrollMaximum { get; }
		/// <summary>The vertical scroll value that puts the position's line at the top of the view.</summary>
		double TextPositionToVerticalScrollValue (TextPosition position);
	}

	/// <summary>The editor's IntelliPrompt: the tips open on its views.</summary>
	public class IntelliPromptManager (SyntaxEditor editor)
	{
		public void CloseAllSessions ()
		{
			foreach (var view in editor.Views)
				foreach (var session in QuickInfoSession.GetOpenSessions (view))
					session.Close (true);
		}
	}

	public partial class SyntaxEditor
	{
		IntelliPromptManager _intelliPrompt;

		/// <summary>The editor's views (the stand-in has one).</summary>
		public IReadOnlyList<IEditorView> Views => [ActiveView];
		public IntelliPromptManager IntelliPrompt => _intelliPrompt ??= new IntelliPromptManager (this);
		public bool IsWordWrapEnabled => (ActiveView.VisualElement as TextBox)?.TextWrapping == TextWrapping.Wrap;
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	using System.Windows.Documents;

	public partial class EditorView
	{
		Decorator _scrollBarOverlay;

		public Decorator VerticalScrollBarOverlay
		{
			get
			{
				if (_scrollBarOverlay != null) return _scrollBarOverlay;
				_scrollBarOverlay = new Border { Width = SystemParameters.VerticalScrollBarWidth, IsHitTestVisible = false };
				// Shown by an adorner over the right edge of the text area, where the TextBox's scroll bar is.
				if (AdornerLayer.GetAdornerLayer (_textArea) is { } layer) layer.Add (new OverlayAdorner (_textArea, _scrollBarOverlay));
				else _textArea.Loaded += (s, e) => AdornerLayer.GetAdornerLayer (_textArea)?.Add (new OverlayAdorner (_textArea, _scrollBarOverlay));
				return _scrollBarOverlay;
			}
		}

		double IEditorViewScroller.VerticalScrollViewPortSize => Math.Max (0, _textArea.ViewportHeight);
		double IEditorViewScroller.VerticalScrollMaximum => Math.Max (0, _textArea.ExtentHeight - _textArea.ViewportHeight);
		double IEditorViewScroller.TextPositionToVerticalScrollValue (TextPosition position) => Math.Max (0, position.Line) * LineHeight;

		sealed class OverlayAdorner : Adorner
		{
			readonly FrameworkElement _child;

			public OverlayAdorner (UIElement adornedElement, FrameworkElement child) : base (adornedElement)
			{
				_child = child;
				AddVisualChild (child);
				IsHitTestVisible = false;
			}

			protected override int VisualChildrenCount => 1;
			protected override Visual GetVisualChild (int index) => _child;

			protected override Size MeasureOverride (Size constraint)
			{
				_child.Measure (AdornedElement.RenderSize);
				return AdornedElement.RenderSize;
			}

			protected override Size ArrangeOverride (Size finalSize)
			{
				_child.Arrange (new Rect (Math.Max (0, finalSize.Width - _child.Width), 0, _child.Width, finalSize.Height));
				return finalSize;
			}
		}
	}
}
