/*
 * A WPF connection wizard that either builds a new Repository or adopts an existing one, then
 * shows or hides its tab pages to match the current choices. The selection handlers and the
 * routed-event overload all call EnableControls. EnableControls recomputes which controls are
 * enabled and which tabs are visible. Next moves to the following visible tab, while Finish and
 * Cancel both just close the window.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;

namespace LINQPad.UI
{
	partial class CxWindow : Window
	{
		bool _initialized;
		Repository _repository;
		bool _allowAllDbs, _allowSpecificDb;
		List<string> _databases = new List<string>();
		object _dbLocker = new object();


		public CxWindow()
			: this(null) { }

		public CxWindow(Repository existingRepos)
		{
			_repository = existingRepos;

			var recentServers = MRU.ServerNames.GetNames();

			if (existingRepos == null)			// Totally new connection
			{
				// With no recent server names, the new connection defaults to the local SQLEXPRESS
				// instance.
				_repository = existingRepos = new Repository {
					Server = recentServers.Length == 0 ? @".\SQLEXPRESS" : recentServers[0],
					Persist = true
				};
				
				_allowAllDbs = _allowSpecificDb = true;
			}
			else
			{
				// An existing repository allows all databases only when it names no database and
				// attaches no file; otherwise it is limited to a specific database.
				_allowAllDbs = existingRepos.Database.Length == 0 && !existingRepos.AttachFile;
				_allowSpecificDb = !_allowAllDbs;
			}

			InitializeComponent();
			// Set only after InitializeComponent, so events raised while the XAML loads hit
			// EnableControls' early return before the named controls exist.
			_initialized = true;
			EnableControls();

			lstAutoSources.Focus();
		}


		void btnNext_Click(object sender, RoutedEventArgs e)
		{
			var page = NextPage;

			if (page != null)
				tcMain.SelectedItem = page;

			EnableControls();
		}

		TabItem NextPage
		{
			get
			{
				// Looks past the current tab for the first visible one. For example, if tab 1 is
				// selected, tab 2 is collapsed and tab 3 is visible, it returns tab 3; it returns
				// null when no later tab is visible.
				return tcMain.Items.OfType<TabItem>()
					.Skip(tcMain.SelectedIndex + 1)
					.FirstOrDefault(t => t.Visibility == Visibility.Visible);
			}
		}

		void EnableControls()
		{
			if (!_initialized) return;

			lstAutoSources.IsEnabled = rbAutomatic.IsChecked.Value;
			lstCustomSources.IsEnabled = rbCustomAssembly.IsChecked.Value;

			//adjust the property sheets
			tabCustomAssembly.Visibility = rbAutomatic.IsChecked.Value
				? Visibility.Collapsed
				: Visibility.Visible;

			rbAllDatabases.IsEnabled = rbAutomatic.IsChecked.Value
				&& lstAutoSources.SelectedIndex == 0;

			tabOptions.Visibility = rbAutomatic.IsChecked.Value
				&& lstAutoSources.SelectedIndex == 0
				? Visibility.Visible
				: Visibility.Collapsed;

			tabDatabase.Visibility = (rbAutomatic.IsChecked.Value && lstAutoSources.SelectedIndex == 0)
				|| rbCustomAssembly.IsChecked.Value
				? Visibility.Visible
				: Visibility.Collapsed;

			// Disabling Next on the last visible page keeps NextPage from returning null when the
			// button is clicked.
			btnNext.IsEnabled = NextPage != null;
		}

		void EnableControls(object sender, RoutedEventArgs e)
		{
			EnableControls();
		}

		void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		void btnFinish_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		void lstAutoSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			EnableControls();
		}

		void lstCustomSources_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			EnableControls();
		}

		private void tcMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			EnableControls();
		}

		private void btnTest_Click(object sender, RoutedEventArgs e)
		{
		}
	}
}
