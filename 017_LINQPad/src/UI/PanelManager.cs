/*
 * The host's output panels, as far as the charts and the explorer grid need them. InitQuanenia readies the WPF
 * control suite in the query process, where no WPF Application may exist yet: the suite's themes live in the
 * Application's resources, so one is created (kept alive until an explicit shutdown) before ThemerX builds the theme.
 * A control shown under a heading becomes an OutputPanel (its own PluginForm window in this process), the open panels
 * can be listed (so that exploring the same object again brings its panel forward), and text is shown read-only in a
 * panel of its own; a WPF element is shown in a window of its own, titled with the heading.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace LINQPad.UI;

static class PanelManager
{
	public static void InitQuanenia ()
	{
		if (System.Windows.Application.Current == null)
			new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };

		ThemerX.Init (false);
	}

	static readonly List<OutputPanel> _panels = new ();

	/// <summary>The output panels that are open.</summary>
	public static OutputPanel[] GetOutputPanels ()
	{
		lock (_panels) return _panels.ToArray ();
	}

	/// <summary>Shows a control in a new output panel under the heading; null when the control can't be shown.</summary>
	public static OutputPanel DisplayControl (Control control, string heading)
	{
		if (control == null || control.IsDisposed) return null;

		var panel = new OutputPanel (heading, control);
		lock (_panels) _panels.Add (panel);
		panel.Closed += (sender, args) => { lock (_panels) _panels.Remove (panel); };
		panel.Show ();
		return panel;
	}

	/// <summary>Shows text read-only, in a fixed-width font, in a new output panel under the heading.</summary>
	public static OutputPanel DisplaySyntaxColoredText (string text, SyntaxLanguageStyle language, string heading)
	{
		var textBox = new TextBox
		{
			Multiline = true,
			ReadOnly = true,
			WordWrap = false,
			ScrollBars = ScrollBars.Both,
			BorderStyle = BorderStyle.None,
			Font = new Font (FontFamily.GenericMonospace, 9.75f),
			Text = (text ?? "").Replace ("\r\n", "\n").Replace ("\n", "\r\n"),
		};
		return DisplayControl (textBox, heading ?? language.ToString ());
	}

	public static void DisplayWpfElement (UIElement element, string heading)
		=> new Window { Title = heading, Content = element, Width = 1000, Height = 650 }.Show ();
}
