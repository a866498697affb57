using System.ComponentModel;

namespace LINQPad.UI.AI;

/// <summary>
/// The AI provider and model pickers (and, unless left out, the reasoning-effort slider), bound to a ModelSelectorProps.
/// Alt+P and Alt+M open the provider's and the model's list.
/// </summary>
class ModelSelector : Grid, IModelSelector
{
	public ModelSelectorProps ModelSelectorProps { get; }

	readonly ComboBox _cboProvider, _cboModel;
	readonly Border _modelBorder;
	readonly ThinkingSlider _slider;

	public event EventHandler DropDownClosed;

	public ModelSelector (ModelSelectorProps props, bool noReasoningControl)
	{
		ModelSelectorProps = props;
		DataContext = props;

		_cboProvider = new ComboBox { MinWidth = 90, ToolTip = "AI provider (Alt+P)" }
			.AddBinding (ItemsControl.ItemsSourceProperty, nameof (ModelSelectorProps.ProvidersItemsSource))
			.AddBinding (Selector.SelectedItemProperty, nameof (ModelSelectorProps.SelectedProvider), b => b.Mode = BindingMode.TwoWay);
		_cboModel = new ComboBox { MinWidth = 130, ToolTip = "Model (Alt+M)", DisplayMemberPath = nameof (AIModel.Name) }
			.AddBinding (ItemsControl.ItemsSourceProperty, nameof (ModelSelectorProps.ModelsItemsSource))
			.AddBinding (Selector.SelectedItemProperty, nameof (ModelSelectorProps.SelectedModel), b => b.Mode = BindingMode.TwoWay);
		_modelBorder = new Border { Child = _cboModel, ClipToBounds = true };
		_cboProvider.DropDownClosed += (s, e) => DropDownClosed?.Invoke (this, e);
		_cboModel.DropDownClosed += (s, e) => DropDownClosed?.Invoke (this, e);

		if (!noReasoningControl)
		{
			_slider = new ThinkingSlider { Width = 70, ToolTip = "Reasoning effort" }
				.AddBinding (ThinkingSlider.ValueProperty, nameof (ModelSelectorProps.VariableReasoningEffortIndex), b => b.Mode = BindingMode.TwoWay);
			props.PropertyChanged += (_, e) =>
			{
				if (e.PropertyName is nameof (ModelSelectorProps.SelectedModel) or nameof (ModelSelectorProps.SelectedProvider)) UpdateSlider();
			};
			UpdateSlider();
		}
		SetSingleRowLayout();
	}

	/// <summary>The slider has a stop per effort level of the model, and shows only for a model that takes reasoning hints.</summary>
	void UpdateSlider ()
	{
		var levels = ModelSelectorProps.SupportedEffortLevels?.Values ?? [];
		_slider.Labels = levels.Select (l => (object)l.Name).ToArray();
		_slider.Maximum = Math.Max (0, levels.Length - 1);
		_slider.SetVisible (ModelSelectorProps.SelectedModel is { SupportsReasoningHints: true } && levels.Length > 1);
	}

	public FrameworkElement AsFrameworkElement () => this;

	public CornerRadius ModelComboCornerRadius
	{
		get => _modelBorder.CornerRadius;
		set => _modelBorder.CornerRadius = value;
	}

	public double RequiredWidth => _cboProvider.MinWidth + _cboModel.MinWidth + (_slider?.Width ?? 0) + 10;

	/// <summary>Provider, model and slider side by side, separationOverride apart (5 by default).</summary>
	public void SetSingleRowLayout (double? separationOverride = null)
	{
		var gap = separationOverride ?? 5;
		Layout (new[] { GridLength.Auto, new GridLength (gap), GridLength.Auto, new GridLength (gap), GridLength.Auto }, null,
			(_cboProvider, 0, 0), (_modelBorder, 0, 2), (_slider, 0, 4));
	}

	/// <summary>Provider and model on the first row, the slider under them.</summary>
	public void SetDualRowLayout () =>
		Layout (new[] { GridLength.Auto, new GridLength (5), new GridLength (1, GridUnitType.Star) }, new[] { GridLength.Auto, new GridLength (3), GridLength.Auto },
			(_cboProvider, 0, 0), (_modelBorder, 0, 2), (_slider, 2, 2));

	void Layout (GridLength[] columns, GridLength[] rows, params (FrameworkElement Element, int Row, int Column)[] cells)
	{
		Children.Clear();
		ColumnDefinitions.Clear();
		RowDefinitions.Clear();
		this.AddColumnDefinitions (columns);
		if (rows != null) this.AddRowDefinitions (rows);
		foreach (var (element, row, column) in cells.Where (c => c.Element != null))
			Children.Add (element.SetRowColumn (row, column));
	}

	public bool HandleShortcutKeys (KeyEventArgs e)
	{
		if (Keyboard.Modifiers != ModifierKeys.Alt) return false;
		var combo = e.SystemKey switch { Key.P => _cboProvider, Key.M => _cboModel, _ => null };
		if (combo == null) return false;
		e.Handled = true;
		combo.Focus();
		combo.IsDropDownOpen = true;
		return true;
	}

	public void FocusProvider () => _cboProvider.Focus();
	public void FocusModel () => _cboModel.Focus();
}
