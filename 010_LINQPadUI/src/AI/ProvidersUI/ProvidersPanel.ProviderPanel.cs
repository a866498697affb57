/*
 * Builds the WPF panel for one AI provider: a header row with the provider's name, a default
 * marker and action links, and a body that shows a warning when there is no API key plus per-task
 * model pickers. The pickers bind to the provider's model override properties through a converter
 * that maps a null override to a shared "(automatic)" placeholder item. Set as Default and Remove
 * are handed to the parent ProvidersPanel. Configure opens a modal dialog and, when it returns
 * true, refreshes the name, warning and model lists. The constructor builds the tree first and
 * then calls UpdateControls and UpdateModels, which both need the named controls to be assigned.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Automation.Peers;
using LINQPad.AI;
using LINQPad.UI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace LINQPad.UI.AI.ProvidersUI;

class ProviderPanel : StackPanel
{
	public readonly ProvidersPanel ProvidersPanel;
	public readonly AIProvider Provider;

	ComboBox cboManualCompletionModel;
	ComboBox cboAutoCompletionModel;
	ComboBox cboChatModel;
	TextBlock tbAutomaticCompletionHeading;
	TextBlock tbManualHeading;
	TextBlock tbName;
	TextBlock tbNoApiKey;
	TextBlock tbIsDefaultProvider;
	TextBlock tbSingleDefault;
	TextBlock tbManualDefault;
	TextBlock tbAutomaticDefault;
	TextBlock tbChatDefault;
	WpfLinkLabel llMakeDefault;

	/// <summary>
	/// Every model combo uses the shared static template selector, so a closed combo shows only the
	/// model's Name while its drop-down shows the richer two-column layout.
	/// </summary>
	static ComboBox CreateModelCombo() =>
		new ComboBox
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			MinWidth = 150,
			SelectedIndex = 0,
			ItemTemplateSelector = ComboItemTemplateSelectorForModels
		};

	
	public ProviderPanel(ProvidersPanel parent, AIProvider provider)
	{
		ProvidersPanel = parent;
		// The provider becomes the DataContext, so each combo's binding, given only a property
		// name such as ManualCompletionModelOverride, resolves against this provider.
		DataContext    = Provider = provider;
		
		// The header border holds the name and links. The body shows either a single "Selected
		// Model" line, when the provider allows only one model, or a grid when it allows several.
		// The grid's content rows are 0, 2, 4 and 6, separated by 5-pixel spacer rows. Its columns
		// 0, 2 and 4 hold task, model and system default, with 10-pixel gap columns between them.
		this.SetMargin(bottom: 7).AddChildren([
			new Border
			{
				Child = new StackPanel().AddChildren([
					new DockPanel
					{
						// With LastChildFill false, the last right-docked link (Configure) keeps
						// its natural size instead of stretching into the free middle space.
						LastChildFill = false
					}.AddChildren([
						tbName = new TextBlock { FontWeight = FontWeights.Bold, FontSize = ThemerX.DefaultFontSize + 1 } .SetDock(Dock.Left).BindToTheme(TextBlock.ForegroundProperty, "GreenTextBrush"),
						tbIsDefaultProvider = new TextBlock { Text = " (default)", FontSize = ThemerX.DefaultFontSize + 1                   }.BindToTheme(TextBlock.ForegroundProperty, "GreenTextBrush").SetDock(Dock.Left).SetVisible(false),

						new WpfLinkLabel(() => ProviderUIHelper.ShowActivityOnline(provider.KnownProvider, Window.GetWindow(this))) { Text = "Show Activity" }.SetDock(Dock.Right).SetMargin(left:  15).SetVisible(provider.KnownProvider.AllowsOnlineModelSelection || provider.KnownProvider is not (AIKnownProvider.CustomOpenAI or AIKnownProvider.CustomAnthropic)), 
						llMakeDefault = new WpfLinkLabel(SetAsDefault) { Text = "Set as Default" }.SetDock(Dock.Right).SetMargin(left:  15),
						new WpfLinkLabel(Remove) { Text = "Remove"         }.SetDock(Dock.Right).SetMargin(left:  15),
						new WpfLinkLabel(Configure) { Text = "Configure"      }.SetDock(Dock.Right)
					])
				])
			}
			.WithContainerAppearance(1)
			.SetPadding(bottom: 5,top:4)
			.TruncateBottom(),
			new Border
			{
				Child = new StackPanel
				{
					Margin      = new Thickness(2, 0, 0, 0),
				}.AddChildren([
					tbNoApiKey = "No API Key".ToTextBlock(false, false, null, true).BindToTheme(TextBlock.ForegroundProperty, "RedTextBrush").SetMargin(bottom: 3),
					new StackPanel()
					{
						Orientation = Orientation.Horizontal
					}
					.SetMargin(top: 2, bottom: 4)
					.SetVisible(!provider.KnownProvider.AllowsMultipleModels)
					.AddChildren([
						"Selected Model:  ".ToTextBlock(true, false, null, false),
						tbSingleDefault = "".ToTextBlock(true, false, null, true)
					]),
					
					
					new Grid
					{
						Margin = new Thickness(0, 2, 0, 9)
					}
					.SetVisible(provider.KnownProvider.AllowsMultipleModels)
					.AddColumnDefinitions([
						 GridLength.Auto, new GridLength(10), GridLength.Auto, new GridLength(10), GridLength.Auto
						])
					 .AddRowDefinitions([
						 GridLength.Auto, new GridLength(5), GridLength.Auto, new GridLength(5), GridLength.Auto, new GridLength(5), GridLength.Auto
						])
					.AddChildren(
						[
							"Task".ToTextBlock(true, false, null, true).SetRowColumn(0 ,  0),
							"Model".ToTextBlock(true, false, null, true).SetRowColumn(0, 2),
							"System Default".ToTextBlock(true, false, null, true).SetRowColumn(0, 4),
							tbManualHeading = "Manual Completion".ToTextBlock(true, false, null, false).VerticallyCentered().SetRowColumn(2,  0),
							cboManualCompletionModel = CreateModelCombo()
							                           .AddBinding(ComboBox.SelectedItemProperty, nameof(Provider.ManualCompletionModelOverride), b => b.Converter = new DefaultableModelConverter())
							                           .SetRowColumn(2, 2),
							tbManualDefault = "".ToTextBlock(true, true, null, false).VerticallyCentered().SetRowColumn(2, 4),
							tbAutomaticCompletionHeading = "Automatic Completion".ToTextBlock(true, false, null, false).VerticallyCentered().SetRowColumn(4,  0),
							cboAutoCompletionModel = CreateModelCombo().AddBinding(ComboBox.SelectedItemProperty, nameof(Provider.AutomaticCompletionModelOverride), b => b.Converter = new DefaultableModelConverter()).SetRowColumn(4, 2),
							tbAutomaticDefault = "".ToTextBlock(true, true, null, false).VerticallyCentered().SetRowColumn(4, 4),
							"Chat".ToTextBlock(true, false, null, false).VerticallyCentered().SetRowColumn(6,  0),
							cboChatModel = CreateModelCombo().AddBinding(ComboBox.SelectedItemProperty, nameof(Provider.ChatModelOverride), b => b.Converter = new DefaultableModelConverter()).SetRowColumn(6, 2),
							tbChatDefault = "".ToTextBlock(true, true, null, false).VerticallyCentered().SetRowColumn(6,  4)
						])
				]),
			}.WithContainerAppearance().TruncateTop()
		]);
		
		// Each combo gets its own scope for the col0/col1 SharedSizeGroup columns in the drop-down
		// template. Names and categories then line up among that combo's items without sharing
		// widths with the other combos.
		Grid.SetIsSharedSizeScope(cboManualCompletionModel,    true);
		Grid.SetIsSharedSizeScope(cboAutoCompletionModel,    true);
		Grid.SetIsSharedSizeScope(cboChatModel,    true);
		
		UpdateControls();
		UpdateModels();
	}

	/// <summary>
	/// Re-reads the provider's display name and API key state; called at construction and after a
	/// successful Configure.
	/// </summary>
	public void UpdateControls()
	{
		tbName.Text = Provider.FriendlyName;
		tbNoApiKey.SetVisible(!Provider.HasApiKeyPrimaFacie);
	}

	/// <summary>
	/// The default state is stored only in the marker's visibility; the setter keeps the marker and
	/// the Set as Default link in opposite visibility.
	/// </summary>
	public bool IsDefaultProvider
	{
		get => tbIsDefaultProvider.Visibility == Visibility.Visible;
		set
		{
			tbIsDefaultProvider.SetVisible(value);
			llMakeDefault.SetVisible(!value);
		}
	}
	/// <summary>
	/// When automatic completion is unsupported, the heading, combo and default for that row
	/// collapse, and the manual row is relabelled "Completion".
	/// </summary>
	public void EnableAutoModel(bool supported)
	{
		tbAutomaticCompletionHeading.Visibility = cboAutoCompletionModel.Visibility = tbAutomaticDefault.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
		
		tbManualHeading.Text = supported ? "Manual Completion" : "Completion";
	}
	/// <summary>
	/// The current overrides are captured first because replacing ItemsSource can push a different
	/// selection back into these properties through the two-way SelectedItem bindings. They are
	/// then written back and the combos re-read them.
	/// </summary>
	void UpdateModels()
	{
		var curManualModel = Provider.ManualCompletionModelOverride;
		var curAutoModel = Provider.AutomaticCompletionModelOverride;
		var curChatModel = Provider.ChatModelOverride;
		
		
		// "(automatic)" is always item 0, followed only by visible models; e.g. models A
		// (visible), B (hidden), C (visible) give [(automatic), A, C]. All three combos share this
		// one array.
		var models = Enumerable.Prepend(Provider.Models.Where(m => m.Visible), DefaultableModelConverter.DefaultToken).ToArray();
		cboManualCompletionModel.ItemsSource = cboAutoCompletionModel.ItemsSource = cboChatModel.ItemsSource = models;
		
		Provider.ManualCompletionModelOverride    = curManualModel;
		Provider.AutomaticCompletionModelOverride    = curAutoModel;
		Provider.ChatModelOverride = curChatModel;
		
		// UpdateTarget re-applies the restored values; a null override converts to DefaultToken,
		// which is in the list, so the combo shows "(automatic)".
		BindingOperations.GetBindingExpression(cboManualCompletionModel,    ComboBox.SelectedItemProperty)?.UpdateTarget();
		BindingOperations.GetBindingExpression(cboAutoCompletionModel,    ComboBox.SelectedItemProperty)?.UpdateTarget();
		BindingOperations.GetBindingExpression(cboChatModel, ComboBox.SelectedItemProperty)?.UpdateTarget();
		
		// Shows the effective manual completion model for providers that display a single model
		// instead of the grid.
		tbSingleDefault.Text = Provider.ManualCompletionModel.Name;
		
		// Fills the System Default column with the provider kind's built-in model for each task.
		cst(tbManualDefault,    Provider.KnownProvider.DefaultManualCompletionModel);
		cst(tbAutomaticDefault,    Provider.KnownProvider.DefaultAutomaticCompletionModel);
		cst(tbChatDefault, Provider.KnownProvider.DefaultChatModel);
	}
	
	void SetAsDefault() => ProvidersPanel.SetAsDefault(this);
	
	void Remove() => ProvidersPanel.RemoveProvider(this);

	/// <summary>
	/// The context is requested with models expanded, and the provider-specific window is shown
	/// modally; the panel refreshes only when the dialog result is true.
	/// </summary>
	void Configure()
	{
		var ctx = ProvidersPanel.GetProviderUIContext(Provider, false);
		ctx.ExpandModels = true;
		
		if(((Window)ProviderUIHelper.GetProviderWindow(Provider.KnownProvider, ctx)).ShowDialog(true) == true)
		{
			UpdateControls();
			UpdateModels();
		}
	}	

	/// <summary>
	/// In the drop-down, the name-and-warning text is italic unless the model is Predefined. A
	/// MetaAIModel spans both columns and is drawn with the green theme brush, and in bold when
	/// IsBold is set. Other items show their Category in column 1, indented by 25 pixels.
	/// </summary>
	public static ComboDropSelector ComboItemTemplateSelectorForModels = new()
	{
		SelectionTemplate = new DataTemplate().WithVisualTree(new FrameworkElementFactory(typeof(TextBlock)).AddBinding(TextBlock.TextProperty, new Binding(nameof(AIModel.Name)))),
		DropDownTemplate = 
			new DataTemplate().WithVisualTree(
						new FrameworkElementFactory(typeof(Grid))
							.AddChild(new FrameworkElementFactory(typeof(ColumnDefinition)).AddSetter(DefinitionBase.SharedSizeGroupProperty, "col0"))
							.AddChild(new FrameworkElementFactory(typeof(ColumnDefinition)).AddSetter(DefinitionBase.SharedSizeGroupProperty, "col1"))
							.AddChild(
								new FrameworkElementFactory(typeof(TextBlock))
									.AddSetter(Grid.ColumnProperty, 0)
									.AddBinding(TextBlock.TextProperty, new Binding("NameAndWarning"))
									.AddBinding(TextBlock.FontStyleProperty, new Binding(nameof(AIModel.Predefined)).WithConverter(predefined => true.Equals(predefined) ? FontStyles.Normal : FontStyles.Italic))
									.AddBinding(TextBlock.FontWeightProperty, new Binding().WithConverter(m => m is MetaAIModel { IsBold: true } ? FontWeights.Bold : FontWeights.Normal))
									.AddBinding(Grid.ColumnSpanProperty, new Binding().WithConverter(m => m is MetaAIModel ? 2 : 1))
									.AddMultiBindingToTheme(TextBlock.ForegroundProperty, (values => values[0] is MetaAIModel ? values[1] : values[2]), new Binding(), "GreenTextBrush", "ControlTextBrush")
							)
							.AddChild(
								new FrameworkElementFactory(typeof(TextBlock))
									.AddSetter(Grid.ColumnProperty, 1)
									.AddSetter(MarginProperty, new Thickness(25, 0, 0, 0))
									.AddBinding(TextBlock.TextProperty, new Binding("Category"))
							)
			),
	};
		
	/// <summary>
	/// Inlines are cleared first, so repeated refreshes don't pile up text, and a null model leaves
	/// the cell empty. The name becomes a hyperlink to the model's online page under the same
	/// condition that shows Show Activity; otherwise it is plain text.
	/// </summary>
	void cst(TextBlock tb, AIModel model)
	{
		tb.Inlines.Clear();
		
		if(model is null) return;

		if(Provider.KnownProvider.AllowsOnlineModelSelection || Provider.KnownProvider is not (AIKnownProvider.CustomOpenAI or AIKnownProvider.CustomAnthropic))
			tb.AddChildren([ControlFactory.CreateHyperlink(model.Name, () => ProviderUIHelper.ShowModelOnline(Provider.KnownProvider, model.ID, Window.GetWindow(this)))]);
		else
			tb.Text = model.Name;
	}
	
	/// <summary>
	/// Maps a null override to DefaultToken for display, and maps DefaultToken back to null, so
	/// choosing "(automatic)" clears the override.
	/// </summary>
	private class DefaultableModelConverter : IValueConverter
	{
		/// <summary>
		/// One static instance is shared by all panels and combos; ConvertBack recognises it by
		/// identity, which is why the comparison casts to object and so forces a reference
		/// comparison.
		/// </summary>
		public static AIModel DefaultToken { get; set; } = new ()
		{
			Name = "(automatic)"
		};
		
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			=> value ?? DefaultToken;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			=> value == (object)DefaultToken ? null : value;
	}

}
