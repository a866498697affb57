using System.Windows.Forms;

namespace LINQPad.UI
{
	/// <summary>
	/// A window of the query process that hosts output (an OutputPanel's control). InitialWidth is the width it
	/// was created with, so that its content can tell whether the window has been given its real size yet.
	/// </summary>
	class PluginForm : Form
	{
		public int InitialWidth { get; }

		public PluginForm ()
		{
			StartPosition = FormStartPosition.WindowsDefaultLocation;
			InitialWidth = Width;
		}
	}
}
