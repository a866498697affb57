namespace QuaneniaSoftware.SyntaxEditor
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;


	/// <summary>
	/// Represents a code snippet pop-up dialog.
	/// </summary>
	internal class CodeSnippetPopup : QuaneniaSoftware.WinUICore.PopupControl
	{

		private CodeSnippetPopupControl popupControl;
		
		public CodeSnippetPopup(IntelliPrompt intelliPrompt, string labelText, CodeSnippetFolder folder, CodeSnippetTypes type)
		{
			this.InitializeComponent();
			
			// This keeps the popup from taking selection focus itself; input is routed to the
			// inner control instead.
			this.SetStyle(ControlStyles.Selectable, false);
			this.BackColor = SystemColors.Highlight; 
			this.DropShadowEnabled = intelliPrompt.DropShadowEnabled;
			this.TabStop = false;

			this.popupControl = new CodeSnippetPopupControl(intelliPrompt, labelText, folder, type);
			this.popupControl.Parent = this;
			// The 2-pixel growth with the child at (1,1) leaves a 1-pixel frame in the Highlight
			// back color on every side.
			this.Size = new Size(popupControl.Width + 2, popupControl.Height + 2);
			this.popupControl.Location = new Point(1, 1);
		}
		
		private void InitializeComponent() 
		{
			this.SuspendLayout();
			
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 61);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "IntelliPromptMemberListPopup";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			
			this.ResumeLayout(false);
		}
		
		/// <summary>
		/// Raises the <see cref="Form.Activated"/> event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains event data.</param>
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);

			// Focus is forwarded so keystrokes reach the inner control.
			if (!popupControl.Focused)
				popupControl.Focus();
		}

		/// <summary>
		/// Raises the <see cref="WinUICore.PopupControl.Displayed"/> event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains event data.</param>
		protected override void OnDisplayed(EventArgs e)
		{
			base.OnDisplayed(e);
			
			// The caret blinks only while the popup is shown. Hiding sets it back to 0 before the
			// list is aborted.
			this.popupControl.CaretBlinkInterval = 500;
			this.popupControl.ShowMemberList();
		}

		/// <summary>
		/// Raises the <see cref="Control.GotFocus"/> event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains event data.</param>
		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus (e);
			
			popupControl.Focus();
		}

		/// <summary>
		/// Raises the <see cref="WinUICore.PopupControl.Hiding"/> event.
		/// </summary>
		/// <param name="e">A <see cref="KeyPressEventArgs"/> that contains event data.</param>
		protected override void OnHiding(KeyPressEventArgs e)
		{
			this.popupControl.CaretBlinkInterval = 0;
			this.popupControl.AbortMemberList();

			// The inner control is stopped before base hiding runs, so nothing is left open once
			// the popup goes.
			base.OnHiding (e);
		}

		/// <summary>
		/// Raises the <see cref="Control.KeyDown"/> event.
		/// </summary>
		/// <param name="e">A <see cref="KeyEventArgs"/> that contains event data.</param>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			if (!e.Handled)
			{
				// Keys not handled by base code all go to the inner control and are marked
				// handled, so they never reach the editor behind the popup.
				popupControl.ProcessKeyDown(e.KeyCode);
				e.Handled = true;
			}
		}
		
		/// <summary>
		/// Raises the <see cref="Control.KeyPress"/> event.
		/// </summary>
		/// <param name="e">A <see cref="KeyPressEventArgs"/> that contains event data.</param>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);

			if (!e.Handled)
			{
				popupControl.ProcessKeyPress(e.KeyChar);
				e.Handled = true;
			}
		}
	}
}
