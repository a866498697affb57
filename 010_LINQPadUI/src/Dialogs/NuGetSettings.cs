using System.Collections.ObjectModel;
using LINQPad.NuGetInterop;

namespace LINQPad.UI.Dialogs;

/// <summary>
/// The NuGet package sources (NuGetOptions.Sources): each can be turned off, custom ones added and removed (the
/// official source stays, maybe off). OK saves them; the options dialog's NuGet page then has NuGet read them anew.
/// </summary>
class NuGetSettings : DialogWindow
{
	readonly ObservableCollection<NuGetSourceItem> _sources;
	readonly ListBox _list;
	readonly TextBox _txtName = new(), _txtUri = new();

	public NuGetSettings (Window owner)
	{
		Owner = owner;
		Title = "NuGet Package Sources";
		Width = 600;
		Height = 420;
		// Copies, so that Cancel leaves the options as they were.
		_sources = new (NuGetOptions.Instance.Sources.Select (s => new NuGetSourceItem (s.Index, s.Name, s.Uri) { Enabled = s.Enabled }));

		var itemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory (typeof (CheckBox)) };
		itemTemplate.VisualTree.SetBinding (ToggleButton.IsCheckedProperty, new Binding (nameof (NuGetSourceItem.Enabled)));
		itemTemplate.VisualTree.SetBinding (ContentControl.ContentProperty, new MultiBinding
		{
			StringFormat = "{0} {1}  ({2})",
			Bindings = { new Binding (nameof (NuGetSourceItem.DisplayIndex)), new Binding (nameof (NuGetSourceItem.Name)), new Binding (nameof (NuGetSourceItem.Uri)) }
		});

		Button btnAdd, btnRemove;
		Content = new DockPanel { Margin = StandardWindowContentMargin }.AddChildren (
			ButtonPanel.OKCancel().SetDock (Dock.Bottom),
			new Grid().AddColumnDefinitions (GridLength.Auto, new GridLength (1, GridUnitType.Star), GridLength.Auto).AddRowDefinitions (2).SetDock (Dock.Bottom).SetMargin (top: 6).AddChildren (
				new Label { Content = "Name" }.SetRowColumn (0, 0),
				_txtName.SetRowColumn (0, 1).SetMargin (bottom: 3),
				new Label { Content = "Source (URL or folder)" }.SetRowColumn (1, 0),
				_txtUri.SetRowColumn (1, 1),
				btnAdd = new Button { Content = "Add" }.SetRowColumn (1, 2).SetMargin (left: 6)),
			btnRemove = new Button { Content = "Remove", IsEnabled = false }.SetDock (Dock.Bottom).LeftAligned().SetMargin (top: 4),
			_list = new ListBox { ItemsSource = _sources, ItemTemplate = itemTemplate });

		_list.SelectionChanged += (_, _) => btnRemove.IsEnabled = _list.SelectedItem is NuGetSourceItem { Name: not NuGetOptions.DefaultSourceName };
		btnRemove.Click += (_, _) =>
		{
			_sources.Remove ((NuGetSourceItem)_list.SelectedItem);
			for (int i = 0; i < _sources.Count; i++) _sources[i].Index = i;
		};
		btnAdd.Click += (_, _) =>
		{
			var item = new NuGetSourceItem (_sources.Count, _txtName.Text.Trim(), _txtUri.Text.Trim());
			if (!item.IsValid() || _sources.Any (s => string.Equals (s.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
			{
				MBox.ShowError ("Give the source a name of its own and a valid URL or folder path.");
				return;
			}
			_sources.Add (item);
			_txtName.Text = _txtUri.Text = "";
		};
	}

	public override void Accept()
	{
		var options = NuGetOptions.Instance;
		options.Sources.Clear();
		options.Sources.AddRange (_sources);
		options.SaveAndOverwrite();
		base.Accept();
	}
}
