/*
 * Computes where diagnostics fall along each editor view's vertical scroll bar and draws them as
 * colored ticks. The manager merges language-service diagnostics (excluding unused-symbol ones)
 * with extra warning and error offsets, translating each to the document's current snapshot. Every
 * change calls Update, which is debounced so a burst of changes leads to one recompute. For each
 * view it ensures a DiagnosticMarginControl inside the scroll bar overlay, maps each offset to a
 * fraction of the scroll extent, drops marks closer together than the control's resolution with
 * errors winning over warnings, and hands the fractions to the control to render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using System.Media;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Outlining;
using LINQPad.Threading;
using System.Diagnostics;
using QuaneniaSoftware.Text;
using System.Windows;

namespace LINQPad.UI
{
	class DiagnosticMarginManager
	{
		/// <summary>
		/// Shared by all Update calls; a waiting call that is superseded by a later one gets false
		/// and exits.
		/// </summary>
		Debouncer _throttler = new Debouncer(200);
		List<TextSnapshotOffset> _additionalWarnings = new List<TextSnapshotOffset>();
		List<TextSnapshotOffset> _additionalErrors = new List<TextSnapshotOffset>();
		IList<(TextSnapshotRange range, LanguageServices.SourceDiagnostic diag)> _diagnostics = new List<(TextSnapshotRange, LanguageServices.SourceDiagnostic)>();
		
		public IList<(TextSnapshotRange range, LanguageServices.SourceDiagnostic diag)> Diagnostics
		{
			get => _diagnostics;
			set
			{
				// Null is replaced with an empty list, so Update can always enumerate it.
				_diagnostics = value ?? new List<(TextSnapshotRange, LanguageServices.SourceDiagnostic)>();
				Update();
			}
		}
		
		public void AddAdditionalWarning(int offset)
		{
			// The offset is tied to the snapshot current now, so later edits can be mapped forward
			// when Update translates it.
			_additionalWarnings.Add(new TextSnapshotOffset(_editor.Document.CurrentSnapshot, offset));
			Update();
		}
		
		public void AddAdditionalError(int offset)
		{
			_additionalErrors.Add(new TextSnapshotOffset(_editor.Document.CurrentSnapshot, offset));
			Update();
		}		

		public void ClearAdditionalWarningsAndErrors()
		{
			_additionalWarnings.Clear();
			_additionalErrors.Clear();
			Update();
		}

		public DiagnosticMarginManager(QueryEditor editor)
		{
			_editor = editor;
		}
		
		/// <summary>
		/// Async void: callers fire and forget, and each call recomputes every view from the
		/// current data.
		/// </summary>
		public async void Update()
		{
			// debounce
			if (!await _throttler.WaitBSync())
				return;

			// Checked after the wait, because the editor may have been disposed while the debounce
			// was pending.
			if (_editor.IsDisposed)
				return;
						
			if (_editor.QueryControl.Query.IsSourceGenerated)
				return;

			// The query is lazy, so it is enumerated and translated again for each view.
			var entries =
				Diagnostics.Where(d => !d.diag.IsUnusedSymbol)
					.Select(d => (offset: d.range.TranslateTo(_editor.Document.CurrentSnapshot, TextRangeTrackingModes.Default).StartOffset, d.diag.IsWarning))
					.Concat(
						_additionalWarnings.Select(offset => (offset.TranslateTo(_editor.Document.CurrentSnapshot, TextOffsetTrackingMode.Surrounding).Offset, true)))
					.Concat(
						_additionalErrors.Select(offset => (offset.TranslateTo(_editor.Document.CurrentSnapshot, TextOffsetTrackingMode.Surrounding).Offset, false)));			
			
			var sw = Stopwatch.StartNew();
			
			// first, find all views for this edited document
			foreach (var view in _editor.Views)
			{
				#region ensure border and overlay controls
								
				// An existing Grid child is reused; any other child is replaced by a new Grid.
				if (view.VerticalScrollBarOverlay.Child as Grid is not { } grid)
					view.VerticalScrollBarOverlay.Child = grid = new Grid();
				
				if (grid.Children.OfType<DiagnosticMarginControl>().FirstOrDefault() is not { } dc)
					grid.Children.Add(dc = new DiagnosticMarginControl());

				#endregion
				
				var scrollState = view.ScrollState;
				var scroller = view.Scroller;
				var errorOffsets = new List<double>();
				var warningOffsets = new List<double>();
				var lastPosition = -1.0;
				bool? lastDiagnosticWasWarning = null;
				// Viewport size plus scroll maximum gives the full extent, so dividing a scroll
				// value by it yields a fraction from 0 at the top.
				var maxExtent = view.SyntaxEditor.IsWordWrapEnabled ? scroller.VerticalScrollViewPortSize + scroller.VerticalScrollMaximum : scroller.VerticalScrollViewPortSize + scroller.VerticalScrollMaximum;
				
				var resolution = dc.Resolution;

				foreach (var (offset, isWarning) in entries)
				{
					// Get target scroll position.
					var lineTarget = view.GetViewLine(offset).StartPosition;

					var position = scroller.TextPositionToVerticalScrollValue(lineTarget) / maxExtent;
										
					// Merging compares only with the last kept entry, so it depends on entry
					// order. E.g. with resolution 0.01, a warning at 0.400 then an error at 0.405
					// removes the warning and keeps the error; an error then a warning keeps just
					// the error.
					if (Math.Abs(position - lastPosition) < resolution && lastDiagnosticWasWarning != null)
					{
						// we've seen this position recently and the warning in this entry would be lost anyway - ignore
						if (isWarning == lastDiagnosticWasWarning.Value)
							continue;
						
						// previous one was an error - this entry doesn't matter - ignore
						if (isWarning)
							continue;
							
						// take away the warning we've previously added - this position is an error instead
						warningOffsets.RemoveAt(warningOffsets.Count - 1);
					}
					
					lastPosition = position;
					lastDiagnosticWasWarning = isWarning;
										
					if (isWarning)
						warningOffsets.Add(position);
					else
						errorOffsets.Add(position);
				}
				
				// Arrays are copied out so the control keeps its own snapshot of the positions.
				dc.SetOffsets(errorOffsets.ToArray(), warningOffsets.ToArray());
			}
			
			sw.Stop();
		}

		QueryEditor _editor;
	}
	
	class DiagnosticMarginControl : FrameworkElement
	{
		public DiagnosticMarginControl()
		{
			IsHitTestVisible = false;
		}
		
		/// <summary>
		/// One slot per mark height over the track between the scroll buttons: ActualHeight 636
		/// gives (636 − 36) / 6 = 100 slots, resolution 0.01; NaN or under 50 falls back to 500
		/// slots, 0.002.
		/// </summary>
		public double Resolution => 1 / ((double.IsNaN(ActualHeight) || ActualHeight < 50 ? 500 : (ActualHeight - scrollButtonHeight * 2) / markHeight));

		public void SetOffsets(double[] errorOffsets, double[] warningOffsets)
		{
			_errorOffsets = errorOffsets;
			_warningOffsets = warningOffsets;					
			InvalidateVisual();
		}
		
		protected override void OnRender(DrawingContext dc)
		{
			// note: these need to be local so they're ref-captured in local function
			
			var top = scrollButtonHeight;
			// The track excludes the scroll button height at both the top and the bottom.
			var space  = ActualHeight - top - scrollButtonHeight;
			
			if (space is < 50)
				return;
			
			// Marks fill the right-hand quarter of the margin.
			var width = ActualWidth / 4;
			var height = markHeight;
			var brush = ThemerX.ErrorMarginColor.ToBrush();

			void DrawMark(double offset)
			{
				// E.g. offset 0.5 with a 600-pixel track puts the mark's top at 18 + 300 = 318.
				dc.DrawRectangle(brush, null, new Rect(ActualWidth - width, offset * space + top, width, height));
			}

			foreach (var offset in _errorOffsets)
				DrawMark(offset);

			// Warnings are drawn after errors, so they paint over any overlapping error mark.
			brush = ThemerX.WarningMarginColor.ToBrush();
			
			foreach (var offset in _warningOffsets)
				DrawMark(offset);

			base.OnRender(dc);
		}
		
		double[] _errorOffsets = [ 0, 0.3, 0.5, 1.0 ];
		double[] _warningOffsets = [ 0.1, 0.8 ];
		
		double scrollButtonHeight = 18;
		double markHeight = 6;
	}
}
