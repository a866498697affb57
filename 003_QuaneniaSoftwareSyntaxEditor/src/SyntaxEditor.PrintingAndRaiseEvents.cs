using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuaneniaSoftware.Win32;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.WinUICore.Commands;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	///  Represents a multi-line editor.
	/// </summary>
	public partial class SyntaxEditor : UIControl, ICommandTarget, IWeakEventListener {

		/// <summary>
		/// Returns the <see cref="QuaneniaSoftware.WinUICore.ScrollBar"/> associated with a specific <see cref="EditorViewLocation"/>.
		/// </summary>
		/// <param name="viewLocation">The <see cref="EditorViewLocation"/> whose associated <see cref="QuaneniaSoftware.WinUICore.ScrollBar"/> is to be retrieved.</param>
		/// <param name="orientation">The <see cref="Orientation"/> of the scrollbar whose associated <see cref="QuaneniaSoftware.WinUICore.ScrollBar"/> is to be retrieved.</param>
		/// <returns>The <see cref="QuaneniaSoftware.WinUICore.ScrollBar"/> associated with a specific <see cref="EditorViewLocation"/>.</returns>
		internal QuaneniaSoftware.WinUICore.ScrollBar GetScrollBar(EditorViewLocation viewLocation, Orientation orientation) {
			// Scrollbars are created lazily, one per view and orientation, and are parented to
			// this control on first request. Later calls return the same instance. The renderer is
			// captured at creation, so a later renderer change is not picked up by this method.
			// Any view location not listed here returns null.
			if (orientation == Orientation.Horizontal) {
				switch (viewLocation) {
					case EditorViewLocation.Default:
						if (editorView1HorizontalScrollBar == null) {
							editorView1HorizontalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView1HorizontalScrollBar.Orientation = Orientation.Horizontal;
							editorView1HorizontalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView1HorizontalScrollBar);
						}
						return editorView1HorizontalScrollBar;
					case EditorViewLocation.Upper:
						if (editorView2HorizontalScrollBar == null) {
							editorView2HorizontalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView2HorizontalScrollBar.Orientation = Orientation.Horizontal;
							editorView2HorizontalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView2HorizontalScrollBar);
						}
						return editorView2HorizontalScrollBar;
					case EditorViewLocation.Left:
						if (editorView3HorizontalScrollBar == null) {
							editorView3HorizontalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView3HorizontalScrollBar.Orientation = Orientation.Horizontal;
							editorView3HorizontalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView3HorizontalScrollBar);
						}
						return editorView3HorizontalScrollBar;
					case EditorViewLocation.UpperLeft:
						if (editorView4HorizontalScrollBar == null) {
							editorView4HorizontalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView4HorizontalScrollBar.Orientation = Orientation.Horizontal;
							editorView4HorizontalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView4HorizontalScrollBar);
						}
						return editorView4HorizontalScrollBar;
				}
			}
			else {
				switch (viewLocation) {
					case EditorViewLocation.Default:
						if (editorView1VerticalScrollBar == null) {
							editorView1VerticalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView1VerticalScrollBar.Orientation = Orientation.Vertical;
							editorView1VerticalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView1VerticalScrollBar);
						}
						return editorView1VerticalScrollBar;
					case EditorViewLocation.Upper:
						if (editorView2VerticalScrollBar == null) {
							editorView2VerticalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView2VerticalScrollBar.Orientation = Orientation.Vertical;
							editorView2VerticalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView2VerticalScrollBar);
						}
						return editorView2VerticalScrollBar;
					case EditorViewLocation.Left:
						if (editorView3VerticalScrollBar == null) {
							editorView3VerticalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView3VerticalScrollBar.Orientation = Orientation.Vertical;
							editorView3VerticalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView3VerticalScrollBar);
						}
						return editorView3VerticalScrollBar;
					case EditorViewLocation.UpperLeft:
						if (editorView4VerticalScrollBar == null) {
							editorView4VerticalScrollBar = new QuaneniaSoftware.WinUICore.ScrollBar();
							editorView4VerticalScrollBar.Orientation = Orientation.Vertical;
							editorView4VerticalScrollBar.Renderer = (IScrollBarRenderer)this.RendererResolved;
							base.Controls.Add(editorView4VerticalScrollBar);
						}
						return editorView4VerticalScrollBar;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Gets the backward incremental search <see cref="Cursor"/> that is displayed when <see cref="UserInterfaceCommands.StartIncrementalSearchBackward"/> is processed.
		/// </summary>
		internal Cursor IncrementalSearchBackwardCursor {
			// The cursor is loaded from resources on first use and cached.
			get {
				if (incrementalSearchBackwardCursor == null)
					incrementalSearchBackwardCursor = QuaneniaSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.GetCursor(QuaneniaSoftware.Products.SyntaxEditor.CursorResource.IncrementalSearchBackward);
				return incrementalSearchBackwardCursor;
			}
		}

		/// <summary>
		/// Gets the forward incremental search <see cref="Cursor"/> that is displayed when <see cref="UserInterfaceCommands.StartIncrementalSearchForward"/> is processed.
		/// </summary>
		internal Cursor IncrementalSearchForwardCursor {
			get {
				if (incrementalSearchForwardCursor == null)
					incrementalSearchForwardCursor = QuaneniaSoftware.Products.SyntaxEditor.AssemblyInfo.Instance.GetCursor(QuaneniaSoftware.Products.SyntaxEditor.CursorResource.IncrementalSearchForward);
				return incrementalSearchForwardCursor;
			}
		}
		
		/// <summary>
		/// Invalidates the cached data for the entire control so that it is redrawn.
		/// </summary>
		private void InvalidateAll(bool invalidateCharacterWidths, bool notifySelection) {

			// Update each view's scrollbar visibility
			foreach (EditorView view in Views) {
				// Scrollbar visibility is set before the layout is invalidated, because visible
				// scrollbars reduce the area each view arranges into.
				view.UpdateScrollBarsVisible();
			}

			// Invalidate the data cache
			this.ExecuteUserInterfaceCommand((invalidateCharacterWidths ? UserInterfaceCommands.InvalidateCharacterWidths : UserInterfaceCommands.None) | UserInterfaceCommands.InvalidateDisplayLines | UserInterfaceCommands.InvalidateArrange);

			// Collapse all selections so we don't have invalid selection ranges, and update the scrollbars
			foreach (EditorView view in Views) {
				if ((!view.Selection.IsZeroLength) && (!this.IsSelectionModeEnabled(view.Selection.Mode)))
					view.Selection.Collapse();
				view.UpdateScrollBarMaxes(true, true);
				if (notifySelection)
					view.Selection.NotifyDocumentTextChanged(new DocumentModificationEventArgs(this.document, new DocumentModification(this.document, DocumentModificationType.Typing, 0, String.Empty, String.Empty, DocumentModificationFlags.TextReplacement | DocumentModificationFlags.ProgrammaticTextReplacement)));
			}

			ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
			// The height is checked after the repaint request, once display lines and scrollbar
			// ranges are current.
			EnsureProperHeight();

			if (selectedView != null)
				selectedView.UpdateCaretPosition();
		}

		/// <summary>
		/// Invalidate the fonts and implicitely the text.
		/// Use this for changes that affect the appearance and sizing of text strings.
		/// </summary>
		private void InvalidateFonts() {
			// Invalidate fonts
			renderingCache.DisposeFonts(true);
			characterWidth = renderingCache.GetDefaultFontInfo().defaultCharWidth;
			highlightingStyleResolver = null;

			// True forces the character widths to be remeasured. Selection notification is not
			// needed for a font change.
			InvalidateAll(true, false);
			// The IME composition window is kept on the current font. This needs the window
			// handle, so it is created if it does not exist yet.
			NativeMethods.SetImeCompositionWindowFont(this.Handle, this.Font);

			// Ensure the caret is still visible
			if (selectedView != null)
				selectedView.ScrollToCaret();
		}

		/// <summary>
		/// Invalidates the specified text range.
		/// Use this for changes that affect the text only.
		/// </summary>
		/// <param name="textRange">The <see cref="QuaneniaSoftware.SyntaxEditor.TextRange"/> to invalidate.</param>
		internal void InvalidateTextRange(QuaneniaSoftware.SyntaxEditor.TextRange textRange) {
			// Only the measurements and display lines for the given range are invalidated. Either
			// side's display lines may still be null.
			renderingCache.RemeasureRange(textRange);
			if (displayLinesLeft != null)
				displayLinesLeft.InvalidateTextRange(textRange);
			if (displayLinesRight != null)
				displayLinesRight.InvalidateTextRange(textRange);
		}
		
		/// <summary>
		/// Gets a <see cref="Bitmap"/> containing the vertical pan image.
		/// </summary>
		internal Bitmap PanVerticalImage {
			get {
				// The bitmap is built once, at the size of the NoMoveVert cursor, with a
				// transparent background, and the cursor is drawn into it. The screen graphics are
				// used only to match the bitmap to the display.
				if (panVerticalImage == null) {
					// Create the graphics
					Graphics g = this.CreateGraphics();

					// Create the bitmap
					this.panVerticalImage = new Bitmap(Cursors.NoMoveVert.Size.Width, Cursors.NoMoveVert.Size.Height, g);

					// Destroy the graphics
					g.Dispose();

					// Create a new graphics wrapper around the image
					g = Graphics.FromImage(this.panVerticalImage);
					
					// Clear the bitmap
					g.Clear(Color.Transparent);
					
					// Copy the original cursor to the necessary size
					Cursors.NoMoveVert.Draw(g, new Rectangle(0, 0, panVerticalImage.Width, panVerticalImage.Height));

					// Destroy the graphics
					g.Dispose();
				}

				return panVerticalImage;
			}
		}
		

		/// <summary>
		/// Performs key typing logic.
		/// </summary>
		/// <param name="view">The <see cref="EditorView"/> to target.</param>
		/// <param name="keyData">A <see cref="Keys"/> value representing the data for the key.</param>
		/// <param name="keyChar">A character value representing the key character.</param>
		/// <param name="overwrite">Whether to overwrite the character at the current offset.</param>
		internal bool PerformKeyTyping(EditorView view, Keys keyData, char keyChar, bool overwrite) {
			try {
				KeyTypingEventArgs e = new KeyTypingEventArgs(keyData, keyChar, overwrite);

				// Get the Command
				if (e.KeyData != Keys.None) {
					// Only the first command link bound to the key data is used. A bound command
					// that is not an EditCommand leaves Command null, so nothing executes, though
					// typed events are still raised.
					CommandLink[] commandLinks = this.commandLinks.GetApplicableCommandLinks(e.KeyData);
					if (commandLinks.Length > 0)
						e.Command = commandLinks[0].Command as QuaneniaSoftware.SyntaxEditor.Commands.EditCommand;
				}
				else {
					// With no key data the key is plain text, so a typing command is built from
					// the character and the overwrite flag.
					e.Command = new QuaneniaSoftware.SyntaxEditor.Commands.TypingCommand(e.KeyChar, e.Overwrite);
				}

				// Pass notification onto language if any
				SyntaxLanguage language = this.SelectedView.GetCurrentLanguageForContext();
				// The language sees the key first and can cancel it before the editor's own
				// OnKeyTyping and the edit mode handlers run.
				language.OnSyntaxEditorKeyTyping(this, e);
				if (e.Cancel)
					return false;

				// Execute standard processing
				OnKeyTyping(e);
				if (e.Cancel)
					return false;

				// Pass notification onto the concrete classes
				for (int i = editModeHandlers.Count - 1; i >= 0; i--) {
					if (i < editModeHandlers.Count) {
						((ISyntaxEditorEditModeHandler)editModeHandlers[i]).OnKeyTyping(e);
						if (e.Cancel)
							return false;
					}
				}

				// Retain the previously typed character and the last selection start
				int lastSelectionFirstOffset = view.Selection.FirstOffset;
				// Later steps use the character as left by the language and handlers, which may
				// have replaced it in the event args.
				keyChar = e.KeyChar;

				// It is necessary to consider certain input keys and see if they are part of auto-
				//   replacement triggers (i.e. if they "complete" another token for possible replacement)
				switch (e.KeyData) {
					case Keys.Tab:
						keyChar = '\t';
						if (CheckAutoReplaceTriggers(keyChar)) return false;
						break;
					case Keys.Enter:
						keyChar = '\r';
						if (CheckAutoReplaceTriggers(keyChar)) return false;
						break;
					case Keys.None:
						if (CheckAutoReplaceTriggers(keyChar)) return false;
						break;
				}

				// Perform the core editor action
				bool executed = false;
				if (e.Command != null)
					executed = view.RaiseEditCommand(e.Command, true);

				// A '\0' character, as left by keys other than Tab, Enter or plain text, never
				// fires key press triggers.
				if ((keyChar != '\0') && (keyPressTriggersEnabled)) {
					// Get the lexical state at the last selection start
					ILexicalState outerLexicalState = null;
					// The lexical state is taken at the selection start captured before the
					// command ran, so a key press trigger matches the context the character was
					// typed into, not whatever the edit produced at that offset.
					outerLexicalState = this.document.Tokens[this.document.Tokens.IndexOf(lastSelectionFirstOffset)].LexicalState;

					// See if there are any key press triggers associated with the current language
					foreach (Trigger trigger in language.Triggers) {
						if (trigger is KeyPressTrigger) {
							// In read-only text a trigger fires only if it allows read-only mode
							// explicitly.
							if (((trigger.AllowInReadOnlyMode) || (!(this.document.IsTextRangeReadOnly(new TextRange(lastSelectionFirstOffset)))))) {
								KeyPressTrigger keyPressTrigger = (KeyPressTrigger)trigger;
								if ( (keyPressTrigger.Character == keyChar) && keyPressTrigger.ValidLexicalStates.Contains(outerLexicalState) )
									this.RaiseTriggerActivatedEvent(new TriggerEventArgs(keyPressTrigger));
							}
						}
					}
				}

				// The typed notification always goes out once the key was not cancelled and no
				// auto-replace took over, whether or not the command executed.
				KeyTypedEventArgs ke = new KeyTypedEventArgs(e.KeyData, e.KeyChar, e.Overwrite, e.Command);
				language.OnSyntaxEditorKeyTyped(this, ke);
				OnKeyTyped(ke);

				return executed;
			}
			finally {
				// Ensure any pending undo/redo group is closed
				if (this.UndoRedoGroupPending) {
					// The flag is cleared before EndGroup so that a re-entrant call cannot end the
					// same group twice.
					this.UndoRedoGroupPending = false;
					this.Document.UndoRedo.EndGroup();
				}
			}
		}
		
		/// <summary>
		/// Prints the contents of the editor.
		/// </summary>
		/// <param name="showDialog">Whether to show a print dialog prior to printing.</param>
		[SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
		public void Print(bool showDialog) {
			// Possibly show the print dialog
			if ((showDialog) && (!ShowPrintDialog(DefaultableBoolean.Default)))
				return;
			// Print
			this.printSettings.PrintDocument.Print();
		}

		/// <summary>
		/// Prints the contents of the editor.
		/// </summary>
		/// <param name="showDialog">Whether to show a print dialog prior to printing.</param>
		/// <param name="useExtendedDialog">Whether to show the extended print dialog if <paramref name="showDialog"/> is true.</param>
		[SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
		public void Print(bool showDialog, bool useExtendedDialog) {
			// Possibly show the print dialog
			if (showDialog) {
				// The extended print dialog is chosen explicitly here, while the one-argument
				// overload leaves the choice to the default.
				if (!ShowPrintDialog(useExtendedDialog ? DefaultableBoolean.True : DefaultableBoolean.False))
					return;
			}
			// Print
			this.printSettings.PrintDocument.Print();
		}
		
		/// <summary>
		/// Displays a print preview of the editor contents.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
		public void PrintPreview() {
			// The preview uses the same PrintDocument as Print, so both share the same print
			// settings.
			using (PrintPreviewDialog printPreviewDialog = new PrintPreviewDialog()) {
				printPreviewDialog.Document = this.printSettings.PrintDocument;
				printPreviewDialog.ShowDialog();
			}
		}

		/// <summary>
		/// Gets a <see cref="PrintSettings"/> containing print settings.
		/// </summary>
		[Category("Behavior")]
		[Description("Provides settings for controlling printer output.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public PrintSettings PrintSettings {
			get {
				return this.printSettings;
			}
		}

		/// <summary>
		/// Determines if the <see cref="PrintSettings"/> property has changed from its default value.
		/// </summary>
		/// <returns>true if the <see cref="PrintSettings"/> property has changed from its default value; otherwise, false.</returns>
		public virtual bool ShouldSerializePrintSettings() {
			// The settings are serialized only when they differ from a freshly built default for
			// this editor.
			return !this.PrintSettings.Equals(new PrintSettings(this));
		}

		/// <summary>
		/// Handles the Document's SemanticParseDataChanged event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void RaiseDocumentSemanticParseDataChangedEvent(EventArgs e) {
			// The public event is raised before the null check, so listeners are notified even
			// with no document.
			OnDocumentSemanticParseDataChanged(e);
			
			if (document == null)
				return;

			// Perform delay updates if necessary
			if (document.Language != null) {
				// The user interface update is delayed only when the language asks for a delay and
				// the document is the same one seen last time. The first parse data of a newly
				// attached document is applied at once.
				if ((document.Language.UserInterfaceUpdateDelay > 0) && (lastDocumentGuid == document.Guid)) {
					StartUniversalTimer(5, document.Language.UserInterfaceUpdateDelay);
				}
				else
					ProcessUniversalTimerUserInterfaceUpdateTick(this);
			}
			// The guid is recorded after the check so that the next call can tell whether the
			// document changed.
			lastDocumentGuid = document.Guid;
		}
		
		/// <summary>
		/// Handles the IntelliPrompt's MemberListClosed event.
		/// </summary>
		/// <param name="e">A <see cref="CancelEventArgs"/> that contains the event data.</param>
		internal void RaiseIntelliPromptMemberListClosedEvent(CancelEventArgs e) {
			// Unlike the sibling handlers, this one tolerates a missing selected view and a null
			// language, because a member list can close while the views are changing.
			SyntaxLanguage language = (selectedView != null) ? selectedView.GetCurrentLanguageForContext() : null;
			if (language != null)
				language.OnSyntaxEditorIntelliPromptMemberListClosed(this, e);
			OnIntelliPromptMemberListClosed(e);
		}
		
		/// <summary>
		/// Handles the IntelliPrompt's MemberListClosing event.
		/// </summary>
		/// <param name="e">A <see cref="CancelEventArgs"/> that contains the event data.</param>
		internal void RaiseIntelliPromptMemberListClosingEvent(CancelEventArgs e) {
			// With no selected view, neither the language nor the control's own Closing event is
			// notified.
			if (selectedView == null)
				return;
			SyntaxLanguage language = this.SelectedView.GetCurrentLanguageForContext();
			language.OnSyntaxEditorIntelliPromptMemberListClosing(this, e);
			OnIntelliPromptMemberListClosing(e);
		}
		
		/// <summary>
		/// Handles the IntelliPrompt's MemberListItemDescriptionRequested event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		internal void RaiseIntelliPromptMemberListItemDescriptionRequestedEvent(EventArgs e) {
			SyntaxLanguage language = this.SelectedView.GetCurrentLanguageForContext();
			language.OnSyntaxEditorIntelliPromptMemberListItemDescriptionRequested(this, e);
			OnIntelliPromptMemberListItemDescriptionRequested(e);
		}
		
		/// <summary>
		/// Handles the IntelliPrompt's ParameterInfoParameterIndexChanged event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		internal void RaiseIntelliPromptParameterInfoParameterIndexChangedEvent(EventArgs e) {
			SyntaxLanguage language = this.SelectedView.GetCurrentLanguageForContext();
			language.OnSyntaxEditorIntelliPromptParameterInfoParameterIndexChanged(this, e);
			OnIntelliPromptParameterInfoParameterIndexChanged(e);
		}
		
		/// <summary>
		/// Handles the IntelliPrompt's ParameterInfoSelectedIndexChanged event.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		internal void RaiseIntelliPromptParameterInfoSelectedIndexChangedEvent(EventArgs e) {
			SyntaxLanguage language = this.SelectedView.GetCurrentLanguageForContext();
			language.OnSyntaxEditorIntelliPromptParameterInfoSelectedIndexChanged(this, e);
			OnIntelliPromptParameterInfoSelectedIndexChanged(e);
		}
		
		/// <summary>
		/// Handles the IntelliPrompt's TipImageRequested event.
		/// </summary>
		/// <param name="e">A <see cref="IntelliPromptTipImageRequestedEventArgs"/> that contains the event data.</param>
		internal void RaiseIntelliPromptTipImageRequestedEvent(IntelliPromptTipImageRequestedEventArgs e) {
			SyntaxLanguage language = this.SelectedView.GetCurrentLanguageForContext();
			language.OnSyntaxEditorIntelliPromptTipImageRequested(this, e);
			OnIntelliPromptTipImageRequested(e);
		}
		
		/// <summary>
		/// Handles the IntelliPrompt's TipLinkClick event.
		/// </summary>
		/// <param name="e">A <see cref="IntelliPromptTipLinkClickEventArgs"/> that contains the event data.</param>
		internal void RaiseIntelliPromptTipLinkClickEvent(IntelliPromptTipLinkClickEventArgs e) {
			SyntaxLanguage language = this.SelectedView.GetCurrentLanguageForContext();
			language.OnSyntaxEditorIntelliPromptTipLinkClick(this, e);
			OnIntelliPromptTipLinkClick(e);
		}
		
		/// <summary>
		/// Handles the Selection's SelectionChanged event.
		/// </summary>
		/// <param name="e">A <see cref="SelectionEventArgs"/> that contains the event data.</param>
		internal void RaiseSelectionChangedEvent(SelectionEventArgs e) {
			// Pass notification onto the concrete classes
			for (int i = editModeHandlers.Count - 1; i >= 0; i--) {
				if (i < editModeHandlers.Count)
					((ISyntaxEditorEditModeHandler)editModeHandlers[i]).OnSelectionChanged(e);
			}

			// Pass notification onto language if any
			e.Selection.View.GetCurrentLanguageForContext().OnSyntaxEditorSelectionChanged(this, e);
			OnSelectionChanged(e);

			// Popups are rearranged only for the focused view, since that is where they are
			// anchored.
			if (e.Selection.View.HasFocus)
				intelliPrompt.ArrangePopups();
		}
		
		/// <summary>
		/// Handles the SmartIndent event.
		/// </summary>
		/// <param name="e">A <see cref="SmartIndentEventArgs"/> that contains the event data.</param>
		internal void RaiseSmartIndentEvent(SmartIndentEventArgs e) {
			// Pass notification onto language if any
			this.SelectedView.GetCurrentLanguageForContext().OnSyntaxEditorSmartIndent(this, e);
			OnSmartIndent(e);
		}
		
		/// <summary>
		/// Handles the TriggerActivated event.
		/// </summary>
		/// <param name="e">A <see cref="TriggerEventArgs"/> that contains the event data.</param>
		internal void RaiseTriggerActivatedEvent(TriggerEventArgs e) {
			// Pass notification onto language if any
			this.SelectedView.GetCurrentLanguageForContext().OnSyntaxEditorTriggerActivated(this, e);
			OnTriggerActivated(e);
		}
		
		/// <summary>
		/// Handles the BracketHighlightingUpdate event.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewBracketHighlightingEventArgs"/> that contains the event data.</param>
		internal void RaiseViewBracketHighlightingUpdateEvent(EditorViewBracketHighlightingEventArgs e) {
			// Pass notification onto language if any
			e.View.GetCurrentLanguageForContext().OnSyntaxEditorViewBracketHighlightingUpdate(this, e);
			OnViewBracketHighlightingUpdate(e);
		}
		
		/// <summary>
		/// Handles the EditorView's HorizontalScroll event.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewEventArgs"/> that contains the event data.</param>
		internal void RaiseViewHorizontalScrollEvent(EditorViewEventArgs e) {
			OnViewHorizontalScroll(e);

			if (e.View.HasFocus)
				intelliPrompt.ArrangePopups();
		}

		/// <summary>
		/// Handles the EditorView's MouseDown event.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewMouseEventArgs"/> that contains the event data.</param>
		internal void RaiseViewMouseDownEvent(EditorViewMouseEventArgs e) {
			// Pass notification onto language if any
			this.SelectedView.GetCurrentLanguageForContext().OnSyntaxEditorViewMouseDown(this, e);
			OnViewMouseDown(e);
		}

		/// <summary>
		/// Handles the EditorView's MouseHover event.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewMouseEventArgs"/> that contains the event data.</param>
		internal void RaiseViewMouseHoverEvent(EditorViewMouseEventArgs e) {
			// Give concrete classes the first chance to handle message
			for (int i = editModeHandlers.Count - 1; i >= 0; i--) {
				if ((i < editModeHandlers.Count) && (((ISyntaxEditorEditModeHandler)editModeHandlers[i]).OnEditorViewMouseHover(e)))
					return;
			}

			// Pass notification onto language if any
			this.SelectedView.GetCurrentLanguageForContext().RaiseOnSyntaxEditorViewMouseHover(this, e);
			OnViewMouseHover(e);
		}
		
		/// <summary>
		/// Handles the EditorView's VerticalScroll event.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewEventArgs"/> that contains the event data.</param>
		internal void RaiseViewVerticalScrollEvent(EditorViewEventArgs e) {
			OnViewVerticalScroll(e);

			if (e.View.HasFocus)
				intelliPrompt.ArrangePopups();
		}

		/// <summary>
		/// Gets a <see cref="SyntaxEditorRenderingCache"/> containing the rendering cache that contains measurement and font resources.
		/// </summary>
		internal SyntaxEditorRenderingCache RenderingCache {
			get {
				return this.renderingCache;
			}
		}
		
		/// <summary>
		/// Gets the reverse arrow <see cref="Cursor"/> that is displayed while a rectangular selection is being made.
		/// </summary>
		internal Cursor ReverseArrowCursor {
			get {
				if (reverseArrowCursor == null)
					reverseArrowCursor = QuaneniaSoftware.Products.Shared.AssemblyInfo.Instance.GetCursor(QuaneniaSoftware.Products.Shared.CursorResource.ReverseArrow);
				return reverseArrowCursor;
			}
		}
		
		/// <summary>
		/// Sets the <see cref="Document"/>.
		/// </summary>
		/// <param name="value">A <see cref="Document"/> containing the new value for the <see cref="Document"/> property.</param>
		private void SetDocument(Document value) {
			// Setting the same document again does nothing, which prevents handlers from being
			// subscribed twice.
			if (document == value) return;

			// Every handler is removed from the old document so it no longer drives this control.
			// This list must stay in step with the subscriptions below.
			if (document != null) {
				document.AutomaticOutliningComplete -= new DocumentModificationEventHandler(document_AutomaticOutliningComplete);
				document.IndicatorAdded -= new IndicatorEventHandler(document_IndicatorAdded);
				document.IndicatorRemoved -= new IndicatorEventHandler(document_IndicatorRemoved);
				document.IndicatorResized -= new IndicatorEventHandler(document_IndicatorResized);
				document.ModifiedChanged -= new EventHandler(document_ModifiedChanged);
				document.MultilineChanged -= new EventHandler(document_MultilineChanged);
				document.OutliningModeChanged -= new EventHandler(document_OutliningModeChanged);
				document.OutliningNodeExpandedChanged -= new OutliningNodeEventHandler(document_OutliningNodeExpandedChanged);
				document.PreTextChanged -= new DocumentModificationEventHandler(document_PreTextChanged);
				document.PreTextChanging -= new DocumentModificationEventHandler(document_PreTextChanging);
				document.SemanticParseDataChanged -= new EventHandler(document_SemanticParseDataChanged);
				document.SyntaxLanguageChanged -= new SyntaxLanguageEventHandler(document_SyntaxLanguageChanged);
				document.SyntaxLanguageLoaded -= new SyntaxLanguageEventHandler(document_SyntaxLanguageLoaded);
				document.SyntaxLanguageLoading -= new SyntaxLanguageEventHandler(document_SyntaxLanguageLoading);
				document.TextChanged -= new DocumentModificationEventHandler(document_TextChanged);
				document.TextChanging -= new DocumentModificationEventHandler(document_TextChanging);
				document.UndoRedoStateChanged -= new UndoRedoStateChangedEventHandler(document_UndoRedoStateChanged);
				document.UserInterfaceCommand -= new UserInterfaceCommandEventHandler(document_UserInterfaceCommand);
			}

			document = value;

			if (document != null) {
				document.AutomaticOutliningComplete += new DocumentModificationEventHandler(document_AutomaticOutliningComplete);
				document.IndicatorAdded += new IndicatorEventHandler(document_IndicatorAdded);
				document.IndicatorRemoved += new IndicatorEventHandler(document_IndicatorRemoved);
				document.IndicatorResized += new IndicatorEventHandler(document_IndicatorResized);
				document.ModifiedChanged += new EventHandler(document_ModifiedChanged);
				document.MultilineChanged += new EventHandler(document_MultilineChanged);
				document.OutliningModeChanged += new EventHandler(document_OutliningModeChanged);
				document.OutliningNodeExpandedChanged += new OutliningNodeEventHandler(document_OutliningNodeExpandedChanged);
				document.PreTextChanged += new DocumentModificationEventHandler(document_PreTextChanged);
				document.PreTextChanging += new DocumentModificationEventHandler(document_PreTextChanging);
				document.SemanticParseDataChanged += new EventHandler(document_SemanticParseDataChanged);
				document.SyntaxLanguageChanged += new SyntaxLanguageEventHandler(document_SyntaxLanguageChanged);
				document.SyntaxLanguageLoaded += new SyntaxLanguageEventHandler(document_SyntaxLanguageLoaded);
				document.SyntaxLanguageLoading += new SyntaxLanguageEventHandler(document_SyntaxLanguageLoading);
				document.TextChanged += new DocumentModificationEventHandler(document_TextChanged);
				document.TextChanging += new DocumentModificationEventHandler(document_TextChanging);
				document.UndoRedoStateChanged += new UndoRedoStateChangedEventHandler(document_UndoRedoStateChanged);
				document.UserInterfaceCommand += new UserInterfaceCommandEventHandler(document_UserInterfaceCommand);
				
				// Invalidate text
				renderingCache.DisposeFonts(true);
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateCharacterWidths | UserInterfaceCommands.InvalidateDisplayLines);
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateArrange | UserInterfaceCommands.InvalidatePaint);
			}

			// A DocumentChanged notification goes out only when the new document is not null.
			if (document != null)
				this.OnDocumentChanged(EventArgs.Empty);
		}
		
		/// <summary>
		/// Stops vertical panning.
		/// </summary>
		internal void StopPanning() {
			// Any of the four views may not exist, depending on the current split.
			if (editorViewLowerRight != null)
				editorViewLowerRight.StopPanning();
			if (editorViewUpperRight != null)
				editorViewUpperRight.StopPanning();
			if (editorViewLowerLeft != null)
				editorViewLowerLeft.StopPanning();
			if (editorViewUpperLeft != null)
				editorViewUpperLeft.StopPanning();
		}
		
		/// <summary>
		/// Gets an object which can be used to synchronize access to this instance.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		internal object SyncRoot {
			get { return syncRoot; }
		}
		
		/// <summary>
		/// Updates the incremental search cursor according to the forward/reverse incremental search mode and mouse position.
		/// </summary>
		internal void UpdateIncrementalSearchCursor() {
			Point clientPosition = this.PointToClient(MousePosition);
			// The cursor is updated only while the mouse is over this control, and only when no
			// explicit cursor has been set on it.
			if (this.ClientRectangle.Contains(clientPosition)) {
				// Update the cursor
				PointHitTestResult hitTestResult = ((IUIElement)this).HitTest(new PointHitTestParameters(clientPosition));
				if (hitTestResult.Element is EditorView) {
					Cursor newCursor = ((EditorView)hitTestResult.Element).GetCursor(clientPosition);
					if ((this.cursor == null) && (base.Cursor != newCursor))
						base.Cursor = newCursor;
				}
			}
		}
		

		/// <summary>
		/// Gets or sets whether tab characters are accepted as input.
		/// </summary>
		[Category("Behavior")]
		[Description("Indicates if tab characters are accepted as input.")]
		[DefaultValue(true)]
		public bool AcceptsTab {
			get {
				return this.acceptsTab;
			}
			set {
				this.acceptsTab = value;
			}
		}

		/// <summary>
		/// Gets or sets whether text is automatically dragged to start a drag/drop operation.
		/// </summary>
		[Category("Behavior")]
		[Description("Whether to allow text to be dragged to start a drag/drop operation.")]
		[DefaultValue(true)]
		public bool AllowDrag {
			get {
				return this.allowDrag;
			}
			set {
				this.allowDrag = value;
			}
		}
		
		/// <summary>
		/// Called when <see cref="IUIElement.Arrange"/> is called.
		/// </summary>
		protected override void ArrangeCore() {
			// Layout is skipped while the control is being disposed, since the views may already
			// be torn down.
			if (disposing)
				return;

			if (HasViews) {

				// Split
				hSplitPosition = (int)Math.Max(0, Math.Min(hSplitPercentage * this.ClientRectangle.Height, this.ClientRectangle.Height - minimumEditorViewExtent));
				vSplitPosition = (int)Math.Max(0, Math.Min(vSplitPercentage * this.ClientRectangle.Width, this.ClientRectangle.Width - minimumEditorViewExtent));

				// Each split removes splitterWidth / 2 from both sides of the split line, leaving
				// a gap of about splitterWidth between the views. When there is no split of a
				// given kind, the right-hand and lower views take the full space, so
				// editorViewLowerRight is the view that is always arranged.
				if (hSplitPosition > 0) {
					if (vSplitPosition > 0) {
						if (editorViewUpperLeft != null)
							editorViewUpperLeft.Arrange(new Rectangle(this.ClientRectangle.Left, this.ClientRectangle.Top, vSplitPosition - splitterWidth / 2, hSplitPosition - splitterWidth / 2));
						if (editorViewLowerLeft != null)
							editorViewLowerLeft.Arrange(new Rectangle(this.ClientRectangle.Left, this.ClientRectangle.Top + hSplitPosition + splitterWidth / 2, vSplitPosition - splitterWidth / 2, this.ClientRectangle.Height - hSplitPosition - splitterWidth / 2));
						if (editorViewUpperRight != null)
							editorViewUpperRight.Arrange(new Rectangle(this.ClientRectangle.Left + vSplitPosition + splitterWidth / 2, this.ClientRectangle.Top, this.ClientRectangle.Width - vSplitPosition - splitterWidth / 2, hSplitPosition - splitterWidth / 2));
						if (editorViewLowerRight != null)
							editorViewLowerRight.Arrange(new Rectangle(this.ClientRectangle.Left + vSplitPosition + splitterWidth / 2, this.ClientRectangle.Top + hSplitPosition + splitterWidth / 2, this.ClientRectangle.Width - vSplitPosition - splitterWidth / 2, this.ClientRectangle.Height - hSplitPosition - splitterWidth / 2));
					}
					else {
						if (editorViewUpperRight != null)
							editorViewUpperRight.Arrange(new Rectangle(this.ClientRectangle.Left, this.ClientRectangle.Top, this.ClientRectangle.Width, hSplitPosition - splitterWidth / 2));
						if (editorViewLowerRight != null)
							editorViewLowerRight.Arrange(new Rectangle(this.ClientRectangle.Left, this.ClientRectangle.Top + hSplitPosition + splitterWidth / 2, this.ClientRectangle.Width, this.ClientRectangle.Height - hSplitPosition - splitterWidth / 2));
					}
				}
				else {
					if (vSplitPosition > 0) {
						if (editorViewLowerLeft != null)
							editorViewLowerLeft.Arrange(new Rectangle(this.ClientRectangle.Left, this.ClientRectangle.Top, vSplitPosition - splitterWidth / 2, this.ClientRectangle.Height));
						if (editorViewLowerRight != null)
							editorViewLowerRight.Arrange(new Rectangle(this.ClientRectangle.Left + vSplitPosition + splitterWidth / 2, this.ClientRectangle.Top, this.ClientRectangle.Width - vSplitPosition - splitterWidth / 2, this.ClientRectangle.Height));
					}
					else {
						if (editorViewLowerRight != null)
							editorViewLowerRight.Arrange(this.ClientRectangle);
					}
				}
			}
		}
		
		/// <summary>
		/// Gets or sets the <see cref="AutoReplaceEntryCollection"/> of automatic replacement entries.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AutoReplaceEntryCollection AutoReplace {
			get {
				return this.autoReplace;
			}
			set {
				// Null is rejected because other members read this collection without checking it.
				if (value == null)
					throw new System.NullReferenceException(@"The 'AutoReplace' property must be set to a valid object.");
				this.autoReplace = value;
			}
		}
		
		/// <summary>
		/// Gets or sets whether automatic replacement triggers are enabled.
		/// </summary>
		/// <value>true if automatic replacement triggers are enabled; otherwise, false.</value>
		[Category("Behavior")]
		[Description("Whether auto-replace triggers are enabled.")]
		[DefaultValue(true)]
		public bool AutoReplaceTriggersEnabled {
			get {
				return this.autoReplaceTriggersEnabled;
			}
			set {
				this.autoReplaceTriggersEnabled = value;
			}
		}

		/// <summary>
		/// Gets or sets the background color for the control.  This property is not used by this class.
		/// </summary>
		/// <value>A <see cref="Color"/> representing the background color.</value>
		[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override Color BackColor {
			get {
				return base.BackColor;
			}
			set {
				base.BackColor = value;
			}
		}

		/// <summary>
		/// Gets or sets the background image for the editor.  This property is not used by this class.
		/// </summary>
		/// <value>An <see cref="Image"/> that represents the image to display in the background of the control.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override Image BackgroundImage {
			get {
				return base.BackgroundImage;
			}
			set {
				base.BackgroundImage = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to highlight brackets whenever the caret is anywhere next to a bracket.
		/// </summary>
		/// <value>true if brackets are highlighted whenever the caret is placed before or after a bracket; false if strictly the bracket before the caret is highlighted.  The default value is false.</value>
		[Category("Appearance")]
		[Description("Whether to highlight brackets whenever the caret is anywhere next to a bracket.")]
		[DefaultValue(false)]
		public bool BracketHighlightingInclusive {
			get {
				return this.bracketHighlightingInclusive;
			}
			set {
				// A repaint is requested only when the value actually changes.
				if (bracketHighlightingInclusive == value) return;
				
				this.bracketHighlightingInclusive = value;
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
			}
		}
	}

}
