namespace LINQPad.UI;

/// <summary>A dialog that asks for one line of text (a name): OK accepts it, Cancel or Escape drops it.</summary>
internal class TextBoxWindow : DialogWindow
{
	readonly TextBox _textBox = new() { MinWidth = 300 };

	public string UserText
	{
		get => _textBox.Text;
		init => _textBox.Text = value;
	}

	public TextBoxWindow (string prompt)
	{
		SizeToContent = SizeToContent.WidthAndHeight;
		ResizeMode = ResizeMode.NoResize;
		Content = new StackPanel { Margin = StandardWindowContentMargin }.AddChildren (
			new Label { Content = prompt, Padding = new Thickness (0, 0, 0, 4) },
			_textBox,
			ButtonPanel.OKCancel());
		Loaded += (_, _) =>
		{
			_textBox.Focus();
			_textBox.SelectAll();
		};
	}
}
