/*
 * Asks for the password of a named slot in a topmost, non-resizable dialog. OK can store the
 * password through PasswordManager before closing, then passes it to the onComplete callback.
 * Cancel, or cancellation of the supplied token, clears the box and passes null instead. Either
 * path disposes the token registration.
 */
namespace LINQPad.UI.Dialogs;

class GetPasswordWindow : DialogWindow
{
	string Password => passwordBox.Password;

    bool SavePassword => chkSave.IsChecked.GetValueOrDefault();

	Label lblPrompt;
	PasswordBox passwordBox;
	CheckBox chkSave;
	Button btnOK, btnCancel;

	Action<string> _onComplete;
	string _slotName;
	IDisposable _reg;

	public GetPasswordWindow(string app, string slotName, bool saveByDefault, Action<string> onComplete, CancellationToken cancelToken = default)
	{
		_slotName = slotName;
		_onComplete = onComplete;
		// Cancellation may fire on any thread, so Cancel is marshalled onto the window's
		// dispatcher.
		_reg = cancelToken.Register(() => this.InvokeAsyncEx(Cancel));

		MinWidth = 400 * ThemerX.CombinedZoom;
		MaxWidth = 550 * ThemerX.CombinedZoom;

		SizeToContent = SizeToContent.WidthAndHeight;
		Title = string.IsNullOrWhiteSpace(app) ? "LINQPad" : app;
		Topmost = true;

		ResizeMode = ResizeMode.NoResize;

		Content = new StackPanel
		{
			Margin = WindowEx.StandardWindowContentMargin

		}.AddChildren(

			lblPrompt = new Label { Content = "Password for " + slotName, Padding = new Thickness(0) },

			passwordBox = new PasswordBox { Margin = new Thickness(0, 5, 0, 7) },

			ButtonPanel.OKCancel(out btnOK, out btnCancel, true, "OK").AddChildren(
				chkSave = new CheckBox
				{
					Content = OperatingSystem.IsMacOS() ? "Save in Keychain" : "Save password",
					IsChecked = saveByDefault

				}.VerticallyCentered().LeftAligned()
			)
			
		);

		btnCancel.Click += (sender, args) => Cancel();

		FocusManager.SetFocusedElement(this, passwordBox);

		Activate1();
	}

	public override void Accept()
	{
		// The password is stored before the window closes, so it is in place by the time
		// onComplete runs.
		if (SavePassword)
			PasswordManager.Instance.SetPassword(_slotName, Password);

		Close();
		_onComplete?.Invoke(Password);
		_reg?.Dispose();
	}

	void Cancel()
	{
		Close();
		// Clears the typed text before reporting null, so cancelling never hands back a password.
		passwordBox.Password = "";
		_onComplete?.Invoke(null);
		_reg?.Dispose();
	}

	async void Activate1()
	{
		// Reactivates the window and refocuses the box five times at 50 ms intervals (about 250 ms
		// in total). Topmost is then cleared after one more second.
		for (int i = 0; i < 5; ++i)
		{
			await Task.Delay(50);
			Activate();
			FocusManager.SetFocusedElement(this, passwordBox);
			passwordBox.Focus();
		}

		await Task.Delay(1000);
		Topmost = false;
	}
}
