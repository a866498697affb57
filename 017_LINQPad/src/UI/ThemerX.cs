/*
 * Builds and applies the application's visual theme as static state. It decides between light,
 * dark and high contrast from system flags, user options and preview overrides, and creates four
 * Quanenia theme definitions. It then overwrites chosen Quanenia resource keys and wraps the default
 * styles of many WPF and Quanenia controls with extra setters. Init runs once at startup and ends
 * in SetTheme. ProcessThemeChange later either reapplies SetTheme alone or, when the black point
 * or Mica use has changed, makes Init rebuild the definitions. Most color and brush properties are
 * recomputed on every read from IsDark and HighContrast, so bindings to them refresh only when
 * StaticPropertyChanged fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using QuaneniaSoftware.Windows.Controls;
using QuaneniaSoftware.Windows.Controls.Editors;
using QuaneniaSoftware.Windows.Controls.Grids;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;
using QuaneniaSoftware.Windows.Themes;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListView = System.Windows.Controls.ListView;
using MenuItem = System.Windows.Controls.MenuItem;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Screen = System.Windows.Forms.Screen;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using Window = System.Windows.Window;

#nullable disable

namespace LINQPad.UI;

/// <summary>
/// All members are static and shared by the whole process. WPF bindings to its static properties
/// refresh through the StaticPropertyChanged event, which follows WPF's naming convention for
/// change notification on static properties.
/// </summary>
static class ThemerX
{
    public static bool TabletMode = false;

    public static bool UseMacStyling => GlobalConstants.IsMac;
    /// <summary>
    /// This is a reference comparison against the cached Segoe UI instance. Reading
    /// DefaultFontFamily first creates _segoeUI when Mac styling is off, so both sides are the same
    /// object. Under Mac styling _segoeUI may still be null, and the result is false.
    /// </summary>
    public static bool UseSegoeFont => DefaultFontFamily == _segoeUI;
    /// <summary>
    /// Mica applies only to the light, non-high-contrast theme on Windows inside the UI process,
    /// and a user option can turn it off. The light definition's grayscale hue and several
    /// translucent brushes depend on this value.
    /// </summary>
    public static bool UseMica => Program.InUI && !GlobalConstants.IsUnix && !GlobalConstants.IsXPF && !UseMacStyling && !IsDark && !HighContrast && !LocalUserOptions.Instance.DisableMica;

    static bool? _micaAvaiable;

    public static bool NativeMicaAvailable => _micaAvaiable ??= false;

    /// <summary>
    /// A preview value, when set, overrides the saved option.
    /// </summary>
    public static bool EnlargeFonts => EnlargeFontsPreview ?? LocalUserOptions.Instance.EnlargeAllFonts;

    /// <summary>
    /// Example: on Windows with enlarged fonts this gives 12 + 1 = 13; on Mac without them it gives
    /// 12.5.
    /// </summary>
    public static double DefaultFontSize => (GlobalConstants.IsMac ? 12.5f : 12) + (EnlargeFonts ? 1 : 0);
    /// <summary>
    /// With Segoe UI the small size equals the default. Other fonts step down by 0.5, so a Windows
    /// default of 12 gives 12 with Segoe UI.
    /// </summary>
    public static double SmallFontSize => DefaultFontSize - (UseSegoeFont ? 0 : 0.5);
    /// <summary>
    /// Segoe UI steps down by half a point and other fonts by a full point, so a default of 12
    /// gives 11.5 or 11.
    /// </summary>
    public static double SmallerFontSize => DefaultFontSize - (UseSegoeFont ? 0.5 : 1);

    /// <summary>
    /// Full opacity in dark themes and 0.3 in light ones.
    /// </summary>
    public static double DropShadowOpacity => IsDark ? 1 : 0.3;

    /// <summary>
    /// Half a unit moves from top padding to bottom padding when Segoe UI is in use, so text sits
    /// slightly higher while the control's total height stays the same. ButtonPadding, the combo
    /// box padding and MenuItemPadding all apply it.
    /// </summary>
    public static double TextBottomMarginAdjustment => UseSegoeFont ? 0.5 : 0;

    static FontFamily _defaultFontFamily;
    /// <summary>
    /// Created once and then reused. Mac styling loads a font embedded in the runtime UI assembly's
    /// resources. Everything else goes through SegoeUI, which is what lets UseSegoeFont compare by
    /// reference.
    /// </summary>
    public static FontFamily DefaultFontFamily => _defaultFontFamily ??= UseMacStyling ? new FontFamily(new Uri("pack://application:,,,/LINQPad.Runtime.UI;component/"), "./fonts/#Inter") : SegoeUI;
    public static FontFamily SegoeUI => _segoeUI ??= new FontFamily("Segoe UI");
    static FontFamily _fixedFontFamily;
    static FontFamily _segoeUI;

    /// <summary>
    /// The embedded monospace font is loaded only on Mac inside the UI process. Elsewhere a system
    /// monospace font is chosen by name per platform.
    /// </summary>
    public static FontFamily FixedFontFamily => _fixedFontFamily ??= GlobalConstants.IsMac && Program.InUI ? new FontFamily(new Uri("pack://application:,,,"), "./fonts/#CommitMonoForLINQPad") : new FontFamily(GlobalConstants.IsMac ? "Menlo" : "Consolas");
    public static int ToolTipDuration = 5000; // defaults to 5000, really annoying when performing editor shortcuts on keyboard

    /// <summary>
    /// The initial zoom comes from the saved percentage, so 125 becomes 1.25; unlike the setter,
    /// this value is not clamped. It must stay above the GlobalZoomTransform initializer, because
    /// static initializers run in textual order and that initializer reads _globalZoom.
    /// </summary>
    static double _globalZoom = Math.Round(LocalUserOptions.Instance.GlobalZoomPercentActual / 100d, 2);
    public static double GlobalZoom
    {
        get { return _globalZoom; }
        set
        {
            // Clamps to the range 1 to 2.5, so 3 becomes 2.5 and 0.8 becomes 1.
            value = Math.Max(1, Math.Min(2.5, value));
            _globalZoom = value;

            // At exactly 1 the transform is null, meaning no scaling. Otherwise a ScaleTransform
            // with equal X and Y factors is built and passed through WithFreeze.
            GlobalZoomTransform = _globalZoom == 1 ? null : new ScaleTransform(value, value).WithFreeze();

            // Both names are announced so that bindings to the zoom value and to the transform
            // both refresh.
            StaticPropertyChanged?.Invoke(null, new(nameof(GlobalZoom)));
            StaticPropertyChanged?.Invoke(null, new(nameof(GlobalZoomTransform)));
        }
    }

    /// <summary>
    /// The 1/12 matches the one extra point added to a 12-point default font. Example: zoom 1.25
    /// with enlarged fonts gives 1.25 × 13/12 ≈ 1.354.
    /// </summary>
    public static double CombinedZoom => GlobalZoom * (EnlargeFonts ? (1.0 + (1.0/12d)) : 1);
    /// <summary>
    /// Example: a default size of 12 at zoom 1.5 gives 18. The ToolTip style binds its font size to
    /// this property.
    /// </summary>
    public static double GlobalZoomEffectiveFontSize => DefaultFontSize * GlobalZoom;
    public static Transform GlobalZoomTransform { get; private set; } = _globalZoom == 1 ? null : new ScaleTransform(_globalZoom, _globalZoom).WithFreeze();

    public static double FixedFontSize => (GlobalConstants.IsMac ? 12 : 13) + (EnlargeFonts ? 1 : 0);
    /// <summary>
    /// On Windows the saved editor size is offset by 3, so a saved value of 10 gives 13, or 14 with
    /// enlarged fonts. Mac always uses 12 and ignores the saved size.
    /// </summary>
    public static double EditorFontSize => (GlobalConstants.IsMac ? 12 : LocalUserOptions.Instance.EditorFontSizeActual + 3) + (EnlargeFonts ? 1 : 0);
    public static double EditorDefaultFontSize => (GlobalConstants.IsMac ? 12 : 13) + (EnlargeFonts ? 1 : 0);
    public static string EditorFontWeight => LocalUserOptions.Instance.EditorFontWeightActual;

    /// <summary>
    /// Data-entry controls and containers use 4 under Mac styling and 3 otherwise; windows use 6 or
    /// 3.
    /// </summary>
    public static CornerRadius DataEntryControlCornerRadius => new(UseMacStyling ? 4 : 3);
    public static CornerRadius ContainerCornerRadius => new(UseMacStyling ? 4 : 3);
    public static CornerRadius WindowCornerRadius => new(UseMacStyling ? 6 : 3);

    public static readonly bool EnableQuaneNia = true;

    /// <summary>
    /// Picks one of the four definitions built in Init. The high-contrast definitions are created
    /// only off Mac, which matches HighContrast always being false on Mac. Before Init has run,
    /// every branch returns null.
    /// </summary>
    public static ThemeDefinition QuaneniaTheme => IsDark && HighContrast ? _darkThemeDefinitionHC : !IsDark && HighContrast ? _lightThemeDefinitionHC : IsDark ? _darkThemeDefinition : _lightThemeDefinition;
    static ThemeDefinition _darkThemeDefinition, _lightThemeDefinition, _darkThemeDefinitionHC, _lightThemeDefinitionHC;

    /// <summary>
    /// Built lazily from the current definition. SetTheme discards it, so the first read after a
    /// theme change rebuilds it from the new theme.
    /// </summary>
    public static ColorPalette ColorPalette => _colorPalette ??= new ColorPalette(QuaneniaTheme);
    static ColorPalette _colorPalette;

    /// <summary>
    /// Set only by Init. When true, IsDark reports light unless system high contrast is active.
    /// </summary>
    static bool _forceLight;
    /// <summary>
    /// These nullable overrides mean no preview when null, and the saved options then apply.
    /// </summary>
    public static bool? ForceDarkPreview;
    public static bool? ForceSystemTheme;
    public static bool? EnlargeFontsPreview;
    public static int? BlackPointPreview;

    /// <summary>
    /// Raised by ProcessThemeChange after the new resources are in place, and before the weak
    /// handlers run.
    /// </summary>
    public static EventHandler ThemeChanged;

    /// <summary>
    /// The GlobalZoom setter raises this with specific property names; ProcessThemeChange raises it
    /// with a null name.
    /// </summary>
    public static event PropertyChangedEventHandler StaticPropertyChanged;

    /// <summary>
    /// Precedence runs in this order. System high contrast decides by the system window color. Next
    /// comes Init's forced light, then a dark preview. Then, off Unix when the system theme is
    /// followed (ForceSystemTheme overriding the saved option), the cached system dark flag
    /// applies. Otherwise the saved dark-theme option decides.
    /// </summary>
    public static bool IsDark
    {
        get
        {
            if (HighContrast) return IsHighContrastDark;
            if (_forceLight) return false;
            if (ForceDarkPreview != null) return ForceDarkPreview.Value;

            return (!GlobalConstants.IsUnix && (ForceSystemTheme ?? LocalUserOptions.Instance.UseSystemTheme)) ?
                IsSystemDarkThemeEnabled : LocalUserOptions.Instance.UseDarkTheme;
        }
    }

    /// <summary>
    /// Never true on Mac. The system value is cached until ClearThemeCachedFlags runs.
    /// </summary>
    public static bool HighContrast => !GlobalConstants.IsMac && IsSystemHighContrast;
    /// <summary>
    /// Feeds GrayMin of the dark definition, so a change here needs the definitions rebuilt, as
    /// ProcessThemeChange does.
    /// </summary>
    public static int BlackPoint => BlackPointPreview ?? LocalUserOptions.Instance.DarkThemeBlackPointActual;

    /// <summary>
    /// Handlers added through ThemeChangedWeak are kept in this WeakDelegate and invoked through
    /// its Target after ThemeChanged.
    /// </summary>
    static WeakDelegate<EventHandler> _themeChangedWeak = new();
    public static event EventHandler ThemeChangedWeak
    {
        add => _themeChangedWeak.Add(value);
        remove => _themeChangedWeak.Remove(value);
    }

    /// <summary>
    /// Snapshots of the values baked into the theme definitions. They are taken at type
    /// initialization and refreshed after each rebuild, and ProcessThemeChange compares against
    /// them to decide whether a rebuild is needed.
    /// </summary>
    static int _lastDarkPoint = BlackPoint;
    static bool _lastMica = UseMica;
    /// <summary>
    /// Guards Init against running twice; ProcessThemeChange clears it to allow another full build.
    /// </summary>
    static bool _initComplete = false;

    /// <summary>
    /// Reads IsDark, HighContrast and the cached system flags as they stand. A caller that wants
    /// fresh system values must call ClearThemeCachedFlags first, since nothing here clears them.
    /// </summary>
    internal static void ProcessThemeChange(bool highContrastChange = false)
    {
        // When only light/dark or high contrast changed, the registered definitions still fit and
        // SetTheme alone switches by name. A new black point or Mica state is baked into the
        // definitions through GrayMin and BaseGrayscaleHue, so they must be recreated.
        if (BlackPoint == _lastDarkPoint && _lastMica == UseMica)
            SetTheme();
        else
        {
            // Init returns at once while this flag is set. Passing false also drops any light
            // theme forced at startup.
            _initComplete = false;
            Init(false);
            _lastDarkPoint = BlackPoint;
            _lastMica = UseMica;
        }

        // A null property name tells WPF that every static property may have changed, so all
        // bindings to this class re-read their values.
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(null));
        ThemeChanged?.Invoke(null, EventArgs.Empty);
        // Weak handlers run last, after the ThemeChanged handlers.
        _themeChangedWeak.Target?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// These are placeholder brushes until TweakQuaneNiaTheme copies the real ones from the active
    /// theme's resources on each SetTheme.
    /// </summary>
    public static SolidColorBrush ContainerLowestBrush { get; private set; } = Brushes.LightGray;
    public static SolidColorBrush ContainerLowerBrush { get; private set; } = Brushes.LightGray;
    public static SolidColorBrush ContainerLowBrush { get; private set; } = Brushes.LightGray;
    public static SolidColorBrush ContainerMidLowBrush { get; private set; } = Brushes.LightGray;
    public static SolidColorBrush ContainerMidBrush { get; private set; } = Brushes.LightGray;
    public static SolidColorBrush ContainerMidHighBrush { get; private set; } = Brushes.LightGray;
    public static SolidColorBrush ContainerHighBrush { get; private set; } = Brushes.LightGray;

    public static SolidColorBrush ContainerLowestBrushNoMica { get; private set; } = Brushes.LightGray;
    public static SolidColorBrush ContainerLowerBrushNoMica { get; private set; } = Brushes.LightGray;
    /// <summary>
    /// Computed at type initialization from IsDark, so reading it before Init still gives a color
    /// matching the saved theme choice.
    /// </summary>
    public static SolidColorBrush ContainerLowBrushNoMica { get; private set; } = (IsDark ? Color.FromRgb(46, 48, 53) : Color.FromRgb(238, 238, 238)).ToBrush();

    // The borders of the above containers
    public static SolidColorBrush ContainerBorderLowestBrush { get; private set; } = Brushes.DarkGray;
    public static SolidColorBrush ContainerBorderLowerBrush { get; private set; } = Brushes.DarkGray;
    /// <summary>
    /// Like ContainerLowBrushNoMica, its starting value follows IsDark at type initialization until
    /// TweakQuaneNiaTheme replaces it.
    /// </summary>
    public static SolidColorBrush ContainerBorderLowBrush { get; private set; } = (IsDark ? Color.FromRgb(68, 71, 78) : Color.FromRgb(213, 213, 213)).ToBrush();
    public static SolidColorBrush ContainerBorderMidLowBrush { get; private set; } = Brushes.DarkGray;
    public static SolidColorBrush ContainerBorderMidBrush { get; private set; } = Brushes.DarkGray;

    // Everything else
    public static Brush IndicatorMarginBackgroundBrush { get; private set; } = Brushes.LightGray;
    public static Brush DataGridReadOnlyBackgroundBrush { get; private set; } = Brushes.LightGray;
    public static Brush DataGridSelectionBackgroundBrush { get; private set; } = Brushes.LightGray;
    public static Brush DataGridHeaderBackgroundBrush { get; private set; } = Brushes.LightGray;
    public static Brush SecondaryToolBarBackgroundBrush { get; private set; } = Brushes.LightGray;
    public static Brush SecondaryToolBarBottomBorder { get; private set; } = Brushes.LightGray;
    public static Color WindowText { get; private set; } = Colors.Black;
    /// <summary>
    /// Follows WindowText; both are set together in TweakQuaneNiaTheme.
    /// </summary>
    public static Brush WindowTextBrush { get; private set; } = Brushes.Black;
    public static Brush NullBrush { get; private set; } = Brushes.Gray;

    /// <summary>
    /// Fixed white values that theme switches in this class never change.
    /// </summary>
    public static Color HighlightText = Colors.White;
    public static Brush HighlightTextBrush = Brushes.White;

    /// <summary>
    /// The context menu shared by text boxes, password boxes and combo boxes. It is replaced on
    /// each theme application, and the class handler reads it at open time, so it always hands out
    /// the latest menu.
    /// </summary>
    static ContextMenu _textEditContextMenu;
    /// <summary>
    /// Keeps the class handlers to a single registration per process, since EventManager class
    /// handlers cannot be removed once added.
    /// </summary>
    static bool _textEditContextMenuHandlerRegistered;

    #region Set Modifications

    // Use custom tab control Template to stop tab headers scrolling
    // out from under the move up/down buttons (which happens when they
    // are clipped to the bound of the tabcontrol rather than the header panel)
    static ControlTemplate _safeTabControlTemplate;
    /// <summary>
    /// Parsed once from XAML and reused by every theme application. The header panel sits in the
    /// auto-sized first row above the content. The placement triggers move it to the bottom row or
    /// to an auto-sized left or right column. A disabled control takes the system gray-text brush
    /// as its foreground.
    /// </summary>
    static ControlTemplate SafeTabControlTemplate => _safeTabControlTemplate ??= (ControlTemplate)XamlReader.Parse(
        """
        <ControlTemplate TargetType="{x:Type TabControl}"
        		xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
        		xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
        		xmlns:localUI="clr-namespace:LINQPad.UI;assembly=LINQPad.Runtime.UI">
        	<Grid x:Name="templateRoot" ClipToBounds="true" SnapsToDevicePixels="true" KeyboardNavigation.TabNavigation="Local">
        		<Grid.ColumnDefinitions>
        			<ColumnDefinition x:Name="ColumnDefinition0"/>
        			<ColumnDefinition x:Name="ColumnDefinition1" Width="0"/>
        		</Grid.ColumnDefinitions>
        		<Grid.RowDefinitions>
        			<RowDefinition x:Name="RowDefinition0" Height="Auto"/>
        			<RowDefinition x:Name="RowDefinition1" Height="*"/>
        		</Grid.RowDefinitions>
        		<localUI:SafeTabPanel x:Name="HeaderPanel"
        			Background="Transparent"
        			Grid.Column="0"
        			Grid.Row="0"
        			IsItemsHost="true"
        			Margin="2,2,2,0"
        			KeyboardNavigation.TabIndex="1"
        			Panel.ZIndex="1"/>
        		<Border x:Name="ContentPanel"
        			Grid.Column="0"
        			Grid.Row="1"
        			KeyboardNavigation.DirectionalNavigation="Contained"
        			KeyboardNavigation.TabNavigation="Local"
        			KeyboardNavigation.TabIndex="2"
        			BorderThickness="{TemplateBinding BorderThickness}"
        			Background="{TemplateBinding Background}"
        			BorderBrush="{TemplateBinding BorderBrush}">
        			<ContentPresenter x:Name="PART_SelectedContentHost"
        							  SnapsToDevicePixels="{TemplateBinding SnapsToDevicePixels}"
        							  Margin="{TemplateBinding Padding}"
        							  ContentSource="SelectedContent"/>
        		</Border>
        	</Grid>
        	<ControlTemplate.Triggers>
        		<Trigger Property="TabStripPlacement" Value="Bottom">
        			<Setter Property="Grid.Row" TargetName="HeaderPanel" Value="1"/>
        			<Setter Property="Grid.Row" TargetName="ContentPanel" Value="0"/>
        			<Setter Property="Height" TargetName="RowDefinition0" Value="*"/>
        			<Setter Property="Height" TargetName="RowDefinition1" Value="Auto"/>
        			<Setter Property="Margin" TargetName="HeaderPanel" Value="2,0,2,2"/>
        		</Trigger>
        		<Trigger Property="TabStripPlacement" Value="Left">
        			<Setter Property="Grid.Row" TargetName="HeaderPanel" Value="0"/>
        			<Setter Property="Grid.Row" TargetName="ContentPanel" Value="0"/>
        			<Setter Property="Grid.Column" TargetName="HeaderPanel" Value="0"/>
        			<Setter Property="Grid.Column" TargetName="ContentPanel" Value="1"/>
        			<Setter Property="Width" TargetName="ColumnDefinition0" Value="Auto"/>
        			<Setter Property="Width" TargetName="ColumnDefinition1" Value="*"/>
        			<Setter Property="Height" TargetName="RowDefinition0" Value="*"/>
        			<Setter Property="Height" TargetName="RowDefinition1" Value="0"/>
        			<Setter Property="Margin" TargetName="HeaderPanel" Value="2,2,0,2"/>
        		</Trigger>
        		<Trigger Property="TabStripPlacement" Value="Right">
        			<Setter Property="Grid.Row" TargetName="HeaderPanel" Value="0"/>
        			<Setter Property="Grid.Row" TargetName="ContentPanel" Value="0"/>
        			<Setter Property="Grid.Column" TargetName="HeaderPanel" Value="1"/>
        			<Setter Property="Grid.Column" TargetName="ContentPanel" Value="0"/>
        			<Setter Property="Width" TargetName="ColumnDefinition0" Value="*"/>
        			<Setter Property="Width" TargetName="ColumnDefinition1" Value="Auto"/>
        			<Setter Property="Height" TargetName="RowDefinition0" Value="*"/>
        			<Setter Property="Height" TargetName="RowDefinition1" Value="0"/>
        			<Setter Property="Margin" TargetName="HeaderPanel" Value="0,2,2,2"/>
        		</Trigger>
        		<Trigger Property="IsEnabled" Value="false">
        			<Setter TargetName="templateRoot" Property="TextElement.Foreground" Value="{DynamicResource {x:Static SystemColors.GrayTextBrushKey}}"/>
        		</Trigger>
        	</ControlTemplate.Triggers>
        </ControlTemplate>
        """);
    #endregion

    #region Init

    /// <summary>
    /// Both take the theme's low container border brush in TweakQuaneNiaTheme.
    /// </summary>
    public static Brush BorderBrushMainWindow { get; private set; }
    public static Brush BorderBrush { get; private set; }

    public static Brush ListItemForegroundBrush { get; private set; }
    public static Brush ListItemBackgroundSelectedBrush { get; private set; }
    public static Brush ListItemBackgroundHoverBrush { get; private set; }
    public static Brush ListItemForegroundSelectedBrush { get; private set; }
    public static Brush ListItemBorderHoverBrush { get; private set; }

    /// <summary>
    /// Assigned in TweakQuaneNiaTheme. It is a partly transparent gradient when Mica is on and
    /// light, and the lower container brush in dark mode.
    /// </summary>
    public static Brush ToolbarComboBackground;

    /// <summary>
    /// The same brush as BorderBrush, so it changes whenever TweakQuaneNiaTheme reassigns that.
    /// </summary>
    public static Brush TabControlBorderBrush => BorderBrush;

    /// <summary>
    /// One-time setup, made repeatable only by ProcessThemeChange resetting _initComplete. It needs
    /// Application.Current, creates the definitions, and registers them by name with ThemeManager.
    /// It finishes with SetTheme, which selects one of those names.
    /// </summary>
    public static void Init(bool forceLight)
    {
        if (_initComplete) return;
        _initComplete = true;

        MenuDropAlignmentFix.Install();

        // Stored before anything reads IsDark, because the definitions and SetTheme below depend
        // on it.
        _forceLight = forceLight;

        if (!EnableQuaneNia)
        {
            SetTheme();
            return;
        }

        // With OnExplicitShutdown, the created Application keeps running until Shutdown is
        // called, however many windows close.
        if (Application.Current == null)
            new Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };

        // Drops all previous resources, including styles wrapped by an earlier build, so
        // UpdateResourceStyle starts again from the theme's own styles.
        Application.Current.Resources.Clear();
        // Tweak the base theme
        _lightThemeDefinition = new ThemeDefinition("CustomLight")
        {
            Intent = ThemeIntent.Light,
            ButtonBackgroundGradientKind = GradientKind.Light,
            ButtonBorderContrastKind = BorderContrastKind.High,
            BaseGrayscaleHue = UseMica ? 15 : 220
        };
        // The light definition's grayscale hue (15 with Mica, 220 without) is fixed at this point,
        // which is why a change in UseMica makes ProcessThemeChange rebuild. The shared settings
        // are applied after the object initializer, and the blue base color is set last.
        ConfigureThemeDefinition(_lightThemeDefinition);
        _lightThemeDefinition.BaseColorBlue = Color.FromRgb(0, 118, 252);

        _darkThemeDefinition = new ThemeDefinition("CustomDark")
        {
            Intent = ThemeIntent.Dark,
            ButtonBackgroundGradientKind = GradientKind.Dark,
            ButtonBorderContrastKind = BorderContrastKind.Low,
            GrayMin = BlackPoint
        };
        // The dark definition's lowest gray is the user black point, so a black point of 20 makes
        // GrayMin 20. Changing it therefore also requires a rebuild.
        ConfigureThemeDefinition(_darkThemeDefinition);

        // Mac styling uses a slightly different accent blue for the dark theme.
        if (UseMacStyling)
            _darkThemeDefinition.BaseColorBlue = Color.FromRgb(10, 120, 215);
        else
            _darkThemeDefinition.BaseColorBlue = Color.FromRgb(10, 150, 215);

        // Registration must precede SetTheme, which selects the theme by the names given here:
        // CustomLight, CustomDark and, off Mac, their HC variants.
        ThemeManager.AreNativeThemesEnabled = true;
        ThemeManager.RegisterThemeDefinition(_lightThemeDefinition);
        ThemeManager.RegisterThemeDefinition(_darkThemeDefinition);

        // High-contrast definitions are created only off Mac, matching HighContrast, which is
        // never true there.
        if (!GlobalConstants.IsMac)
        {
            // Maximum border contrast for every element kind. Light HC raises the lowest gray to
            // 50, while dark HC keeps it at 0.
            _lightThemeDefinitionHC = new ThemeDefinition("CustomLightHC")
            {
                Intent = ThemeIntent.Light,
                ButtonBackgroundGradientKind = GradientKind.Light,

                GrayMin = 50,
                ContainerBorderContrastKind = BorderContrastKind.Maximum,
                BarItemBorderContrastKind = BorderContrastKind.Maximum,
                ListItemBorderContrastKind = BorderContrastKind.Maximum,
                MenuItemBorderContrastKind = BorderContrastKind.Maximum,
                PopupBorderContrastKind = BorderContrastKind.Maximum,
                ButtonBorderContrastKind = BorderContrastKind.Maximum
            };
            ConfigureThemeDefinition(_lightThemeDefinitionHC);
            _darkThemeDefinitionHC = new ThemeDefinition("CustomDarkHC")
            {
                Intent = ThemeIntent.Dark,
                ButtonBackgroundGradientKind = GradientKind.Dark,

                ButtonBorderContrastKind = BorderContrastKind.Maximum,

                GrayMin = 0,
                ContainerBorderContrastKind = BorderContrastKind.Maximum,
                BarItemBorderContrastKind = BorderContrastKind.Maximum,
                ListItemBorderContrastKind = BorderContrastKind.Maximum,
                MenuItemBorderContrastKind = BorderContrastKind.Maximum,
                PopupBorderContrastKind = BorderContrastKind.Maximum
            };
            ConfigureThemeDefinition(_darkThemeDefinitionHC);

            ThemeManager.RegisterThemeDefinition(_lightThemeDefinitionHC);
            ThemeManager.RegisterThemeDefinition(_darkThemeDefinitionHC);
        }

        // This WPF compatibility switch governs how text box selection is drawn; it is set here,
        // before SetTheme applies the text styles.
        AppContext.SetSwitch("Switch.System.Windows.Controls.Text.UseAdornerForTextboxSelectionRendering", false);
        SetTheme();
    }

    /// <summary>
    /// Applies the registered theme that matches the current IsDark and HighContrast. The order
    /// matters. Resources are cleared, then the theme is selected so its resources become
    /// resolvable, and the palette cache is dropped. The tool tip size is recalculated, and only
    /// then does TweakQuaneNiaTheme read and override the theme's brushes and styles.
    /// </summary>
    static void SetTheme()
    {
        Application.Current.Resources.Clear();

        // ThemeManager selects the registered definition with this name.
        ThemeManager.CurrentTheme = QuaneNiaThemeName;

        // Cleared so ColorPalette is rebuilt from the newly selected definition on its next read.
        _colorPalette = null;

        UpdateToolTipMaxSize();

        TweakQuaneNiaTheme(Application.Current.Resources);
    }

    /// <summary>
    /// Example: dark with high contrast gives CustomDarkHC. The result must match a name registered
    /// in Init.
    /// </summary>
    static string QuaneNiaThemeName => (IsDark ? "CustomDark" : "CustomLight") + (HighContrast ? "HC" : "");

    #endregion

    #region Init helpers

    /// <summary>
    /// Limits tool tips to two thirds of the smallest screen's working area, clamped to 200–1200
    /// wide and 150–800 high. Example: a smallest working area of 1920 × 1040 gives 1280, clamped
    /// to 1200 wide, and about 693 high.
    /// </summary>
    public static void UpdateToolTipMaxSize()
    {
        // Taking the minimum over all screens keeps the limit within the smallest monitor. Min
        // throws on an empty sequence, so at least one screen must be reported.
        double maxWidth = Screen.AllScreens.Select(s => DpiUtils.GetWpfWorkingArea(s).Width).Min() * 2.0 / 3;
        double maxHeight = Screen.AllScreens.Select(s => DpiUtils.GetWpfWorkingArea(s).Height).Min() * 2.0 / 3;

        maxWidth = Math.Min(1200, Math.Max(200, maxWidth));
        maxHeight = Math.Min(800, Math.Max(150, maxHeight));

        // Wraps the current ToolTip style rather than replacing it; TweakQuaneNiaTheme later wraps
        // it again to add the font size binding.
        UpdateResourceStyle<ToolTip>(Application.Current.Resources, setters: new[]
        {
            new Setter(FrameworkElement.MaxWidthProperty, maxWidth),
            new Setter(FrameworkElement.MaxHeightProperty, maxHeight)
        });
    }

    /// <summary>
    /// A fixed three-stop diagonal gradient from top-left to bottom-right, returned through
    /// Frozen(). WindowBrushMica, the menu popup and dialog brushes use it when UseMica is on.
    /// Every call builds a new brush.
    /// </summary>
    public static LinearGradientBrush GetMenuMica()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(251, 242, 243), 0),
                new GradientStop(Color.FromRgb(240, 243, 249), 0.4),
                new GradientStop(Color.FromRgb(246, 242, 237), 1)
            }
        };
        return brush.Frozen();
    }

    /// <summary>
    /// Uses the same diagonal layout with different stop colors. Each stop is blended with
    /// blendWith by ratio through the Blend extension, and a new brush is built on every call.
    /// </summary>
    public static LinearGradientBrush GetMenuMica(Color blendWith, double ratio)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(249, 149, 249).Blend(blendWith, ratio), 0),
                new GradientStop(Color.FromRgb(240, 243, 149).Blend(blendWith, ratio), 0.3),
                new GradientStop(Color.FromRgb(146, 242, 237).Blend(blendWith, ratio), 1)
            }
        };
        return brush.Frozen();
    }

    /// <summary>
    /// Registers one class handler for context-menu opening on TextBox and RichTextBox. The handler
    /// assigns the shared edit menu only when the control's ContextMenu value comes from the
    /// property default. Menus set locally, by a style or by inheritance are therefore left alone.
    /// </summary>
    static void RegisterTextEditContextMenuHandler()
    {
        if (_textEditContextMenuHandlerRegistered) return;
        _textEditContextMenuHandlerRegistered = true;

        ContextMenuEventHandler handler = (sender, _) =>
        {
            var fe = (FrameworkElement)sender;
            if (DependencyPropertyHelper.GetValueSource(fe, FrameworkElement.ContextMenuProperty).BaseValueSource == BaseValueSource.Default)
                fe.ContextMenu = _textEditContextMenu;
        };

        // Class handlers are process-wide and run for every instance, including controls created
        // later.
        EventManager.RegisterClassHandler(typeof(TextBox), ContextMenuService.ContextMenuOpeningEvent, handler);
        EventManager.RegisterClassHandler(typeof(RichTextBox), ContextMenuService.ContextMenuOpeningEvent, handler);
    }

    /// <summary>
    /// Called by SetTheme after the theme is selected. It first copies the theme's container
    /// brushes into static properties, then overwrites chosen resource keys and builds the text
    /// edit context menu. Finally it wraps the default style of each listed control type through
    /// UpdateResourceStyle. The casts assume the theme supplies SolidColorBrush values for these
    /// keys.
    /// </summary>
    static void TweakQuaneNiaTheme(ResourceDictionary resourceDictionary)
    {
        ContainerLowestBrushNoMica = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundLowestBrushKey];
        ContainerLowerBrushNoMica = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundLowerBrushKey];
        ContainerLowBrushNoMica = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundLowBrushKey];

        // Many later lines in this method derive colors from these brushes, so they must be read
        // first.
        ContainerLowestBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundLowestBrushKey];
        ContainerLowerBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundLowerBrushKey];
        ContainerLowBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundLowBrushKey];
        ContainerMidLowBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundMidLowBrushKey];
        ContainerMidBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundMidBrushKey];
        ContainerMidHighBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundMidHighBrushKey];
        ContainerHighBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBackgroundHighBrushKey];

        ContainerBorderLowestBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBorderLowestBrushKey];
        ContainerBorderLowerBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBorderLowerBrushKey];
        ContainerBorderLowBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBorderLowBrushKey];
        ContainerBorderMidLowBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBorderMidLowBrushKey];
        ContainerBorderMidBrush = (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBorderMidBrushKey];

        BorderBrush = (Brush)resourceDictionary[AssetResourceKeys.ContainerBorderLowBrushKey];
        BorderBrushMainWindow = (Brush)resourceDictionary[AssetResourceKeys.ContainerBorderLowBrushKey];

        // Dark high contrast uses pure white, other dark themes a light gray of 220, and light
        // themes black. WindowTextBrush and many text setters below follow from it.
        WindowText = IsDark && HighContrast ? Colors.White : IsDark ? Color.FromRgb(220, 220, 220) : Colors.Black;
        WindowTextBrush = WindowText.ToBrush();

        resourceDictionary[AssetResourceKeys.MenuPopupBorderNormalBrushKey] = MenuPopupBorderBrush;

        // With Mica the menu popup gets the light gradient. Otherwise dark menus use the lower
        // container shade and light menus the low one.
        resourceDictionary[AssetResourceKeys.MenuPopupBackgroundNormalBrushKey] = UseMica ? GetMenuMica() : (IsDark ? ContainerLowerBrush : ContainerLowBrush);

        resourceDictionary[AssetResourceKeys.MenuItemForegroundDisabledBrushKey] = GrayTextBrush;

        // In dark mode the selected tab uses the fixed blue of SelectedTabDarkMode for both
        // background and border. Light mode keeps the theme's normal tab border.
        resourceDictionary[AssetResourceKeys.TabItemBackgroundSelectedNormalBrushKey] = IsDark ? SelectedTabDarkMode.ToBrush() : DialogBrush;
        resourceDictionary[AssetResourceKeys.TabItemBorderSelectedNormalBrushKey] = IsDark ? SelectedTabDarkMode.ToBrush() : resourceDictionary[AssetResourceKeys.TabItemBorderNormalBrushKey];

        resourceDictionary[AssetResourceKeys.TabItemPaddingNormalThicknessKey] = new Thickness(6, 1.5, 6, 2);

        // Dark mode blends the selected-but-unfocused color with Highlight by 0.9 through Blend.
        // Focused selection and hover-over-selection share one Highlight-based brush, with a
        // separate one for plain hover.
        resourceDictionary[AssetResourceKeys.ListItemBackgroundSelectedNormalBrushKey] = IsDark ? ContainerMidLowBrush.Color.Blend(Highlight, 0.9).ToBrush() : ContainerMidLowBrush;
        resourceDictionary[AssetResourceKeys.ListItemBackgroundSelectedFocusedBrushKey] = resourceDictionary[AssetResourceKeys.ListItemBackgroundSelectedHoverBrushKey] = Highlight.WithTransparency((byte)(IsDark ? 110 : 85)).ToBrush();
        resourceDictionary[AssetResourceKeys.ListItemBackgroundHoverBrushKey] = Highlight.WithTransparency((byte)(IsDark ? 40 : 30)).ToBrush();
        // List items get no border thickness.
        resourceDictionary[AssetResourceKeys.ListItemBorderNormalThicknessKey] = new Thickness(0);

        resourceDictionary[AssetResourceKeys.HyperlinkForegroundNormalBrushKey] = BlueText.ToBrush();
        resourceDictionary[AssetResourceKeys.HyperlinkForegroundHoverBrushKey] = RedText.ToBrush();

        // Light tool tips get a fixed pale yellow; dark ones reuse the mid container brush.
        resourceDictionary[AssetResourceKeys.ToolTipBackgroundNormalBrushKey] = IsDark ? ContainerMidBrush : Color.FromRgb(255, 255, 240).ToBrush();
        resourceDictionary[AssetResourceKeys.ToolTipForegroundNormalBrushKey] = WindowTextBrush;
        resourceDictionary[AssetResourceKeys.ToolTipBorderNormalBrushKey] = IsDark ? ContainerBorderMidBrush : ContainerBorderLowestBrush;
        resourceDictionary[AssetResourceKeys.ToolTipBorderNormalCornerRadiusKey] = new CornerRadius(5);

        // Alternate rows use the same brush as normal rows, which removes row striping.
        resourceDictionary[AssetResourceKeys.ListRowAlternateBackgroundNormalBrushKey] = resourceDictionary[AssetResourceKeys.ListRowBackgroundNormalBrushKey];
        resourceDictionary[AssetResourceKeys.ButtonBorderNormalBrushKey] = ContainerBorderMidLowBrush;

        resourceDictionary[AssetResourceKeys.SliderThumbHorizontalBackgroundNormalBrushKey] = IsDark ? (SolidColorBrush)resourceDictionary[AssetResourceKeys.ContainerBorderHigherBrushKey] : ContainerLowestBrush;
        resourceDictionary[AssetResourceKeys.SliderThumbHorizontalBorderNormalBrushKey] = IsDark ? Brushes.Gray : Color.FromRgb(140, 140, 140).ToBrush();

        resourceDictionary[AssetResourceKeys.ToolBarEditBorderNormalCornerRadiusKey] = DataEntryControlCornerRadius;

        // The indicator margin and read-only grid cells take colors between the lower and low
        // container shades through Blend. High contrast uses the lowest container brush directly
        // for the margin.
        IndicatorMarginBackgroundBrush = HighContrast ? ContainerLowestBrush : ContainerLowerBrush.Color.Blend(ContainerLowBrush.Color, 1).ToBrush();
        DataGridReadOnlyBackgroundBrush = ContainerLowerBrush.Color.Blend(ContainerLowBrush.Color, 0.8).ToBrush();
        DataGridHeaderBackgroundBrush = ContainerLowBrush;
        DataGridSelectionBackgroundBrush = Highlight.WithTransparency(IsDark ? (byte)90 : (byte)70).ToBrush();
        // Light mode uses a gradient at angle 90 of the low container color with two transparency
        // levels; dark mode uses the flat lower container brush.
        SecondaryToolBarBackgroundBrush = IsDark ? ContainerLowerBrush : new LinearGradientBrush(ContainerLowBrush.Color.WithTransparency(100), ContainerLowBrush.Color.WithTransparency(200), 90).Frozen();
        SecondaryToolBarBottomBorder = IsDark ? ContainerBorderLowBrush : ContainerBorderMidBrush;

        NullBrush = IsDark ? Color.FromRgb(0, 130, 0).ToBrush() : Color.FromRgb(60, 160, 60).ToBrush();

        // Read back after the overrides above, so these statics carry the values just written for
        // the focused and hover keys.
        ListItemBackgroundSelectedBrush = (Brush)resourceDictionary[AssetResourceKeys.ListItemBackgroundSelectedFocusedBrushKey];
        ListItemForegroundSelectedBrush = (Brush)resourceDictionary[AssetResourceKeys.ListItemForegroundSelectedFocusedBrushKey];
        ListItemBackgroundHoverBrush = (Brush)resourceDictionary[AssetResourceKeys.ListItemBackgroundHoverBrushKey];
        ListItemForegroundBrush = (Brush)resourceDictionary[AssetResourceKeys.ListItemForegroundSelectedNormalBrushKey];
        ListItemBorderHoverBrush = (Brush)resourceDictionary[AssetResourceKeys.ListItemBorderHoverBrushKey];

        // Mica makes the light toolbar combo gradient partly transparent, with alpha 180 instead
        // of an opaque 255.
        var opacity = (byte)(UseMica ? 180 : 255);
        ToolbarComboBackground = !IsDark ? new LinearGradientBrush(Color.FromArgb(opacity, 230, 231, 233), Color.FromArgb(opacity, 223, 224, 226), 90).Frozen() : ContainerLowerBrush;

        // A new menu is built on each theme application. The Opened handler rebuilds its items
        // each time it opens, so icons and shortcut text are created fresh. The items use the
        // standard application commands, which route to the focused text control.
        var contextMenu = new ContextMenu();
        contextMenu.Opened += (_, _) =>
        {
            // Clearing first stops items from piling up across repeated openings.
            contextMenu.Items.Clear();

            contextMenu.Items.Add(new MenuItem
            {
                Header = "Cut",
                Command = ApplicationCommands.Cut,
                InputGestureText = ApplicationCommands.Cut.InputGestures.GetDisplayString(),
                Icon = WpfImages.Cut.ToImage(false, "WpfImages.Cut")
            });

            contextMenu.Items.Add(new MenuItem
            {
                Header = "Copy",
                Command = ApplicationCommands.Copy,
                InputGestureText = ApplicationCommands.Copy.InputGestures.GetDisplayString(),
                Icon = WpfImages.Copy.ToImage(false, "WpfImages.Copy")
            });

            contextMenu.Items.Add(new MenuItem
            {
                Header = "Paste",
                Command = ApplicationCommands.Paste,
                InputGestureText = ApplicationCommands.Paste.InputGestures.GetDisplayString(),
                Icon = WpfImages.Paste.ToImage(false, "WpfImages.Paste")
            });
        };

        _textEditContextMenu = contextMenu;
        RegisterTextEditContextMenuHandler();

        // Images use Fant bitmap scaling, WPF's high-quality scaling mode.
        UpdateResourceStyle<Image>(resourceDictionary, setters: [new Setter(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.Fant)]);

        // Windows default to the dialog background, and labels to the theme text color.
        UpdateResourceStyle<Window>(resourceDictionary, setters: [new Setter(Control.BackgroundProperty, DialogBrush)]);
        UpdateResourceStyle<Label>(resourceDictionary, setters: [new Setter(TextBlock.ForegroundProperty, WindowTextBrush)]);

        // Access text and hyperlinks get the default font; hyperlinks also lose their underline,
        // because the decoration is set to null.
        UpdateResourceStyle<AccessText>(resourceDictionary, setters: [new Setter(AccessText.FontFamilyProperty, DefaultFontFamily)]);
        UpdateResourceStyle<Hyperlink>(resourceDictionary, setters: [new Setter(TextElement.FontFamilyProperty, DefaultFontFamily), new Setter(Inline.TextDecorationsProperty, null)]);


        // Shared by the TextBox style. It supplies font, text color, padding and corner radius
        // from this class and turns background states off. It adds a red one-pixel border around
        // the adorned control as the validation error template, plus the shared edit context menu.
        Setter[] textSetters =
        [
            new(Control.FontFamilyProperty, DefaultFontFamily),
            new(Control.ForegroundProperty, WindowTextBrush),
            new(Control.PaddingProperty, new Thickness(3, 3.5, 3, 3.5)),
            new(ThemeProperties.CornerRadiusProperty, DataEntryControlCornerRadius),
            new(ThemeProperties.UseBackgroundStatesProperty, false),
            new(Validation.ErrorTemplateProperty, new ControlTemplate
            {
                VisualTree = Factory.Create<Grid>().AddChild(Factory.Create<AdornedElementPlaceholder>("controlWithError")).AddChild(Factory.Create<Border>().WithBorderBrush(Brushes.Red).WithBorderThickness(new Thickness(1)).WithCornerRadius(DataEntryControlCornerRadius))
            }),
            new(FrameworkElement.ContextMenuProperty, contextMenu)
        ];

        // Get rid of the awful textbox scrollbar color (total workaround for a totla quanenia bug)
        KeyValuePair<object, object>[] textResources =
        [
            new(AssetResourceKeys.ScrollBarButtonVerticalBackgroundNormalBrushKey, Brushes.Transparent),
            new(AssetResourceKeys.ScrollBarVerticalBackgroundNormalBrushKey, Brushes.Transparent),

            new(AssetResourceKeys.ScrollBarButtonHorizontalBackgroundNormalBrushKey, Brushes.Transparent),
            new(AssetResourceKeys.ScrollBarHorizontalBackgroundNormalBrushKey, Brushes.Transparent)
        ];
        

        // The transparent scroll bar brushes go into the TextBox style's own resources, so they
        // apply only inside text boxes.
        UpdateResourceStyle<TextBox>(resourceDictionary, setters: textSetters, resources: textResources);
        // Password boxes get the text settings one by one, with the shared menu and no focus
        // rectangle. The trailing nulls leave triggers and resources unset.
        UpdateResourceStyle<PasswordBox>(resourceDictionary, setters: new[]
        {
            new Setter(Control.FontFamilyProperty, DefaultFontFamily),
            new Setter(Control.ForegroundProperty, WindowTextBrush),
            new Setter(Control.PaddingProperty, new Thickness(3, 3.5, 3, 3.5)),
            new Setter(ThemeProperties.CornerRadiusProperty, DataEntryControlCornerRadius),
            new(FrameworkElement.ContextMenuProperty, contextMenu),
            new(FrameworkElement.FocusVisualStyleProperty, null)
        }, null, null);

        // The editing box uses the same padding and corner radius as text boxes.
        UpdateResourceStyle<Int32EditBox>(resourceDictionary, setters: new[]
        {
            new Setter(Control.PaddingProperty, new Thickness(3, 3.5, 3, 3.5)),
            new Setter(ThemeProperties.CornerRadiusProperty, DataEntryControlCornerRadius)
        });

        // In high contrast the foreground setter is null, and UpdateResourceStyle drops it, so the
        // theme's own combo foreground stays. Padding shifts by TextBottomMarginAdjustment, for
        // example 1.5 on top and 2.5 below with Segoe UI.
        Setter[] comboSetters =
        [
            new(Control.FontFamilyProperty, DefaultFontFamily),
            HighContrast ? null : new Setter(Control.ForegroundProperty, WindowTextBrush),
            new(Control.PaddingProperty, new Thickness(3, 2 - TextBottomMarginAdjustment, 3, 2 + TextBottomMarginAdjustment)),
            new(ThemeProperties.CornerRadiusProperty, DataEntryControlCornerRadius),
            new(FrameworkElement.ContextMenuProperty, contextMenu),
            new(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Pixel)
        ];

        UpdateResourceStyle<ComboBox>(resourceDictionary, setters: comboSetters);
        // Expanders clip their content to their bounds, so it stays inside the rounded corners.
        UpdateResourceStyle<Expander>(resourceDictionary, setters: new[]
        {
            new Setter(ThemeProperties.CornerRadiusProperty, ContainerCornerRadius),
            new Setter(UIElement.ClipToBoundsProperty, true)
        });
        // Grid splitters are removed from keyboard focus and the tab order.
        UpdateResourceStyle<GridSplitter>(resourceDictionary, setters: new[]
        {
            new Setter(Control.IsTabStopProperty, false),
            new Setter(UIElement.FocusableProperty, false)
        });
        // The line number margin gets at least 20 units of width and 7 units of padding on each
        // side.
        UpdateResourceStyle<EditorLineNumberMargin>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.MinWidthProperty, 20.0),
            new Setter(Control.PaddingProperty, new Thickness(7, 0, 7, 0))
        });

        // Buttons lose their focus rectangle. The data trigger sets MinWidth to 70 whenever
        // ButtonMinWidthStringContentConverter returns true for the button's own Content, which is
        // bound through a Self relative source.
        UpdateResourceStyle<Button>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.FocusVisualStyleProperty, null)
        }, triggers: new[]
        {
            new DataTrigger
            {
                Value = true,
                Binding = new Binding("Content")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.Self),
                    Converter = ButtonMinWidthStringContentConverter.Instance
                },
                Setters = { new Setter { Property = FrameworkElement.MinWidthProperty, Value = (double)70 } }
            }
        });

        UpdateResourceStyle<PopupButton>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.FocusVisualStyleProperty, null)
        });
        UpdateResourceStyle<MenuItem>(resourceDictionary, setters: new[]
        {
            new Setter(TextBlock.FontFamilyProperty, DefaultFontFamily)
        });
        // Context menus and title bar menus use layout rounding, which snaps their layout to whole
        // pixels.
        UpdateResourceStyle<ContextMenu>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.UseLayoutRoundingProperty, true)
        });
        UpdateResourceStyle<TitleBarMenu>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.UseLayoutRoundingProperty, true)
        });

        // This second MenuItem call wraps the style made by the first, so both the font family and
        // the 5-unit corner radius apply.
        UpdateResourceStyle<MenuItem>(resourceDictionary, setters: new[]
        {
            new Setter(ThemeProperties.CornerRadiusProperty, new CornerRadius(5))
        });

        // Dark mode draws the tab control border in the selected-tab blue with a top edge of 2.
        // SafeTabControlTemplate replaces the template so the headers live in their own panel.
        UpdateResourceStyle<TabControl>(resourceDictionary, setters: new[]
        {
            new Setter(Control.BorderBrushProperty, IsDark ? SelectedTabDarkMode.ToBrush() : TabControlBorderBrush),
            new Setter(Control.BorderThicknessProperty, IsDark ? new Thickness(1, 2, 1, 1) : new Thickness(1)),
            new Setter(Control.BackgroundProperty, DialogBrush),
            new Setter(Control.TemplateProperty, SafeTabControlTemplate)
        });
        UpdateResourceStyle<TabItem>(resourceDictionary, setters: new[]
        {
            new Setter(Control.BackgroundProperty, ContainerLowBrush)
        });

        // Pixel scroll units make virtualized lists scroll by pixels rather than by whole items.
        UpdateResourceStyle<ListBox>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.FocusVisualStyleProperty, null),
            new Setter(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Pixel)
        });
        UpdateResourceStyle<ListBoxItem>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.FocusVisualStyleProperty, null)
        });
        UpdateResourceStyle<ListView>(resourceDictionary, setters: new[] { new Setter(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Pixel) });
        // List view items get one unit of vertical padding and no focus rectangle; tree view items
        // get no padding.
        UpdateResourceStyle<ListViewItem>(resourceDictionary, setters: new[]
        {
            new Setter(Control.PaddingProperty, new Thickness(0, 1, 0, 1)),
            new Setter(FrameworkElement.FocusVisualStyleProperty, null)
        });
        UpdateResourceStyle<TreeViewItem>(resourceDictionary, setters: new[] { new Setter(Control.PaddingProperty, new Thickness(0, 0, 0, 0)) });
        // Column headers use SmallFontSize with wider side padding.
        UpdateResourceStyle<GridViewColumnHeader>(resourceDictionary, setters: new[]
        {
            new Setter(Control.FontSizeProperty, SmallFontSize),
            new Setter(Control.PaddingProperty, new Thickness(8, 3, 8, 3))
        });
        UpdateResourceStyle<TreeListViewItem>(resourceDictionary, setters: new[]
        {
            new Setter(FrameworkElement.FocusVisualStyleProperty, null)
        });

        // Binds FontSize one-way to the static GlobalZoomEffectiveFontSize, identified by its
        // PropertyInfo. Tool tip text therefore follows the default font size times the global
        // zoom, and updates arrive through StaticPropertyChanged.
        UpdateResourceStyle<ToolTip>(Application.Current.Resources, setters: [new Setter(Control.FontSizeProperty, new Binding { Path = new PropertyPath(typeof(ThemerX).GetProperty(nameof(GlobalZoomEffectiveFontSize))), Mode = BindingMode.OneWay })]);
    }
    

    /// <summary>
    /// Uses the control type itself as the key, which is the key WPF uses for implicit styles.
    /// </summary>
    static void UpdateResourceStyle<T>(ResourceDictionary resourceDictionary, IEnumerable<Setter> setters = null, IEnumerable<TriggerBase> triggers = null, IEnumerable<KeyValuePair<object, object>> resources = null)
    {
        UpdateResourceStyle<T>(resourceDictionary, typeof(T), setters, triggers, resources);
    }

    /// <summary>
    /// Replaces the style at key with a new one BasedOn the style currently found there, so each
    /// call stacks on earlier calls and on the theme's style. The indexer also searches merged
    /// dictionaries, and the new style is written into this dictionary itself, where it takes
    /// precedence. If nothing is found, the cast gives null and the new style has no base.
    /// </summary>
    static void UpdateResourceStyle<T>(ResourceDictionary resourceDictionary, object key, IEnumerable<Setter> setters = null, IEnumerable<TriggerBase> triggers = null, IEnumerable<KeyValuePair<object, object>> resources = null)
    {
        var s = (Style)resourceDictionary[key];

        var newStyle = new Style(typeof(T), s);

        // Null entries are skipped, which lets callers pass a conditional setter as null, as the
        // combo box setters do in high contrast.
        if (setters != null)
            newStyle.Setters.AddRange(setters.Where(s => s != null));

        if (triggers != null)
            newStyle.Triggers.AddRange(triggers.Where(t => t != null));

        // Resources are attached to the style, so they reach elements using it and the contents of
        // their templates.
        if (resources != null)
        {
            foreach (var kvp in resources)
                newStyle.Resources[kvp.Key] = kvp.Value;
        }

        resourceDictionary[key] = newStyle;
    }

    public static void HideTooltips() { }

    public static void ShowTooltips() { }

    #endregion

    #region Interface

    /// <summary>
    /// These members map roles to the brushes captured from the theme. They are evaluated on each
    /// read, so they follow the current theme once SetTheme has run.
    /// </summary>
    public static Color Window => ContainerLowestBrush.Color;
    public static Brush WindowBrush => ContainerLowestBrush;
    /// <summary>
    /// With Mica, a new gradient brush is produced on every read.
    /// </summary>
    public static Brush WindowBrushMica => UseMica ? GetMenuMica() : ContainerLowestBrush;

    /// <summary>
    /// Dark themes use pure white for control text, even where WindowText is the softer 220 gray.
    /// </summary>
    public static Color ControlText => IsDark ? Colors.White : WindowText;
    public static Brush ControlTextBrush => IsDark ? Brushes.White : WindowTextBrush;

    public static Color AmbientBackground => UseMica ? Colors.Transparent : IsDark ? ContainerLowBrush.Color : ContainerLowBrush.Color;
    public static Brush AmbientBackgroundBrush => UseMica ? Brushes.Transparent : IsDark ? ContainerLowBrush : ContainerLowBrush;
    /// <summary>
    /// Dark dialogs with tabs use the lowest shade; light ones use the Mica gradient or the low
    /// shade.
    /// </summary>
    public static Brush DialogWithTabControlBrush => IsDark ? ContainerLowestBrush : UseMica ? GetMenuMica() : ContainerLowBrush;
    public static Brush DialogBrush => ContainerLowerBrush;
    public static Brush DialogBrushNoMica => ContainerLowerBrushNoMica;

    /// <summary>
    /// A horizontal gradient (angle 0) from the mid-low shade to the low shade, or to transparent
    /// under Mica.
    /// </summary>
    public static Brush ShowExplorerPanelBackgroundBrush => new LinearGradientBrush(ContainerMidLowBrush.Color, UseMica ? Colors.Transparent :  ContainerLowBrush.Color, 0).Frozen();
    public static Brush ShowExplorerPanelHighlightBrush => IsDark ? Color.FromArgb(110, 0, 100, 255).ToBrush() : Color.FromRgb(229, 239, 255).ToBrush();

    #endregion

    #region Colors and ColorsContrast
    /// <summary>
    /// Each color below picks a fixed value per light or dark theme on every read. A few also check
    /// HighContrast, and some derive from others such as BlueText or Highlight, so changing a base
    /// color moves its dependents too.
    /// </summary>
    public static Color OutliningMarginVerticalRuleForeground => IsDark ? Color.FromRgb(120, 120, 120) : Color.FromRgb(210, 210, 210);
    public static Color OutliningMarginSquareForeground => IsDark ? Color.FromRgb(140, 140, 140) : Color.FromRgb(180, 180, 180);
    public static Color OutliningMarginSquareBackground => Colors.Transparent;

    public static Color UnsavedChangesMarginBackground => IsDark ? Color.FromRgb(80, 110, 210) : Color.FromArgb(200, 125, 180, 255);

    public static Brush AIChatMessageBorder => IsDark ? Color.FromRgb(70, 70, 70).ToBrush() : Color.FromRgb(220, 220, 220).ToBrush();
    public static Brush AIChatMessageBorderCombo => IsDark ? Color.FromRgb(80, 80, 80).ToBrush() : Color.FromRgb(210, 210, 210).ToBrush();

    /// <summary>
    /// Three cases: dark high contrast gives a pale blue, other dark themes a mid blue, and light
    /// themes a strong blue. TweakQuaneNiaTheme uses it for hyperlinks.
    /// </summary>
    public static Color BlueText => IsDark ? HighContrast ? Color.FromRgb(200, 200, 255) : Color.FromRgb(115, 170, 235) : Color.FromRgb(0, 102, 204);

    public static Color BlueTextTab => IsDark ? BlueText : Color.FromRgb(0, 90, 185);

    public static Color HardBlueText => IsDark ? HighContrast ? Color.FromRgb(200, 200, 255) : Color.FromRgb(125, 185, 255) : Color.FromRgb(30, 110, 255);

    /// <summary>
    /// Also the hyperlink hover color, and the base of ErrorLine.
    /// </summary>
    public static Color RedText => IsDark ? Color.FromRgb(230, 120, 120) : Color.FromRgb(200, 40, 40);

    public static Color GreenText => IsDark ? HighContrast ? Color.FromRgb(200, 255, 200) : Color.FromRgb(90, 200, 100) : Colors.Green;

    public static Color CyanText => IsDark ? Color.FromRgb(110, 235, 220) : Color.FromRgb(0, 120, 120);
    public static Color GrayText => IsDark ? Color.FromRgb(160, 160, 160) : Colors.Gray;
    public static Brush GrayTextBrush => GrayText.ToBrush();

    public static Color HeadingText => IsDark ? Color.FromRgb(190, 190, 190) : Color.FromRgb(90, 90, 90);
    public static Brush HeadingTextBrush => HeadingText.ToBrush();

    public static Color BlueGrayText => IsDark ? Color.FromRgb(170, 180, 220) : Color.FromRgb(60, 80, 150);
    public static Brush BlueGrayTextBrush => BlueGrayText.ToBrush();

    public static Color PurpleText => IsDark ? HighContrast ? Color.FromRgb(235, 200, 255) : Color.FromRgb(210, 150, 225) : Colors.Purple;

    public static Color OrangeText => IsDark ? Color.FromRgb(255, 160, 80) : Color.FromRgb(255, 100, 0);

    public static Color Pink => IsDark ? Color.FromRgb(190, 50, 50): Color.FromRgb(255, 192, 203);
    public static Brush PinkBrush => Pink.ToBrush();

    public static Brush CyanTextBrush => CyanText.ToBrush();

    public static Brush GhostTextBrush => (IsDark ? Color.FromRgb(190, 190, 190) : Color.FromRgb(160, 160, 160)).ToBrush();

    public static Color LightBlueText => IsDark ? Color.FromRgb(110, 110, 210) : Color.FromRgb(145, 180, 255);

    public static Color LightGreenText => IsDark ? Color.FromRgb(0, 130, 0) : Color.FromRgb(110, 225, 110);

    public static Brush BlueTextBrush => BlueText.ToBrush();
    public static Brush GreenTextBrush => GreenText.ToBrush();
    public static Brush RedTextBrush => RedText.ToBrush();
    public static Brush PurpleTextBrush => PurpleText.ToBrush();
    public static Brush OrangeTextBrush => OrangeText.ToBrush();
    public static Brush LightBlueTextBrush => LightBlueText.ToBrush();
    public static Brush LightGreenTextBrush => LightGreenText.ToBrush();
    /// <summary>
    /// Status, diff and change-tracking brushes each switch between a darker dark-theme tone and a
    /// lighter light-theme tone.
    /// </summary>
    public static Brush StatusPendingBrush => (IsDark ? Color.FromRgb(178, 106, 0) : Color.FromRgb(230, 138, 0)).ToBrush();
    public static Brush StatusSuccessBrush => (IsDark ? Color.FromRgb(37, 112, 74) : Color.FromRgb(46, 139, 87)).ToBrush();
    public static Brush StatusErrorBrush => (IsDark ? Color.FromRgb(165, 48, 36) : Color.FromRgb(192, 57, 43)).ToBrush();

    public static Brush LinesInsertedBrush => IsDark ? Color.FromRgb(0, 63, 22).ToBrush() : Color.FromRgb(215, 235, 215).ToBrush();
    public static Brush LinesDeletedBrush => IsDark ? Color.FromRgb(107, 0, 30).ToBrush() : Color.FromRgb(255, 225, 225).ToBrush();
    public static Brush ChangesPanelBrush => IsDark ? ChangesSummaryBrush : Colors.Cyan.WithTransparency(20).ToBrush();
    public static Brush ChangesSummaryBrush => IsDark ? Color.FromRgb(40, 80, 110).ToBrush() : Color.FromRgb(222, 244, 249).ToBrush();
    public static Brush ChangesSummaryBorderBrush => IsDark ? Color.FromRgb(50, 95, 130).ToBrush() : Color.FromRgb(202, 224, 229).ToBrush();
    public static Brush ChangesMarginBrush => (IsDark ? Color.FromRgb(0, 104, 127) : Color.FromRgb(113, 214, 237)).ToBrush();
    public static Brush ChangesAnnotationBrush => IsDark ? ContainerMidLowBrush : Color.FromRgb(245, 245, 210).ToBrush();
    public static Brush SqlToLinqBackgroundBrush => IsDark ? Color.FromRgb(0, 30, 0).ToBrush() : Color.FromRgb(248, 255, 248).ToBrush();

    public static Color WarningMarginColor => IsDark ? Color.FromRgb(0, 130, 0) : Color.FromRgb(40, 215, 40);
    public static Color ErrorMarginColor => IsDark ? Color.FromRgb(190, 40, 50) : Color.FromRgb(255, 132, 143);

    /// <summary>
    /// High contrast reuses PurpleText, which itself switches to a paler tone in dark high
    /// contrast.
    /// </summary>
    public static Color WhitespaceGlyph => HighContrast ? PurpleText : IsDark ? Color.FromRgb(180, 80, 180) : Color.FromRgb(240, 150, 80);

    /// <summary>
    /// The error and warning line colors derive from RedText and GreenText, with a transparency
    /// that depends on the theme.
    /// </summary>
    public static Color ErrorLine => RedText.WithTransparency(IsDark ? (byte)200 : (byte)130);
    public static Color WarningLine => GreenText.WithTransparency(IsDark ? (byte)180 : (byte)110);

    public static Color YellowHighlight => IsDark ? Color.FromRgb(200, 200, 100) : Color.FromRgb(255, 255, 128);
    public static Brush YellowHighlightBrush => YellowHighlight.ToBrush();

    public static Brush ReadLineBorderHighlightBrush => IsDark ? Brushes.Yellow : BlueTextBrush;

    public static Color EditorLineBackgroundFlash => IsDark ? Colors.Pink.WithTransparency(80) : Colors.Red.WithTransparency(20);

    public static Brush MenuSeparatorBrush => IsDark ? Color.FromRgb(96, 96, 96).ToBrush() : Brushes.LightGray;
    public static Brush MenuPopupBorderBrush => MenuSeparatorBrush;

    /// <summary>
    /// The base for list selection and hover, data grid selection and the toggle switch brushes.
    /// </summary>
    public static Color Highlight => IsDark ? Color.FromRgb(30, 150, 235) : Color.FromRgb(90, 180, 255);
    public static Brush HighlightBrush => Highlight.ToBrush();

    public static Color MutedHighlight => IsDark ? Color.FromRgb(150, 160, 170) : Color.FromRgb(50, 110, 160);
    public static Brush KeyboardShortcutBrush => BlueGrayText.WithTransparency(200).ToBrush();

    public static Color VisualModeBackground => IsDark ? Color.FromRgb(0, 180, 0) : Colors.Green;

    public static Brush SelectedTabDarkModeBrush => SelectedTabDarkMode.ToBrush();
    /// <summary>
    /// A fixed blue used in dark mode for selected tabs, tab borders and tab control borders.
    /// </summary>
    public static Color SelectedTabDarkMode => Color.FromRgb(15, 90, 170);
    public static Brush QueryTabHeaderInactiveBrush => UseMica ? ContainerMidLowBrush.Color.WithTransparency(150).ToBrush() : ContainerMidLowBrush;
    public static Brush QueryTabHeaderInactiveBorderBrush => (IsDark ? Color.FromRgb(110, 110, 110) : Color.FromRgb(190, 190, 190)).ToBrush();
    public static Brush QueryTabHeaderSelectedBackgroundBrush => IsDark ? SelectedTabDarkModeBrush : Brushes.White;
    public static Brush QueryTabHeaderSelectedBorderBrush => IsDark ? SelectedTabDarkModeBrush : Color.FromRgb(164, 164, 164).ToBrush();

    public static Color QueryTabText => WindowText;

    /// <summary>
    /// High contrast drops the modified-tab coloring and uses the plain tab text color. Dark themes
    /// use a light blue, and light themes reuse BlueTextTab.
    /// </summary>
    public static Color QueryTabTextModified =>
        HighContrast ? QueryTabText :
        IsDark ? Color.FromRgb(160, 210, 255) : BlueTextTab;

    public static Color QueryTabTextModifiedSelected => IsDark ? Color.FromRgb(180, 230, 255) : Color.FromRgb(0, 90, 185);

    /// <summary>
    /// Dark hover derives from the selected-tab blue, light hover from Highlight.
    /// </summary>
    public static Color QueryTabHot => IsDark ? SelectedTabDarkMode.WithTransparency(120) : Highlight.WithTransparency(25);

    public static Color QueryTabTextRunning => IsDark ? Color.FromRgb(255, 215, 128) : RedText;

    public static Color DisabledTool => IsDark ? Color.FromRgb(150, 150, 150) : Color.FromRgb(200, 200, 200);

    /// <summary>
    /// The error panel is a dark red in dark mode and a pale yellow in light mode.
    /// </summary>
    public static Color ErrorPanelBackColor => IsDark ? Color.FromRgb(120, 30, 30) : Color.FromRgb(255, 255, 232);
    public static Brush ErrorPanelBackground => ErrorPanelBackColor.ToBrush();

    public static Color ErrorPanelText => IsDark ? Colors.White : Colors.Black;
    public static Color ErrorPanelHighlight => IsDark ? Color.FromRgb(200, 0, 0) : Colors.Yellow;

    public static Brush UnhandledExceptionBackground => (IsDark ? Color.FromRgb(130, 40, 40) : Color.FromRgb(255, 200, 200)).ToBrush();
    public static Brush FirstChanceExceptionBackground => (IsDark ? Color.FromRgb(40, 40, 130) : Color.FromRgb(191, 226, 255)).ToBrush();

    public static Brush ToggleSwitchSliderFill => IsDark ? Brushes.LightGray : Brushes.White;
    public static Brush ToggleSwitchBackgroundOff => IsDark ? ContainerHighBrush : Brushes.DarkGray;
    public static Brush ToggleSwitchBackgroundOn => HighContrast ? Highlight.ToBrush(true) : HighlightBrush;

    public static Brush ThinkingSliderTickBrush => BlueText.WithTransparency(150).ToBrush();

    /// <summary>
    /// Dark themes use the lowest container shade for the debugger background; light themes use the
    /// lower one.
    /// </summary>
    public static Brush DebuggerBackgroundBrush => IsDark ? ContainerLowestBrush : ContainerLowerBrush;

    public static Brush DebuggerAttachedBackground => IsDark ? Color.FromRgb(145, 205, 139).ToBrush() : Color.FromRgb(175, 235, 169).ToBrush();
    public static Brush DebuggerPausedBackground => IsDark ? Color.FromRgb(235, 176, 0).ToBrush() : Color.FromRgb(255, 196, 0).ToBrush();

    public static Brush SettingsListItemBorderBrush => BlueText.WithTransparency((byte)(IsDark ? 200 : 100)).ToBrush();

    #endregion

    #region Native theme

    /// <summary>
    /// Makes the next reads of the system dark flag, system high contrast and the high-contrast
    /// darkness test query the system again. The theme reflects a new system state only after this
    /// call and a following ProcessThemeChange.
    /// </summary>
    public static void ClearThemeCachedFlags()
    {
        _isSystemDark = null;
        _isSystemHighContrast = null;
        _isHighContrastDark = null;
    }

    static bool? _isSystemDark;

    public static bool IsSystemDarkThemeEnabled
    {
        // Asked once and then cached until ClearThemeCachedFlags.
        get => _isSystemDark ??= Program.IsSystemDarkThemeEnabled();
    }

    static bool? _isHighContrastDark;
    /// <summary>
    /// A high-contrast scheme counts as dark when the system window color's red channel is below
    /// 128; a black window background gives 0 and so counts as dark.
    /// </summary>
    static bool IsHighContrastDark => _isHighContrastDark ??= SystemColors.WindowColor.R < 128;

    static bool? _isSystemHighContrast;
    static bool IsSystemHighContrast => _isSystemHighContrast ??= SystemParameters.HighContrast;

    #endregion

    #region MISC settings

    /// <summary>
    /// Applies the settings common to all four definitions. Init calls it on each definition before
    /// registering it, so values such as DefaultFontFamily and TextBottomMarginAdjustment are fixed
    /// into the definitions at build time. Example: with Segoe UI, button padding is 8 on the
    /// sides, 2.5 on top and 3.5 below.
    /// </summary>
    internal static void ConfigureThemeDefinition(ThemeDefinition theme)
    {
        theme.DefaultFontFamily = DefaultFontFamily;

        theme.BulletGlyphKind = BulletGlyphKind.SolidCircle;

        theme.ButtonPadding = new Thickness(8, 3 - TextBottomMarginAdjustment, 8, 3 + TextBottomMarginAdjustment);

        theme.BarItemBackgroundStateKind = BackgroundStateKind.Flat;

        // Mac styling gets slightly rounder tabs, buttons and scroll bar thumbs. Popup, menu popup
        // and check box radii are the same either way.
        theme.TabCornerRadius = UseMacStyling ? 5 : 4;
        theme.PopupCornerRadius = UseMacStyling ? 4 : 4;
        theme.ButtonCornerRadius = UseMacStyling ? 5 : 3;
        theme.MenuPopupCornerRadius = UseMacStyling ? 6 : 6;
        theme.CheckBoxCornerRadius = UseMacStyling ? 3 : 3;

        theme.ScrollBarThumbCornerRadius = UseMacStyling ? 4 : 2.5;

        theme.MenuItemPadding = MenuItemPadding;
        theme.MenuItemBackgroundStateKind = BackgroundStateKind.Flat;
        theme.MenuItemPopupColumnWidth = 5;
        theme.MenuPopupLeftRightPadding = 3;
        theme.MenuSeparatorLeftRightPadding = UseMacStyling ? 5 : 0;

        theme.RequireDarkerBorders = false;
    }

    /// <summary>
    /// No side padding. Top and bottom share 6 units, shifted by TextBottomMarginAdjustment, for
    /// example 2.5 and 3.5 with Segoe UI.
    /// </summary>
    public static Thickness MenuItemPadding => new Thickness(0, 3 - TextBottomMarginAdjustment, 0, 3 + TextBottomMarginAdjustment);

    #endregion
}
