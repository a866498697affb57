using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LINQPad.UI
{
	/// <summary>
	/// A text link for WPF dialogs: a TextBlock holding one Hyperlink whose text is Text. A click runs the
	/// action given to the constructor and raises Click.
	/// </summary>
	class WpfLinkLabel : TextBlock
	{
		readonly Hyperlink _link;
		readonly Run _run = new Run ();

		public event RoutedEventHandler Click;

		public WpfLinkLabel (Action onClick = null)
		{
			_link = new Hyperlink (_run);
			_link.Click += (sender, args) =>
			{
				onClick?.Invoke ();
				Click?.Invoke (this, args);
			};
			Inlines.Add (_link);
		}

		public new string Text
		{
			get => _run.Text;
			set => _run.Text = value;
		}

		/// <summary>Whether Tab stops at the link.</summary>
		public bool IsTabStop
		{
			get => KeyboardNavigation.GetIsTabStop (_link);
			set => KeyboardNavigation.SetIsTabStop (_link, value);
		}

		/// <summary>Where the text sits in the height it is given (the label is as high as its text, so it aligns itself).</summary>
		public VerticalAlignment VerticalContentAlignment
		{
			get => VerticalAlignment;
			set => VerticalAlignment = value;
		}
	}
}
