// Stands in for the view part of the suite's WPF syntax editor (QuaneniaSoftware.Windows.Controls.SyntaxEditor):
// IEditorView with its scroll state and scroller, the EditorView control and the owning SyntaxEditor's zoom.
// Only what 017's wheel handling (WheelerDealer) calls. The view here is a ScrollViewer-based control: the
// scroller moves its ScrollViewer, and the zoom scales the editor's content.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor
{
	public interface IEditorView
	{
		IEditorViewScrollState ScrollState { get; }
		IEditorViewScroller Scroller { get; }
		double DefaultCharacterWidth { get; }
		SyntaxEditor SyntaxEditor { get; }
	}

	public interface IEditorViewScrollState
	{
		/// <summary>The horizontal scroll position in pixels.</summary>
		double HorizontalAmount { get; }
	}

	public interface IEditorViewScroller
	{
		double HorizontalScrollMaximum { get; }
		void ScrollHorizontallyByPixels (double pixels);
		void ScrollVerticallyByPixels (double pixels);
		void ScrollVerticallyByLine (int lines);
	}

	/// <summary>The editor control: hosts its views and scales them by ZoomLevelVirtual (1 = 100%).</summary>
	public partial class SyntaxEditor : ContentControl
	{
		double _zoomLevel = 1;

		public double ZoomLevelVirtual
		{
			get => _zoomLevel;
			set
			{
				_zoomLevel = Math.Clamp (value, 0.25, 5);
				LayoutTransform = _zoomLevel == 1 ? Transform.Identity : new ScaleTransform (_zoomLevel, _zoomLevel);
			}
		}
	}
}

namespace QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives
{
	/// <summary>One view of an editor: its text area in a ScrollViewer.</summary>
	public class EditorView : ContentControl, IEditorView, IEditorViewScrollState, IEditorViewScroller
	{
		readonly ScrollViewer _scrollViewer = new () { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

		public EditorView () => base.Content = _scrollViewer;

		/// <summary>The text area shown (inside the view's ScrollViewer).</summary>
		public new object Content
		{
			get => _scrollViewer.Content;
			set => _scrollViewer.Content = value;
		}

		public double LineHeight => FontSize * FontFamily.LineSpacing;

		public IEditorViewScrollState ScrollState => this;
		public IEditorViewScroller Scroller => this;
		public double DefaultCharacterWidth => FontSize * 0.6;
		public SyntaxEditor SyntaxEditor => FindEditor (this);

		double IEditorViewScrollState.HorizontalAmount => _scrollViewer.HorizontalOffset;
		double IEditorViewScroller.HorizontalScrollMaximum => _scrollViewer.ScrollableWidth;

		void IEditorViewScroller.ScrollHorizontallyByPixels (double pixels) => _scrollViewer.ScrollToHorizontalOffset (_scrollViewer.HorizontalOffset + pixels);
		void IEditorViewScroller.ScrollVerticallyByPixels (double pixels) => _scrollViewer.ScrollToVerticalOffset (_scrollViewer.VerticalOffset + pixels);
		void IEditorViewScroller.ScrollVerticallyByLine (int lines) => _scrollViewer.ScrollToVerticalOffset (_scrollViewer.VerticalOffset + lines * LineHeight);

		static QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor FindEditor (DependencyObject d)
		{
			while (d != null && d is not QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor)
				d = VisualTreeHelper.GetParent (d) ?? LogicalTreeHelper.GetParent (d);
			return (QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor) d;
		}
	}
}
