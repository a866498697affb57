using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor
{

	/// <summary>
	/// Provides quick information for a <see cref="IntelliPrompt"/> instance and its associated 
	/// <see cref="QuaneniaSoftware.SyntaxEditor.SyntaxEditor"/> instance.
	/// </summary>
	[TypeConverter(typeof(QuaneniaSoftware.ComponentModel.ExpandableNullableObjectConverter))]
	public class IntelliPromptQuickInfo : DisposableObject, ISyntaxEditorEditModeHandler {
		private string contextKey;
		private bool hideOnParentFormDeactivate = false;
		private IntelliPrompt intelliPrompt;
		private Point lastMousePosition;
		private Rectangle lastTargetClientBounds;
		private bool hideOnMouseMove = true;
		private int maximumWidth = 0;
		private MarkupLabelPopup popup;
		private object tag;
		private int collapsedOutliningNodeMaximumCharacterCount = 300;
		private bool collapsedOutliningNodeSyntaxHighlightingEnabled = true;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptQuickInfo"/> class.
		/// </summary>
		internal IntelliPromptQuickInfo(IntelliPrompt intelliPrompt) : base() {
			this.intelliPrompt = intelliPrompt;
		}


		#region Event Handlers

		bool ISyntaxEditorEditModeHandler.OnEditorViewMouseHover(EditorViewMouseEventArgs e) {
			return false;
		}

		void ISyntaxEditorEditModeHandler.OnKeyTyping(KeyTypingEventArgs e) {
			// Only the key code bits are compared, so Escape closes the popup whatever modifiers
			// are held.
			if ((this.Visible) && (((int)e.KeyData & 0xFFFF) == (int)Keys.Escape)) this.Hide();
		}

		void ISyntaxEditorEditModeHandler.OnLostFocus(System.EventArgs e) {
			// Losing focus hides the popup only when HideOnMouseMove is set, and only when focus
			// went to neither the popup nor the editor.
			if (this.hideOnMouseMove) {
				if (!((this.popup != null) && this.popup.ContainsFocus)) {
					if (!this.intelliPrompt.SyntaxEditor.ContainsFocus) {
						if (this.Visible) this.Hide();
					}
				}
			}
		}

		bool ISyntaxEditorEditModeHandler.OnMouseDown(MouseEventArgs e) {
			return false;
		}

		bool ISyntaxEditorEditModeHandler.OnMouseWheel(MouseEventArgs e) {
			return false;
		}

		void ISyntaxEditorEditModeHandler.OnSelectedViewChanged(System.EventArgs e) {
			if (this.Visible) this.Hide();
		}

		void ISyntaxEditorEditModeHandler.OnSelectionChanged(SelectionEventArgs e) {
			if (this.Visible) this.Hide();
		}

		void ISyntaxEditorEditModeHandler.OnTextChanging(DocumentModificationEventArgs e) {
		}

		void ISyntaxEditorEditModeHandler.ParentFormDeactivate() {
		}

		bool ISyntaxEditorEditModeHandler.RequiresParentFormDeactivateNotification {
			get { return this.hideOnParentFormDeactivate; }
		}


		/// <summary>
		/// Leaving the popup hides it only when the pointer is also outside the editor, so moving
		/// back over the editor keeps it open.
		/// </summary>
		private void popup_MouseLeave(object sender, System.EventArgs e) {
			// Make sure the mouse isn't over the editor
			if (!this.intelliPrompt.SyntaxEditor.RectangleToScreen(this.intelliPrompt.SyntaxEditor.ClientRectangle).Contains(Control.MousePosition)) this.Hide();
		}

		#endregion // Event Handlers
		
		#region IntelliPromptQuickInfo Members
		
		/// <summary>
		/// Gets or sets the quick info context key.
		/// </summary>
		internal string ContextKey {
			get { return this.contextKey; }
			set { this.contextKey = value; }
		}

		private void EnsurePopupCreated() {
			if (this.popup == null) {
				this.popup = new MarkupLabelPopup(this.intelliPrompt);
				this.popup.DropShadowEnabled = this.intelliPrompt.DropShadowEnabled;
				// The handler is attached to the inner label, control 0, because that control
				// receives the mouse. Dispose detaches it from the same control.
				this.popup.Controls[0].MouseLeave += new EventHandler(this.popup_MouseLeave);
			}
		}

		/// <summary>
		/// Gets the unique context key.
		/// </summary>
		/// <param name="hitTestResult">A hit test result for a particular point.</param>
		/// <returns>A unique context key, or an empty string if unique quick info will not be displayed.</returns>
		internal string GetContextKey(SyntaxEditorHitTestResult hitTestResult) {
			// Offsets outside the document count as a space, so a hover past the end of the text
			// never indexes out of range.
			char c = ((hitTestResult.Offset >= 0) && (this.intelliPrompt.SyntaxEditor.Document.Length > hitTestResult.Offset)) ? this.intelliPrompt.SyntaxEditor.Document[hitTestResult.Offset] : ' ';
			// The key joins the hit target, the display line and whether the hovered character is
			// a space. The token key and text range are added after it, so moving within the same
			// token keeps the same key and the quick info does not reopen.
			string contextKey = hitTestResult.Target.ToString() + "-" + hitTestResult.DisplayLineIndex.ToString() + "-" + (c == ' ').ToString();
			if (hitTestResult.Token != null) {
				contextKey += hitTestResult.Token.Key + 
					this.intelliPrompt.SyntaxEditor.Document.Tokens.GetTokenTextRange(hitTestResult.TokenIndex).ToString();
			}
			// The cast assumes that a button link hit always carries an EditorViewButtonLink
			// element.
			if (hitTestResult.Target == SyntaxEditorHitTestTarget.EditorViewButtonLink) contextKey += "-" + ((EditorViewButtonLink)hitTestResult.Element).Command.Name;
			return contextKey;
		}
		
		/// <summary>
		/// Hides the <see cref="IntelliPromptQuickInfo"/> instance.
		/// </summary>
		/// <remarks>The logic for automatically hiding the <see cref="IntelliPromptQuickInfo"/> instance is
		/// handled by the parent <see cref="IntelliPrompt"/> instance.</remarks>
		internal void HideIfMouseNotOver() {
			if (this.popup != null) {
				Point mousePosition = Control.MousePosition;
				if (!this.popup.Bounds.Contains(mousePosition)) {
					this.Hide();
				}
			}
		}
		
		/// <summary>
		/// Gets the last mouse position that triggered the quick info.
		/// </summary>
		internal Point LastMousePosition {
			get { return this.lastMousePosition; }
		}

		/// <summary>
		/// Sets whether the drop shadow is enabled.
		/// </summary>
		/// <param name="value">Whether the drop shadow is enabled.</param>
		internal void SetDropShadowEnabled(bool value) {
			if (this.popup != null) {
				this.popup.DropShadowEnabled = value;
			}
		}

		/// <summary>
		/// Shows the quick info.
		/// </summary>
		internal void ShowCore(Rectangle bounds, string markupText) {
			// The client bounds are stored before being converted to screen coordinates, because
			// UpdateMarkupText passes them back to ShowCore.
			this.lastTargetClientBounds = bounds;
			// Hide clears contextKey and removes the edit mode handler, so callers that need the
			// key must restore it after ShowCore, as UpdateMarkupText does.
			this.Hide();
			
			this.EnsurePopupCreated();
			
			// Showing the popup can take focus away from the editor, so focus is given back
			// afterward only if the editor held it before.
			bool hadFocus = this.intelliPrompt.SyntaxEditor.Focused;

			// Get the last mouse position
			this.lastMousePosition = Control.MousePosition;
			
			// Compute the location
			bounds = this.intelliPrompt.SyntaxEditor.RectangleToScreen(bounds);
			Point location = new Point(bounds.Left, bounds.Bottom);
			
			// Set the bounds
			this.popup.MaxWidth = Math.Min((this.maximumWidth > 0 ? this.maximumWidth : int.MaxValue), Screen.FromPoint(location).WorkingArea.Width);
			this.popup.MarkupText = markupText;
			// The popup must be resized to the new markup before its size is used to place it on
			// screen.
			this.popup.ResizePopup();

			// Compute the location
			Screen screen = Screen.FromPoint(location);
			Size popupSize = this.popup.Size;
			// The popup is pushed left to stay on screen, then right again if that moves it past
			// the left edge.
			if (location.X + popupSize.Width >= screen.WorkingArea.Right)
				location.X = screen.WorkingArea.Right - popupSize.Width - 1;
			if (location.X < screen.WorkingArea.Left)
				location.X = screen.WorkingArea.Left;
			// When the popup would run off the bottom, it is moved above the anchor. If it still
			// overlaps the target bounds, it is placed 2 pixels above the target's top edge
			// instead.
			if (location.Y + popupSize.Height >= screen.WorkingArea.Bottom) {
				location.Y = location.Y - popupSize.Height - 1;
				if (bounds.IntersectsWith(new Rectangle(location, popupSize)))
					location.Y = bounds.Top - popupSize.Height - 2;
			}
			if (location.Y < screen.WorkingArea.Top)
				location.Y = screen.WorkingArea.Top;
			
			// Assign to the location
			this.popup.Location = location;
			
			// Show the popup
			this.popup.ShowPopup(this.intelliPrompt.SyntaxEditor, false);
			if (hadFocus) this.intelliPrompt.SyntaxEditor.Focus();

			// The handler is registered only while the popup is shown. Hide removes it, so closed
			// popups get no editor events.
			this.intelliPrompt.SyntaxEditor.EditModeHandlerAdd(this);
		}

		/// <summary>
		/// Gets or sets the background color of the quick info.
		/// </summary>
		/// <value>A <see cref="Color"/> value.</value>
		/// <filterpriority>1</filterpriority>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public Color BackColor {
			get {
				this.EnsurePopupCreated();
				return this.popup.LabelBackColor;
			}
			set {
				this.EnsurePopupCreated();
				this.popup.LabelBackColor = value;
			}
		}

		/// <summary>
		/// Gets the bounds of the quick info.
		/// </summary>
		/// <value>A <see cref="Rectangle"/> value.</value>
		/// <filterpriority>1</filterpriority>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public Rectangle Bounds {
			get {
				if (this.popup != null) {
					return this.popup.Bounds;
				} else {
					return Rectangle.Empty;
				}
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of characters that are used to generate quick info for a collapsed outlining node.
		/// </summary>
		/// <value>An <see cref="Int32"/> value.</value>
		[
		Category("Appearance"),
		Description("The maximum number of characters that can appear in an auto-generated collapsed node tooltip."),
		DefaultValue(300),
		]
		public int CollapsedOutliningNodeMaximumCharacterCount {
			get { return this.collapsedOutliningNodeMaximumCharacterCount; }
			set { this.collapsedOutliningNodeMaximumCharacterCount = value; }
		}

		/// <summary>
		/// Gets or sets whether to enable syntax highlighting for collapsed outlining node quick info.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		Category("Behavior"),
		Description("Whether to enable syntax highlighting for collapsed outlining node quick info."),
		DefaultValue(true),
		]
		public bool CollapsedOutliningNodeSyntaxHighlightingEnabled {
			get { return this.collapsedOutliningNodeSyntaxHighlightingEnabled; }
			set { this.collapsedOutliningNodeSyntaxHighlightingEnabled = value; }
		}

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="IntelliPrompt"/> and optionally releases the managed 
		/// resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only 
		/// unmanaged resources.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (this.popup != null) {
					// The event is detached before disposing, with a guard for a popup that has no
					// child controls left.
					if (this.popup.Controls.Count > 0) this.popup.Controls[0].MouseLeave -= new EventHandler(this.popup_MouseLeave);
					this.popup.Dispose();
					this.popup = null;
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets or sets the font of the text quick info.
		/// </summary>
		/// <value>A <see cref="Font"/> value.</value>
		/// <filterpriority>1</filterpriority>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public Font Font {
			get {
				this.EnsurePopupCreated();
				return this.popup.Font;
			}
			set {
				this.EnsurePopupCreated();
				this.popup.Font = value;
			}
		}

		/// <summary>
		/// Returns the text quick info content for the specified text range.
		/// </summary>
		/// <param name="textRange">A <see cref="TextRange"/>.</param>
		/// <param name="characterLimit">The character limit.</param>
		/// <returns>A string of text.</returns>
		public string GetQuickInfoForSyntaxHighlightedTextRange(TextRange textRange, int characterLimit) {
			int currentOffset = textRange.FirstOffset;
			int remainingLength = textRange.AbsoluteLength;
			string tabText = string.Empty;
			// Clamped to at least 1 so that a tab always expands to at least one space and the
			// run-of-spaces check always covers at least one character.
			int tabSize = Math.Max(1, this.intelliPrompt.SyntaxEditor.Document.TabSize);
			for (int i = 0; i < tabSize; i++)
				tabText += "&nbsp;";

			HighlightingStyle currentStyle = null;

			// Get syntax language
			SyntaxLanguage syntaxLanguage = this.intelliPrompt.SyntaxEditor.Document.Language;
			
			// Loop through tokens
			bool resultIsTooLong = false;
			TextStream textStream = this.intelliPrompt.SyntaxEditor.Document.GetTextStream(currentOffset);
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			// Indentation is stripped only up to the tab stop level of the range's first line.
			// Later lines therefore lose exactly the indent that line had, so the nesting shown
			// stays relative to it.
			int lineStartTabStopLevel = this.intelliPrompt.SyntaxEditor.Document.Lines[this.intelliPrompt.SyntaxEditor.Document.Lines.IndexOf(currentOffset)].TabStopLevel;
			// -1 means the current position is no longer in leading whitespace. A newline sets it
			// back to 0 so that counting indent levels begins again.
			int tabStopLevel = -1;
			// Each token's text is converted to markup one character at a time until the range is
			// used up, the document ends, or the character limit cuts the output short.
			while ((!resultIsTooLong) && (remainingLength > 0) && !textStream.IsAtDocumentEnd) {
				
				string text = textStream.TokenText;
				// The first token can begin before the range, so its leading part is cut off.
				// builder.Length is zero only before anything has been appended.
				if ((builder.Length == 0) && (textStream.Token.StartOffset < textRange.FirstOffset)) text = text.Substring(textRange.FirstOffset - textStream.Token.StartOffset);
				
				// Get beginning HTML tags
				if ((this.collapsedOutliningNodeSyntaxHighlightingEnabled) && (!syntaxLanguage.GetHighlightingStyleInternal(textStream.Token).Equals(currentStyle))) {
					if (currentStyle != null) builder.Append("</span>");
					currentStyle = syntaxLanguage.GetHighlightingStyleInternal(textStream.Token);
					builder.Append(string.Format("<span style=\"{0}\">", currentStyle.GetCssStyleSpecification(System.Drawing.Color.Empty)));
				}

				// Loop through characters
				remainingLength -= text.Length;
				for (int j = 0; j < text.Length; j++) {
					
					switch (text[j]) {

						case ' ':
							bool handled = false;
							// A run of spaces is dropped as one indent level only while inside
							// leading whitespace, below the first line's level, and when the token
							// holds a full tabSize run of spaces. Example: with tabSize 4 and
							// level 2, the first eight leading spaces are removed.
							if ((tabStopLevel != -1) && (tabStopLevel < lineStartTabStopLevel)) {
								if ((j + tabSize <= text.Length)) {
									handled = true;
									for (int k = j; k < j + tabSize; k++) {
										if (text[k] != ' ') {
											handled = false;
											break;
										}
									}
								}
							}
							
							if (handled) {
								// The loop skips the rest of the run; the loop's own j++ covers
								// the final space.
								j += tabSize - 1;
								tabStopLevel++;
							} else {
								builder.Append("&nbsp;");
								tabStopLevel = -1;
							}
							break;

						case '&':
							builder.Append("&amp;");
							tabStopLevel = -1;
							break;

						case '>':
							builder.Append("&gt;");
							tabStopLevel = -1;
							break;

						case '<':
							builder.Append("&lt;");
							tabStopLevel = -1;
							break;

						case '\n':
							builder.Append("<br/>");
							tabStopLevel = 0;
							break;

						case '\t':
							if ((tabStopLevel != -1) && (tabStopLevel < lineStartTabStopLevel)) {
								tabStopLevel++;
							} else {
								builder.Append(tabText);
								tabStopLevel = -1;
							}
							break;

						default:
							builder.Append(text[j]);
							tabStopLevel = -1;
							break;
					}

					// The limit is measured from the stream position, which is at the current
					// token, not the current character. The check therefore happens per character
					// but moves forward token by token.
					if ((textStream.Offset - currentOffset >= characterLimit)) {
						// A cut is made only when more than 15 characters of the token are left,
						// or at the token's last character. This stops a token from being broken
						// just before its end.
						if (text.Length - j > 15) {
							resultIsTooLong = true;
							break;
						} else if (j == text.Length - 1) {
							// Reaching the end of a token at the limit marks the result as too
							// long only when some of the range is still unread.
							resultIsTooLong = (remainingLength > 0);
							break;
						}
					}
				}

				textStream.GoToNextToken();
			}
			
			// Append last HTML tag
			if (currentStyle != null) builder.Append("</span>");
			
			// Check for last string
			if (resultIsTooLong) builder.Append("<br/>...");

			return builder.ToString();
		}

		/// <summary>
		/// Hides the quick info.
		/// </summary>
		public void Hide() {
			this.contextKey = null;
			this.intelliPrompt.SyntaxEditor.EditModeHandlerRemove(this);
			// Hide also runs from ShowCore before any popup exists, so a null popup is allowed.
			if ((this.popup != null) && (this.popup.Visible)) {
				this.popup.HidePopup(null);
			}
		}

		/// <summary>
		/// Gets or sets whether to hide the quick info immediately when the mouse moves outside the target context.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		Category("Behavior"),
		Description("Whether to hide the quick info immediately when the mouse moves outside the target context."),
		DefaultValue(true),
		]
		public bool HideOnMouseMove {
			get { return this.hideOnMouseMove; }
			set { this.hideOnMouseMove = value; }
		}

		/// <summary>
		/// Gets or sets whether to hide the quick info when the parent form is deactivated.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		Category("Behavior"),
		Description("Whether to hide the quick info when the parent form is deactivated."),
		DefaultValue(false),
		]
		public bool HideOnParentFormDeactivate {
			get { return this.hideOnParentFormDeactivate; }
			set { this.hideOnParentFormDeactivate = value; }
		}

		/// <summary>
		/// Gets or sets the maximum width of a quick info popup.
		/// </summary>
		/// <value>The maximum width of the help text popup.</value>
		/// <remarks>
		/// Set this property to zero to restore the default width behavior.
		/// This property can only be set before the popup is displayed.
		/// </remarks>
		[
		Category("Appearance"),
		Description("The maximum width of the popup."),
		DefaultValue(0),
		]
		public int MaximumWidth {
			get { return this.maximumWidth; }
			set { this.maximumWidth = value; }
		}

		/// <summary>
		/// Shows the quick info on the text view at the specified offset.
		/// </summary>
		/// <param name="offset">The offset to the location of the quick info.</param>
		/// <param name="markupText">The markup text to display.</param>
		public void Show(int offset, string markupText) {
			// The height grows by 2 pixels so that the popup sits just below the character instead
			// of touching it.
			Rectangle rectangle = this.intelliPrompt.SyntaxEditor.SelectedView.GetCharacterBounds(offset);
			rectangle.Height += 2;
			this.ShowCore(rectangle, markupText);
		}

		/// <summary>
		/// Shows the quick info on the text view at the specified location.
		/// </summary>
		/// <param name="location">The client location of the quick info.</param>
		/// <param name="markupText">The markup text to display.</param>
		public void Show(Point location, string markupText) {
			// A width of 1 and a height of 0 turn the point into an anchor, so the popup opens
			// directly below it.
			this.ShowCore(new Rectangle(location, new Size(1, 0)), markupText);
		}
		
		/// <summary>
		/// Gets or sets an object that contains data about the control.
		/// </summary>
		/// <value>An <see cref="Object"/> value.</value>
		[
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Browsable(false)
		]
		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

		/// <summary>
		/// Updates the markup text of a visible quick info popup.
		/// </summary>
		/// <param name="markupText">The new markup text.</param>
		/// <returns>True if the update was successful.</returns>
		public bool UpdateMarkupText(string markupText) {
			// If not visible, return false
			if (!this.Visible) return false;

			// Store the current context key
			string currentContextKey = this.contextKey;

			// Set it
			this.ShowCore(this.lastTargetClientBounds, markupText);
			// ShowCore cleared the key through Hide. It is restored here so the same hover context
			// is not treated as new.
			this.ContextKey = currentContextKey;

			// Return successful
			return true;
		}

		/// <summary>
		/// Gets whether the popup is visible.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
		Browsable(false)
		]
		public bool Visible {
			get {
				if (this.popup == null) return false;
				return this.popup.Visible;
			}
		}

		#endregion // IntelliPromptQuickInfo Members

	}

	/// <summary>
	/// Provides smart tag features for an <see cref="IntelliPrompt"/> instance and its associated 
	/// <see cref="QuaneniaSoftware.SyntaxEditor.SyntaxEditor"/> instance.
	/// </summary>
	[TypeConverter(typeof(QuaneniaSoftware.ComponentModel.ExpandableNullableObjectConverter))]
	public class IntelliPromptSmartTag : DisposableObject, ISyntaxEditorEditModeHandler {
		private SmartTag activeSmartTag;
		private int autoHideTimeout = 5000;
		private bool clearOnDocumentModification = false;
		private IntelliPrompt intelliPrompt;
		private bool isPopupDisplayed = false;
		private bool multipleSmartTagsEnabled = true;
		private SmartTagPopup popup;
		private object tag;


		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptSmartTag"/> class.
		/// </summary>
		internal IntelliPromptSmartTag(IntelliPrompt intelliPrompt) : base() {
			this.intelliPrompt = intelliPrompt;
			// Timer slot 6 drives the auto-hide. Show, Hide and Dispose use the same id.
			this.intelliPrompt.SyntaxEditor.RegisterUniversalTimerHandler(6, new SyntaxEditor.UniversalTimerHandler(this.ProcessUniversalTimerTick));
		}


		#region Event Handlers

		bool ISyntaxEditorEditModeHandler.OnEditorViewMouseHover(EditorViewMouseEventArgs e) {
			// Returning true here, where the quick info returns false, marks the hover as handled
			// while a smart tag popup is open.
			return true;
		}

		void ISyntaxEditorEditModeHandler.OnKeyTyping(KeyTypingEventArgs e) {
			if (this.Visible) this.Hide();
		}

		void ISyntaxEditorEditModeHandler.OnLostFocus(System.EventArgs e) {
			// Do not hide on focus lost if the popup has focus
			if (!this.intelliPrompt.SyntaxEditor.ContainsFocus) {
				// Focus loss hides the popup only when the editor's own form is still active, so
				// switching to another application leaves it shown.
				Form form = Form.ActiveForm;
				if (form == this.intelliPrompt.SyntaxEditor.FindForm()) {
					if (this.Visible) this.Hide();
				}
			}
		}

		bool ISyntaxEditorEditModeHandler.OnMouseDown(MouseEventArgs e) {
			if (this.Visible) this.Hide();
			return false;
		}

		bool ISyntaxEditorEditModeHandler.OnMouseWheel(MouseEventArgs e) {
			if (this.Visible) this.Hide();
			return false;
		}

		void ISyntaxEditorEditModeHandler.OnSelectedViewChanged(System.EventArgs e) {
			if (this.Visible) this.Hide();
		}

		void ISyntaxEditorEditModeHandler.OnSelectionChanged(SelectionEventArgs e) {
			if (this.Visible) this.Hide();
		}

		void ISyntaxEditorEditModeHandler.OnTextChanging(DocumentModificationEventArgs e) {
			if (this.Visible) this.Hide();
		}

		void ISyntaxEditorEditModeHandler.ParentFormDeactivate() {
			if (this.Visible) this.Hide();
		}

		bool ISyntaxEditorEditModeHandler.RequiresParentFormDeactivateNotification {
			get { return true; }
		}

		#endregion // Event Handlers
		
		#region IntelliPromptSmartTag Members
		
		private void EnsurePopupCreated() {
			if (this.popup == null) {
				this.popup = new SmartTagPopup(this.intelliPrompt);
				this.popup.DropShadowEnabled = this.intelliPrompt.DropShadowEnabled;
			}
		}

		private void ProcessUniversalTimerTick(QuaneniaSoftware.SyntaxEditor.SyntaxEditor syntaxEditor) {
			// Hide if visible
			if (this.Visible) {
				// The timeout hides the popup only when its menu is neither displayed nor
				// expanded.
				if ((!this.IsPopupDisplayed) && (!this.popup.IsExpanded)) {
					this.Hide();
				}
			}
		}
		
		/// <summary>
		/// Sets whether the drop shadow is enabled.
		/// </summary>
		/// <param name="value">Whether the drop shadow is enabled.</param>
		internal void SetDropShadowEnabled(bool value) {
			if (this.popup != null) {
				this.popup.DropShadowEnabled = value;
			}
		}

		/// <summary>
		/// Gets the smart tag that is currently being displayed.
		/// </summary>
		/// <value>A <see cref="SmartTag"/> instance.</value>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public SmartTag ActiveSmartTag {
			get { return this.activeSmartTag; }
		}

		/// <summary>
		/// Adds a smart tag to be tracked with the editor.
		/// </summary>
		/// <param name="smartTag">The smart tag to start tracking.</param>
		/// <param name="textRange">The <see cref="TextRange"/> to track for the new smart tag.</param>
		/// <remarks>
		/// Any existing smart tags overlapping the text range will be removed first.
		/// If <see cref="MultipleSmartTagsEnabled"/> is false, any existing smart tags in the document will be removed first.
		/// </remarks>
		public void Add(SmartTag smartTag, TextRange textRange) {
			this.Add(smartTag, textRange, new SmartTagSpanIndicator(smartTag));
		}
		
		/// <summary>
		/// Adds a smart tag to be tracked with the editor.
		/// </summary>
		/// <param name="smartTag">The smart tag to start tracking.</param>
		/// <param name="textRange">The <see cref="TextRange"/> to track for the new smart tag.</param>
		/// <param name="indicator">The <see cref="SmartTagSpanIndicator"/> used to display the smart tag.</param>
		/// <remarks>
		/// Any existing smart tags overlapping the text range will be removed first.
		/// If <see cref="MultipleSmartTagsEnabled"/> is false, any existing smart tags in the document will be removed first.
		/// </remarks>
		public void Add(SmartTag smartTag, TextRange textRange, SmartTagSpanIndicator indicator) {
			// The range is normalized so that StartOffset is at most EndOffset before the search
			// and overlap tests rely on that order.
			textRange.Normalize();

			// All reads and writes of the smart tag layer lock the layer collection's SyncRoot.
			lock (this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
				SpanIndicatorLayer layer = this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Smart tags"];
				if (layer == null) {
					// The layer is created on first use. Clear and Remove take it away entirely
					// once it is empty.
					layer = new SpanIndicatorLayer("Smart tags", 800);
					this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.Add(layer);
				}

				if ((!this.multipleSmartTagsEnabled) && (layer.Count > 0)) layer.Clear();

				// Start at the first indicator that begins at the start of the specified range or after
				int i = layer.BinarySearch(textRange.StartOffset);
				if (i < 0) i = ~i;

				// Remove any indicators that start before the end of the specified range and overlap the range
				while ((i < layer.Count) && (layer[i].TextRange.StartOffset < textRange.EndOffset)) {
					// Removing an item moves the next one into slot i, so i advances only when
					// nothing was removed.
					if (layer[i].TextRange.OverlapsWith(textRange))
						layer.RemoveAt(i);
					else
						i++;
				}

				// Add the indicator
				layer.Add(indicator, textRange);
			}
		}

		/// <summary>
		/// Gets or sets the timeout, in milliseconds, before a visible smart tag popup auto-hides if the mouse is not over it.
		/// </summary>
		/// <value>An <see cref="Int32"/>.</value>
		[
		Category("Behavior"),
		Description("The timeout, in milliseconds, before a visible smart tag popup auto-hides if the mouse is not over it."),
		DefaultValue(5000),
		]
		public int AutoHideTimeout {
			get { return this.autoHideTimeout; }
			set { 
				// The check reads the new value, so a value outside 0 to 60000 is rejected.
				if ((value < 0) || (value > 60000))
					throw new ArgumentOutOfRangeException("The smart tag auto-hide timeout must be between 0 and 60000.");
				else
					this.autoHideTimeout = value; 
			}
		}

		/// <summary>
		/// Gets the chord bounds of the <see cref="SmartTagPopup"/> instance.
		/// </summary>
		/// <value>A <see cref="Rectangle"/> value.</value>
		/// <filterpriority>1</filterpriority>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public Rectangle Bounds {
			get {
				if (this.popup != null) {
					return this.popup.Bounds;
				} else {
					return Rectangle.Empty;
				}
			}
		}

		/// <summary>
		/// Clears the <see cref="IntelliPromptSmartTag"/> instance.
		/// </summary>
		public void Clear() {
			lock (this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
				SpanIndicatorLayer layer = this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Smart tags"];
				if (layer != null) this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.Remove(layer);
			}
		}

		/// <summary>
		/// Gets or sets whether to clear any tracked smart tags from the document when a document modification occurs.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		Category("Behavior"),
		Description("Whether to clear any tracked smart tags from the document when a document modification occurs."),
		DefaultValue(false),
		]
		public bool ClearOnDocumentModification {
			get { return this.clearOnDocumentModification; }
			set { this.clearOnDocumentModification = value; }
		}

		/// <summary>
		/// Gets the number of currently tracked smart tags.
		/// </summary>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public int Count {
			get {
				lock (this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
					SpanIndicatorLayer layer = this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Smart tags"];
					if (layer != null) {
						return layer.Count;
					}
				}

				return 0;
			}
		}

		/// <summary>
		/// Gets the bounds of the form in terms of the desktop coordinate system.
		/// </summary>
		/// <value>A <see cref="Rectangle"/> value.</value>
		/// <filterpriority>1</filterpriority>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public Rectangle DesktopBounds {
			get {
				if (this.popup != null) {
					return this.popup.DesktopBounds;
				} else {
					return Rectangle.Empty;
				}
			}
		}

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="IntelliPromptSmartTag"/> instance and optionally releases 
		/// the managed resources.
		/// </summary>
		/// <param name="disposing">True to release both managed and unmanaged resources; false to release only 
		/// unmanaged resources.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (this.intelliPrompt != null) {
					// Passing null unregisters this handler from timer slot 6.
					this.intelliPrompt.SyntaxEditor.RegisterUniversalTimerHandler(6, null);
				}

				this.Hide();
				if (this.popup != null) {
					this.popup.Dispose();
					this.popup = null;
				}
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Hides the <see cref="IntelliPromptSmartTag"/> instance.
		/// </summary>
		public void Hide() {
			this.intelliPrompt.SyntaxEditor.StopUniversalTimer(6);
			this.intelliPrompt.SyntaxEditor.EditModeHandlerRemove(this);
			if ((this.popup != null) && (this.popup.Visible)) this.popup.HidePopup(null);
			this.activeSmartTag = null;
		}

		/// <summary>
		/// Gets or sets whether a popup is being displayed.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public bool IsPopupDisplayed {
			get { return this.isPopupDisplayed; }
			set {
				if (this.isPopupDisplayed != value) {
					this.isPopupDisplayed = value;

					if (this.popup != null) {
						this.popup.ResizePopup();
					}
				}
			}
		}

		/// <summary>
		/// Gets or sets whether to allow multiple smart tags to be tracked in a document.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		Category("Behavior"),
		Description("Whether to allow multiple smart tags to be tracked in a document."),
		DefaultValue(true),
		]
		public bool MultipleSmartTagsEnabled {
			get { return this.multipleSmartTagsEnabled; }
			set {
				if (this.multipleSmartTagsEnabled != value) {
					this.multipleSmartTagsEnabled = value;
					// Turning multiple tags off clears the layer only when more than one tag is
					// tracked, so a single existing tag is kept.
					if ((!this.multipleSmartTagsEnabled) && (this.Count > 1)) {
						this.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Removes a smart tag being tracked with the editor.
		/// </summary>
		/// <param name="smartTag">The smart tag to stop tracking.</param>
		public void Remove(SmartTag smartTag) {
			lock (this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
				SpanIndicatorLayer layer = this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Smart tags"];
				if (layer != null) {
					// Only the first matching indicator, counting from the end, is removed, so a
					// tag added more than once stays tracked.
					for (int i = layer.Count - 1; i >= 0; i--) {
						SmartTagSpanIndicator indicator = layer[i] as SmartTagSpanIndicator;
						if ((indicator != null) && (indicator.SmartTag == smartTag)) {
							layer.RemoveAt(i);
							break;
						}
					}

					if (layer.Count == 0) {
						this.intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.Remove(layer);
					}
				}
			}
		}

		/// <summary>
		/// Shows the <see cref="SmartTagPopup"/> instance at the text view offset.
		/// </summary>
		public void Show(int offset, SmartTag smartTag) {
			this.Hide();

			this.EnsurePopupCreated();

			this.activeSmartTag = smartTag;

			// The popup is sized first because its width is used to right-align it to the
			// character.
			this.popup.ResizePopup();

			// The offset is clamped into the document so GetCharacterBounds gets a valid
			// character. Example: with length 10, offset 25 becomes 9 and -3 becomes 0.
			offset = Math.Max(0, Math.Min(this.intelliPrompt.SyntaxEditor.Document.Length - 1, offset));

			Rectangle bounds = this.intelliPrompt.SyntaxEditor.SelectedView.GetCharacterBounds(offset);
			// The popup is right-aligned with the character and raised 3 pixels so it overlaps the
			// character's bottom edge.
			this.popup.Location = this.intelliPrompt.SyntaxEditor.PointToScreen(new Point(bounds.Right - this.popup.Width, bounds.Bottom - 3));
			this.popup.ShowPopup(this.intelliPrompt.SyntaxEditor, false);
			this.intelliPrompt.SyntaxEditor.EditModeHandlerAdd(this);
			// A timeout of 0 leaves the popup up until some other event hides it.
			if (this.autoHideTimeout > 0) {
				this.intelliPrompt.SyntaxEditor.StartUniversalTimer(6, this.autoHideTimeout);
			}
		}
		
		/// <summary>
		/// Gets or sets an object that contains data about the control.
		/// </summary>
		/// <value>An <see cref="Object"/> value.</value>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public object Tag {
			get { return this.tag; }
			set { this.tag = value; }
		}

		/// <summary>
		/// Gets whether the popup is visible.
		/// </summary>
		/// <value>A <see cref="Boolean"/> value.</value>
		[
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public bool Visible {
			get {
				if (this.popup == null) return false;
				return this.popup.Visible;
			}
		}

		#endregion // IntelliPromptSmartTag Members

	}

	/// <summary>
	/// Contains information about an <see cref="IntelliPrompt"/> tip image requested event.
	/// </summary>
	public class IntelliPromptTipImageRequestedEventArgs : System.EventArgs {
		private Image image;
		private string source;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptTipImageRequestedEventArgs"/> class.
		/// </summary>
		/// <param name="source">The source for the image.</param>
		public IntelliPromptTipImageRequestedEventArgs(string source) : base() {
			this.source = source;
		}
		
		#region IntelliPromptTipImageRequestedEventArgs Members
		
		/// <summary>
		/// Gets or sets the image for the image source.
		/// </summary>
		/// <value>An <see cref="Image"/> instance.</value>
		public Image Image {
			get { return this.image; }
			set { this.image = value; }
		}
		
		/// <summary>
		/// Gets the source for the image.
		/// </summary>
		/// <value>A <see cref="String"/> value.</value>
		public string Source {
			get { return this.source; }
		}
	    
		#endregion // IntelliPromptTipImageRequestedEventArgs Members
	    
	}

	/// <summary>
	/// Contains information about an <see cref="IntelliPrompt"/> tip link click event.
	/// </summary>
	public class IntelliPromptTipLinkClickEventArgs : System.EventArgs {
		private string hRef;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="IntelliPromptTipLinkClickEventArgs"/> class.
		/// </summary>
		/// <param name="hRef">The hRef for tip link.</param>
		public IntelliPromptTipLinkClickEventArgs(string hRef) : base() {
			this.hRef = hRef;
		}
		
		#region IntelliPromptTipLinkClickEventArgs Members
		
		/// <summary>
		/// Gets the hRef for the tip link.
		/// </summary>
		/// <value>A <see cref="String"/> value.</value>
		public string HRef {
			get { return this.hRef; }
		}
		
		#endregion // IntelliPromptTipLinkClickEventArgs Members
		
	}
}
