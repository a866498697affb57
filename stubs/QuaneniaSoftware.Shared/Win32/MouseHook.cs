// Stands in for the vendor library's QuaneniaSoftware.Win32 mouse hook (written from its callers in the syntax-editor control).
// No system hook is installed: the application's own mouse-down messages are watched through a message filter,
// which works the same on Windows and under Mono.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.Win32 {

	/// <summary>
	/// Receives the mouse messages that a <see cref="MouseHook"/> sees.
	/// </summary>
	public interface IMouseHookCallback {
		void OnMouseHookEvent(MouseHookEventArgs e);
	}

	/// <summary>
	/// The data of a mouse message seen by a <see cref="MouseHook"/>.
	/// </summary>
	public class MouseHookEventArgs : EventArgs {

		private int message;
		private Point position;

		public MouseHookEventArgs(int message, Point position) {
			this.message = message;
			this.position = position;
		}

		public int Message {
			get { return this.message; }
		}

		/// <summary>
		/// Gets the position of the mouse in screen coordinates.
		/// </summary>
		public Point Position {
			get { return this.position; }
		}

	}

	/// <summary>
	/// Reports the mouse-down messages of the application to a callback until disposed.
	/// </summary>
	public class MouseHook : IMessageFilter, IDisposable {

		private IMouseHookCallback callback;

		public MouseHook(IMouseHookCallback callback) {
			this.callback = callback;
			Application.AddMessageFilter(this);
		}

		bool IMessageFilter.PreFilterMessage(ref Message m) {
			switch (m.Msg) {
				case (int)MouseHookMessages.WM_LBUTTONDOWN:
				case (int)MouseHookMessages.WM_MBUTTONDOWN:
				case (int)MouseHookMessages.WM_RBUTTONDOWN:
				case (int)MouseHookMessages.WM_NCLBUTTONDOWN:
				case (int)MouseHookMessages.WM_NCMBUTTONDOWN:
				case (int)MouseHookMessages.WM_NCRBUTTONDOWN:
					if (this.callback != null)
						this.callback.OnMouseHookEvent(new MouseHookEventArgs(m.Msg, Control.MousePosition));
					break;
			}
			return false;
		}

		public void Dispose() {
			if (this.callback == null)
				return;
			Application.RemoveMessageFilter(this);
			this.callback = null;
		}

	}

}
