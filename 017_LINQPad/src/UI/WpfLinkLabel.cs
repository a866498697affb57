using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace LINQPad.UI
{
	/// <summary>
	/// A text link for WPF dialogs: a Control holding a TextBlock with one Hyperlink whose text is Text (a Control, as
	/// the dialogs that lay out their children as Controls expect). A click runs the action given to the constructor
	/// and raises Click.
	/// </summary>
	class WpfLinkLabel : ContentControl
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
			var text = new TextBlock ();
			text.Inlines.Add (_link);
			text.SetBinding (TextBlock.PaddingProperty, new Binding (nameof (Padding)) { Source = this });
			Content = text;
			base.IsTabStop = false;
		}

		public string Text
		{
			get => _run.Text;
			set => _run.Text = value;
		}

		/// <summary>Whether Tab stops at the link.</summary>
		public new bool IsTabStop
		{
			get => KeyboardNavigation.GetIsTabStop (_link);
			set => KeyboardNavigation.SetIsTabStop (_link, value);
		}

		/// <summary>Where the text sits in the height it is given (the label is as high as its text, so it aligns itself).</summary>
		public new VerticalAlignment VerticalContentAlignment
		{
			get => VerticalAlignment;
			set => VerticalAlignment = value;
		}
	}
}
