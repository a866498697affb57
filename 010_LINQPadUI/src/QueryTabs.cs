/*
 * Builds the WPF pieces of a query tab strip. Each tab gets a header with its title and a glyph
 * button that can show a close cross, a modified dot, a running triangle or a hover highlight.
 * There is also a plus button that shows "Restoring tabs..." until it is told startup is done, and
 * a message strip that shows either a label or a link. In QueryTabHeader, the three state flags,
 * mouse enter and leave, and theme changes all lead to UpdateAppearance, which works out glyph
 * visibility and text colour from the current state. Colours come from ThemerX, and each class's
 * ApplyTheme reapplies its brushes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;
using Path = System.Windows.Shapes.Path;
using LINQPad;

namespace LINQPad.UI
{
	class QueryTabHeader : DockPanel
	{
		/// <summary>
		/// Stacks four shapes in one grid cell, all aligned top-left so they overlap exactly. Only
		/// their Visibility decides which one the user sees.
		/// </summary>
		private class TabGlyphButton : Grid
		{		
			public readonly Path CrossGlyph;
			public readonly Shape ModifiedGlyph, HotGlyph, RunningGlyph;

			public TabGlyphButton()
			{
				Background = Brushes.Transparent;
				var size = 18d;
				// With size 18, a is 5.4 and b is 12.6, so the cross runs from (5.4,5.4) to
				// (12.6,12.6) and from (12.6,5.4) to (5.4,12.6).
				var a = (Invariant<double>)(size * .3);
				var b = (Invariant<double>)(size * .7);
				
				HorizontalAlignment = HorizontalAlignment.Center;
				VerticalAlignment = VerticalAlignment.Center;
				
				// Child order sets the z-order: the hot ellipse is at the back, then the cross,
				// then the modified dot (about 6.3 across, centred in an 18x18 border), and the
				// running triangle is on top. The triangle's points work out to (5.4,3.96),
				// (12.6,9) and (5.4,14.04).
				this.AddChildren(
					HotGlyph = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left },
					CrossGlyph = new Path { StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Data = Geometry.Parse($"M {a},{a} L {b},{b} M {b},{a} L {a},{b}") },
					new Border { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Child = 
						ModifiedGlyph = new Ellipse { Width = size * .35, Height = size * .35, Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Hidden } },
					RunningGlyph = new Polygon { Fill = ThemerX.GreenText.ToBrush(), Visibility = Visibility.Hidden, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Points = new PointCollection(new[] {
						new Point(size * .3, size * .22),
						new Point(size * .7, size * .5),
						new Point(size * .3, size * .78)})
					});
			}
		}

		QueryTabPage _tabPage;
		TabGlyphButton btnGlyph;
		TextBlock txtBlock;
		/// <summary>
		/// Each setter below returns early when the value is unchanged, so UpdateAppearance runs
		/// only on a real change.
		/// </summary>
		private bool _isDocumentModified, _isRunning, _isSelected;
		
		public string Text
		{
			get { return txtBlock.Text; }
			set { txtBlock.Text = value; }
		}

		public bool IsDocumentModified
		{
			get => _isDocumentModified;
			set
			{
				if (_isDocumentModified == value)
					return;
				_isDocumentModified = value;
				UpdateAppearance();
			}
		}

		public bool IsRunning
		{
			get => _isRunning;
			set
			{
				if (_isRunning == value)
					return;
				_isRunning = value;
				UpdateAppearance();
			}
		}

		public bool IsSelected
		{
			get => _isSelected;
			set
			{
				if (_isSelected == value)
					return;
				_isSelected = value;
				UpdateAppearance();
			}
		}

		public QueryTabHeader(QueryTabPage tabPage)
		{
			ContextMenu = GetContextMenu();

			_tabPage = tabPage;
			LastChildFill = false;
			Focusable = false;
			UseLayoutRounding = true;
			Background = Brushes.Transparent;
			this.AddChildren(
				txtBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new(1, .5, 1, 1.5) }.SetDock(Dock.Left),
				btnGlyph = new TabGlyphButton { VerticalAlignment = VerticalAlignment.Center, Margin = new(1, .5, -6, 0) }.SetDock(Dock.Right)
			);
			// Hovering over the header or over the glyph re-evaluates appearance; the glyph's own
			// hover state drives HotGlyph.
			MouseEnter += (sender, args) => UpdateAppearance();
			MouseLeave += (sender, args) => UpdateAppearance();
			btnGlyph.MouseEnter += (sender, args) => UpdateAppearance();
			btnGlyph.MouseLeave += (sender, args) => UpdateAppearance();
			
			// Closes the tab only on a middle click with left and right both released. Setting
			// Handled keeps the press from routing further.
			MouseDown += (sender, args) =>
			{
				if (args.MiddleButton == MouseButtonState.Pressed && args.LeftButton == MouseButtonState.Released && args.RightButton == MouseButtonState.Released)
				{
					tabPage.Owner?.OnCloseTabButtonClicked(tabPage);
					args.Handled = true;
				}
			};
			btnGlyph.MouseDown += (sender, args) =>
			{
				// Because && binds tighter than ||, a left press closes the tab no matter what
				// else is held. A middle press closes it only if right is released. Since this
				// marks the event handled, the header's own MouseDown handler does not also close
				// the tab.
				if (args.LeftButton == MouseButtonState.Pressed || args.MiddleButton == MouseButtonState.Pressed && args.RightButton == MouseButtonState.Released)
				{
					tabPage.Owner?.OnCloseTabButtonClicked(tabPage);
					args.Handled = true;
				}
			};
			
			// Must run after the children exist, because it sets brushes on btnGlyph's shapes and
			// then calls UpdateAppearance.
			ApplyTheme();
		}

		public void ApplyTheme()
		{
			btnGlyph.CrossGlyph.Stroke = ThemerX.IsDark ? Brushes.LightGray : ThemerX.ControlTextBrush;
			btnGlyph.HotGlyph.Fill = (ThemerX.IsDark ? Color.FromArgb(50, 255, 255, 255) : Color.FromArgb(25, 0, 0, 255)).ToBrush();
			btnGlyph.ModifiedGlyph.Fill = ThemerX.IsDark ? ThemerX.QueryTabTextModified.ToBrush() : Color.FromArgb(200, ThemerX.BlueText.R, ThemerX.BlueText.G, ThemerX.BlueText.B).ToBrush();
			btnGlyph.RunningGlyph.Fill = (ThemerX.IsDark ? Color.FromRgb(255, 190, 90) : Color.FromRgb(0, 180, 0)).ToBrush();
			UpdateAppearance();
		}

		public void UpdateAppearance()
		{
			// The button is made visible first and then overwritten, so the end result is
			// collapsed whenever the tab page does not allow closing.
			btnGlyph.SetVisible(true).Visibility = _tabPage.AllowCloseButton.VisibleOrCollapsed();
			// A selected tab that is neither modified nor running counts as hovered, so its cross
			// shows all the time. For example, a tab that is selected and modified but not hovered
			// gets mouseOver false, so the modified dot shows unless HideModifiedCircle is set.
			var mouseOver       = IsMouseOver || IsSelected && !IsDocumentModified && !IsRunning;
			var tabGlyphVisible = false;
			var setModified     = !mouseOver && !tabGlyphVisible && IsDocumentModified && !UserOptions.Instance.HideModifiedCircle;
			var glyphHot        = btnGlyph.IsMouseOver;
			btnGlyph.CrossGlyph.Visibility        = mouseOver.VisibleOrHidden();
			btnGlyph.RunningGlyph.Visibility      = tabGlyphVisible.VisibleOrHidden();
			btnGlyph.ModifiedGlyph.Visibility     = setModified.VisibleOrHidden();
			btnGlyph.HotGlyph.Visibility          = glyphHot.VisibleOrHidden();
			// Text colour priority is running, then modified and selected, then modified, then
			// plain.
			txtBlock.Foreground                   = IsRunning ? ThemerX.QueryTabTextRunning.ToBrush() : IsDocumentModified && IsSelected ? ThemerX.QueryTabTextModifiedSelected.ToBrush() : IsDocumentModified ? ThemerX.QueryTabTextModified.ToBrush() : ThemerX.QueryTabText.ToBrush();
		}

		/// <summary>
		/// Makes this tab's query current before the context menu opens, so menu commands act on
		/// the tab that was right-clicked.
		/// </summary>
		protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
		{
			MainForm.Instance.CurrentQuery = _tabPage.Query;
			base.OnMouseRightButtonDown(e);
		}

		public ContextMenu GetContextMenu() => WpfMenuBuilder.CreateDeferred(BuildContextMenu);

		private void BuildContextMenu(WpfMenuBuilder builder)
		{
			var query = MainForm.Instance.CurrentQuery = _tabPage.Query;
			// qc and query are captured by the menu actions below.
			var qc = _tabPage.QueryControl;
			
			builder.AddRange(AllCommands.Save, AllCommands.SaveAs, AllCommands.RenameScript);

			// The read-only and writable items exclude each other. Neither appears when there is
			// no path or the file does not exist. After the flag changes, UpdateQueryUI refreshes
			// the tab.
			if (!string.IsNullOrEmpty(query.FilePath) && File.Exists(query.FilePath) && ! new FileInfo(query.FilePath).IsReadOnly)
				builder.Add("Make File Read-only", () =>
				{
					new FileInfo(query.FilePath).IsReadOnly = true;
					MainForm.Instance.UpdateQueryUI(qc);
				});

			if (! string.IsNullOrEmpty(query.FilePath) && File.Exists(query.FilePath) && new FileInfo(query.FilePath).IsReadOnly)
				builder.Add("Make File Writable", () =>
				{
					// Only removing the read-only flag asks for confirmation; setting it does not.
					if (MBox.Show(MainForm.Instance, "Remove read-only flag from file - are you sure?", icon: MessageIcon.Warning, buttons: MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					{
						new FileInfo(query.FilePath).IsReadOnly = false;
						MainForm.Instance.UpdateQueryUI(qc);
					}
				});
			
			builder
				.AddSeparator()
				.Add     ("Move to New Instance", () => qc.MoveToNewInstance())
				.AddSeparator()
				.Add     (AllCommands.UploadToShare)
				.AddSeparator()	
				.AddRange(AllCommands.Close, AllCommands.CloseAll)
				.Add("Close Other Tabs", () => MainForm.Instance.CloseAll(new[] { qc.Query }))
				.AddRange(AllCommands.CloseAllUnmodified, AllCommands.CloseAllUntitled)
				.AddSeparator	()
				.AddRange(AllCommands.NewScriptSameProps, AllCommands.Clone)
				.AddSeparator()	
				.Add("Copy Full Path", WpfImages.ToImage(WpfImages.Copy, false), () => { if (!string.IsNullOrEmpty(query.FilePath)) UIProgram.SetClipboardText(query.FilePath); })
				.Add(AllCommands.OpenFileInExplorer)
				.AddSeparator  ()
				.Add(AllCommands.ShowScriptProperties);
		}
	}

	/// <summary>
	/// hotFill is 40 wide and 20 high. The plus lines run from 5 to 15 at the centre 10, and the
	/// 10-unit side margins centre the plus within the 40-unit fill. The plus starts collapsed
	/// beside the restoring text.
	/// </summary>
	class PlusButton : Grid
	{
		private Border hotFill;
		private TextBlock tbInit;
		private Path plus;
		
		public PlusButton()
		{
			var size = 20d;
			var half = (Invariant<double>)(size / 2);
			var quarter = (Invariant<double>)(size * .25);
			var threeQuarter = (Invariant<double>)(size * .75);
			
			HorizontalAlignment = HorizontalAlignment.Center;
			VerticalAlignment = VerticalAlignment.Center;
			Background = Brushes.Transparent;
			
			this.AddChildren(
				hotFill = new Border { Width = size + 20, Height = size, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new(5) },
				plus = new Path { StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Data = Geometry.Parse($"M {quarter},{half} L {threeQuarter},{half} M {half},{quarter} L {half},{threeQuarter}"), Margin = new(10, 0, 10, 0), Visibility = Visibility.Collapsed},
				tbInit = WpfExtensions.ToTextBlock("Restoring tabs...").SetMargin(5, 3)
			);
			ApplyTheme();
		}

		public void SignalAsComplete()
		{
			// Swaps the restoring text for the plus glyph once tab restoration is finished.
			Children.Remove(tbInit);
			plus.SetVisible();
		}

		public void ApplyTheme()
		{
			plus.Stroke = ThemerX.ControlTextBrush;
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			base.OnMouseEnter(e);
			// The hover fill is cleared again in OnMouseLeave.
			hotFill.Background = (ThemerX.IsDark ? Color.FromArgb(30, 255, 255, 255) : ThemerX.QueryTabHot).ToBrush();
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			hotFill.Background = Brushes.Transparent;
		}
	}

	/// <summary>
	/// Holds one child at a time, either a message label or a link. Clear removes whichever is
	/// shown.
	/// </summary>
	class MessageControl : Border
	{
		Label lbl;
		WpfLinkLabel ll;

		public void ApplyTheme()
		{
			// lbl is null until the first SetMessage, so calling this earlier does nothing.
			if (lbl != null)
				lbl.Foreground = ThemerX.WindowText.ToBrush();
		}
		
		public void Clear() => Child = null;
		
		public void SetMessage(string message, bool bold)
		{
			lbl = new Label
			{
				Content     = message,
				FontWeight  = bold ? FontWeights.Bold : FontWeights.Normal,
				Padding     = new(0),
				FontSize = ThemerX.SmallFontSize
			};
			ApplyTheme();
			// Runs after ApplyTheme so maroon overrides the theme colour for bold messages in the
			// light theme. A later ApplyTheme call resets it to WindowText.
			if (bold && ! ThemerX.IsDark)
				lbl.Foreground = Brushes.Maroon;
			
			// Hide only collapses the label and keeps it as Child; the next SetMessage creates a
			// new, visible label.
			lbl.ContextMenu = new ContextMenu().AddChildren(new MenuItem{Header = "Hide"}.AddClickHandler(_ => lbl.Visibility = Visibility.Collapsed));
			
			Child = lbl;
		}

		public void SetLink(string message, Action onClick)
		{
			ll = new()
			{
				Text = message,
				FontWeight = FontWeights.Bold,
				Padding = new(0)
			};
			ll.Click += (sender, args) => onClick();
			Child = ll;
			ApplyTheme();
		}
	}
}
