/*
 * Static builders for common dialog pieces: two-sided rows, themed headings and notes, bordered
 * stacks, toolbar popup buttons and hyperlinks. Each call returns a newly configured element built
 * through fluent extension helpers for children, docking and theme binding.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LINQPad.UI
{
	class ControlFactory
	{
		public static DockPanel LeftRight (UIElement left, UIElement right, bool fillLeft = false, bool fillRight = false)
		{
			// The filling side is added last so it takes the remaining space; if both flags are
			// set, the left side fills.
			var panel = new DockPanel { LastChildFill = fillLeft | fillRight };

			if (fillLeft)
				return panel.AddChildren (right.WithDock (Dock.Right), left);

			if (fillRight)
				return panel.AddChildren (left.WithDock (Dock.Left), right);

			// With neither flag, LastChildFill is false, so the right element sits at the right
			// edge at its own width.
			return panel.AddChildren (left.WithDock (Dock.Left), right.WithDock (Dock.Right));
		}
		/// <summary>
		/// Wrapping bold heading at 1.1 times the default font size.
		/// </summary>
		public static Label ExternalHeading (string text)
		{
			return new Label
				{
					Content                   = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
					Padding                   = default,
					Margin                    = new Thickness (1, 2, 0, 5),
					HorizontalAlignment       = HorizontalAlignment.Left,
					FontWeight                = FontWeights.Bold,
					FontSize                  = ThemerX.DefaultFontSize * 1.1
				};
		}

		public static Label InternalHeading (string text)
		{
			return new Label
				{
					Content             = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
					Padding             = default,
					FontWeight          = FontWeights.Bold,
					Margin              = new Thickness (0, 0, 0, 4),
					HorizontalAlignment = HorizontalAlignment.Left
				}
				.BindToTheme (Label.ForegroundProperty, "HeadingTextBrush");
		}

		/// <summary>
		/// A string becomes a multi-line TextBlock with the green theme brush; any other content is
		/// used as is.
		/// </summary>
		public static Label InternalNote (object content)
		{
			return new Label
				{
					Content             = content is string s ? s.ToTextBlock (lineBreaks: true, lineSpacing: 1.3).BindToTheme (TextBlock.ForegroundProperty, "GreenTextBrush") : content,
					Padding             = default,
					Margin              = new Thickness (1, 2, 0, 3),
					HorizontalAlignment = HorizontalAlignment.Left
				};
		}

		/// <summary>
		/// Null children are dropped, so callers can pass optional items directly.
		/// </summary>
		public static ContainerStack ContainerStack (params object[] children) => 
			CreateContainer (new StackPanel().AddChildren (children.Where (c => c != null).ToArray()));

		static ContainerStack CreateContainer (StackPanel panel) => new ContainerStack (panel).WithContainerAppearance(0);

		public static QuaneniaSoftware.Windows.Controls.PopupButton ToolBarPopupButton (string text, ContextMenu menu)
		{
			var content = WpfExtensions.ToTextBlock (text, orPlainText: true).UnderlineAccelerator().VerticallyCentered();
			// Negative margins pull the label closer to the button's edges.
			content.Margin = new (-2, -1, -6, 0);
			return ToolBarPopupButton (content, menu);
		}

		public static QuaneniaSoftware.Windows.Controls.PopupButton ToolBarPopupButton (FrameworkElement content, ContextMenu menu, bool noChevron = false)
		{
			var b = new QuaneniaSoftware.Windows.Controls.PopupButton
				{
					Content = content, 
					PopupMenu = menu, 
					Focusable = false
				};

			if (noChevron)
				b.DisplayMode = QuaneniaSoftware.Windows.Controls.PopupButtonDisplayMode.CommandButton;

			// At rest and when defaulted, the button draws no background or border.
			b.Resources[QuaneniaSoftware.Windows.Themes.AssetResourceKeys.ButtonBackgroundNormalBrushKey] = 
				b.Resources[QuaneniaSoftware.Windows.Themes.AssetResourceKeys.ButtonBackgroundDefaultedBrushKey] =
					b.Resources[QuaneniaSoftware.Windows.Themes.AssetResourceKeys.ButtonBorderNormalBrushKey] =
						b.Resources[QuaneniaSoftware.Windows.Themes.AssetResourceKeys.ButtonBorderDefaultedBrushKey] = Colors.Transparent.ToBrush();

			return b;
		}

		/// <summary>
		/// A null uri gives a link with no click handler.
		/// </summary>
		public static Hyperlink CreateHyperlink (string text, Uri uri) => CreateHyperlink (text, uri == null ? null : () => LINQPad.Web.WebHelper.LaunchBrowser (uri.ToString()));

		public static Hyperlink CreateHyperlink (string text, Action a = null)
		{
			var hl = new Hyperlink (new Run (text));
			
			if (a != null)
				hl.Click += (sender, args) => a();

			return hl;
		}
	}

	/// <summary>
	/// A Border that exposes its StackPanel so children can be added after creation.
	/// </summary>
	class ContainerStack : Border
	{
		public readonly StackPanel StackPanel;
		
		public ContainerStack (StackPanel panel)
        {
			Child = StackPanel = panel;
        }
	}
}
