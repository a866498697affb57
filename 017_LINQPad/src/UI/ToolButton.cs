/*
 * Provides a flat toolbar button whose look is painted in code: a shared template supplies only a
 * Border around a ContentPresenter, and UpdateAppearance fills and outlines that border from the
 * pressed, checked and hover states. Content comes from a fixed element, from text with an
 * optional glyph and shortcut label, or from a callback that is rerun whenever the enabled state
 * or theme changes. Toggle buttons flip IsChecked on each click. A converter reports whether a
 * value is a string of at least two characters other than an ellipsis.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using QuaneniaSoftware.Windows.Themes;
using Thickness = System.Windows.Thickness;

namespace LINQPad.UI
{
	internal class ButtonMinWidthStringContentConverter : IValueConverter
	{
		public static readonly IValueConverter Instance = new ButtonMinWidthStringContentConverter();

		/// <summary>
		/// Yields a bool: "OK" gives true, while "X", "..." and any non-string value give false.
		/// </summary>
		public object Convert( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			return value is string s && s.Length >= 2 && s != "...";
		}

		public object ConvertBack( object value, Type targetType, object parameter, System.Globalization.CultureInfo culture )
		{
			throw new NotImplementedException();
		}
	}

	internal class ToolButton : ButtonBase, IApplyTheme
	{
		/// <summary>
		/// Root Border of the template; it stays null until OnApplyTemplate runs, and
		/// UpdateAppearance does nothing until then.
		/// </summary>
		private Border _border;
		/// <summary>
		/// Set only by the callback constructors; when null, RefreshContent leaves Content
		/// unchanged.
		/// </summary>
		private Func<ToolButton, UIElement> _contentFunc;
		private bool _isChecked;

		#region Static

		private const int DefaultPaddingForContent = 2, DefaultLeftRightPaddingForText = 3;
		private static ControlTemplate _controlTemplate;

		#endregion

		public event EventHandler IsCheckedChanged;

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				// Assigning the same value raises no event; otherwise the border is repainted
				// before IsCheckedChanged handlers run.
				if( _isChecked == value )
					return;
				_isChecked = value;
				UpdateAppearance();
				IsCheckedChanged?.Invoke( this, EventArgs.Empty );
			}
		}

		public bool IsToggle { get; set; }

		public bool Visible
		{
			get => Visibility == Visibility.Visible;
			set => Visibility = value.VisibleOrCollapsed();
		}

		public string Text { get; private set; }
		public TextBlock TextBlock { get; private set; }

		public ToolButton( bool variableWidth = false, double padding = DefaultPaddingForContent )
		{
			Template = ControlTemplate;
			Padding = new Thickness( padding );

			// Binding Width to ActualHeight keeps fixed-width buttons square.
			if( !variableWidth )
				this.SetBinding( FrameworkElement.WidthProperty, new Binding { Path = new PropertyPath( "ActualHeight" ), RelativeSource = RelativeSource.Self } );

			BorderThickness = new Thickness( 1 );
			Focusable = false;

			this.BindToResource( ForegroundProperty, AssetResourceKeys.WindowForegroundNormalBrushKey );
			this.SetValue( ToolTipService.ShowDurationProperty, ThemerX.ToolTipDuration );
		}

		public ToolButton( UIElement child, bool variableWidth = false, double padding = DefaultPaddingForContent ) : this( variableWidth, padding )
		{
			Content = child;
		}

		public ToolButton( string text, double leftRightPadding = DefaultLeftRightPaddingForText, FrameworkElement glyph = null, string shortcutString = null ) : this( true )
		{
			SetText( text, leftRightPadding, glyph, shortcutString );
		}

		public void SetText( string text, double leftRightPadding = DefaultLeftRightPaddingForText, FrameworkElement glyph = null, string shortcutString = null )
		{
			Text = text;

			// Each call builds a new TextBlock and replaces the TextBlock property, so a reference
			// kept from an earlier call points at a block no longer shown.
			TextBlock = text.ToTextBlock( true, fontSize: null ).UnderlineAccelerator();
			var child = TextBlock;
			child.Padding = new Thickness( leftRightPadding, child.Padding.Top, leftRightPadding, child.Padding.Bottom + ThemerX.TextBottomMarginAdjustment * 2 );
			child.Margin = new Thickness();
			child.VerticalAlignment = VerticalAlignment.Center;

			// Plain text becomes the content directly; a glyph or shortcut puts glyph, text and
			// shortcut in a horizontal row.
			if( glyph == null && string.IsNullOrEmpty( shortcutString ) )
			{
				Content = child;
				return;
			}

			var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
			if( glyph != null )
				sp.AddChildren( glyph.WithMargin( right: 2, top: 1 ) );
			sp.AddChildren( child );

			if( shortcutString != null )
			{
				var s = shortcutString.ToTextBlock();
				// The shortcut label copies the text's vertical and right padding, uses a left
				// padding of 3, is half a point smaller and takes its colour from the theme.
				s.Padding = new Thickness( 3, child.Padding.Top, child.Padding.Right, child.Padding.Bottom );
				s.FontSize -= 0.5;
				s.VerticalAlignment = VerticalAlignment.Center;
				s.BindToTheme( TextBlock.ForegroundProperty, nameof( ThemerX.KeyboardShortcutBrush ) );
				sp.AddChildren( s );
			}

			Content = sp;
		}

		public ToolButton( Func<ToolButton, UIElement> childFunc, double padding = DefaultPaddingForContent )
			: this( childFunc, false, padding ) { }

		public ToolButton( Func<ToolButton, UIElement> childFunc, bool variableWidth, double padding = DefaultPaddingForContent )
			: this( variableWidth, padding )
		{
			_contentFunc = childFunc;
			// Content is built now and again on each enabled change or theme apply, so the
			// callback can shape it from the button's current state.
			RefreshContent();
		}

		public void RefreshContent()
		{
			if( _contentFunc != null )
				Content = _contentFunc( this );
		}

		protected override void OnPropertyChanged( DependencyPropertyChangedEventArgs e )
		{
			if( e.Property == IsEnabledProperty || e.Property == IsPressedProperty || e.Property == IsMouseOverProperty )
			{
				if( e.Property == IsEnabledProperty )
					RefreshContent();
				UpdateAppearance();
			}
			base.OnPropertyChanged( e );
		}

		protected override void OnClick()
		{
			// IsChecked flips before base.OnClick raises Click, so Click handlers already see the
			// new state.
			if( IsToggle )
				IsChecked = !IsChecked;
			base.OnClick();
		}

		public void ApplyTheme( bool init = false )
		{
			RefreshContent();
			UpdateAppearance();
			if( Content is IApplyTheme apptch )
				apptch.ApplyTheme( init );
		}

		public override void OnApplyTemplate()
		{
			// The template's only visual child is the Border; Padding is copied to it by hand
			// because the template binds nothing.
			_border = ( Border )GetVisualChild( 0 );
			_border.Padding = Padding;
			_border.BorderThickness = new Thickness( 1 );
			_border.CornerRadius = new CornerRadius( ThemerX.UseMacStyling ? 4 : 3 );
			UpdateAppearance();
		}

		public static System.Windows.Media.Color Pale =>
			ThemerX.IsDark
				? System.Windows.Media.Color.FromArgb( 60, 0, 100, 255 )
				: System.Windows.Media.Color.FromRgb( 0xf1, 0xf7, 0xff );

		public static System.Windows.Media.Color Strong =>
			ThemerX.IsDark
				? System.Windows.Media.Color.FromArgb( 120, 0, 100, 255 )
				: System.Windows.Media.Color.FromRgb( 0xd8, 0xe5, 0xf7 );

		public static System.Windows.Media.Color VeryStrong =>
			ThemerX.IsDark
				? System.Windows.Media.Color.FromArgb( 200, 50, 150, 255 )
				: System.Windows.Media.Color.FromRgb( 0xb8, 0xcb, 0xe5 );
		private void UpdateAppearance()
		{
			if( _border == null )
				return;

			if( IsMouseOver || IsChecked || IsPressed )
			{
				// Pressed outranks checked, which outranks hover. The outline is the midpoint of a
				// fixed blue and the fill: with the light Pale fill, (0x66+0xf1)/2 gives R 0xab,
				// then G 0xcf and B 0xf3.
				var background = IsPressed ? VeryStrong : IsChecked ? Strong : Pale;
				_border.Background = background.ToBrush();
				var borderColor = System.Windows.Media.Color.FromRgb( 0x66, 0xa7, 0xe8 );
				borderColor = System.Windows.Media.Color.FromRgb( ( byte )( ( borderColor.R + background.R ) / 2 ), ( byte )( ( borderColor.G + background.G ) / 2 ), ( byte )( ( borderColor.B + background.B ) / 2 ) );
				if( ThemerX.IsDark )
					borderColor = borderColor.WithTransparency( 200 );
				_border.BorderBrush = borderColor.ToBrush();
				return;
			}

			_border.Background = Brushes.Transparent;
			_border.BorderBrush = Brushes.Transparent;
		}

		/// <summary>
		/// Created lazily once and shared by every instance.
		/// </summary>
		static ControlTemplate ControlTemplate => _controlTemplate ??=
			new ControlTemplate( typeof( ButtonBase ) )
			{
				VisualTree = Factory.Create<Border>()
					.AddChild( Factory.Create<ContentPresenter>() )
			};
	}
}
