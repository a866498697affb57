// Stands in for the document side and the settings of the suite's WPF SyntaxEditor control
// (QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor and IEditorDocument, APS.SyntaxEditor.Wpf). The editor
// shows its document in one view (EditorView.cs: a TextBox, read-only when the document is), in the editor's font,
// scaled by the zoom level; its Text dependency property follows the document when text data binding is on, and
// setting it (or binding to it) sets the document's text. The editor commands (EditorCommands.cs) are bound to the
// editor class and run on its active view. The margin, indentation-guide and scrolling settings are kept as given;
// this stand-in draws no margins, colours no tokens, collapses no outlining nodes and has no split views.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	/// <summary>The document of an editor: a code document with the editor's outlining mode.</summary>
	public interface IEditorDocument : ICodeDocument
	{
		OutliningMode OutliningMode { get; set; }
		/// <summary>Raised before a change makes the next snapshot; a handler may cancel the change.</summary>
		event EventHandler<EditorSnapshotChangingEventArgs> TextChanging;
	}

	public class EditorDocument : CodeDocument, IEditorDocument
	{
		public OutliningMode OutliningMode { get; set; } = OutliningMode.None;
	}

	/// <summary>The ways the user may zoom an editor (flags; the stand-in keeps the value and zooms by ZoomLevel).</summary>
	[Flags]
	public enum ZoomModes
	{
		None = 0
	}

	public partial class SyntaxEditor : ContentControl
	{
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register (nameof (Text), typeof (string), typeof (SyntaxEditor),
			new FrameworkPropertyMetadata ("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((SyntaxEditor)d).OnTextPropertyChanged ((string)e.NewValue)));
		public static readonly DependencyProperty SelectionMarginBackgroundProperty = DependencyProperty.Register (nameof (SelectionMarginBackground), typeof (Brush), typeof (SyntaxEditor));

		readonly EditorView _view;
		IEditorDocument _document;
		ITextSnapshot _snapshot;
		bool _syncingText, _isTextDataBindingEnabled;
		double _zoomLevel = 1;

		static SyntaxEditor ()
		{
			foreach (var action in EditorCommands.GetAll ().OfType<EditActionBase> ())
				CommandManager.RegisterClassCommandBinding (typeof (SyntaxEditor), new CommandBinding (action,
					(s, e) => action.Execute (((SyntaxEditor)s).ActiveView),
					(s, e) => e.CanExecute = action.CanExecute (((SyntaxEditor)s).ActiveView)));
		}

		public SyntaxEditor ()
		{
			Content = _view = new EditorView (this);
			Document = new EditorDocument ();
			// A cut or copy of the text is the editor's to take over (OnCutCopyDrag), else the text area does it.
			CommandManager.AddPreviewExecutedHandler (_view.TextArea, (s, e) =>
			{
				if (e.Command != ApplicationCommands.Copy && e.Command != ApplicationCommands.Cut) return;
				var args = new CutCopyDragEventArgs (e.Command == ApplicationCommands.Copy ? CutCopyDragAction.Copy : CutCopyDragAction.Cut);
				OnCutCopyDrag (args);
				e.Handled = args.Handled;
			});
		}

		/// <summary>Called before the user's cut or copy; setting Handled keeps the text area from doing it.</summary>
		protected virtual void OnCutCopyDrag (CutCopyDragEventArgs e)
		{
		}

		/// <summary>Called before a change makes the document's next snapshot; setting Cancel drops the change.</summary>
		protected virtual void OnDocumentTextChanging (EditorSnapshotChangingEventArgs e)
		{
		}

		void Document_TextChanging (object sender, EditorSnapshotChangingEventArgs e) => OnDocumentTextChanging (e);

		public IEditorView ActiveView => _view;

		public IEditorDocument Document
		{
			get => _document;
			set
			{
				if (_document != null)
				{
					_document.TextChanged -= Document_TextChanged;
					_document.TextChanging -= Document_TextChanging;
				}
				_document = value ?? new EditorDocument ();
				_snapshot = _document.CurrentSnapshot;
				_document.TextChanged += Document_TextChanged;
				_document.TextChanging += Document_TextChanging;
				ShowDocument ();
			}
		}

		/// <summary>Raised (on the editor's thread) after a change made the document's next snapshot.</summary>
		public event EventHandler<EditorSnapshotChangedEventArgs> DocumentTextChanged;

		void Document_TextChanged (object sender, EventArgs e)
		{
			var (old, current) = (_snapshot, _document.CurrentSnapshot);
			_snapshot = current;
			var change = old?.Document == current.Document ? (old as TextSnapshot)?.NextChange : null;
			var args = new EditorSnapshotChangedEventArgs (old, current, change,
				change?.Type == TextChangeTypes.Typing ? string.Concat (change.Operations.Select (o => o.InsertedText)) : null);
			void Show ()
			{
				ShowDocument ();
				DocumentTextChanged?.Invoke (this, args);
			}
			if (Dispatcher.CheckAccess ()) Show ();
			else Dispatcher.BeginInvoke (Show);
		}

		void ShowDocument ()
		{
			_view.ShowDocument ();
			if (!_isTextDataBindingEnabled) return;
			_syncingText = true;
			try { SetCurrentValue (TextProperty, _document.CurrentSnapshot.Text); }
			finally { _syncingText = false; }
		}

		void OnTextPropertyChanged (string text)
		{
			if (!_syncingText && _document != null && text != _document.CurrentSnapshot.Text)
				_document.SetText (text ?? "");
		}

		/// <summary>The document's text; setting it starts the document afresh.</summary>
		public string Text
		{
			get => _document.CurrentSnapshot.Text;
			set => _document.SetText (value ?? "");
		}

		/// <summary>Whether the Text property follows the document (for bindings to it).</summary>
		public bool IsTextDataBindingEnabled
		{
			get => _isTextDataBindingEnabled;
			set
			{
				_isTextDataBindingEnabled = value;
				if (value) ShowDocument ();
			}
		}

		internal void RaiseViewSelectionChanged (EditorViewSelectionEventArgs e) => OnViewSelectionChanged (e);

		/// <summary>Called when the selection (or caret) of a view moved.</summary>
		protected virtual void OnViewSelectionChanged (EditorViewSelectionEventArgs e)
		{
		}

		/// <summary>The key gestures of the editor are those of the EditorCommands, which the editor class binds;
		/// an editor keeps none of its own to reset.</summary>
		public virtual void ResetInputBindings ()
		{
		}

		/// <summary>Moves the keyboard focus into the active view's text.</summary>
		public void FocusX () => _view.VisualElement.Focus ();

		/// <summary>The scale of the text (1 = 100%), within MinZoomLevel and MaxZoomLevel.</summary>
		public double ZoomLevel
		{
			get => _zoomLevel;
			set
			{
				_zoomLevel = Math.Max (MinZoomLevel, Math.Min (MaxZoomLevel, value));
				LayoutTransform = _zoomLevel == 1 ? Transform.Identity : new ScaleTransform (_zoomLevel, _zoomLevel);
			}
		}

		/// <summary>The zoom level as the user sets it (by wheel or command); an editor may map it onto ZoomLevel its own way.</summary>
		public virtual double ZoomLevelVirtual
		{
			get => ZoomLevel;
			set => ZoomLevel = value;
		}

		public ScrollBarVisibility HorizontalScrollBarVisibility
		{
			get => _view.TextArea.HorizontalScrollBarVisibility;
			set => _view.TextArea.HorizontalScrollBarVisibility = value;
		}

		public ScrollBarVisibility VerticalScrollBarVisibility
		{
			get => _view.TextArea.VerticalScrollBarVisibility;
			set => _view.TextArea.VerticalScrollBarVisibility = value;
		}

		public Brush SelectionMarginBackground
		{
			get => (Brush)GetValue (SelectionMarginBackgroundProperty);
			set => SetValue (SelectionMarginBackgroundProperty, value);
		}

		/// <summary>Whether Tab indents (the InsertTabStopOrIndent command) rather than moving the focus on.</summary>
		public bool AcceptsTab { get; set; } = true;
		public bool ScrollToCaretOnSelectAll { get; set; } = true;
		public ZoomModes ZoomModesAllowed { get; set; }
		public bool CanSplitHorizontally { get; set; } = true;
		public bool AreIndentationGuidesVisible { get; set; }
		public bool CanScrollPastDocumentEnd { get; set; } = true;
		public bool IsViewLineMeasureEnabled { get; set; }
		public bool SuppressScrollCoercion { get; set; }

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
