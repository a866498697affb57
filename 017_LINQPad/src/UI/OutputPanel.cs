/*
 * An output panel: one control under a heading, shown by PanelManager. Here each panel is a PluginForm window of
 * the query process (the host's tabbed output panes are not in this process); the heading is the window's title,
 * with the panel's info message (e.g. "12 rows") after it, and Ctrl+F2 asks the panel's content to go into edit mode.
 */
using System.Windows.Forms;

namespace LINQPad.UI;

class OutputPanel
{
	readonly PluginForm _form;
	readonly Control _control;
	string _infoMessage;

	public string Heading { get; }

	/// <summary>Asked on Ctrl+F2: puts the content into edit mode, and says whether it did.</summary>
	public Func<bool> EditDataRequested { get; set; }

	public event EventHandler Closed;

	public OutputPanel (string heading, Control control)
	{
		Heading = heading ?? "";
		_control = control;
		_form = new PluginForm { Text = Heading, KeyPreview = true };
		// The window gets its working size here (a PluginForm's content waits for a size other than the initial one).
		_form.Size = new System.Drawing.Size (900, 600);
		control.Dock = DockStyle.Fill;
		_form.Controls.Add (control);
		_form.KeyDown += (sender, e) =>
		{
			if (e.KeyData == (Keys.F2 | Keys.Control) && EditDataRequested != null)
				e.Handled = EditDataRequested ();
		};
		_form.FormClosed += (sender, args) => Closed?.Invoke (this, EventArgs.Empty);
	}

	/// <summary>The control that the panel shows.</summary>
	public Control GetControl () => _control;

	/// <summary>Text shown when the pointer rests on the panel's heading (the full title when the heading is cut).</summary>
	public string ToolTip { get; set; }

	/// <summary>A short note about the content (such as its row count), shown after the heading.</summary>
	public string InfoMessage
	{
		get => _infoMessage;
		set
		{
			_infoMessage = value;
			_form.Text = string.IsNullOrEmpty (value) ? Heading : Heading + " (" + value + ")";
		}
	}

	public void Show () => _form.Show ();

	/// <summary>Brings the panel to the front.</summary>
	public void Activate ()
	{
		if (_form.WindowState == FormWindowState.Minimized) _form.WindowState = FormWindowState.Normal;
		_form.Activate ();
	}

	public void Close () => _form.Close ();
}
