using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a button command for a <see cref="EditorView"/>.
	/// </summary>
	public class EditorViewButtonCommand {

		// Fields
		private Image image;
		private bool isChecked;
		private bool isPopupButton;
		private string name;
		private string toolTipText;

		/// <summary>
		/// Occurs when the button should be invalidated.
		/// </summary>
		internal event EditorViewButtonLinkEventHandler Invalidate;

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewButtonCommand"/> class.
		/// </summary>
		public EditorViewButtonCommand() : this(null, null) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewButtonCommand"/> class.
		/// </summary>
		/// <param name="name">The <see cref="Name"/> to assign..</param>
		public EditorViewButtonCommand(string name) : this(name, null) { }

		/// <summary>
		/// Starts enabled whichever constructor runs, which matches DefaultValue(true) on Enabled,
		/// so a new command draws in full colour and accepts clicks.
		/// </summary>
		private bool enabled = true;

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewButtonCommand"/> class.
		/// </summary>
		/// <param name="name">The <see cref="Name"/> to assign.</param>
		/// <param name="image">The <see cref="Image"/> to assign to the links.</param>
		public EditorViewButtonCommand(string name, Image image) {
			this.name = name;
			this.image = image;
		}

		/// <summary>
		/// Raises the <see cref="Invalidate"/> event.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewButtonLinkEventArgs"/> that contains the event data.</param>
		private void OnInvalidate(EditorViewButtonLinkEventArgs e) {
			// The args carry only the command, not a link. A listener must find every link bound
			// to this command itself. If nothing has subscribed, the change repaints nothing.
			if (this.Invalidate != null)
				this.Invalidate(this, e);
		}

		/// <summary>
		/// Gets or sets whether the button is checked.
		/// </summary>
		[Category("Appearance")]
		[Description("Whether the button is checked.")]
		[DefaultValue(false)]
		public bool Checked {
			get {
				return this.isChecked;
			}
			set {
				// Skipping an unchanged value stops a no-op assignment from repainting every link
				// of this command in every view.
				if (this.isChecked == value)
					return;
				this.isChecked = value;
				this.OnInvalidate(new EditorViewButtonLinkEventArgs(this));
			}
		}

		/// <summary>
		/// Gets or sets whether the button is enabled.
		/// </summary>
		[Category("Appearance")]
		[Description("Whether the button is enabled.")]
		[DefaultValue(true)]
		public bool Enabled {
			get { return this.enabled; }
			set {
				if (this.enabled == value)
					return;
				this.enabled = value;
				this.OnInvalidate(new EditorViewButtonLinkEventArgs(this));
			}
		}

		/// <summary>
		/// Gets or sets the image to display on the links.
		/// </summary>
		[Category("Appearance")]
		[Description("The image to display on the links.")]
		[DefaultValue(null)]
		[Editor("QuaneniaSoftware.SyntaxEditor.Design.ImageEditor, QuaneniaSoftware.SyntaxEditor.WinForms.Design", typeof(System.Drawing.Design.UITypeEditor))]
		public Image Image {
			get {
				return this.image;
			}
			set {
				if (this.image == value)
					return;
				this.image = value;
				this.OnInvalidate(new EditorViewButtonLinkEventArgs(this));
			}
		}

		/// <summary>
		/// Gets or sets whether the button displays a popup.
		/// </summary>
		[Category("Behavior")]
		[Description("Whether the button displays a popup.")]
		[DefaultValue(false)]
		public bool IsPopupButton {
			get {
				return this.isPopupButton;
			}
			// Changing this raises no Invalidate, because it only affects how clicks are handled
			// in EditorViewButtonLink.
			set {
				this.isPopupButton = value;
			}
		}

		/// <summary>
		/// Gets or sets a name that identifies the button.
		/// </summary>
		[Category("Data")]
		[Description("A name that identifies the button.")]
		[DefaultValue(null)]
		public string Name {
			get {
				return this.name;
			}
			set {
				this.name = value;
			}
		}
		
		/// <summary>
		/// Triggered when a ButtonLink is rendered.
		/// </summary>
		/// <param name="e">The PaintEventArgs.</param>
		/// <param name="link">A ButtonLink.</param>
		protected internal virtual void OnRenderLinkForeground(System.Windows.Forms.PaintEventArgs e, EditorViewButtonLink link) {
			if (this.Image != null) {
				// Centres the image in the link. For example, a 16-pixel image in a 20-pixel link
				// starts 2 pixels in. Integer division sends an odd leftover pixel to the right or
				// bottom. An image wider than the bounds gets a negative offset and hangs over
				// both edges.
				int x = link.Bounds.Left + (link.Bounds.Width - this.Image.Width) / 2;
				int y = link.Bounds.Top + (link.Bounds.Height - this.Image.Height) / 2;
				// The field is read here rather than the property. Disabled commands skip
				// DrawingHelper and are drawn through the grey matrix below.
				if (this.enabled)
					DrawingHelper.DrawImage(e.Graphics, this.Image, x, y, 1f, System.Drawing.RotateFlipType.RotateNoneFlipNone);
				else {
					// Each output R, G and B becomes 0.3 R + 0.59 G + 0.11 B of the source, and
					// alpha is halved. For example, opaque pure red (255,0,0) becomes grey of
					// about 77 at half opacity.
					ColorMatrix cm = new ColorMatrix(new float[][]
						{                       
							new float[] {.3f, .3f, .3f, 0, 0},                       
							new float[] {.59f, .59f, .59f, 0, 0},                       
							new float[] {.11f, .11f, .11f, 0, 0},                       
							new float[] {0, 0, 0, .5f, 0},                       
							new float[] {0, 0, 0, 0, 1f}
						});
					using (ImageAttributes ia = new ImageAttributes()) {
						ia.SetColorMatrix(cm);
						// This overload is used because it accepts ImageAttributes. The source
						// rectangle is the whole image, drawn at its own size with no scaling.
						e.Graphics.DrawImage(this.Image, new Rectangle(x, y, this.Image.Width, this.Image.Height), 0, 0, this.Image.Width, this.Image.Height, System.Drawing.GraphicsUnit.Pixel, ia);
					}
				}
			}
		}
		
		/// <summary>
		/// Gets or sets the tooltip text for the button links.
		/// </summary>
		[Category("Appearance")]
		[Description("The tooltip text for the button links.")]
		[DefaultValue(null)]
		public string ToolTipText {
			get {
				return this.toolTipText;
			}
			set {
				this.toolTipText = value;
			}
		}
	}
}
