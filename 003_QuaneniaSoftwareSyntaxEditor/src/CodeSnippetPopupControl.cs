using System;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.Products.SyntaxEditor;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents the control displaying the code snippet stack popup.
	/// </summary>
	internal class CodeSnippetPopupControl : QuaneniaSoftware.WinUICore.UIControl {

		/// <summary>
		/// The caret starts shown so it is drawn at once; each key press or level change sets it
		/// back to true so typing never lands in an "off" blink phase.
		/// </summary>
		private bool						caretVisible = true;
		private int							caretInterval;
		/// <summary>
		/// Client x-coordinate of the caret, just after the last character of the innermost level;
		/// the layout code recomputes it on every paint, click and list placement.
		/// </summary>
		private int							caretOffset;
		private CodeSnippetTypes			filterType;
		private IntelliPrompt				intelliPrompt;
		private string						labelText;
		private IntelliPromptMemberListPopup memberListPopup;
		private int							maximumMembers = 10;
		/// <summary>
		/// Index 0 is always the innermost open folder and the last index is the root, kept in step
		/// with textLevels entry for entry.
		/// </summary>
		private CodeSnippetFolderCollection	folderLevels = new CodeSnippetFolderCollection();
		/// <summary>
		/// Index 0 holds the filter text being typed; higher indexes hold the names of the folders
		/// opened on the way down, so Count equals folderLevels.Count.
		/// </summary>
		private System.Collections.Specialized.StringCollection textLevels = new System.Collections.Specialized.StringCollection();
		/// <summary>
		/// One width per entry of textLevels, where zero or less means "measure again" in
		/// MeasureCore; it is reallocated whenever the level count changes.
		/// </summary>
		private int[]						textWidths = new int[1];
		private Rectangle					textAreaBounds;
		private const int					LabelPadding = 6;
		private const int					LevelSpacer = 15;
		private const int					PopupWidth = 450;
		private CodeSnippetFolder			rootFolder;

		/// <summary>
		/// Initializes a new instance of the <see cref="CodeSnippetPopupControl"/> class.
		/// </summary>
		/// <param name="intelliPrompt">The <see cref="IntelliPrompt"/> owning the control.</param>
		/// <param name="labelText">The prefix label text.</param>
		/// <param name="rootFolder">The root snippet folder.</param>
		/// <param name="type">Select a snippet of this type.</param>
		public CodeSnippetPopupControl(IntelliPrompt intelliPrompt, string labelText, CodeSnippetFolder rootFolder, CodeSnippetTypes type) {

			// Cache the IntelliPrompt
			this.intelliPrompt = intelliPrompt;
			this.labelText = labelText;
			this.rootFolder = rootFolder;
			this.filterType = type;

			this.SetStyle(ControlStyles.DoubleBuffer, true);
			this.SetStyle(ControlStyles.ResizeRedraw, true);

			this.BackColor = QuaneniaSoftware.Drawing.UIColor.FromMix(SystemColors.Highlight, SystemColors.Window, 0.75f).ToColor();

			// Seeds one empty filter level paired with the root folder so both lists start at
			// Count 1 and index 0 is always valid.
			this.textLevels.Add(String.Empty);
			this.folderLevels.Add(rootFolder);

			// The popup is one menu-font line tall, plus 2 pixels for the one-pixel border inset
			// below.
			this.Size = new Size(PopupWidth, SystemInformation.MenuFont.Height + 2);

			Size labelSize = new Size(0, 0);
			if (labelText != null) {
				StringFormat stringFormat = DrawingHelper.GetStringFormat(StringAlignment.Near, StringAlignment.Center, StringTrimming.None, false, false);
				Font labelFont = new Font(SystemInformation.MenuFont, FontStyle.Bold);
				Graphics graphics = this.CreateGraphics();
				labelSize = DrawingHelper.MeasureString(graphics, labelText, labelFont, stringFormat);
				graphics.Dispose();
				labelFont.Dispose();
				stringFormat.Dispose();
			}
			textAreaBounds = this.ClientRectangle;
			textAreaBounds.Inflate(-1, -1);
			// The path text begins after the bold label and a gap of LabelPadding; with no label
			// it starts 6 pixels into the inset area.
			textAreaBounds.X += labelSize.Width + LabelPadding;
			// Subtracting the extra 2 on top of the shift keeps the right edge one pixel inside
			// the border on both sides.
			textAreaBounds.Width -= labelSize.Width + LabelPadding + 2;
			caretOffset = textAreaBounds.Left;

			// Create the member list and hook events
			memberListPopup = new IntelliPromptMemberListPopup(intelliPrompt, new CodeSnippetIntelliPromptMemberListPopupTarget(this), 3);
			memberListPopup.ListBox.ImageList = intelliPrompt.CodeSnippets.ImageList;
			memberListPopup.Hidden += new EventHandler(this.memberListPopup_Hidden);
			// Timer slot 1 drives the caret blink; Dispose clears the same slot, so both must use
			// the same id.
			intelliPrompt.SyntaxEditor.RegisterUniversalTimerHandler(1, new SyntaxEditor.UniversalTimerHandler(this.ProcessUniversalTimerTick));
		}
		/// <summary>
		/// Runs for every hide, so it acts only when CompleteMemberList set DialogResult to OK; a
		/// cancel leaves the popup as it is.
		/// </summary>
		private void memberListPopup_Hidden(object sender, EventArgs e) {
			
			// Show another popup after auto completion occurs
			this.PerformMemberListAutoComplete();
		}

		/// <summary>
		/// Aborts the member list, if one is currently shown.
		/// </summary>
		internal void AbortMemberList() {

			// Check to see if the list box is visible
			if ((this.memberListPopup == null) || (!this.memberListPopup.Visible)) return;

			// Don't auto complete
			this.memberListPopup.DialogResult = DialogResult.Cancel;
			// Cancel must be set before hiding, because the Hidden handler reads DialogResult to
			// decide whether to complete.
			this.memberListPopup.HidePopup(null);

		}

		/// <summary>
		/// Gets or sets the amount of time in milliseconds between blinking as a caret.
		/// </summary>
		/// <value>The amount of time in milliseconds between blinking as a caret.</value>
		internal int CaretBlinkInterval {

			get {
				return this.caretInterval;
			}
			// A zero or negative value stops blinking but keeps the last positive interval in
			// caretInterval, so later restarts still use a valid period.
			set {
				if (value > 0) {
					this.caretInterval = value;
				}
				if (this.intelliPrompt != null) {
					if (value > 0) {
						this.intelliPrompt.SyntaxEditor.StartUniversalTimer(1, caretInterval);
					}
					else {
						this.intelliPrompt.SyntaxEditor.StopUniversalTimer(1);
					}
				}
			}
		}

		/// <summary>
		/// Completes the member list.
		/// </summary>
		internal void CompleteMemberList() {

			// Check to see if the list box is visible
			if ((this.memberListPopup == null) || (!this.memberListPopup.Visible)) return;

			// No selection -> abort
			if (this.memberListPopup.ListBox.SelectedIndex == -1) {
				// Hiding with OK and no selection would make the Hidden handler read a null
				// SelectedItem, so an empty selection cancels instead.
				this.AbortMemberList();
				return;
			}

			// Alert the popup to auto complete
			this.memberListPopup.DialogResult = DialogResult.OK;
			// DialogResult OK is set first so the Hidden handler goes on to activate the snippet
			// or open the folder.
			this.memberListPopup.HidePopup(null);

		}

		/// <summary>
		/// Returns the x-coordinate in which to position the popup window given the current text being displayed.
		/// </summary>
		/// <returns>The x-coordinate in which to position the popup window.</returns>
		private int GetLowestLevelXCoord() {
			int width = this.GetTotalWidth();
			int xOffset = this.textAreaBounds.Left;
			// When the path is wider than the text area it is shifted left so its end stays
			// visible; for example, a width of 500 in a 400-wide area moves the start left by 101.
			if (width + 1 > this.textAreaBounds.Width) {
				xOffset -= (width + 1 - this.textAreaBounds.Width);
			}
			caretOffset = xOffset + width;
			return (xOffset + width - this.textWidths[0]);
		}
		/// <summary>
		/// Returns the rendering width of the entire text.
		/// </summary>
		/// <returns>The rendering width of the entire text.</returns>
		private int GetTotalWidth() {
			int width = 0;
			for (int level = textWidths.Length - 1; level >= 0; level--) {
				width += textWidths[level];
				if (level > 0) {
					width += LevelSpacer;
				}
			}
			return width;
		}
		/// <summary>
		/// Performs auto completion on the member list.
		/// </summary>
		private void PerformMemberListAutoComplete() {

			// Check for nothing to do
			if ((memberListPopup == null) || (memberListPopup.DialogResult != DialogResult.OK)) return;

			// Get the member list item
			IntelliPromptMemberListItem memberListItem = (IntelliPromptMemberListItem)memberListPopup.ListBox.SelectedItem;

			// Check to see if it's a snippet
			if (memberListItem.Tag is CodeSnippet) {
				// Anything that is not a snippet is taken to be a folder in the else branch,
				// because ShowMemberList tags items only with folders or snippets.
				CodeSnippet snippet = (CodeSnippet)memberListItem.Tag;

				// Activate the snippet
				this.intelliPrompt.CodeSnippets.Activate(snippet);

				// Hide the parent
				if (this.Parent != null) {
					((CodeSnippetPopup)(object)this.Parent).HidePopup(null);
				}

			}
			else {

				// Get the description
				CodeSnippetFolder folder = (CodeSnippetFolder)memberListItem.Tag;
				
				// Add another level
				this.textLevels[0] = folder.Name;
				this.textLevels.Insert(0, "");
				// New zeroed widths force every level to be measured again on the next layout.
				this.textWidths = new int[this.textLevels.Count];
				this.folderLevels.Insert(0, folder);
				this.Invalidate(QuaneniaSoftware.WinUICore.InvalidationLevels.Simple, QuaneniaSoftware.WinUICore.InvalidationTypes.All);

				// Show the member list
				this.ShowMemberList();
	
			}

		}
		/// <summary>
		/// Processes the specified keyCode.
		/// </summary>
		/// <param name="keyCode">The key code to process.</param>
		/// <remarks>
		///		Keys currently handled:
		///		Back - goes back a folder level and filters the member list
		///		Tab or Enter - executes the selected folder or snippet
		/// </remarks>
		internal void ProcessKeyDown(Keys keyCode) {

			// Check for nothing to do
			if (memberListPopup == null) return;

			// Check for our handled keys
			switch (keyCode) {
				case Keys.Tab:
					
					// Activate the snippet
					this.CompleteMemberList();
					break;

				case Keys.Enter:

					// A virtual selection is only a highlight from partial typing, so Enter does
					// not insert it; Tab completes either way.
					if (!memberListPopup.ListBox.IsSelectionVirtual) {

						// Activate the snippet
						this.CompleteMemberList();
					}
					break;

				case Keys.Up:
					if (memberListPopup.ListBox.IsSelectionVirtual) {
						// Assigning the index to itself turns the virtual selection into a real
						// one on the same item, without moving it.
						memberListPopup.ListBox.SelectedIndex = memberListPopup.ListBox.SelectedIndex;
						memberListPopup.ListBox.Invalidate();
						memberListPopup.RestartDescriptionTipTimer();
					}
					else {
						if (memberListPopup.ListBox.SelectedIndex > 0) {
							// Move into the member list
							memberListPopup.ListBox.SelectedIndex--;
						}
					}
					break;

				case Keys.Down:
					if (memberListPopup.ListBox.IsSelectionVirtual) {
						memberListPopup.ListBox.SelectedIndex = memberListPopup.ListBox.SelectedIndex;
						memberListPopup.ListBox.Invalidate();
						memberListPopup.RestartDescriptionTipTimer();
					}
					else {
						if (memberListPopup.ListBox.SelectedIndex < memberListPopup.ListBox.Items.Count - 1) {
							// Move into the member list
							memberListPopup.ListBox.SelectedIndex++;
						}
					}
					break;

				case Keys.PageUp:
					if (memberListPopup.ListBox.SelectedIndex >= maximumMembers) {
						memberListPopup.ListBox.SelectedIndex -= maximumMembers;
					}
					else if (memberListPopup.ListBox.SelectedIndex > 0) {
						memberListPopup.ListBox.SelectedIndex = 0;
					}
					break;

				case Keys.PageDown:
					// Jumps a full page only when it stays at least one row inside the list;
					// otherwise it clamps to the last item.
					if (memberListPopup.ListBox.SelectedIndex < memberListPopup.ListBox.Items.Count - maximumMembers - 1) {
						memberListPopup.ListBox.SelectedIndex += maximumMembers;
					}
					else if (memberListPopup.ListBox.SelectedIndex < memberListPopup.ListBox.Items.Count - 1) {
						memberListPopup.ListBox.SelectedIndex = memberListPopup.ListBox.Items.Count - 1;
					}
					break;

			}

		}
		/// <summary>
		/// Processes the specified keyChar.
		/// </summary>
		/// <param name="keyChar">The key code to process.</param>
		internal void ProcessKeyPress(char keyChar) {

			// Check for nothing to do
			if (memberListPopup == null) return;

			switch (keyChar) {
				// Backspace deletes one filter character; on an empty filter it drops back to the
				// parent folder, and at the root it only refilters.
				case '\b':
					bool refreshList = false;
					string text = this.textLevels[0];
					if (text.Length > 0) {
						text = text.Substring(0, text.Length - 1);
						this.textLevels[0] = text;
						this.memberListPopup.ListBox.SelectByText(false, maximumMembers, text);
					}
					else {
						if (this.textLevels.Count > 1) {
							// Removing index 0 drops the empty filter, so the parent folder name
							// becomes the editable filter text again.
							this.textLevels.RemoveAt(0);
							this.textWidths = new int[this.textLevels.Count];
							this.folderLevels.RemoveAt(0);
							refreshList = true;
						}
						else {
							this.textLevels[0] = String.Empty;
							this.memberListPopup.ListBox.SelectByText(false, maximumMembers, text);
						}
					}
					// Marks the edited level for measuring again; this happens after any
					// reallocation so it lands in the current array.
					textWidths[0] = -1;
					caretVisible = true;
					this.Invalidate(QuaneniaSoftware.WinUICore.InvalidationLevels.Simple, QuaneniaSoftware.WinUICore.InvalidationTypes.All);
					intelliPrompt.SyntaxEditor.StartUniversalTimer(1, caretInterval);
					if (refreshList) {
						this.ShowMemberList();
					}
					break;
				case '\t':
					break;
				case '\n':
					break;
				default:
					// Control characters and NUL are ignored so only printable input reaches the
					// filter.
					if ((!Char.IsControl(keyChar)) && (keyChar != 0)) {
						string newText = this.textLevels[0];
						newText = newText + keyChar;
						this.textLevels[0] = newText;
						textWidths[0] = -1;
						caretVisible = true;
						this.Invalidate(QuaneniaSoftware.WinUICore.InvalidationLevels.Simple, QuaneniaSoftware.WinUICore.InvalidationTypes.All);
						intelliPrompt.SyntaxEditor.StartUniversalTimer(1, caretInterval);
						this.memberListPopup.ListBox.SelectByText(false, maximumMembers, newText);
					}
					break;
			}
		}
		private void ProcessUniversalTimerTick(SyntaxEditor syntaxEditor) {
			caretVisible = !caretVisible;
			// Repaints only the caret strip rather than the whole control on each blink.
			this.Invalidate(new Rectangle(this.caretOffset, textAreaBounds.Top, this.caretOffset, textAreaBounds.Bottom));
			if (this.caretInterval > 0) {
				// The timer is restarted on every tick, so it behaves as one-shot; with no
				// positive interval the blinking stops after this tick.
				intelliPrompt.SyntaxEditor.StartUniversalTimer(1, this.caretInterval);
			}
		}
		/// <summary>
		/// Shows the member list.
		/// </summary>
		internal void ShowMemberList() {

			// Check for nothing to do
			if (memberListPopup == null) return;

			// Clear the member list
			this.memberListPopup.ListBox.Items.Clear();

			// Get the folder to show
			CodeSnippetFolder folder = this.folderLevels[0];

			// Loop through each child folder
			System.Collections.ArrayList itemList = new System.Collections.ArrayList();
			// Folders are listed before snippets, and only folders holding snippets of the filter
			// type at some depth appear, so the user never opens an empty branch.
			foreach(CodeSnippetFolder childFolder in folder.ChildFolders) {

				// Make sure it has snippets before displaying it
				if (childFolder.HasCodeSnippetsOfType(filterType, true)) {

					string description = (childFolder.Description != null ? ((intelliPrompt.CodeSnippets.AutoEscapeInsertSnippetDescriptions ? IntelliPrompt.EscapeMarkupText(childFolder.Description) : childFolder.Description)) : null);

					itemList.Add(new IntelliPromptMemberListItem(childFolder.Name, childFolder.ImageIndex, description, null, null, childFolder));
				}
			}

			// Loop through all the snippets in the folder
			foreach (CodeSnippet snippet in folder.CodeSnippets) {

				// Make sure the snippet is in our filter
				if (((snippet.SnippetTypes & this.filterType) != 0) && (snippet.Title != null) && (snippet.Title.Trim().Length > 0)) {
					string description = (snippet.Description != null ? "<span style=\"color: green;\">" + (intelliPrompt.CodeSnippets.AutoEscapeInsertSnippetDescriptions ? IntelliPrompt.EscapeMarkupText(snippet.Description) : snippet.Description) + "</span>" : null);
					if (snippet.Shortcut != null) {
						if (description != null) {
							// The shortcut is always escaped, even when
							// AutoEscapeInsertSnippetDescriptions is off, because it is put inside
							// the markup built here.
							description = description + "<br/>" + SR.GetString("CodeSnippet_InsertSnippetPopup_ShortcutLabel") + " <b>" + IntelliPrompt.EscapeMarkupText(snippet.Shortcut) + "</b>";
						}
						else {
							description = SR.GetString("CodeSnippet_InsertSnippetPopup_ShortcutLabel") + " <b>" + IntelliPrompt.EscapeMarkupText(snippet.Shortcut) + "</b>";
						}
					}
					itemList.Add(new IntelliPromptMemberListItem(snippet.Title, snippet.ImageIndex, description, null, null, snippet));
				}
			}

			IntelliPromptMemberListItem[] items = new IntelliPromptMemberListItem[itemList.Count];
			itemList.CopyTo(items, 0);

			this.memberListPopup.ListBox.Items.AddRange(items);

			// Calculate the size
			Size size = new Size(this.memberListPopup.ListBox.IdealWidth + 8 + SystemInformation.VerticalScrollBarWidth, (this.memberListPopup.ListBox.Items.Count > this.maximumMembers ? this.memberListPopup.ListBox.ItemHeight * this.maximumMembers : this.memberListPopup.ListBox.ItemHeight * this.memberListPopup.ListBox.Items.Count) + 8);

			// Calculate the position
			CodeSnippetPopup popupContainer = (CodeSnippetPopup)(object)this.Parent;
			// The list is placed 2 pixels below the popup and 24 pixels left of the filter text
			// start, so the item text lines up under what the user types.
			Point controlPoint = new Point(popupContainer.Bounds.Left + this.GetLowestLevelXCoord() - 24, popupContainer.Bounds.Bottom + 2);
			Screen screen = Screen.FromPoint(controlPoint);
			if (controlPoint.X + size.Width >= screen.WorkingArea.Right) {
				controlPoint.X = screen.WorkingArea.Right - size.Width - 1;
			}
			if (controlPoint.X < screen.WorkingArea.Left) {
				controlPoint.X = screen.WorkingArea.Left;
			}
			if (controlPoint.Y + size.Height >= screen.WorkingArea.Bottom) {
				// When there is no room below, the list flips above the popup: above the popup's
				// top edge by the list height plus a 1-pixel gap.
				controlPoint.Y = controlPoint.Y - popupContainer.Bounds.Height - size.Height - 3;
			}
			if (controlPoint.Y < screen.WorkingArea.Top) {
				controlPoint.Y = screen.WorkingArea.Top;
			}
			this.memberListPopup.Bounds = new Rectangle(controlPoint, size);

			// Select the closest item
			this.memberListPopup.ListBox.SelectByText(false, this.maximumMembers, this.textLevels[0]);
			this.memberListPopup.DialogResult = DialogResult.None;
			this.memberListPopup.ShowPopup(this, false);
			// Size is set again after ShowPopup in case showing the popup changed the bounds given
			// earlier.
			if (this.memberListPopup.Size != size) {
				this.memberListPopup.Size = size;
			}
			this.memberListPopup.Invalidate();
			// Focus comes back to this control so keystrokes keep reaching the filter while the
			// list is shown.
			this.Focus();

		}
		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="UIControl"/> and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing) {
			if (disposing) {

				// Free resources
				if (this.intelliPrompt != null) {
					// Clearing the handler in slot 1 stops ticks from reaching this control after
					// disposal.
					this.intelliPrompt.SyntaxEditor.RegisterUniversalTimerHandler(1, null);
				}
				if (memberListPopup != null) {
					memberListPopup.Hidden -= new EventHandler(this.memberListPopup_Hidden);
					memberListPopup.Dispose();
					memberListPopup = null;
				}
				rootFolder = null;
				folderLevels.Clear();
				this.intelliPrompt = null;
			}
			base.Dispose(disposing);
		}
        /// <summary>
        /// Processes a dialog character.
		/// </summary>
		/// <param name="charCode">The character to process.</param>
		/// <returns><see langword="true"/> if the character was processed; otherwise, <see langword="false"/>.</returns>
		protected override bool IsInputChar(char charCode) {
			// Every character counts as input so Tab, Enter and Backspace reach OnKeyPress instead
			// of dialog navigation.
			return true;
		}
        /// <summary>
        /// Determines whether the specified key is a regular input key.
		/// </summary>
		/// <param name="keyData">One of the <see cref="Keys"/> values.</param>
		/// <returns><see langword="true"/> if the specified key is a regular input key; otherwise, <see langword="false"/>.</returns>
		protected override bool IsInputKey(Keys keyData) {
			return true;
		}
		/// <summary>
		/// Measures the size of the object based on the available drawing space.
		/// </summary>
		/// <param name="g">The <see cref="Graphics"/> instance to use when rendering the object.</param>
		/// <param name="availableSize">The available size.</param>
		/// <returns>The measured size.</returns>
		protected override Size MeasureCore(Graphics g, Size availableSize) {

			// Calculate levels text width
			for (int level = textWidths.Length - 1; level >= 0; level--) {
				// Only widths flagged zero or negative are measured; the rest are cached from
				// earlier passes.
				if (textWidths[level] <= 0) {
					StringFormat stringFormat = DrawingHelper.GetStringFormat(StringAlignment.Near, StringAlignment.Center, StringTrimming.None, false, false);
					textWidths[level] = DrawingHelper.MeasureString(g, textLevels[level], SystemInformation.MenuFont, stringFormat).Width;
					stringFormat.Dispose();
				}
			}

			return base.MeasureCore(g, availableSize);
		}
		/// <summary>
		/// Raises the <see cref="UIControl.KeyDown"/> event.
		/// </summary>
		/// <param name="e">A <see cref="KeyEventArgs"/> that contains the event data.</param>
		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);

			if (!e.Handled) {
				this.ProcessKeyDown(e.KeyCode);
				e.Handled = true;
			}
		}
		/// <summary>
		/// Raises the <see cref="UIControl.KeyPress"/> event.
		/// </summary>
		/// <param name="e">A <see cref="KeyPressEventArgs"/> that contains the event data.</param>
		protected override void OnKeyPress(KeyPressEventArgs e) {
			base.OnKeyPress(e);

			if (!e.Handled) {
				this.ProcessKeyPress(e.KeyChar);
				e.Handled = true;
			}
		}
		/// <summary>
		/// Raises the <see cref="UIControl.MouseDown"/> event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseDown(MouseEventArgs e) {

			base.OnMouseDown(e);

			int width = this.GetTotalWidth();
			int xOffset = this.textAreaBounds.Left;
			if (width + 1 > this.textAreaBounds.Width) {
				xOffset -= (width + 1 - this.textAreaBounds.Width);
			}
			caretOffset = xOffset + width;

			// Check each level to see if user clicked on it
			for (int level = textWidths.Length - 1; level > 0; level--) {
				if ((e.X >= xOffset) && (e.X < xOffset + textWidths[level])) {

					// Remove text that was clicked on
					while (level > 0) {
						level--;
						this.textLevels.RemoveAt(0);
						this.folderLevels.RemoveAt(0);
					}
					this.textWidths = new int[this.textLevels.Count];
					caretVisible = true;
					this.Invalidate(QuaneniaSoftware.WinUICore.InvalidationLevels.Simple, QuaneniaSoftware.WinUICore.InvalidationTypes.All);
					intelliPrompt.SyntaxEditor.StartUniversalTimer(1, caretInterval);
					// The old list is cancelled first so it does not auto-complete while being
					// rebuilt for the new level.
					this.AbortMemberList();
					this.ShowMemberList();
					break;
				}
				else {
					xOffset += textWidths[level];
					if (level > 0) {
						xOffset += LevelSpacer;
					}
				}
			}

		}
		/// <summary>
		/// Raises the MouseWheel event.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseWheel(MouseEventArgs e) {
			base.OnMouseWheel(e);
			if (this.memberListPopup != null) {
				if (e.Delta > 0) {
					this.memberListPopup.ListBox.ScrollUp();
				}
				else {
					this.memberListPopup.ListBox.ScrollDown();
				}
			}
		}
		/// <summary>
		/// Renders the object when the display engine is in a valid state using the specified arguments.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		protected override void OnRender(PaintEventArgs e) {

			// Fill in the background
			SolidBrush backBrush = new SolidBrush(this.BackColor);
			e.Graphics.FillRectangle(backBrush, this.ClientRectangle);
			backBrush.Dispose();

			StringFormat leftStringFormat = DrawingHelper.GetStringFormat(StringAlignment.Near, StringAlignment.Center, StringTrimming.None, false, false);
			StringFormat rightStringFormat = DrawingHelper.GetStringFormat(StringAlignment.Center, StringAlignment.Center, StringTrimming.None, false, false);

			// Draw the label if any
			if (labelText != null) {
				Font labelFont = new Font(SystemInformation.MenuFont, FontStyle.Bold);
				DrawingHelper.DrawString(e.Graphics, labelText, labelFont, SystemColors.ControlText, new RectangleF(this.ClientRectangle.Left + 3, this.ClientRectangle.Top, this.ClientRectangle.Width, this.ClientRectangle.Height), leftStringFormat);
				labelFont.Dispose();
			}

			int width = this.GetTotalWidth();
			int xOffset = this.textAreaBounds.Left;
			if (width + 1 > this.textAreaBounds.Width) {
				xOffset -= (width + 1 - this.textAreaBounds.Width);
			}
			caretOffset = xOffset + width;

			// The path text is clipped to the text area so long paths shifted left do not draw
			// over the label; the old clip is restored afterwards.
			RectangleF originalClip = e.Graphics.ClipBounds;
			e.Graphics.SetClip(this.textAreaBounds);

			// Now for the text
			Font linkFont = new Font(SystemInformation.MenuFont, FontStyle.Underline);
			for (int level = textWidths.Length - 1; level >= 0; level--) {
				// Outer levels are drawn as underlined links because clicking them navigates up;
				// only level 0 is plain text.
				if (level > 0) {
					DrawingHelper.DrawString(e.Graphics, textLevels[level], linkFont, SystemColors.HotTrack, new RectangleF(xOffset, this.textAreaBounds.Top, this.textAreaBounds.Right - xOffset, this.textAreaBounds.Height), leftStringFormat);
				}
				else {
					DrawingHelper.DrawString(e.Graphics, textLevels[level], SystemInformation.MenuFont, SystemColors.ControlText, new RectangleF(xOffset, this.textAreaBounds.Top, this.textAreaBounds.Right - xOffset, this.textAreaBounds.Height), leftStringFormat);
				}
				xOffset += textWidths[level];
				if (level > 0) {
					DrawingHelper.DrawString(e.Graphics, this.intelliPrompt.CodeSnippets.InsertSnippetPopupSeparator.ToString(), SystemInformation.MenuFont, SystemColors.ControlText, new RectangleF(xOffset, this.textAreaBounds.Top, LevelSpacer, this.textAreaBounds.Height), rightStringFormat);
					xOffset += LevelSpacer;
				}
			}
			linkFont.Dispose();

			if (caretVisible) {
				e.Graphics.DrawLine(SystemPens.ControlText, caretOffset, this.textAreaBounds.Top, caretOffset, this.textAreaBounds.Bottom);
			}

			e.Graphics.SetClip(originalClip);
			leftStringFormat.Dispose();
			rightStringFormat.Dispose();
		}
	}
}
