using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuaneniaSoftware.Win32;

namespace QuaneniaSoftware.SyntaxEditor {
	
	/// <summary>
	/// Represents the editing caret.
	/// </summary>
	[TypeConverter(typeof(QuaneniaSoftware.ComponentModel.ExpandableNullableObjectConverter))]
	public class Caret {
		private int blinkInterval = 500;
		private Rectangle bounds;
		private CaretStyle insertStyle = CaretStyle.VerticalLine;
		private byte insertWidth = 1;
		private bool overwriteMode;
		private CaretStyle overwriteStyle = CaretStyle.Block;
		private byte overwriteWidth = 2;
		/// <summary>
		/// Set by Suspend so the next blink tick stops the timer instead of toggling visibility.
		/// </summary>
		private bool suspendOnNextTick;
		private SyntaxEditor syntaxEditor;
		private bool visible;

		/// <summary>
		/// Occurs when the caret is updated.
		/// </summary>
		internal event EventHandler Paint;

		/// <summary>
		/// Initializes a new instance of the <see cref="Caret"/> class.
		/// </summary>
		internal Caret(SyntaxEditor syntaxEditor) {
			this.syntaxEditor = syntaxEditor;
		}

		/// <summary>
		/// Occurs when the caret is updated.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void OnPaint(EventArgs e) {
			if (this.Paint != null)
				this.Paint(this, e);
		}

		/// <summary>
		/// Restarts the timer that controls the caret blink.
		/// </summary>
		private void RestartTimer() {
			this.suspendOnNextTick = false;

			// Timer 0 of the editor drives blinking; it runs only when the interval is positive
			// and the editor has focus.
			if ((blinkInterval > 0) && (syntaxEditor.Focused)) {
				syntaxEditor.StartUniversalTimer(0, blinkInterval);
			}
			else
				syntaxEditor.StopUniversalTimer(0);
		}

		/// <summary>
		/// Processes timer tick events.
		/// </summary>
		/// <param name="syntaxEditor">The syntax editor.</param>
		internal void ProcessUniversalTimerTick(SyntaxEditor syntaxEditor) {
			// See if it's suspended
			if (this.suspendOnNextTick) {
				this.suspendOnNextTick = false;
				syntaxEditor.StopUniversalTimer(0);
			}
			else {
				// Each tick flips visibility, so a full on-off cycle takes twice the interval; 500
				// ms gives one blink per second.
				Visible = !Visible;

				// See whether to keep going based on the blinking interval
				if (blinkInterval > 0)
					syntaxEditor.StartUniversalTimer(0, blinkInterval);
			}
		}

		/// <summary>
		/// Returns or sets the caret bounds.
		/// </summary>
		internal Rectangle Bounds {
			get {
				return this.bounds;
			}
			set {
				// The timer state is read first so blinking restarts only if it was running before
				// the move.
				bool isTimerEnabled = syntaxEditor.IsUniversalTimerEnabled(0);
				
				// Hides the old caret before moving it, so no copy is left at the old spot.
				if (this.visible) this.Visible = false;
				// The IME composition window is moved only when the bounds really change.
				if (this.bounds != value)
					NativeMethods.MoveImeCompositionWindow(syntaxEditor.Handle, value);

				this.bounds = value;

				// Refresh caret
				this.Visible = true;

				if (isTimerEnabled) this.RestartTimer();
			}
		}

		/// <summary>
		/// Returns the displayable caret bounds based on its width and style.
		/// </summary>
		internal Rectangle GetDisplayBounds() {
			// Nothing is drawn while hidden; Rectangle.Empty is given.
			if (this.visible) {
				byte widthOrHeight = (this.overwriteMode ? this.overwriteWidth : this.insertWidth);
				CaretStyle caretStyle = (this.overwriteMode ? this.overwriteStyle : this.insertStyle);
				switch (caretStyle) {
					case CaretStyle.Block:
						return new Rectangle(this.bounds.Location, new Size(this.bounds.Width, this.bounds.Height));
					case CaretStyle.HorizontalUnderline:
						// The thickness is capped to the cell, so an underline of 8 in a 6-pixel
						// line is 6 high and sits on the bottom edge.
						widthOrHeight = (byte)Math.Min(widthOrHeight, this.bounds.Height);
						return new Rectangle(this.bounds.Left, this.bounds.Bottom - widthOrHeight, this.bounds.Width, widthOrHeight);
					case CaretStyle.VerticalLine:
						widthOrHeight = (byte)Math.Min(widthOrHeight, this.bounds.Width);
						return new Rectangle(this.bounds.Location, new Size(widthOrHeight, this.bounds.Height));
				}
			}

			return Rectangle.Empty;
		}

		/// <summary>
		/// Returns or sets the value indicating whether the editor is in overwrite mode.
		/// </summary>
		internal bool OverwriteMode {
			get {
				return this.overwriteMode;
			}
			set {
				bool isTimerEnabled = syntaxEditor.IsUniversalTimerEnabled(0);

				if (this.visible) this.Visible = false;
				this.overwriteMode = value;
				this.Visible = true;
				if (isTimerEnabled) this.RestartTimer();
			}
		}

		/// <summary>
		/// Resumes caret blinking if needed.
		/// </summary>
		internal void Resume() {
			Visible = true;
			RestartTimer();
		}

		/// <summary>
		/// Suspends caret blinking.
		/// </summary>
		/// <param name="show"><see langword="true"/> if the caret should be visible; otherwise, <see langword="false"/>.</param>
		internal void Suspend(bool show) {
			// Blinking stops at the next tick, not at once; Resume clears this.
			this.suspendOnNextTick = true;
			Visible = show;
		}

		/// <summary>
		/// Returns or sets the value indicating whether the caret is visible.
		/// </summary>
		internal bool Visible {
			get {
				return this.visible;
			}
			set {
				this.visible = value;
				OnPaint(new EventArgs());
			}
		}		
		
		/// <summary>
		/// Gets or sets the interval at which the caret blinks.
		/// </summary>
		[Category("Behavior")]
		[Description("The interval at which the caret blinks.")]
		[DefaultValue(500)]
		public int BlinkInterval {
			get {
				return this.blinkInterval;
			}
			set {
				// Setting the same interval is ignored, so the caret is not restarted.
				if (this.blinkInterval == value) return;
				this.blinkInterval = value;
				Resume();
			}
		}

		/// <summary>
		/// Gets the logical column of the caret.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int CharacterColumn {
			get {
				// Character column is 0-based; DisplayCharacterColumn adds 1.
				return syntaxEditor.SelectedView.GetCharacterColumn(this.EditPosition);
			}
		}

		/// <summary>
		/// Gets the display logical column of the caret.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int DisplayCharacterColumn {
			get {
				return this.CharacterColumn + 1;
			}
		}

		/// <summary>
		/// Gets the display column and line of the caret.
		/// </summary>
		/// <value>The display column and line of the caret.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DocumentPosition DisplayDocumentPosition {
			get {
				DocumentPosition position = this.DocumentPosition;
				return new DocumentPosition(position.Line + 1, position.Character + 1);
			}
		}
        
		/// <summary>
		/// Gets the logical column and line of the caret.
		/// </summary>
		/// <value>The logical column and line of the caret.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DocumentPosition DocumentPosition {
			get {
				return syntaxEditor.SelectedView.Selection.EndDocumentPosition;
			}
		}

		/// <summary>
		/// Gets the <see cref="EditPosition"/> of the caret.
		/// </summary>
		/// <value>The <see cref="EditPosition"/> of the caret.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public EditPosition EditPosition {
			get {
				return syntaxEditor.SelectedView.Selection.EndEditPosition;
			}
		}

		/// <summary>Determines whether the specified object is equal to the current object.</summary>
		/// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
		/// <param name="obj">The object to compare with the current object.</param>
		public override bool Equals(object obj) {
			// Compares only the style settings; bounds, visibility and mode are left out.
			if ((obj == null) || (!(obj is Caret))) return false;

			Caret info1 = this;
			Caret info2 = obj as Caret;
			return (info1.BlinkInterval == info2.BlinkInterval) &&
				(info1.InsertStyle == info2.InsertStyle) &&
				(info1.InsertWidth == info2.InsertWidth) &&
				(info1.OverwriteStyle == info2.OverwriteStyle) &&
				(info1.OverwriteWidth == info2.OverwriteWidth);
		}

		/// <summary>Serves as a hash function for a particular type. </summary>
		/// <returns>A hash code for the current object.</returns>
		public override int GetHashCode() {
			// The hash is the per-object default, so two carets that are Equal can hash
			// differently.
			return base.GetHashCode();
		}

		/// <summary>
		/// Gets or sets the style of the caret when in insert mode.
		/// </summary>
		[Category("Appearance")]
		[Description("The style of the caret when in insert mode.")]
		[DefaultValue(CaretStyle.VerticalLine)]
		public CaretStyle InsertStyle {
			get {
				return this.insertStyle;
			}
			set {
				// Hides the caret while the style changes, then shows it and restarts blinking.
				Suspend(false);
				this.insertStyle = value;
				Resume();
			}
		}
        
		/// <summary>
		/// Gets or sets the width of the caret when in insert mode.
		/// </summary>
		[Category("Appearance")]
		[Description("The width of the caret when in insert mode.")]
		[DefaultValue((byte)1)]
		public byte InsertWidth {
			get {
				return this.insertWidth;
			}
			set {
				// Widths are limited to 1 through 8 pixels; 0 and anything over 8 throw.
				if ((value <= 0) || (value > 8))
					throw new ApplicationException("The value must be within 1 and 8.");
				Suspend(false);
				this.insertWidth = value;
				Resume();
			}
		}

		/// <summary>
		/// Gets the document offset of the caret.
		/// </summary>
		/// <value>The document offset of the caret.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int Offset {
			get {
				return syntaxEditor.SelectedView.Selection.EndOffset;
			}
			set {
				// Setting moves the selection start, while reading returns the end offset.
				syntaxEditor.SelectedView.Selection.StartOffset = value;
			}
		}

		/// <summary>
		/// Gets or sets the style of the caret when in overwrite mode.
		/// </summary>
		[Category("Appearance")]
		[Description("The style of the caret when in overwrite mode.")]
		[DefaultValue(CaretStyle.Block)]
		public CaretStyle OverwriteStyle {
			get {
				return this.overwriteStyle;
			}
			set {
				Suspend(false);
				this.overwriteStyle = value;
				Resume();
			}
		}
        
		/// <summary>
		/// Gets or sets the width of the caret when in overwrite mode.
		/// </summary>
		[Category("Appearance")]
		[Description("The width of the caret when in insert mode.")]
		[DefaultValue((byte)2)]
		public byte OverwriteWidth {
			get {
				return this.overwriteWidth;
			}
			set {
				// Same 1 through 8 pixel range as the insert width.
				if ((value <= 0) || (value > 8))
					throw new ApplicationException("The value must be within 1 and 8.");
				Suspend(false);

				// Set the value
				this.overwriteWidth = value;
				Resume();
			}
		}
	}
}
