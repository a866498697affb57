/*
 * Shows an array of items in a list view, one column per display path, and returns the row or rows
 * the user picks. The constructor builds the layout. When a recent-search list is given it adds a
 * combo search box; when only a search target is given it adds a text box; otherwise it adds no
 * search box. Header hiding, click-to-accept and the text-changed hook are set up in Loaded. Each
 * text change runs RefreshSearch, which swaps the list's ItemsSource for a filtered copy of
 * AllItems and picks a best row. OnPreviewKeyDown moves between box and list and accepts on Enter,
 * and OnClosing saves the search text to the recent list after an accepted close.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Input;
using System.ComponentModel;
using QuaneniaSoftware.Windows;

namespace LINQPad.UI
{
	internal class ListPicker<T> : DialogWindow
	{
		private T[] _items;
		private MRU _searchMRU;
		private Func<T, string> _searchTarget;
		private bool _isSearchEnabled;

		public event EventHandler SelectionChanged;
		public event EventHandler SearchTextChanged;

		public bool IsSimpleSearch;
		public bool AllowSingleClickSelect;

		ComboBox cboSearch => (searchBox as SearchComboBox)?.ComboBox;

		Button btnOK, btnCancel;
		SearchBox searchBox;
		ListView listView;

		public ListPicker(T[] items, string title, bool allowMulti = false, string[] displayMemberPaths = null, string[] columnHeaders = null, MRU searchMRU = null, Func<T, string> searchTarget = null, UIElement extraTopControl = null, UIElement extraBottomControl = null)
		{
			_searchMRU = searchMRU;
			// Items are matched by their ToString text unless a search target is given.
			_searchTarget = searchTarget ?? (x => x.ToString());
			_isSearchEnabled = _searchMRU != null || searchTarget != null;
			// If both a recent list and a search target are given, only the combo box is created,
			// so the text box appears only for a target without a recent list.
			bool oneLineSearch = _isSearchEnabled && _searchMRU == null;

			Title = title;
			SizeToContent = SizeToContent.WidthAndHeight;
			ResizeMode = ResizeMode.NoResize;

			MinWidth = 330 * ThemerX.CombinedZoom;
			MaxWidth = 950 * ThemerX.CombinedZoom;
			MinHeight = 200 * ThemerX.CombinedZoom;
			MaxHeight = 600 * ThemerX.CombinedZoom;

			// With SizeToContent on, a filter that leaves fewer rows would shrink the window.
			// Raising MinHeight to the tallest height reached keeps the window from shrinking.
			SizeChanged += (sender, args) =>
			{
				if (ActualHeight > this.MinHeight) this.MinHeight = ActualHeight;
			};

			// A single null path makes one column whose binding has no path, so each row shows the
			// item itself under the header "Name".
			if (displayMemberPaths == null) displayMemberPaths = new string[1];

			if (columnHeaders == null)
				columnHeaders = displayMemberPaths.Select(d => d ?? "Name").ToArray();

			if (extraBottomControl is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;

			GridView gridView;

			// searchBox is assigned inside these child expressions, and at most one of the two
			// search controls is built.
			var panel = new DockPanel { Margin = WindowEx.StandardWindowContentMargin }.AddChildren(
				extraTopControl?.WithDock(Dock.Top),
				extraTopControl == null ? null : new Border { Height = 5 }.WithDock(Dock.Top),
				searchMRU == null ? null : searchBox = new SearchComboBox().WithDock(Dock.Top).WithMargin(bottom: 6),
				oneLineSearch ? searchBox = new SearchTextBox().WithDock(Dock.Top).WithMargin(bottom: 6) : null,
				ButtonPanel.OKCancel(out btnOK, out btnCancel, okIsDefault: false, okText: "OK").AddChildren(extraBottomControl).WithDock(Dock.Bottom),
				listView = new ListView
				{
					View = gridView = new GridView().AddColumns(displayMemberPaths.Zip(columnHeaders).Select(item => new GridViewColumn
									{
										Header = new GridViewColumnHeader { Content = item.Item2 ?? "Name" },
										CellTemplate = new DataTemplate().WithVisualTree(Factory.Create<ContentPresenter>().AddBinding(ContentPresenter.ContentProperty, new Binding(item.Item1).WithYmdHmsConverter()))
									}).ToArray())
				});


			Content = panel;

			// Lists under 100 items are not virtualized.
			if (items.Length < 100)
				listView.SetValue(VirtualizingStackPanel.IsVirtualizingProperty, false);

			listView.SelectionMode = allowMulti ? SelectionMode.Extended : SelectionMode.Single;

			if (items.Length != 0)
				listView.SelectedIndex = 0;

			AllItems = items;

			Loaded += (sender, args) =>
			{
				Action acceptClick = () => DialogResult = true;

				// With only one column, the header row is collapsed.
				if (displayMemberPaths.Length == 1)
				{
					gridView.ColumnHeaderContainerStyle = new Style().AddSetter(VisibilityProperty, Visibility.Collapsed);
				}
				else
				{
					// Make room for vertical scrollbar
					listView.Width = listView.ActualWidth * 1.1;

					WpfListViewHelper.EnableSmartColumnSizing(listView, null, displayMemberPaths.Select(_ => 1.0).ToArray());
				}

				// A single click accepts only when AllowSingleClickSelect is set and the list is
				// single-select; acceptance sets DialogResult, which closes the dialog.
				listView.HandleClickSelection(acceptClick, AllowSingleClickSelect && !allowMulti);

				// cboSearch is non-null only for the combo variant. It is seeded with the most
				// recent search and filtered before the text handler below is attached, so this
				// seeding does not raise SearchTextChanged.
				if (cboSearch != null)
				{
					cboSearch.ItemsSource = searchMRU.GetNames();
					var firstSearch = searchMRU.GetNames().FirstOrDefault();
					if (!string.IsNullOrWhiteSpace(firstSearch))
					{
						cboSearch.Text = firstSearch;
						cboSearch.SelectAll();

						RefreshSearch();
					}
				}

				if (searchBox != null)
				{
					EventHandler onTextChanged = delegate {
						RefreshSearch();
						SearchTextChanged?.Invoke(this, null);
					};

					searchBox.TextChanged += onTextChanged;
				}

				FocusSearchBox();
				listView.SelectionChanged += (a, c) => SelectionChanged?.Invoke(this, EventArgs.Empty);
			};

			FocusSearchBox();
		}

		public void FocusSearchBox()
		{
			if (searchBox != null)
				searchBox.FocusSearchControl(this);
			else
				listView.FocusSelectedItem();
		}

		public void SelectAll() => listView.SelectAll();

		public T[] AllItems
		{
			get { return _items; }
			set
			{
				_items = value;
				// Setting the items resets the list to the full array and does not reapply the
				// current search text.
				listView.ItemsSource = _items;
			}
		}

		public int SelectedIndex => listView.SelectedIndex;

		public T SelectedItem
		{
			get { return (T)listView.SelectedItem; }
			set { listView.SelectedItem = value; }
		}

		public T[] SelectedItems
		{
			get { return listView.SelectedItems.Cast<T>().ToArray(); }
			set
			{
				listView.SelectedItems.Clear();
				foreach (var x in value) listView.SelectedItems.Add(x);
			}
		}

		bool _closeButtonOnly;

		public bool CloseButtonOnly
		{
			get { return _closeButtonOnly; }
			set
			{
				_closeButtonOnly = value;
				// In close-only mode the OK button is hidden and Cancel is relabelled, leaving a
				// single way out.
				btnOK.SetVisible(!_closeButtonOnly);
				btnCancel.Content = _closeButtonOnly ? "Close" : "Cancel";
			}
		}

		public string SearchText
		{
			get => searchBox?.Text;
			// A null value is stored as an empty string, which RefreshSearch treats as showing
			// every item.
			set => searchBox.Text = value ?? "";
		}

		public object OKButtonContent
		{
			get => btnOK.Content;
			set => btnOK.Content = value;
		}

		public object CancelButtonContent
		{
			get => btnCancel.Content;
			set => btnCancel.Content = value;
		}

		static bool startsWith(string text, string search) => text.StartsWithOrdinal(search, ignoreCase: true);

		/// <summary>
		/// Rebuilds the visible rows from _items on every call, so results never narrow an earlier
		/// filter. It needs a search box to read from, and with no items it returns early, leaving
		/// the OK state as it was.
		/// </summary>
		public void RefreshSearch()
		{
			if (_items.Length == 0) return;

			var searchString = searchBox.Text.Trim();

			if (searchString.Length == 0)
			{
				listView.ItemsSource = _items;
				listView.SelectedItem = _items.FirstOrDefault();
			}
			else if (IsSimpleSearch)
			{
				// Simple search is one case-insensitive substring test on the whole trimmed text,
				// spaces included.
				var matches = _items.Where(item => _searchTarget(item).Contains(searchString, StringComparison.OrdinalIgnoreCase)).ToArray();

				listView.ItemsSource = matches;
				listView.SelectedItem = matches.FirstOrDefault();
			}
			else
			{
				var searchStrings = searchString.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

				// Text wrapped in quotes, such as "foo bar" with the quotes, becomes one
				// whole-word regex \bfoo bar\b. Otherwise each space-separated word must appear
				// somewhere: "list pick" matches "ListPicker".
				var searchExprs = searchString.Length > 2 && searchString.StartsWith("\"") && searchString.EndsWith("\"")
					? new[] { new Regex(@"\b" + Regex.Escape(searchString.Substring(1, searchString.Length - 2)) + @"\b", RegexOptions.IgnoreCase) }
					: searchStrings.Select(s => new Regex(Regex.Escape(s), RegexOptions.IgnoreCase)).ToArray();

				var matches = _items.Where(m => searchExprs.All(se => se.IsMatch(_searchTarget(m)))).ToArray();

				listView.ItemsSource = matches;

				// Prefers the first match that starts with the first word. Searching "pick" over
				// ListPicker then Picker selects Picker. A quoted search keeps its leading quote
				// here, so it usually falls back to the first match.
				var search = searchStrings.FirstOrDefault() ?? "";
				var startMatch = matches.FirstOrDefault(m => startsWith(_searchTarget(m), search));
				listView.SelectedItem = startMatch != null ? startMatch : matches.FirstOrDefault();
			}

			// OK is enabled only while at least one row is visible.
			btnOK.IsEnabled = listView.Items.Count > 0;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// The search is remembered only on an OK close with non-blank text that still matched
			// something.
			if (cboSearch != null && cboSearch.Text.Trim().Length > 0 && listView.Items.Count > 0 && DialogResult == true)
				_searchMRU.RegisterUse(cboSearch.Text.Trim());

			base.OnClosing(e);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// While the combo drop-down is open, arrows are left to the drop-down rather than
			// treated as box navigation.
			var searchHasFocus = cboSearch != null && cboSearch.IsDropDownOpen;
			
			var boxHasFocus = searchBox != null && !searchHasFocus && searchBox.IsKeyboardFocusWithin;

			// Up means a plain Up key or the configured previous-item gesture; isDown mirrors this
			// for next.
			var isUp = e.Key == Key.Up && XPConfig.GetModifiers.Invoke() == ModifierKeys.None || ListPicker.PreviousItemGesture?.Invoke()?.Matches(e) == true;
			var isDown = e.Key == Key.Down && XPConfig.GetModifiers.Invoke() == ModifierKeys.None || ListPicker.NextItemGesture?.Invoke()?.Matches(e) == true;

			if (!e.RealKey().IsModifier())
			{
				// Arrows from the search box are marked handled so the box ignores them. They step
				// the selection within bounds and move focus into the list.
				if (boxHasFocus && (isUp || isDown))
				{
					e.Handled = true;

					if (listView.SelectedItem != null && listView.Items.Count > 0)
					{
						if (isDown && listView.SelectedIndex < listView.Items.Count - 1) listView.SelectedIndex++;
						else if (isUp && listView.SelectedIndex > 0) listView.SelectedIndex--;

						listView.FocusSelectedItem();
					}
				}
				else if (isUp && listView.IsKeyboardFocusWithin && listView.SelectedIndex == 0 && searchBox != null)
				{
					FocusSearchBox();
				}
				else if (ListPicker.PreviousItemGesture?.Invoke()?.Matches(e) == true && listView.IsKeyboardFocusWithin && listView.SelectedIndex > 0)
				{
					e.Handled = true;
					listView.SelectedIndex--;
					listView.ScrollIntoView(listView.SelectedItem);
				}
				else if (ListPicker.NextItemGesture?.Invoke()?.Matches(e) == true && listView.IsKeyboardFocusWithin && listView.SelectedIndex < listView.Items.Count - 1)
				{
					e.Handled = true;
					listView.SelectedIndex++;
					listView.ScrollIntoView(listView.SelectedItem);
                }
				else if (e.Key == Key.Enter && XPConfig.GetModifiers.Invoke() == ModifierKeys.None && listView.SelectedItem != null && (listView.IsKeyboardFocusWithin || boxHasFocus))
				{
					e.Handled = true;
					DialogResult = true;
				}
			}

			base.OnPreviewKeyDown(e);
		}

		/// <summary>
		/// Disposing simply closes the window.
		/// </summary>
		public void Dispose() => Close();
	}
}
