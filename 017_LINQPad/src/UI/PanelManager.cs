/*
 * The output panels of a query: the part of the missing query runtime that shows WinForms controls and WPF
 * elements next to the query's results, in its plainest working form. A panel goes to the host's panel area
 * when a host has set PanelHost; otherwise it opens in a window of its own, titled with the panel's heading
 * (non-modal when the thread runs a message loop, else modal, so that a query without one can still use it).
 * Panels are told when the query ends (ScriptEnded) and when they close (PanelClosed).
 */
using System.Windows;
using System.Windows.Threading;
using LINQPad.ExecutionModel;
using WinForms = System.Windows.Forms;

namespace LINQPad.UI
{
	static partial class PanelManager
	{
		static readonly List<OutputPanel> _panels = new ();
		static bool _quaneniaInit;

		/// <summary>Set by a host that docks panels in its own window; null to give each panel a window of its own.</summary>
		public static Action<OutputPanel> PanelHost { get; set; }

		public static IEnumerable<OutputPanel> GetOutputPanels ()
		{
			lock (_panels) return _panels.ToArray ();
		}

		/// <summary>Shows a WinForms control in a panel titled heading.</summary>
		public static OutputPanel DisplayControl (WinForms.Control control, string heading) => Show (new OutputPanel (heading, control, null));

		/// <summary>Shows a WPF element in a panel titled heading.</summary>
		public static OutputPanel DisplayWpfElement (UIElement element, string heading) => Show (new OutputPanel (heading, null, element));

		/// <summary>Makes the WPF suite ready to draw in this process: a WPF application for its resources, and the theme.</summary>
		public static void InitQuanenia ()
		{
			if (_quaneniaInit) return;
			_quaneniaInit = true;
			if (Application.Current == null)
				new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
			ThemerX.Init (false);
		}

		static OutputPanel Show (OutputPanel panel)
		{
			lock (_panels) _panels.Add (panel);
			panel.PanelClosed += (s, e) => { lock (_panels) _panels.Remove (panel); };

			var server = Server.CurrentServer;
			if (server != null)
				server.QueryEnded += (s, canceled) => panel.OnScriptEnded (canceled);

			if (PanelHost != null)
				PanelHost (panel);
			else
				panel.ShowInOwnWindow ();
			return panel;
		}
	}

	/// <summary>
	/// One output panel: a heading and its content (a WinForms control or a WPF element).
	/// </summary>
	class OutputPanel
	{
		readonly WinForms.Control _control;
		readonly UIElement _wpfElement;
		WinForms.Form _form;
		Window _window;

		public OutputPanel (string heading, WinForms.Control control, UIElement wpfElement)
		{
			Heading = heading;
			_control = control;
			_wpfElement = wpfElement;
		}

		public string Heading { get; }
		public string ToolTip { get; set; }
		/// <summary>A note that the panel shows beside its heading (e.g. a row count).</summary>
		public string InfoMessage { get; set; }
		/// <summary>Called when the user asks to edit the panel's data; returns whether editing started.</summary>
		public Func<bool> EditDataRequested { get; set; }

		public bool IsScriptCanceled { get; private set; }
		public bool IsClosed { get; private set; }

		/// <summary>Raised when the query that opened the panel ends.</summary>
		public event EventHandler ScriptEnded;
		public event EventHandler PanelClosed;

		public WinForms.Control GetControl () => _control;
		public UIElement GetWpfElement () => _wpfElement;

		public void Activate ()
		{
			if (_form != null) _form.Activate ();
			else _window?.Activate ();
		}

		public void Close ()
		{
			if (_form != null) _form.Close ();
			else if (_window != null) _window.Close ();
			else OnClosed ();
		}

		internal void OnScriptEnded (bool canceled)
		{
			IsScriptCanceled = canceled;
			ScriptEnded?.Invoke (this, EventArgs.Empty);
		}

		internal void OnClosed ()
		{
			if (IsClosed) return;
			IsClosed = true;
			PanelClosed?.Invoke (this, EventArgs.Empty);
		}

		/// <summary>Non-modal when this thread runs a message loop, else modal.</summary>
		internal void ShowInOwnWindow ()
		{
			var title = string.IsNullOrEmpty (InfoMessage) ? Heading : Heading + " (" + InfoMessage + ")";
			var messageLoop = SynchronizationContext.Current is WinForms.WindowsFormsSynchronizationContext or DispatcherSynchronizationContext;
			if (_control != null)
			{
				_form = new PluginForm { Text = title, Width = 800, Height = 600, StartPosition = WinForms.FormStartPosition.CenterScreen };
				_control.Dock = WinForms.DockStyle.Fill;
				_form.Controls.Add (_control);
				_form.FormClosed += (s, e) => OnClosed ();
				if (messageLoop) _form.Show (); else _form.ShowDialog ();
			}
			else
			{
				_window = new Window { Title = title, Width = 800, Height = 600, Content = _wpfElement, WindowStartupLocation = WindowStartupLocation.CenterScreen };
				_window.Closed += (s, e) => OnClosed ();
				if (messageLoop) _window.Show (); else _window.ShowDialog ();
			}
		}
	}
}
