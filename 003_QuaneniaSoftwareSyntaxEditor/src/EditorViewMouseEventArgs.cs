using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
	
	/// <summary>
	/// Provides data for mouse-related events for the <see cref="EditorView"/> object.
	/// </summary>
	public class EditorViewMouseEventArgs : MouseEventArgs {
		
		// Fields
		private bool cancel = false;
		private SyntaxEditorHitTestResult hitTestResult;
		/// <summary>
		/// Null when the constructor without an old token is used.
		/// </summary>
		private IToken oldMouseOverToken;
		private bool resetClickCount;
		/// <summary>
		/// Stays -1 unless a handler assigns an offset for anchoring the tooltip.
		/// </summary>
		private int toolTipTargetOffset = -1;
		private string toolTipText;

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewMouseEventArgs"/> class.
		/// </summary>
		/// <param name="hitTestResult">A <see cref="SyntaxEditorHitTestResult"/>.</param>
		/// <param name="button">One of the <see cref="MouseButtons"/> values.</param>
		/// <param name="clicks">The number of times a mouse button was pressed.</param>
		/// <param name="x">The x-coordinate of a mouse click, in pixels.</param>
		/// <param name="y">The y-coordinate of a mouse click, in pixels.</param>
		/// <param name="delta">A signed count of the number of detents the wheel has rotated.</param>
		internal EditorViewMouseEventArgs(SyntaxEditorHitTestResult hitTestResult, MouseButtons button, int clicks, int x, int y, int delta) : base(button, clicks, x, y, delta) {
			// Button, clicks, position and delta are stored by MouseEventArgs and are read-only.
			// Handlers can change only the members declared here.
			this.hitTestResult = hitTestResult;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewMouseEventArgs"/> class.
		/// </summary>
		/// <param name="hitTestResult">A <see cref="SyntaxEditorHitTestResult"/>.</param>
		/// <param name="button">One of the <see cref="MouseButtons"/> values.</param>
		/// <param name="clicks">The number of times a mouse button was pressed.</param>
		/// <param name="x">The x-coordinate of a mouse click, in pixels.</param>
		/// <param name="y">The y-coordinate of a mouse click, in pixels.</param>
		/// <param name="delta">A signed count of the number of detents the wheel has rotated.</param>
		/// <param name="oldMouseOverToken">The token the mouse was over before the event fired.</param>
		internal EditorViewMouseEventArgs(SyntaxEditorHitTestResult hitTestResult, MouseButtons button, int clicks, int x, int y, int delta, IToken oldMouseOverToken) : this(hitTestResult, button, clicks, x, y, delta) {
			this.oldMouseOverToken = oldMouseOverToken;
		}

		/// <summary>
		/// Gets or sets whether the event is cancelled.
		/// </summary>
		public bool Cancel {
			get {
				return this.cancel;
			}
			// Only records the request. Whoever raised the event decides what cancelling means.
			set {
				this.cancel = value;
			}
		}

		/// <summary>
		/// Gets a <see cref="SyntaxEditorHitTestResult"/>.
		/// </summary>
		public SyntaxEditorHitTestResult HitTestResult {
			get {
				return this.hitTestResult;
			}
		}
		
		/// <summary>
		/// Gets the token the mouse was over before the event fired.
		/// </summary>
		public IToken OldMouseOverToken {
			get {
				return this.oldMouseOverToken;
			}
		}

		/// <summary>
		/// Gets or sets whether the click count is reset to zero, forcing a single-clicked action.
		/// </summary>
		/// <remarks>Useful, for example, when an event on the first click of a sequence of double-clicks changes the state of the editor such that a subsequent double-click is undesirable.</remarks>
		public bool ResetClickCount {
			get {
				return this.resetClickCount;
			}
			set {
				this.resetClickCount = value;
			}
		}

		/// <summary>
		/// Gets or sets the target offset where tooltips are anchored.
		/// </summary>
		public int ToolTipTargetOffset {
			get {
				return this.toolTipTargetOffset;
			}
			set {
				this.toolTipTargetOffset = value;
			}
		}

		/// <summary>
		/// Gets or sets the text to display in tooltips.
		/// </summary>
		public string ToolTipText {
			get {
				return this.toolTipText;
			}
			set {
				this.toolTipText = value;
			}
		}

		/// <summary>
		/// Returns a text representation of the current object.
		/// </summary>
		/// <returns>A text representation of this object.</returns>
		public override string ToString() {
			// Dereferences hitTestResult and its Target, so this needs a non-null hit test result.
			return "EditorViewMouseEventArgs{Target=" + this.hitTestResult.Target.ToString() + ", Location={X=" + this.X.ToString() + ",Y=" + this.Y.ToString() + "}}";
		}
	}
}
