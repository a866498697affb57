/*
 * The connection dialog of the dynamic EF Core driver, in its plainest form: the provider, then the
 * server, port, database, user name and password (or, for SQLite, the database file), extra
 * connection options, and a Test button. OK writes the choices into the connection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore
{
	class DynamicEFDialog : Window
	{
		readonly IConnectionInfo _cxInfo;
		readonly EFDynamicCxProps _props;

		readonly ComboBox _cboProvider = new ComboBox ();
		readonly TextBox _txtServer = new TextBox (), _txtPort = new TextBox (), _txtDatabase = new TextBox (), _txtUser = new TextBox (),
			_txtFile = new TextBox (), _txtExtra = new TextBox ();
		readonly PasswordBox _txtPassword = new PasswordBox ();
		readonly CheckBox _chkRemember = new CheckBox { Content = "Remember this connection" };

		public DynamicEFDialog (IConnectionInfo cxInfo, bool isNewConnection)
		{
			_cxInfo = cxInfo;
			_props = cxInfo.EFDynamicProps ();
			Title = "Entity Framework Core connection";
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ResizeMode = ResizeMode.NoResize;

			_cboProvider.ItemsSource = EFProvider.GroupedByID;
			_cboProvider.SelectedItem = EFProvider.GroupedByID.FirstOrDefault (g => string.Equals (g.ID, _props.EFProvider, StringComparison.OrdinalIgnoreCase))
				?? (isNewConnection ? EFProvider.GroupedByID.FirstOrDefault () : null);
			_cboProvider.SelectionChanged += (_, _) => EnableControls ();

			var db = cxInfo.DatabaseInfo;
			_txtServer.Text = db.Server;
			_txtPort.Text = _props.Port?.ToString ();
			_txtDatabase.Text = db.Database;
			_txtUser.Text = db.UserName;
			_txtPassword.Password = db.Password;
			_txtFile.Text = db.AttachFileName;
			_txtExtra.Text = _props.ExtraCxOptions;
			_chkRemember.IsChecked = cxInfo.Persist || isNewConnection;

			var panel = new StackPanel { Margin = new Thickness (12), MinWidth = 380 };
			void Row (string label, Control control)
			{
				panel.Children.Add (new Label { Content = label, Padding = new Thickness (0, 6, 0, 2) });
				panel.Children.Add (control);
			}
			Row ("Provider", _cboProvider);
			Row ("Server", _txtServer);
			Row ("Port (blank for the default)", _txtPort);
			Row ("Database", _txtDatabase);
			Row ("User name", _txtUser);
			Row ("Password", _txtPassword);
			Row ("Database file (SQLite)", _txtFile);
			Row ("Extra connection options", _txtExtra);
			_chkRemember.Margin = new Thickness (0, 10, 0, 0);
			panel.Children.Add (_chkRemember);

			var btnTest = new Button { Content = "_Test", MinWidth = 75, Margin = new Thickness (0, 0, 6, 0) };
			var btnOK = new Button { Content = "OK", MinWidth = 75, IsDefault = true, Margin = new Thickness (0, 0, 6, 0) };
			var btnCancel = new Button { Content = "Cancel", MinWidth = 75, IsCancel = true };
			btnTest.Click += (_, _) => Test ();
			btnOK.Click += (_, _) =>
			{
				UpdateConnection ();
				DialogResult = true;
			};
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness (0, 14, 0, 0) };
			buttons.Children.Add (btnTest);
			buttons.Children.Add (btnOK);
			buttons.Children.Add (btnCancel);
			panel.Children.Add (buttons);

			Content = panel;
			EnableControls ();
		}

		EFProvider.ProviderGroup SelectedProvider => _cboProvider.SelectedItem as EFProvider.ProviderGroup;

		void EnableControls ()
		{
			var isSqlite = SelectedProvider?.Database == KnownDatabase.SQLite;
			foreach (var c in new Control[] { _txtServer, _txtPort, _txtDatabase, _txtUser, _txtPassword })
				c.IsEnabled = !isSqlite;
			_txtFile.IsEnabled = isSqlite;
		}

		void UpdateConnection ()
		{
			var provider = SelectedProvider;
			_props.EFProvider = provider?.ID;
			_props.EFVersion = provider?.LatestVersion.ProviderVersionString;
			var db = _cxInfo.DatabaseInfo;
			db.Server = _txtServer.Text.Trim ();
			db.Database = _txtDatabase.Text.Trim ();
			db.UserName = _txtUser.Text.Trim ();
			db.Password = _txtPassword.Password;
			db.AttachFileName = _txtFile.Text.Trim ();
			_props.Port = ushort.TryParse (_txtPort.Text.Trim (), out var port) ? port : null;
			_props.ExtraCxOptions = _txtExtra.Text;
			_cxInfo.Persist = _chkRemember.IsChecked == true;
		}

		void Test ()
		{
			UpdateConnection ();
			var error = DataContextDriver.TestConnection (_cxInfo, out _);
			MessageBox.Show (this, error ?? "Successful.", Title);
		}
	}
}
