// Stands in for the vendor library's QuaneniaSoftware.WinUICore.PopupControl (written from its callers in the syntax-editor control).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.WinUICore {

	/// <summary>
	/// A borderless top-level window that pops up over its owner control (tool tips, lists).
	/// </summary>
	public class PopupControl : Form {

		private bool autoClose = true;
		private bool dropShadowEnabled;
		private Control ownerControl;

		public event EventHandler Hiding;
		public event EventHandler Hidden;

		public PopupControl() {
			this.FormBorderStyle = FormBorderStyle.None;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.Manual;
			this.ControlBox = false;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.TopMost = true;
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
		}

		/// <summary>
		/// Gets or sets whether the popup hides itself when it loses the focus.
		/// </summary>
		public bool AutoClose {
			get { return this.autoClose; }
			set { this.autoClose = value; }
		}

		public bool DropShadowEnabled {
			get { return this.dropShadowEnabled; }
			set { this.dropShadowEnabled = value; }
		}

		protected override bool ShowWithoutActivation {
			get { return true; }
		}

		/// <summary>
		/// Shows the popup at its <see cref="Form.Location"/> over the form of <paramref name="owner"/>.
		/// </summary>
		public void ShowPopup(Control owner, bool activate) {
			this.ownerControl = owner;
			Form ownerForm = (owner != null ? owner.FindForm() : null);
			if ((ownerForm != null) && (ownerForm != this) && (this.Owner != ownerForm))
				this.Owner = ownerForm;
			if (!this.Visible)
				this.Show();
			if (activate)
				this.Activate();
			else if (owner != null)
				owner.Focus();
			this.OnDisplayed(EventArgs.Empty);
		}

		/// <summary>
		/// Hides the popup; <paramref name="e"/> is the key that closed it, if any.
		/// </summary>
		public void HidePopup(KeyPressEventArgs e) {
			if (!this.Visible)
				return;
			this.OnHiding(e);
			this.Hide();
			this.OnHidden(EventArgs.Empty);
		}

		/// <summary>
		/// Keeps the popup above its owner form.
		/// </summary>
		public void CheckZOrder() {
			if (this.Visible)
				this.BringToFront();
		}

		protected virtual void OnDisplayed(EventArgs e) {}

		protected virtual void OnHiding(KeyPressEventArgs e) {
			if (this.Hiding != null)
				this.Hiding(this, EventArgs.Empty);
		}

		protected virtual void OnHidden(EventArgs e) {
			if (this.Hidden != null)
				this.Hidden(this, e);
		}

		protected override void OnDeactivate(EventArgs e) {
			base.OnDeactivate(e);
			if (this.autoClose)
				this.HidePopup(null);
		}

	}

}
