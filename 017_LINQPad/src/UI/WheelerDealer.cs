/*
 * Routes a wheel or trackpad delta to whatever lies under the mouse, hit-testing open popups
 * before the root visual. Control, Alt or Windows zoom an IZoomable or editor view, while no
 * modifier or Shift scrolls a ScrollViewer or the editor view, often dropping the weaker axis. A
 * shared stopwatch, restarted by every scroll, blocks zooming for 100 ms afterwards. A true result
 * means the event was consumed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using EditorView = QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives.EditorView;


namespace LINQPad.UI;

static class WheelerDealer
{
	public static bool HandleWheelEvent( UIElement rootVisual, double deltaX, double deltaY, ModifierKeys modifiers )
	{
		if( deltaX == 0 && deltaY == 0 )
			return false;
		// Events arriving off the root visual's dispatcher thread are left unhandled.
		if( rootVisual.Dispatcher?.Thread != Thread.CurrentThread )
			return false;

		// Popups have their own HwndSources, so each is hit-tested first and the first popup hit
		// wins over the root visual.
		var possibleContainers = PresentationSource.CurrentSources.OfType<HwndSource>()
		                                           .Select( h => h.RootVisual )
		                                           .OfType<FrameworkElement>()
		                                           .Where( f => f.Parent is Popup p
		                                                        && p.Dispatcher?.Thread == Thread.CurrentThread );

		var hit = possibleContainers.Select( p => p.HitTestForReal( Mouse.GetPosition( p ) ) ).Where( x => x != null ).FirstOrDefault();

		if( hit == null )
		{
			hit = rootVisual.HitTestForReal( Mouse.GetPosition( rootVisual ) );
			if( hit == null )
				return false;
		}

		if( hit.FindParent<Microsoft.Msagl.WpfGraphControl.AutomaticGraphLayoutControl>() != null )
			return false;

		IEditorView editorView = hit.FindParent<EditorView>();
		var scrollViewer = hit.FindParent<ScrollViewer>();
		var zoomable = hit.FindParent<IZoomable>();
		RichTextBox rtb = null;

		// Inside an editor view, an outer ScrollViewer is kept only when a RichTextBox also
		// encloses the hit; otherwise the editor view scrolls itself.
		if( editorView != null && scrollViewer != null )
		{
			rtb = hit.FindParent<RichTextBox>();
			if( rtb == null )
				scrollViewer = null;
		}

		if( scrollViewer == null && editorView == null && zoomable == null ) return false;

		if( modifiers is ModifierKeys.Control or ModifierKeys.Alt or ModifierKeys.Windows && ( editorView != null || zoomable != null ) )
		{
			if( modifiers == ModifierKeys.Control && editorView != null )
				return false;

			// Within 100 ms of a scroll, a modified event skips zooming and falls through to
			// checks below that return false.
			if( _lastScrollGesture.ElapsedMilliseconds > 100 )
			{
				if( deltaY == 0 ) return true;
				// On Windows, or with conventional scrolling, the step depends only on sign:
				// deltaY 3 gives +0.1 (+0.05 on Mac); otherwise half the delta is used. Alt resets
				// zoom to 1.
				var val = deltaY / 2;

				if( LocalUserOptions.Instance.EnableConventionalMouseScrollingActual || !GlobalConstants.IsMac )
					val = ( val > 0 ? 1 : -1 ) * ( GlobalConstants.IsMac ? 0.05 : 0.1 );

				if( modifiers == ModifierKeys.Alt )
					SetZoomLevel( 1 );
				else
					SetZoomLevel( GetZoomLevel() + val );

				return true;
			}
		}

		if( editorView == null && scrollViewer == null ) return false;

		if( modifiers is not (ModifierKeys.None or ModifierKeys.Shift) )
			return false;

		_lastScrollGesture.Restart();

		var hOffset = scrollViewer?.HorizontalOffset ?? editorView.ScrollState.HorizontalAmount;
		var hDelta = deltaX;
		var vDelta = deltaY;

		if( editorView != null && editorView.ScrollState.HorizontalAmount == 0 && editorView.Scroller.HorizontalScrollMaximum == 0 ||

		    scrollViewer is { HorizontalScrollBarVisibility: ScrollBarVisibility.Hidden or ScrollBarVisibility.Disabled } )
		{
			hDelta = 0;
		}

		// At the left edge, a vertical gesture drops any horizontal part below 0.3.
		if( hOffset == 0 && vDelta != 0 && Math.Abs( hDelta ) < 0.3 )
			hDelta = 0;

		// One axis is dropped when the other is over three times larger: hDelta 0.5 with vDelta 2
		// gives 1.5 < 2, so hDelta becomes 0; hDelta 1 with vDelta 2 keeps both. Deltas both under
		// 0.1 use ratio 1, so the larger alone survives.
		var ratio = 3d;
		if( Math.Abs( hDelta ) < 0.1 && Math.Abs( vDelta ) < 0.1 )
			ratio = 1;

		if( hDelta != 0d && Math.Abs( hDelta * ratio ) < Math.Abs( vDelta ) )
			hDelta = 0;
		else
		if( vDelta != 0d && Math.Abs( vDelta * ratio ) < Math.Abs( hDelta ) )
			vDelta = 0;

		// Climbs nested ScrollViewers until one can move in the delta's direction; a negative
		// delta raises the offset. An editor view stops the climb, and if no ancestor can move the
		// event is still consumed.
		while( scrollViewer != null )
		{
			var add = vDelta != 0 && vDelta < 0;
			var vOkay = add && scrollViewer.VerticalOffset < scrollViewer.ExtentHeight - scrollViewer.ViewportHeight || vDelta != 0 && !add && scrollViewer.VerticalOffset > 0;
			var hOkay = hDelta != 0 && ( hDelta < 0 && scrollViewer.HorizontalOffset < scrollViewer.ExtentWidth - scrollViewer.ViewportWidth || hDelta != 0 && !( hDelta < 0 ) && scrollViewer.HorizontalOffset > 0 );

			if( vOkay || hOkay )
				break;

			if( editorView != null )
			{
				scrollViewer = null;
				break;
			}

			scrollViewer = scrollViewer.FindParent<ScrollViewer>();
			if( scrollViewer == null )
				return true;
		}

		// A DataGrid scrolling by item measures offsets in items, so its vertical step becomes
		// whole items.
		var nativeLineScrolling = scrollViewer != null &&
		                          ScrollUnit.Item.Equals( hit.FindParent<DataGrid>()?.GetValue( VirtualizingPanel.ScrollUnitProperty ) );

		if( LocalUserOptions.Instance.EnableConventionalMouseScrollingActual )
		{
			// Magnitudes become at least 1 while zero stays zero, so a 0.2 delta moves one full
			// step: 30 pixels, one item, or two editor lines.
			hDelta = Math.Sign( hDelta ) * Math.Max( 1, Math.Abs( hDelta ) );
			vDelta = Math.Sign( vDelta ) * Math.Max( 1, Math.Abs( vDelta ) );

			if( scrollViewer != null )
			{
				const int lineHeight = 30;
				var actualLineHeight = nativeLineScrolling ? 1 : lineHeight;
				scrollViewer.ScrollToHorizontalOffset( scrollViewer.HorizontalOffset - lineHeight * hDelta );
				scrollViewer.ScrollToVerticalOffset( scrollViewer.VerticalOffset - actualLineHeight * vDelta );
			}
			else
			{
				if( hDelta != 0 )
					editorView.Scroller.ScrollHorizontallyByPixels( -hDelta * editorView.DefaultCharacterWidth * 5 );
				if( vDelta != 0 )
					editorView.Scroller.ScrollVerticallyByLine( -Convert.ToInt32( vDelta ) * 2 );
			}
		}
		else
		{
			// Otherwise deltas scale to pixels, 30 per unit horizontally and 50 vertically, or
			// whole items for an item-scrolling DataGrid.
			hDelta *= 30.0;
			if( nativeLineScrolling )
				vDelta = Math.Sign( vDelta ) * Math.Max( 1, Math.Abs( vDelta ) );
			else
				vDelta *= 50.0;

			if( scrollViewer != null )
			{
				scrollViewer.ScrollToHorizontalOffset( scrollViewer.HorizontalOffset - hDelta );
				scrollViewer.ScrollToVerticalOffset( scrollViewer.VerticalOffset - vDelta );
			}
			else
			{
				editorView.Scroller.ScrollHorizontallyByPixels( -hDelta );
				editorView.Scroller.ScrollVerticallyByPixels( -vDelta );
			}
		}

		return true;

		// An IZoomable takes precedence over the editor view for zoom.
		double GetZoomLevel() => zoomable != null ? zoomable.ZoomFactor : editorView.SyntaxEditor.ZoomLevelVirtual;

		void SetZoomLevel( double zoomLevel )
		{
			if( zoomable != null ) zoomable.ZoomFactor = zoomLevel; else editorView.SyntaxEditor.ZoomLevelVirtual = zoomLevel;
		}
	}

	private static Stopwatch _lastScrollGesture = Stopwatch.StartNew();
}
