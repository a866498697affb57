/*
 * A tab control for debugger panes that keeps every page live instead of swapping content. Its
 * parsed template has no ContentPresenter, only an empty Border, and OnApplyTemplate attaches one
 * shared Grid to that Border. When a tab is selected, OnSelectionChanged shows that tab's Payload
 * and ValidatePage moves the Payload into the grid if it is not already there. Every other payload
 * is hidden, so pages stay in the visual tree once shown. Web-browser content gets a reparenting
 * scope while it is moved.
 */
namespace LINQPad.UI.Debugger;

class DebugTabControl : TabControl
{
	public DebugTabControl()
	{
		Name          = nameof(DebugTabControl);
		// Typed view over Items, and SelectedTab indexes it with SelectedIndex, so its order must
		// match Items.
		TabPages      = new TypedCollectionProxy<DebugTabItem>(Items);
		Focusable     = false;
		IsTabStop     = false;
		Style         = GetTabControlStyle();

		// Items is still empty here, so this only sets the background. Tabs added later style
		// themselves on their own Loaded.
		ApplyTheme(true);

		// Deferred to Loaded so a Name assigned after construction is used. With the default name
		// the grid becomes gridForDebugTabControl.
		Loaded += (_, _) => grdCustomContent.Name = $"gridFor{Name}";
	}

	/// <summary>
	/// Single host for every page's Payload. It is created here and attached to customContentBorder
	/// in OnApplyTemplate.
	/// </summary>
	Grid grdCustomContent = new();
	Border panCustomContent;
	public readonly IList<DebugTabItem> TabPages;
	public DebugTabItem SelectedTab {
		// Null when nothing is selected (index -1) or no pages exist. Otherwise it indexes
		// TabPages directly.
		get => SelectedIndex is not -1 && TabPages.Count is not 0 ? TabPages[SelectedIndex] : null;
		// IndexOf gives -1 for null or for a tab not in TabPages, which clears the selection.
		set => SelectedIndex = TabPages.IndexOf(value);
	}

	public int TabCount => TabPages.Count;

	protected override Size ArrangeOverride(Size arrangeBounds)
	{
		var arranged = arrangeBounds;
		// An IndexOutOfRangeException from the base arrange is swallowed, and the full requested
		// size is reported so layout carries on.
		try { arranged = base.ArrangeOverride(arrangeBounds); }
		catch (IndexOutOfRangeException) { }
		return arranged;
	}

	/// <summary>
	/// Re-styles each tab through DebugTabItem.ApplyTheme, then takes the ambient background brush.
	/// </summary>
	public virtual void ApplyTheme(bool init)
	{
		foreach (var tabPage in TabPages) tabPage.ApplyTheme();

		Background = ThemerX.AmbientBackgroundBrush; 
	}

	protected override void OnSelectionChanged(SelectionChangedEventArgs e)
	{
		// SelectedItem is null when the selection is cleared, and then no page visibility changes.
		if (SelectedItem != null)
		{
			// The page is shown before ValidatePage inserts it, and the others are hidden only
			// afterwards. Base runs last, so SelectionChanged handlers see the new page already
			// visible and in the grid.
			SelectedTab.Payload.SetVisible(true);
			ValidatePage(SelectedTab);

			foreach (var page in TabPages)
				if (page != SelectedTab)
					page.Payload.SetVisible(false);
		}

		base.OnSelectionChanged(e);
	}

	/// <summary>
	/// Makes a page's Payload a child of the shared grid, moving it from any other parent. Once it
	/// is there this is a no-op, so repeat selections cost only the Contains check.
	/// </summary>
	public void ValidatePage(DebugTabItem debugItem)
	{
		var payload = debugItem.Payload;

		if (!grdCustomContent.Children.Contains(payload))
		{
			IAsyncDisposable reparenting = null;
			try
			{
				// An existing parent must be a Panel, because any other parent type makes the cast
				// throw InvalidCastException.
				if (payload.Parent is not null)
				{
					// For web-browser content, a reparenting scope is opened before the element
					// leaves its old panel and kept until it is in the grid.
					if (debugItem.RealContent is IOutputWebBrowser webBrowser)
						reparenting = webBrowser.BeginReparenting();

					((Panel)payload.Parent).Children.Remove(payload);
				}

				grdCustomContent.Children.Add(payload);
			}
			finally
			{
				// Runs even if Remove or Add throws. The returned task is discarded, so the
				// disposal is not awaited.
				_ = reparenting?.DisposeAsync();
			}
		}
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// Finds the empty Border from the parsed template and hangs the shared grid under it. This
		// is how pages reach the screen, since the template has no content presenter.
		panCustomContent = this.FindVisualChild<Border>("customContentBorder");
		grdCustomContent.SetParent(panCustomContent);
	}

	static Style _tabControlStyle;
	/// <summary>
	/// Parsed on first use, then the same Style object is shared by every instance.
	/// </summary>
	public static Style GetTabControlStyle() => _tabControlStyle ??= GetTabControlStyleCore();
	/// <summary>
	/// The header TabPanel sits in row 0 and the content chrome in row 1. The TabStripPlacement
	/// triggers swap rows or columns for Bottom, Left and Right. The chrome holds only
	/// customContentBorder, so TabItem.Content is never displayed by this template.
	/// </summary>
	static Style GetTabControlStyleCore() =>
		(Style)System.Windows.Markup.XamlReader.Parse("""
			<Style TargetType="{x:Type TabControl}" 
				xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
				xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
				xmlns:controls="clr-namespace:QuaneniaSoftware.Windows.Controls;assembly=QuaneniaSoftware.Windows"
				xmlns:controlsPrimitives="clr-namespace:QuaneniaSoftware.Windows.Controls.Primitives;assembly=QuaneniaSoftware.Windows"
				xmlns:data="clr-namespace:QuaneniaSoftware.Windows.Data;assembly=QuaneniaSoftware.Windows"
				xmlns:themes="clr-namespace:QuaneniaSoftware.Windows.Themes;assembly=QuaneniaSoftware.Windows"
				xmlns:localUI="clr-namespace:LINQPad.UI">
				<Setter Property="Background" Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlTopBackgroundNormalBrushKey}}" />
				<Setter Property="BorderBrush" Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlBorderNormalBrushKey}}" />
				<Setter Property="BorderThickness" Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlBorderNormalThicknessKey}}" />
				<Setter Property="Foreground" Value="{DynamicResource {x:Static themes:AssetResourceKeys.ContainerForegroundLowNormalBrushKey}}" />

				<Setter Property="Margin" Value="0" />
				<Setter Property="Padding" Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlPaddingNormalThicknessKey}}" />

				<Setter Property="HorizontalContentAlignment" Value="Center" />
				<Setter Property="VerticalContentAlignment" Value="Center" />

				<Setter Property="Template">
					<Setter.Value>
						<ControlTemplate TargetType="{x:Type TabControl}">
							<Grid KeyboardNavigation.TabNavigation="Local" SnapsToDevicePixels="true" ClipToBounds="true">
								<Grid.ColumnDefinitions>
									<ColumnDefinition x:Name="column0" />
									<ColumnDefinition x:Name="column1" Width="0" />
								</Grid.ColumnDefinitions>
								<Grid.RowDefinitions>
									<RowDefinition x:Name="row0" Height="Auto" />
									<RowDefinition x:Name="row1" Height="*" />
								</Grid.RowDefinitions>
								<TabPanel x:Name="headerPanel" Panel.ZIndex="1" KeyboardNavigation.TabIndex="1" Grid.Column="0" Grid.Row="0" Background="{TemplateBinding Background}"
										Margin="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlHeaderTopMarginNormalThicknessKey}}"
										IsItemsHost="true" />
								<controlsPrimitives:ElementChrome x:Name="contentBorder" Grid.Column="0" Grid.Row="1"  Background="{TemplateBinding Background}"
															  BorderThickness="{TemplateBinding BorderThickness}" BorderBrush="{TemplateBinding BorderBrush}"
															  KeyboardNavigation.TabNavigation="Local" KeyboardNavigation.DirectionalNavigation="Contained" KeyboardNavigation.TabIndex="2">
									<Border x:Name="customContentBorder" Grid.Column="0" Grid.Row="1" KeyboardNavigation.DirectionalNavigation="Contained" KeyboardNavigation.TabNavigation="Local" KeyboardNavigation.TabIndex="2" />
								</controlsPrimitives:ElementChrome>
							</Grid>
							<ControlTemplate.Triggers>
								<Trigger SourceName="contentBorder" Property="BorderBrush" Value="Transparent">
									<Setter TargetName="contentBorder" Property="BorderThickness" Value="0" />
								</Trigger>
								<Trigger Property="TabStripPlacement" Value="Bottom">
									<Setter TargetName="headerPanel" Property="Grid.Row" Value="1" />
									<Setter TargetName="contentBorder" Property="Grid.Row" Value="0" />
									<Setter TargetName="row0" Property="Height" Value="*" />
									<Setter TargetName="row1" Property="Height" Value="Auto" />
									<Setter TargetName="headerPanel" Property="Margin"
											Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlHeaderBottomMarginNormalThicknessKey}}" />
									<Setter Property="Background"
											Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlBottomBackgroundNormalBrushKey}}" />
								</Trigger>
								<Trigger Property="TabStripPlacement" Value="Left">
									<Setter TargetName="headerPanel" Property="Grid.Row" Value="0" />
									<Setter TargetName="contentBorder" Property="Grid.Row" Value="0" />
									<Setter TargetName="headerPanel" Property="Grid.Column" Value="0" />
									<Setter TargetName="contentBorder" Property="Grid.Column" Value="1" />
									<Setter TargetName="column0" Property="Width" Value="Auto" />
									<Setter TargetName="column1" Property="Width" Value="*" />
									<Setter TargetName="row0" Property="Height" Value="*" />
									<Setter TargetName="row1" Property="Height" Value="0" />
									<Setter TargetName="headerPanel" Property="Margin"
											Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlHeaderLeftMarginNormalThicknessKey}}" />
									<Setter Property="Background"
											Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlLeftBackgroundNormalBrushKey}}" />
								</Trigger>
								<Trigger Property="TabStripPlacement" Value="Right">
									<Setter TargetName="headerPanel" Property="Grid.Row" Value="0" />
									<Setter TargetName="contentBorder" Property="Grid.Row" Value="0" />
									<Setter TargetName="headerPanel" Property="Grid.Column" Value="1" />
									<Setter TargetName="contentBorder" Property="Grid.Column" Value="0" />
									<Setter TargetName="column0" Property="Width" Value="*" />
									<Setter TargetName="column1" Property="Width" Value="Auto" />
									<Setter TargetName="row0" Property="Height" Value="*" />
									<Setter TargetName="row1" Property="Height" Value="0" />
									<Setter TargetName="headerPanel" Property="Margin"
											Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlHeaderRightMarginNormalThicknessKey}}" />
									<Setter Property="Background"
											Value="{DynamicResource {x:Static themes:AssetResourceKeys.TabControlRightBackgroundNormalBrushKey}}" />
								</Trigger>
								<Trigger Property="IsEnabled" Value="false">
									<Setter Property="Foreground"
											Value="{DynamicResource {x:Static themes:AssetResourceKeys.ContainerForegroundLowDisabledBrushKey}}" />
								</Trigger>
							</ControlTemplate.Triggers>
						</ControlTemplate>
					</Setter.Value>
				</Setter>
			</Style>
			""");
}
