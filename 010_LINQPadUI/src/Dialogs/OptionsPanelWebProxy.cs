/*
 * Edits the application-wide ProxyOptions: the proxy address, the authentication mode and two
 * flags. ReadControls loads ProxyOptions.Instance into the controls. WriteControls copies the
 * controls back through WriteTo, saves them and clears WebHelper's cached client. Every radio
 * button change calls EnableControls, which enables each input only for its chosen mode and
 * disables all of them while _testing is set. Test builds a client from the current, unsaved
 * values and posts a short payload to a fixed HTTPS address, then shows the outcome.
 */
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LINQPad.UI;
using LINQPad.Web;

namespace LINQPad.UI.Dialogs;

class OptionsPanelWebProxy : OptionsPanel
{
	public static string PanelText => "Web Proxy";

	/// <summary>
	/// rbAuto and rbManual choose the address source; the other three choose the authentication
	/// mode.
	/// </summary>
	RadioButton
		rbManual,
		rbAuto,
		rbUserNamePassword,
		rbWindowsCredentials,
		rbNoAuthentication;

	CheckBoxWithReset
		chkDisableExpect100,
		chkUseProxyWithMFA;

	TextBox
		txtAddress,
		txtPort,
		txtDomain,
		txtUsername;

	PasswordBox txtPassword;

	Label lblExpect100, lblTestResult;
	Button btnTest;

	public OptionsPanelWebProxy() : base(PanelText)
	{
		this.AddChildren(
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Address")
					.SetDescription("Web Proxy Setup", "http address port authentication credentials password windows domain 417"),
				rbAuto = NewRadioButton("Detect Automatically",
					_ => EnableControls()),
				rbManual = NewRadioButton("Specify Manually",
					_ => EnableControls()),
				new Grid()
					.SetMargin(left: 20, top: 1, bottom: 3)
					.AddColumnDefinitions(
						new GridLength(70, GridUnitType.Pixel),
						new GridLength(1, GridUnitType.Star),
						GridLength.Auto)
					.AddRowDefinitions(2)
					.AddChildren(
						CreateTableLabel("Address").SetRowColumn(0, 0),
						CreateTableLabel("Port").SetRowColumn(1, 0),
						CreateTableLabel("optional").SetRowColumn(1, 2).SetMargin(right: 50),
						txtAddress = CreateTableTextBox().SetRowColumn(0, 1),
						txtPort = CreateTableTextBox().SetRowColumn(1, 1))),

			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Authentication"),
				rbNoAuthentication = NewRadioButton("None or default",
					_ => EnableControls()),
				rbWindowsCredentials = NewRadioButton("Use Windows Credentials",
					_ => EnableControls()),
				rbUserNamePassword = NewRadioButton("Username and Password",
					_ => EnableControls()),
				new Grid()
					.SetMargin(left: 20, top: 1, bottom: 5)
					.AddColumnDefinitions(
						new GridLength(70, GridUnitType.Pixel),
						new GridLength(1, GridUnitType.Star),
						GridLength.Auto)
					.AddRowDefinitions(3)
					.AddChildren(
						CreateTableLabel("Domain").SetRowColumn(0, 0),
						CreateTableLabel("optional").SetRowColumn(0, 2).SetMargin(right: 50),
						CreateTableLabel("Username").SetRowColumn(1, 0),
						CreateTableLabel("Password").SetRowColumn(2, 0).SetVisible(!IsMac),

						txtDomain = CreateTableTextBox().SetRowColumn(0, 1),
						txtUsername = CreateTableTextBox().SetRowColumn(1, 1),
						txtPassword = CreatePasswordBox().SetRowColumn(2, 1).SetVisible(!IsMac)),
				lblExpect100 = ControlFactory.InternalNote("If you get error 417, enable the following option and restart LINQPad"),
				chkDisableExpect100 = NewCheckBox("Disable Expect-100-Continue", false)
			),
			ControlFactory.ContainerStack(
				ControlFactory.InternalHeading("Options"),
				chkUseProxyWithMFA = NewCheckBox("Use Proxy for Azure & MSAL Interactive Authentication (requires restart)", false)
					.SetDescription("Use Web Proxy for Azure & MSAL oAuth Interactive Authentication")),

			new StackPanel { Orientation = Orientation.Horizontal }.AddChildren(
				btnTest = new Button { Content = "Test Internet Connectivity", HorizontalAlignment = HorizontalAlignment.Left },
				lblTestResult = new Label().VerticallyCentered().SetMargin(left: 4))
		);

		// On Mac, Windows-credential mode is hidden, as are the password label and box, and
		// WriteTo stores a null password.
		rbWindowsCredentials.SetVisible(!IsMac);

		btnTest.Click += (_, _) => Test();
	}

	TextBlock CreateTableLabel(string text) => new TextBlock()
	{
		Text = text,
		VerticalAlignment = VerticalAlignment.Center,
		HorizontalAlignment = HorizontalAlignment.Right,
		Margin = new Thickness(top: 0, left: 0, bottom: 0, right: 6)
	}
		.WithThemeForeground();

	TextBox CreateTableTextBox() => new TextBox().SetMargin(right: 4, top: 2, bottom: 2);
	PasswordBox CreatePasswordBox() => new PasswordBox().SetMargin(right: 4, top: 2, bottom: 2);

	void EnableControls()
	{
		// Example: with rbManual and rbUserNamePassword checked and no test running, the address,
		// port, domain, username and password boxes and the Expect-100 option are all enabled.
		txtAddress.IsEnabled = txtPort.IsEnabled = rbManual.IsChecked == true && !_testing;
		txtUsername.IsEnabled = txtPassword.IsEnabled = rbUserNamePassword.IsChecked == true && !_testing;
		txtDomain.IsEnabled = rbUserNamePassword.IsChecked == true && !_testing;
		chkDisableExpect100.IsEnabled = lblExpect100.IsEnabled = (rbUserNamePassword.IsChecked == true || rbWindowsCredentials.IsChecked == true) && !_testing;
		// Radio buttons and the test button depend only on _testing, so no setting can change
		// while a test runs.
		rbNoAuthentication.IsEnabled = rbUserNamePassword.IsEnabled = rbWindowsCredentials.IsEnabled = rbManual.IsEnabled = rbAuto.IsEnabled = btnTest.IsEnabled = !_testing;
	}

	/// <summary>
	/// Set for the duration of Test and read by EnableControls.
	/// </summary>
	bool _testing;

	/// <summary>
	/// Every exception is caught inside, because an async void method has no caller that could
	/// observe it.
	/// </summary>
	async void Test()
	{
		_testing = true;

		HttpClient? httpClient = null;

		try
		{
			lblTestResult.Content = "";
			EnableControls();

			// In automatic mode, or when the address is blank, the test uses a default HttpClient
			// with no ProxyOptions applied.
			if(rbAuto.IsChecked == true || txtAddress.Text.Trim().Length == 0)
				httpClient = new HttpClient();
			else
			{
				// A fresh ProxyOptions filled from the controls lets the test try unsaved values
				// without changing ProxyOptions.Instance.
				var po = new ProxyOptions();
				WriteTo(po);
				httpClient = po.GetNewHttpClient();

			}

			var someData = Encoding.UTF8.GetBytes("The quick brown fox jumps over the lazy dog");
			var content = new ByteArrayContent(someData);

			// The response is not inspected. PostAsync throws only on transport failures, so any
			// reply from the server, including an error status, counts as success.
			await Task.Run(() => httpClient.PostAsync("https://www.linqpad.net", content));

			lblTestResult.Content = "Successful!";
		}
		catch (Exception exc)
		{
			var msg = exc.Message;
			// The inner message is appended only when it differs from the outer one, so both texts
			// appear separated by a blank line.
			if(exc.InnerException != null && exc.InnerException.Message != msg) msg += "\r\n\r\n" + exc.InnerException.Message;
			lblTestResult.Content = "Error";

			MBox.Show("Error: " + msg, MessageIcon.Error, MessageBoxButton.OK);
		}
		finally
		{
			// This is cleared before EnableControls so the controls come back enabled on both
			// success and failure.
			_testing = false;
			httpClient?.Dispose();
			EnableControls();
		}
	}

	public override void ReadControls()
	{
		var po = ProxyOptions.Instance;

		// Manual mode is shown only when an address is stored; a manual setting with a blank
		// address shows as Detect Automatically.
		if(po.IsManual && !string.IsNullOrWhiteSpace(po.Address))
		{
			rbManual.IsChecked = true;

			txtAddress.Text = po.Address ?? "";
			// A port of 0 means none and shows as an empty box.
			txtPort.Text = po.Port == 0 ? "" : po.Port.ToString();
		}
		else
			rbAuto.IsChecked = true;

		// A non-blank username takes precedence over UseWindowsCredentials when both are stored.
		if(!string.IsNullOrWhiteSpace(po.Username))
		{
			rbUserNamePassword.IsChecked = true;

			txtDomain.Text = po.Domain ?? "";

			txtUsername.Text = po.Username ?? "";

			if(!IsMac)
				txtPassword.Password = po.Password ?? "";
		}
		else if(po.UseWindowsCredentials)
			rbWindowsCredentials.IsChecked = true;
		else
			rbNoAuthentication.IsChecked = true;

		chkDisableExpect100.CheckBox.IsChecked = po.DisableExpect100Continue;
		chkUseProxyWithMFA.CheckBox.IsChecked = po.UseProxyWithMFA;

		base.ReadControls();
	}

	public override bool WriteControls()
	{
		// The base result is ignored, and this panel always returns true.
		base.WriteControls();

		WriteTo(ProxyOptions.Instance);
		ProxyOptions.Instance.SaveAndOverwrite();

		WebHelper.ClearCachedHttpClient();

		return true;
	}

	void WriteTo(ProxyOptions p)
	{
		p.IsManual = rbManual.IsChecked == true;
		// Auto mode stores an empty address, which ReadControls also reads as auto; manual mode
		// keeps the trimmed text.
		p.Address = rbAuto.IsChecked == true ? "" : txtAddress.Text.Trim();
		var port = (ushort)0;
		// On failure TryParse leaves 0: "8080" gives 8080, while "", "abc" or "70000" give 0,
		// which means no port.
		ushort.TryParse(txtPort.Text, out port);
		p.Port = port;

		if(rbUserNamePassword.IsChecked == true)
		{
			p.Domain = txtDomain.Text.Trim();
			p.Username = txtUsername.Text.Trim();
#pragma warning disable CA1416 // Validate platform compatibility
			p.Password = IsMac ? null : txtPassword.Password;
#pragma warning restore CA1416 // Validate platform compatibility
		}
		else
			p.Username = p.Password = p.Domain = "";

		p.UseWindowsCredentials = rbWindowsCredentials.IsChecked == true;
		p.DisableExpect100Continue = chkDisableExpect100.CheckBox.IsChecked == true;

		p.UseProxyWithMFA = chkUseProxyWithMFA.CheckBox.IsChecked == true;
	}
}
