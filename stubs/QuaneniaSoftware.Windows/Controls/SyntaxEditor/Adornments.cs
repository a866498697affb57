// Stands in for the adornment part of the suite's WPF syntax editor (QuaneniaSoftware.Windows.Controls.SyntaxEditor
// .Adornments, APS.SyntaxEditor.Wpf): the text view the adornments are on, its view lines' character bounds, the
// adornment layers and the managers that fill them from the tags of the view's document. A manager takes the tags of
// its type from every tagger of the document (DocumentTagSet) and adds adornments for them again whenever those tags,
// the text or the view's layout changed. A layer shows its adornments in a WPF adorner over the view's text area:
// visual elements at their location (X in text-area coordinates including the horizontal scroll, Y as the text area
// shows it), and drawn adornments by their callback. There are no split views, and intra-line spacer tags make no
// room between lines: an adornment is drawn over the text there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Utility;
using QuaneniaSoftware.Windows.Controls.Rendering;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	/// <summary>A view of a document's text.</summary>
	public interface ITextView
	{
		ITextSnapshot CurrentSnapshot { get; }
		IEditorViewScrollState ScrollState { get; }
		/// <summary>The element that shows the text.</summary>
		FrameworkElement VisualElement { get; }
		bool IsDefaultBackgroundColorLight { get; }
		/// <summary>The visible part of the text area, in the view's coordinates.</summary>
		Rect TextAreaViewportBounds { get; }
		/// <summary>A rectangle of the view in the text area's coordinates.</summary>
		Rect TransformToTextArea (Rect bounds);
		/// <summary>The view line that holds the offset.</summary>
		ITextViewLine GetViewLine (int offset);
		/// <summary>Raised after the text area was laid out again (scrolled, resized, new text).</summary>
		event EventHandler<TextViewTextAreaLayoutEventArgs> TextAreaLayout;
	}

	public class TextViewTextAreaLayoutEventArgs : EventArgs
	{
	}

	public enum TextViewLineVisibility
	{
		Visible,
		/// <summary>The line is not laid out in the view (scrolled out of it).</summary>
		Excluded
	}

	/// <summary>The bounds of text (a character, a line) in the text area.</summary>
	public readonly record struct TextBounds (double X, double Y, double Width, double Height)
	{
		public TextBounds (Rect rect) : this (rect.X, rect.Y, rect.Width, rect.Height) { }

		public double Left => X;
		public double Top => Y;
		public double Right => X + Width;
		public double Bottom => Y + Height;
		public Rect Rect => new (X, Y, Math.Max (0, Width), Math.Max (0, Height));
	}
}

namespace QuaneniaSoftware.Windows.Controls.Rendering
{
	public enum LineKind
	{
		Solid,
		Dash,
		Dot
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation
{
	/// <summary>Draws on a view's text area (WPF's DrawingContext underneath).</summary>
	public class TextViewDrawContext
	{
		readonly DrawingContext _dc;

		public TextViewDrawContext (ITextView view, DrawingContext drawingContext, Rect textAreaBounds, Rect clipBounds)
		{
			View = view;
			_dc = drawingContext;
			TextAreaBounds = textAreaBounds;
			ClipBounds = clipBounds;
			PlatformRenderer = new Renderer (drawingContext);
		}

		public ITextView View { get; }
		public Rect TextAreaBounds { get; }
		public Rect ClipBounds { get; }
		public Renderer PlatformRenderer { get; }

		static Pen GetPen (Color color, LineKind kind, double thickness) => new (new SolidColorBrush (color), thickness)
		{
			DashStyle = kind switch { LineKind.Dash => DashStyles.Dash, LineKind.Dot => DashStyles.Dot, _ => DashStyles.Solid }
		};

		public void DrawImage (Point location, ImageSource image) => _dc.DrawImage (image, new Rect (location, new Size (image.Width, image.Height)));
		public void FillRectangle (Rect bounds, Brush brush) => _dc.DrawRectangle (brush, null, bounds);
		public void FillEllipse (Rect bounds, Color color) => _dc.DrawEllipse (new SolidColorBrush (color), null, Center (bounds), bounds.Width / 2, bounds.Height / 2);
		public void DrawEllipse (Rect bounds, Color color, LineKind kind, double thickness) => _dc.DrawEllipse (null, GetPen (color, kind, thickness), Center (bounds), bounds.Width / 2, bounds.Height / 2);

		public void FillGeometry (Point location, Geometry geometry, Color color) => DrawGeometry (location, geometry, new SolidColorBrush (color), null);
		public void DrawGeometry (Point location, Geometry geometry, Color color, LineKind kind, double thickness) => DrawGeometry (location, geometry, null, GetPen (color, kind, thickness));

		void DrawGeometry (Point location, Geometry geometry, Brush fill, Pen pen)
		{
			_dc.PushTransform (new TranslateTransform (location.X, location.Y));
			_dc.DrawGeometry (fill, pen, geometry);
			_dc.Pop ();
		}

		static Point Center (Rect r) => new (r.X + r.Width / 2, r.Y + r.Height / 2);

		public class Renderer (DrawingContext dc)
		{
			public void DrawText (FormattedText text, Point location) => dc.DrawText (text, location);
		}
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments
{
	public enum AdornmentChangeReason
	{
		Unknown,
		Other,
		TextChanged,
		TextStructureChanged,
		ForceFullReset,
		Removed,
		SourceReset,
		ManagerClosed,
		ViewClosed,
		ViewUnloading
	}

	public delegate void DrawAdornmentCallback (TextViewDrawContext context, IAdornment adornment);

	/// <summary>Something shown over a view's text for a tag.</summary>
	public interface IAdornment
	{
		/// <summary>X in text-area coordinates including the horizontal scroll; Y as the text area shows it.</summary>
		Point Location { get; set; }
		Size Size { get; }
		object Tag { get; }
		ITextViewLine ViewLine { get; }
		TextSnapshotRange? SnapshotRange { get; }
		UIElement VisualElement { get; }
	}

	public interface IAdornmentLayer
	{
		AdornmentLayerDefinition Definition { get; }
		IReadOnlyList<IAdornment> Adornments { get; }
		IAdornment AddAdornment (AdornmentChangeReason reason, UIElement visualElement, Point location, object tag, ITextViewLine viewLine,
			TextSnapshotRange? snapshotRange, TextRangeTrackingModes trackingModes, Action<IAdornment> removedCallback);
		IAdornment AddAdornment (AdornmentChangeReason reason, DrawAdornmentCallback drawCallback, Rect bounds, object tag, ITextViewLine viewLine,
			TextSnapshotRange? snapshotRange, TextRangeTrackingModes trackingModes, Action<IAdornment> removedCallback);
		void RemoveAllAdornments (AdornmentChangeReason reason);
	}

	public class AdornmentLayerDefinition
	{
		public AdornmentLayerDefinition (string key, params Ordering[] orderings)
		{
			Key = key;
			Orderings = orderings ?? Array.Empty<Ordering> ();
		}

		public string Key { get; }
		public IReadOnlyList<Ordering> Orderings { get; }
	}

	/// <summary>The editor's own layers, which other layers are ordered against.</summary>
	public static class AdornmentLayerDefinitions
	{
		public static readonly AdornmentLayerDefinition TextBackground = new (nameof (TextBackground));
		public static readonly AdornmentLayerDefinition Highlight = new (nameof (Highlight), new Ordering (nameof (TextBackground), OrderPlacement.After));
		public static readonly AdornmentLayerDefinition Caret = new (nameof (Caret), new Ordering (nameof (Highlight), OrderPlacement.After));
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation
{
	sealed class Adornment (ITextView view, UIElement visualElement, DrawAdornmentCallback drawCallback, Point location, Size size, object tag,
		ITextViewLine viewLine, TextSnapshotRange? snapshotRange, Action<IAdornment> removedCallback) : IAdornment
	{
		public Point Location { get; set; } = location;
		public Size Size => visualElement?.DesiredSize ?? size;
		public object Tag => tag;
		public ITextViewLine ViewLine => viewLine;
		public TextSnapshotRange? SnapshotRange => snapshotRange;
		public UIElement VisualElement => visualElement;
		public DrawAdornmentCallback DrawCallback => drawCallback;
		public Action<IAdornment> RemovedCallback => removedCallback;
		public ITextView View => view;
	}

	/// <summary>A layer of adornments over a view's text area, shown by a WPF adorner on the view's visual element.</summary>
	sealed class AdornmentLayer (ITextView view, AdornmentLayerDefinition definition) : IAdornmentLayer
	{
		readonly List<Adornment> _adornments = new ();
		LayerAdorner _host;

		public AdornmentLayerDefinition Definition => definition;
		public IReadOnlyList<IAdornment> Adornments => _adornments.ToArray ();

		public IAdornment AddAdornment (AdornmentChangeReason reason, UIElement visualElement, Point location, object tag, ITextViewLine viewLine,
			TextSnapshotRange? snapshotRange, TextRangeTrackingModes trackingModes, Action<IAdornment> removedCallback)
			=> Add (new Adornment (view, visualElement, null, location, default, tag, viewLine, snapshotRange, removedCallback));

		public IAdornment AddAdornment (AdornmentChangeReason reason, DrawAdornmentCallback drawCallback, Rect bounds, object tag, ITextViewLine viewLine,
			TextSnapshotRange? snapshotRange, TextRangeTrackingModes trackingModes, Action<IAdornment> removedCallback)
			=> Add (new Adornment (view, null, drawCallback, bounds.Location, bounds.Size, tag, viewLine, snapshotRange, removedCallback));

		Adornment Add (Adornment adornment)
		{
			_adornments.Add (adornment);
			Host ()?.Add (adornment);
			return adornment;
		}

		public void RemoveAllAdornments (AdornmentChangeReason reason)
		{
			var removed = _adornments.ToArray ();
			_adornments.Clear ();
			_host?.Clear ();
			foreach (var a in removed) a.RemovedCallback?.Invoke (a);
		}

		LayerAdorner Host ()
		{
			if (_host != null || view.VisualElement is not { } element) return _host;
			var layer = AdornerLayer.GetAdornerLayer (element);
			if (layer == null) return null;
			layer.Add (_host = new LayerAdorner (element, view));
			foreach (var a in _adornments) _host.Add (a);
			return _host;
		}
	}

	/// <summary>Shows a layer's adornments over the text area.</summary>
	sealed class LayerAdorner : Adorner
	{
		readonly ITextView _view;
		readonly VisualCollection _children;
		readonly List<Adornment> _adornments = new ();

		public LayerAdorner (UIElement adornedElement, ITextView view) : base (adornedElement)
		{
			_view = view;
			_children = new VisualCollection (this);
			IsHitTestVisible = true;
		}

		public void Add (Adornment adornment)
		{
			_adornments.Add (adornment);
			if (adornment.VisualElement is { } visual)
			{
				// An element shown by an earlier layer (or an earlier adornment) is taken off it first.
				(VisualTreeHelper.GetParent (visual) as LayerAdorner)?.Detach (visual);
				_children.Add (visual);
			}
			InvalidateMeasure ();
			InvalidateVisual ();
		}

		void Detach (UIElement visual) => _children.Remove (visual);

		public void Clear ()
		{
			_adornments.Clear ();
			_children.Clear ();
			InvalidateVisual ();
		}

		protected override int VisualChildrenCount => _children.Count;
		protected override Visual GetVisualChild (int index) => _children[index];

		protected override Size MeasureOverride (Size constraint)
		{
			foreach (UIElement child in _children) child.Measure (new Size (double.PositiveInfinity, double.PositiveInfinity));
			return AdornedElement.RenderSize;
		}

		protected override Size ArrangeOverride (Size finalSize)
		{
			foreach (var a in _adornments)
				a.VisualElement?.Arrange (new Rect (new Point (a.Location.X - _view.ScrollState.HorizontalAmount, a.Location.Y), a.VisualElement.DesiredSize));
			return finalSize;
		}

		protected override void OnRender (DrawingContext drawingContext)
		{
			var bounds = new Rect (AdornedElement.RenderSize);
			drawingContext.PushClip (new RectangleGeometry (bounds));
			var context = new TextViewDrawContext (_view, drawingContext, bounds, bounds);
			foreach (var a in _adornments)
				a.DrawCallback?.Invoke (context, a);
			drawingContext.Pop ();
		}
	}

	/// <summary>The common part of the managers: the layer, the view, and adding the adornments again when the tags,
	/// the text or the layout changed.</summary>
	public abstract class AdornmentManagerBase<TView> where TView : class, ITextView
	{
		readonly DocumentTagSet _tagSet;
		readonly ITextDocument _document;
		bool _refreshing, _refreshAgain, _closed;

		protected AdornmentManagerBase (TView view, AdornmentLayerDefinition layerDefinition)
		{
			View = view ?? throw new ArgumentNullException (nameof (view));
			AdornmentLayer = new AdornmentLayer (view, layerDefinition);
			_document = view.CurrentSnapshot.Document;
			_tagSet = DocumentTagSet.Get (_document);
			_tagSet.Changed += OnChanged;
			_document.TextChanged += OnChanged;
			view.TextAreaLayout += OnChanged;
			// The first adornments are added once the derived manager is made.
			view.VisualElement?.Dispatcher.BeginInvoke (RefreshAdornments);
		}

		public TView View { get; }
		public IAdornmentLayer AdornmentLayer { get; }

		void OnChanged (object sender, EventArgs e)
		{
			var dispatcher = View.VisualElement?.Dispatcher;
			if (dispatcher == null || dispatcher.CheckAccess ()) RefreshAdornments ();
			else dispatcher.BeginInvoke (RefreshAdornments);
		}

		/// <summary>Takes the adornments off and adds them again for the current tags.</summary>
		public void RefreshAdornments ()
		{
			if (_closed) return;
			// Adding an adornment may change the tags (a manager that finds its tag stale clears it): that refreshes once more afterwards.
			if (_refreshing)
			{
				_refreshAgain = true;
				return;
			}
			_refreshing = true;
			try
			{
				do
				{
					_refreshAgain = false;
					AdornmentLayer.RemoveAllAdornments (AdornmentChangeReason.TextStructureChanged);
					AddAdornments (_tagSet, View.CurrentSnapshot);
				}
				while (_refreshAgain && !_closed);
			}
			finally { _refreshing = false; }
		}

		private protected abstract void AddAdornments (DocumentTagSet tagSet, ITextSnapshot snapshot);

		/// <summary>Detaches the manager from its view.</summary>
		public void Close ()
		{
			if (_closed) return;
			_closed = true;
			_tagSet.Changed -= OnChanged;
			_document.TextChanged -= OnChanged;
			View.TextAreaLayout -= OnChanged;
			OnClosed ();
		}

		protected virtual void OnClosed ()
		{
		}
	}

	/// <summary>Adds one adornment (usually a visual element) for each tag of its type, on the line where the tag's range starts.</summary>
	public abstract class IntraLineAdornmentManagerBase<TView, TTag> : AdornmentManagerBase<TView> where TView : class, ITextView where TTag : ITag
	{
		protected IntraLineAdornmentManagerBase (TView view, AdornmentLayerDefinition layerDefinition) : base (view, layerDefinition) { }

		private protected override void AddAdornments (DocumentTagSet tagSet, ITextSnapshot snapshot)
		{
			foreach (var tagRange in tagSet.GetTags<TTag> (snapshot).ToArray ())
				AddAdornment (View.GetViewLine (tagRange.SnapshotRange.StartOffset), tagRange);
		}

		protected abstract void AddAdornment (ITextViewLine viewLine, TagSnapshotRange<TTag> tagRange);
	}

	/// <summary>Adds an adornment for each line part of each tag of its type (a highlight drawn behind the text).</summary>
	public abstract class DecorationAdornmentManagerBase<TView, TTag> : AdornmentManagerBase<TView> where TView : class, ITextView where TTag : ITag
	{
		bool _isActive;

		/// <param name="isForLanguage">Whether a language made the manager (kept).</param>
		protected DecorationAdornmentManagerBase (TView view, AdornmentLayerDefinition layerDefinition, bool isForLanguage) : base (view, layerDefinition) { }

		/// <summary>Only an active manager adds adornments.</summary>
		public bool IsActive
		{
			get => _isActive;
			set
			{
				_isActive = value;
				RefreshAdornments ();
			}
		}

		private protected override void AddAdornments (DocumentTagSet tagSet, ITextSnapshot snapshot)
		{
			if (!_isActive) return;
			foreach (var tagRange in tagSet.GetTags<TTag> (snapshot).ToArray ())
			{
				var range = tagRange.SnapshotRange;
				for (int line = range.StartPosition.Line; line <= range.EndPosition.Line; line++)
				{
					var textLine = snapshot.Lines[line];
					int start = Math.Max (range.StartOffset, textLine.StartOffset), end = Math.Min (range.EndOffset, textLine.EndOffset);
					// The line a range ends at the start of is not part of it.
					if (line > range.StartPosition.Line && line == range.EndPosition.Line && range.EndPosition.Character == 0) break;
					var viewLine = View.GetViewLine (start);
					TextBounds first = viewLine.GetCharacterBounds (start), last = viewLine.GetCharacterBounds (end);
					var bounds = new TextBounds (first.X + View.ScrollState.HorizontalAmount, first.Y, Math.Max (0, last.X - first.X), Math.Max (first.Height, viewLine.Bounds.Height));
					AddAdornment (AdornmentChangeReason.TextStructureChanged, viewLine, new TagSnapshotRange<TTag> (new TextSnapshotRange (snapshot, start, end), tagRange.Tag), bounds);
				}
			}
		}

		protected abstract void AddAdornment (AdornmentChangeReason reason, ITextViewLine viewLine, TagSnapshotRange<TTag> tagRange, TextBounds bounds);
	}
}
