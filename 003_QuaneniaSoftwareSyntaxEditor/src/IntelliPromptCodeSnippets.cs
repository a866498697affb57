using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Manages IntelliPrompt code snippets.
	/// </summary>
	[TypeConverter(typeof(QuaneniaSoftware.ComponentModel.ExpandableNullableObjectConverter))]
	public class IntelliPromptCodeSnippets : DisposableObject, ISyntaxEditorEditModeHandler {

		// Fields
		private CodeSnippet						activeCodeSnippet;
		private CodeSnippetIndicator			activeIndicator;
		private string							activeIndicatorOriginalText;
		private Hashtable						activeIndicators;
		private bool							autoEscapeInsertSnippetDescriptions = true;
		private bool							autoIndentSnippetCode = true;
		private bool							caretWasInActiveIndicator;
		private TextRange						endTextRange = TextRange.Deleted;
		private bool							hasFocus;
		private ImageList						imageList;
		private bool							imageListInitialized;
		private char							insertSnippetPopupSeparator = '>';
		private CodeSnippetPopup				insertSnippetPopup;
		private IntelliPrompt					intelliPrompt;
		private bool							isUpdatingDependentIndicators;
		public	const string					LanguageCSharp = "CSharp";
		public	const string					LanguageJSharp = "JSharp";
		public	const string					LanguageVB = "VB";
		public	const string					LanguageXML = "XML";
		private TextRange						snippetTextRange = TextRange.Deleted;

		/// <summary>
		/// Initializes a new instance of the IntelliPromptCodeSnippets class.
		/// </summary>
		internal IntelliPromptCodeSnippets(IntelliPrompt intelliPrompt) {
			this.intelliPrompt = intelliPrompt;
		}

		/// <summary>
		/// Indicates whether the code snippets popup is visible.
		/// </summary>
		public bool IsPopupVisible {
			get { return ((insertSnippetPopup != null) && (!insertSnippetPopup.IsDisposed) && (insertSnippetPopup.Visible)); }
		}
		#region ISyntaxEditorEditModeHandler

		/// <summary>
		/// Occurs when this action is active and the mouse hovers within the <see cref="SyntaxEditor" />'s view.
		/// </summary>
		bool ISyntaxEditorEditModeHandler.OnEditorViewMouseHover(EditorViewMouseEventArgs e) {
			
			if (IsActive) {
				int offset = intelliPrompt.SyntaxEditor.SelectedView.LocationToOffset(new Point(e.X, e.Y), LocationToPositionAlgorithm.Absolute);
				if (offset != -1) {
					CodeSnippetIndicator indicator = GetIndicatorAtOffset(offset);
					if (indicator != null) {
						CodeSnippetDeclaration declaration = activeCodeSnippet.Declarations[indicator.DeclarationID];
						if ((declaration != null) && (declaration.ToolTip != null) && (declaration.ToolTip.Trim().Length > 0)) {
							e.ToolTipTargetOffset = indicator.TextRange.StartOffset;
							e.ToolTipText = IntelliPrompt.EscapeMarkupText(declaration.ToolTip);
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Occurs when the <see cref="SyntaxEditor.KeyTyping" /> event is raised for <see cref="SyntaxEditor" />.
		/// </summary>
		/// <param name="e">A <see cref="KeyTypingEventArgs" /> that contains the event data.</param>
		void ISyntaxEditorEditModeHandler.OnKeyTyping(KeyTypingEventArgs e) {
			
			switch (e.KeyData) {
				case Keys.Tab:
					// Tab inside the snippet cycles fields only when the caret is in a primary
					// editable field; outside the snippet it ends the session and lets the key
					// through.
					if (snippetTextRange.IntersectsWith(intelliPrompt.SyntaxEditor.Caret.Offset)) {
						CodeSnippetIndicator indicator = GetIndicatorAtOffset(intelliPrompt.SyntaxEditor.Caret.Offset);
						if ((indicator != null) && (!indicator.IsDependent) && (indicator.IsEditable)) {
							GotoNextField();
							e.Cancel = true;
						}
					} else {
						Deactivate(false);
					}
					return;
				
				case Keys.Shift | Keys.Tab:
					if (snippetTextRange.IntersectsWith(intelliPrompt.SyntaxEditor.Caret.Offset)) {
						CodeSnippetIndicator indicator = GetIndicatorAtOffset(intelliPrompt.SyntaxEditor.Caret.Offset);
						if ((indicator != null) && (!indicator.IsDependent) && (indicator.IsEditable)) {
							GotoPreviousField();
							e.Cancel = true;
						}
					} else {
						Deactivate(false);
					}
					return;
				
				case Keys.Escape:
					Deactivate(true);
					e.Cancel = true;
					return;

				// Enter on a primary editable field commits: dependents are synced, the caret
				// jumps to $end$, and the key is swallowed.
				case Keys.Enter:
					if (snippetTextRange.IntersectsWith(intelliPrompt.SyntaxEditor.Caret.Offset)) {
						CodeSnippetIndicator indicator = GetIndicatorAtOffset(intelliPrompt.SyntaxEditor.Caret.Offset);
						if ((indicator != null) && (!indicator.IsDependent) && (indicator.IsEditable)) {
							UpdateDependentIndicatorText();
							MoveCaretToEndOffset();
							Deactivate(false);
							e.Cancel = true;
						}
					} else {
						Deactivate(false);
					}
					return;
			}
		}
		
		/// <summary>
		/// Occurs when the <see cref="SyntaxEditor" /> loses focus.
		/// </summary>
		void ISyntaxEditorEditModeHandler.OnLostFocus(EventArgs e) {}
		
		/// <summary>
		/// Occurs when this action is active and the mouse button is pressed while within the <see cref="SyntaxEditor" />'s view.
		/// </summary>
		bool ISyntaxEditorEditModeHandler.OnMouseDown(MouseEventArgs e) {
			return false;
		}
		
		/// <summary>
		/// Occurs when this action is active and the mouse wheel moves while over a <see cref="SyntaxEditor" />.
		/// </summary>
		bool ISyntaxEditorEditModeHandler.OnMouseWheel(MouseEventArgs e) {
			return false;
		}

		/// <summary>
		/// Occurs when the selected view whose <see cref="SyntaxEditor" /> is active has changed.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs" /> that contains the event data.</param>
		void ISyntaxEditorEditModeHandler.OnSelectedViewChanged(EventArgs e) {}

		/// <summary>
		/// Occurs when the <see cref="Selection" /> in a <see cref="View" /> changes.
		/// </summary>
		/// <param name="e">A <see cref="SelectionEventArgs" /> that contains the event data.</param>
		void ISyntaxEditorEditModeHandler.OnSelectionChanged(SelectionEventArgs e) {
			// Re-entrancy guard: replacing dependent text moves the selection, which must not
			// trigger another sync.
			if ((e.Selection.View.HasFocus) && (!isUpdatingDependentIndicators)) {
				int caretOffset = intelliPrompt.SyntaxEditor.Caret.Offset;
				if (activeIndicator != null) {
					
					// Leaving the active field syncs its dependents once; the flag stops repeated
					// syncs while the caret stays outside.
					if ((caretOffset >= activeIndicator.TextRange.StartOffset) && (caretOffset <= activeIndicator.TextRange.EndOffset)) {
						caretWasInActiveIndicator = true;
					}else {
						
						if (caretWasInActiveIndicator) {
							caretWasInActiveIndicator = false;
							UpdateDependentIndicatorText();
						}
					
						CodeSnippetIndicator indicator = GetIndicatorAtOffset(caretOffset);
						if ((indicator != null) && (!indicator.IsDependent) && (indicator.IsEditable)) {
							SetActiveDeclaration(indicator.DeclarationID);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Occurs just before the text is changed within the <see cref="SyntaxEditor" />.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs" /> that contains the event data.</param>
		void ISyntaxEditorEditModeHandler.OnTextChanging(DocumentModificationEventArgs e) {

			// Adjust the end text range
			endTextRange.AdjustForModification(e.Modification, false, false, true);

			// Adjust the snippet text range
			snippetTextRange.AdjustForModification(e.Modification, false, false, false);
			// Once the whole snippet's text is deleted there is nothing left to edit, so the
			// session is cancelled.
			if (snippetTextRange.IsDeleted)
				Deactivate(true);
		}

		/// <summary>
		/// Occurs when the <see cref="SyntaxEditor" />s parent <see cref="Form" /> deactivates.
		/// </summary>
		void ISyntaxEditorEditModeHandler.ParentFormDeactivate() {}

		/// <summary>
		/// Gets a value indicating whether this action still requires notification of the <see cref="SyntaxEditor" />s parent <see cref="Form" /> deactivating.
		/// </summary>
		bool ISyntaxEditorEditModeHandler.RequiresParentFormDeactivateNotification {
			get { return true; }
		}

		#endregion

		/// <summary>
		/// Called when an indicator it removed from the document.
		/// </summary>
		private void document_IndicatorRemoved(object sender, IndicatorEventArgs e) {
			// Dependent replacements remove and re-add indicators; those removals are ignored so
			// the dependent list is not broken mid-update.
			if ((!isUpdatingDependentIndicators) && (activeIndicators != null) && (e.Indicator is CodeSnippetIndicator)) {
				if (e.Indicator == activeIndicator) {
					activeIndicator = null;
					activeIndicatorOriginalText = null;
				}
				string declarationID = ((CodeSnippetIndicator)e.Indicator).DeclarationID;
				ArrayList indicators = (ArrayList)activeIndicators[declarationID];
				if (indicators != null) {
					int index = indicators.IndexOf(e.Indicator);
					if (index != -1) indicators.RemoveAt(index);
					// When the primary indicator is removed the next copy is promoted, so each
					// declaration keeps one editable primary while any copy remains.
					if ((index == 0) && (indicators.Count > 0)) ((CodeSnippetIndicator)indicators[0]).IsDependent = false;
					if (indicators.Count == 0) activeIndicators.Remove(declarationID);
				}
			}
		}
		
		/// <summary>
		/// Called when the insert snippet popup is hiding.
		/// </summary>
		private void insertSnippetPopup_Hiding(object sender, EventArgs e) {
			if (insertSnippetPopup != null) {
				insertSnippetPopup.Hiding -= new EventHandler(insertSnippetPopup_Hiding);
				// The popup is disposed when it hides and the field is cleared, which lets the
				// next ShowInsertSnippetPopup call open a new one.
				insertSnippetPopup.Dispose();
				insertSnippetPopup = null;
			}
		}

		/// <summary>
		/// Performs automatic indentation on a code string.
		/// </summary>
		private string AutoIndent(string code, int offset) {
			if (!autoIndentSnippetCode) {
				return code;
			}
			// Indentation is the tab-stop level of text before the offset on its line, written as
			// tabs or spaces by the document setting. Example: level 2 with tab size 4 and spaces
			// gives eight spaces.
			int line = intelliPrompt.SyntaxEditor.Document.Lines.IndexOf(offset);
			int level = StringUtils.GetTabStopLevel(intelliPrompt.SyntaxEditor.Document, new TextRange(intelliPrompt.SyntaxEditor.Document.Lines[line].StartOffset, offset));
			string indentString = (intelliPrompt.SyntaxEditor.Document.AutoConvertTabsToSpaces ? new string(' ', level * intelliPrompt.SyntaxEditor.Document.TabSize) : new string('\t', level));

			// Perform auto-indent
			return AutoIndent(code, indentString);
		}
		
		/// <summary>
		/// Performs automatic indentation on a code string.
		/// </summary>
		private string AutoIndent(string code, string indentString) {
			if (!autoIndentSnippetCode) {
				return code;
			}

			// Perform auto-indent
			StringBuilder sb = new StringBuilder();
			foreach(char ch in code) {
				sb.Append(ch);
				// Only text after a newline is indented; the first line sits at the insertion
				// point, which already carries the indentation.
				if (ch == '\n') sb.Append(indentString);
			}
			return sb.ToString();

		}

		/// <summary>
		/// Deactivates the insert snippet.
		/// </summary>
		private void Deactivate(bool cancel) {
			// Deactivation is idempotent, which lets both Escape and text-change paths call it
			// freely.
			if (!IsActive) return;

			// Let template field deactivaing event subscribers know
			if (activeIndicator != null) intelliPrompt.SyntaxEditor.OnCodeSnippetFieldDeactivating(new CodeSnippetFieldEventArgs(activeCodeSnippet, activeIndicator.DeclarationID, activeIndicator));
			
			// Deactivate the action and unsubscribe from needed events
			intelliPrompt.SyntaxEditor.EditModeHandlerRemove(this);
			// The handler and event must be detached before state is cleared, since they read that
			// state.
			intelliPrompt.SyntaxEditor.Document.IndicatorRemoved -= new IndicatorEventHandler(document_IndicatorRemoved);

			// Record the code snippet which was deactivated
			CodeSnippetEventArgs e = new CodeSnippetEventArgs(activeCodeSnippet);
			// Event args are built before the reset because the snippet reference is cleared just
			// below.
			e.Cancel = cancel;

			// Reset state
			activeCodeSnippet = null;
			activeIndicators = null;
			activeIndicator = null;
			activeIndicatorOriginalText = null;
			caretWasInActiveIndicator = false;
			endTextRange = TextRange.Deleted;
			snippetTextRange = TextRange.Deleted;
			
			// Remove the document template indicator layer
			lock (intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
			    SpanIndicatorLayer indicatorLayer = intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Code snippets"];
			    if (indicatorLayer != null) intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.Remove(indicatorLayer);
            }

			// Let subscribers know the insert snippet action was deactivated
			intelliPrompt.SyntaxEditor.OnCodeSnippetDeactivated(e);
		}

		/// <summary>
		/// Gets a declaration given its ID.
		/// </summary>
		/// <param name="declarationID">The declaration ID to retrieve.</param>
		/// <returns>A <see cref="CodeSnippetDeclaration" /> object, or <see langword="null" /> if there is no matching declaration.</returns>
		private CodeSnippetDeclaration GetDeclaration(string declarationID) {
			if (activeCodeSnippet != null) {
				foreach(CodeSnippetDeclaration declaration in activeCodeSnippet.Declarations) {
					if (declaration.ID == declarationID) return declaration;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Returns the indicator in the code snippet associated with the specified offset.
		/// </summary>
		/// <param name="offset">The offset to retrieve the indicator for.</param>
		/// <returns>A <see cref="CodeSnippetIndicator" /> object, or <see langword="null" /> if there is no matching indicator.</returns>
		private CodeSnippetIndicator GetIndicatorAtOffset(int offset) {
			lock (intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
			    if (intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Code snippets"] != null) {
				    int lineIndex = intelliPrompt.SyntaxEditor.Document.Lines.IndexOf(offset);
				    if (lineIndex != -1) {
					    foreach(SpanIndicator indicator in intelliPrompt.SyntaxEditor.Document.Lines[lineIndex].SpanIndicators) {
						    if (indicator is CodeSnippetIndicator) {
							    if (indicator.TextRange.IntersectsWith(offset)) return (CodeSnippetIndicator)indicator;
						    }
					    }
				    }
			    }
            }
			return null;
		}

		/// <summary>
		/// Returns the primary indicator of a set of indicators associated with a code snippet declaration.
		/// </summary>
		/// <param name="declarationID">The declaration ID to retrieve the primary indicator for.</param>
		/// <returns>A <see cref="CodeSnippetIndicator" /> object, or <see langword="null" /> if there is no matching indicator.</returns>
		private CodeSnippetIndicator GetPrimaryIndicator(string declarationID) {
			if (activeIndicators != null) {
				ArrayList indicators = (ArrayList)activeIndicators[declarationID];
				if (indicators != null) return (CodeSnippetIndicator)indicators[0];
			}
			return null;
		}

		/// <summary>
		/// Moves the caret to the location specified by the $end$ keyword.
		/// </summary>
		private void MoveCaretToEndOffset() {
			if (!endTextRange.IsDeleted) {
				intelliPrompt.SyntaxEditor.Caret.Offset = endTextRange.StartOffset;
			}else {
				if (!snippetTextRange.IsDeleted) {

					// Jump to the end of the text range of the inserted snippet
					intelliPrompt.SyntaxEditor.Caret.Offset = snippetTextRange.EndOffset;
				}
			}
		}

		/// <summary>
		/// Sets the active declaration field.
		/// </summary>
		/// <param name="declarationID">The declaration ID.</param>
		private void SetActiveDeclaration(string declarationID) {
			if (activeIndicator != null) {

				// Make sure the declaration is different
				if (activeIndicator.DeclarationID == declarationID) return;

				// Let template field deactivaing event subscribers know
				intelliPrompt.SyntaxEditor.OnCodeSnippetFieldDeactivating(new CodeSnippetFieldEventArgs(activeCodeSnippet, activeIndicator.DeclarationID, activeIndicator));

				// Deactivate all indicators for the currently active declaration
				ArrayList indicators = (ArrayList)activeIndicators[activeIndicator.DeclarationID];
				if (indicators != null) {
					foreach(CodeSnippetIndicator indicator in indicators) {
						indicator.IsActive = false;
					}
				}
			}

			// Reset the active indicator
			activeIndicator = null;
			activeIndicatorOriginalText = null;

			// Update the active indicator
			ArrayList indiicators = (ArrayList)activeIndicators[declarationID];
			if (indiicators != null) {
				activeIndicator = (CodeSnippetIndicator)indiicators[0];

				// Set the updated "original" text of the declaration
				activeIndicatorOriginalText = intelliPrompt.SyntaxEditor.Document.GetSubstring(activeIndicator.TextRange, LineTerminator.Newline);

				// Update all indicators for the currently active declaration
				foreach(CodeSnippetIndicator currIndicator in indiicators) {
					currIndicator.IsActive = true;
				}

				// Let template field activaing event subscribers know
				intelliPrompt.SyntaxEditor.OnCodeSnippetFieldActivated(new CodeSnippetFieldEventArgs(activeCodeSnippet, activeIndicator.DeclarationID, activeIndicator));
			}
			
			// Invalidate the SyntaxEditor to ensure the frame gets drawn
			intelliPrompt.SyntaxEditor.Invalidate();
		}

		/// <summary>
		/// Sets the <see cref="Control.DropShadowEnabled" /> property of the insert snippet popup.
		/// </summary>
		/// <param name="value">The new value to set.</param>
		internal void SetDropShadowEnabled(bool value) {
			if (insertSnippetPopup != null) insertSnippetPopup.DropShadowEnabled = value;
		}

		/// <summary>
		/// Updates the text for any indicators associated with the specified indicator's declaration.  In other words, if you change the value of one
		/// declaration within a code snippet template this will update the text of all dependendent declarations.
		/// </summary>
		private void UpdateDependentIndicatorText() {
			if (activeIndicator == null) return;
			if (isUpdatingDependentIndicators) return;
			// Guard against re-entry, since replacing dependent text raises selection and
			// indicator events that can call back here.
			isUpdatingDependentIndicators = true;
			
			// Get the text
			string text = intelliPrompt.SyntaxEditor.Document.GetSubstring(activeIndicator.TextRange, LineTerminator.Newline);

			// Update declaration text
			UpdateDependentIndicatorTextCore(activeIndicator, text);
			
			isUpdatingDependentIndicators = false;

			// Notify subscribers of text changed
			if (text != activeIndicatorOriginalText) {
				activeIndicatorOriginalText = text;
				intelliPrompt.SyntaxEditor.OnCodeSnippetFieldModified(new CodeSnippetFieldEventArgs(activeCodeSnippet, activeIndicator.DeclarationID, activeIndicator));
			}
		}

		/// <summary>
		/// Updates the text for any indicators associated with the specified indicator's declaration.  In other words, if you change the value of one
		/// declaration within a code snippet template this will update the text of all dependendent declarations.
		/// </summary>
		/// <param name="primaryIndicator">The primary indicator to use as the base for dependent indicators.</param>
		/// <param name="text">The text to set.</param>
		private void UpdateDependentIndicatorTextCore(CodeSnippetIndicator primaryIndicator, string text) {
			if (primaryIndicator == null) return;

			ArrayList indicators = (ArrayList)activeIndicators[primaryIndicator.DeclarationID];
			if ((indicators != null) && (indicators.Count > 1)) {
				
				lock (intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
					SpanIndicatorLayer indicatorLayer = intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Code snippets"];
					bool startedUndoRedo = false;
					try {
					    // Index 0 is the primary and holds the source text; only the copies after
					    // it are rewritten.
					    for (int i = 1; i < indicators.Count; i++) {
						    CodeSnippetIndicator currIndicator = (CodeSnippetIndicator)indicators[i];

						    // Get offset
						    int startOffset = currIndicator.TextRange.StartOffset;

						    // Only update text if it is different
						    if (currIndicator.TextRange.AbsoluteLength == text.Length)
							    if (intelliPrompt.SyntaxEditor.Document.GetSubstring(startOffset, currIndicator.TextRange.AbsoluteLength) == text) continue;

						    // Start an undo/redo group if necessary
						    if (!startedUndoRedo) {
							    startedUndoRedo = true;
							    intelliPrompt.SyntaxEditor.Document.UndoRedo.StartGroup(DocumentModificationType.UpdateCodeSnippetTemplateFields);
						    }
					
						    // Make sure the dependent indicator expands to contain the replaced text
						    currIndicator.ForceExpandOnBoundaries = true;

						    // Set text
						    intelliPrompt.SyntaxEditor.Document.ReplaceText(DocumentModificationType.UpdateCodeSnippetTemplateFields, startOffset, currIndicator.TextRange.AbsoluteLength, text, DocumentModificationOptions.RetainSelection);
						    currIndicator.ForceExpandOnBoundaries = false;

						    // The indicator might have become unbound if the document was empty and the text just inserted
						    // Reset the document template indicator so it will be properly bound to the document now
						    // This is a kludge but it will get the bound state in a valid state - it doesn't work 100%
						    if ((indicatorLayer != null) && (!currIndicator.IsBound)) indicatorLayer.Add(currIndicator, startOffset, text.Length);
					    }
                    }
				    finally {
					    // The undo group is closed even if a replacement throws, since an open
					    // group would absorb later edits.
					    if (startedUndoRedo) intelliPrompt.SyntaxEditor.Document.UndoRedo.EndGroup();
                    }
                }
			}
		}
		
		/// <summary>
		/// Activates the insert snippet action for a given code snippet.
		/// </summary>
		/// <param name="codeSnippet">The code snippet to activate</param>
		public void Activate(CodeSnippet codeSnippet) {
			Activate(codeSnippet, intelliPrompt.SyntaxEditor.SelectedView.Selection.FirstOffset, intelliPrompt.SyntaxEditor.SelectedView.Selection.Length);
		}
		
		/// <summary>
		/// Activates the insert snippet action for a given code snippet.
		/// </summary>
		/// <param name="codeSnippet">The code snippet to activate</param>
		/// <param name="insertOffset">The offset within the <see cref="SyntaxEditor" /> to insert the content.</param>
		/// <param name="deleteLength">The number of characters to delete.</param>
		public void Activate(CodeSnippet codeSnippet, int insertOffset, int deleteLength) {
			Regex	regEx;
			
			// Deactivate any previous code snippet insert action
			Deactivate(true);
			if (codeSnippet == null) return;

			// Reload the code snippet from its source file if only a header was requested
			if (codeSnippet.IsHeaderOnly) {
				if ((codeSnippet.SourceFile == null) || (codeSnippet.SourceFile.Trim().Length == 0)) throw new ApplicationException(string.Format("A header-only code snippet '{0}' was activated but no source file was specified.  The code snippet cannot be activated unless its SourceFile property is set.", codeSnippet.Title));
				if (!File.Exists(codeSnippet.SourceFile)) throw new ApplicationException(string.Format("A header-only code snippet '{0}' was activated but the source file '{1}' could not be found.", codeSnippet.Title, codeSnippet.SourceFile));
				
				CodeSnippet[] codeSnippets = CodeSnippet.LoadFromXml(codeSnippet.SourceFile, false);
				bool found = false;
				foreach (CodeSnippet currCodeSnippet in codeSnippets) {
					if (currCodeSnippet.Title == codeSnippet.Title) {
						
						// Copy the header properties we might want
						currCodeSnippet.ImageIndex = codeSnippet.ImageIndex;
						currCodeSnippet.Tag = codeSnippet.Tag;

						// Replace the "header" code snippet with the actual code snippet we loaded
						codeSnippet = currCodeSnippet;
						found = true;
						break;
					}
				}
				
				// Throw an exception if the code snippet was not found
				if (!found) throw new ApplicationException(string.Format("A header-only code snippet '{0}' was activated but could not be located within the specified source file '{1}'.", codeSnippet.Title, codeSnippet.SourceFile));
			}
		
			// Create the event args
			CodeSnippetEventArgs e = new CodeSnippetEventArgs(codeSnippet);
			e.CodeText = codeSnippet.CodeText;

			// Let subscribers know
			intelliPrompt.SyntaxEditor.OnCodeSnippetActivating(e);
			// A subscriber can cancel activation or null out the code text; either way nothing is
			// inserted and no state has been changed yet.
			if (e.Cancel || (e.CodeText == null)) {
				return;
			}
			
			// Get references to the template styles
			HighlightingStyle fieldStyle = intelliPrompt.SyntaxEditor.Document.Language.HighlightingStyles["CodeSnippetFieldStyle"];
			HighlightingStyle dependentFieldStyle = intelliPrompt.SyntaxEditor.Document.Language.HighlightingStyles["CodeSnippetDependentFieldStyle"];

			// Set references
			activeCodeSnippet = codeSnippet;
			activeIndicators = new Hashtable();
			activeIndicator = null;
			activeIndicatorOriginalText = null;
			
			// Remove carriage returns from the code and auto-indent it
			string code = AutoIndent(e.CodeText.Replace("\r", string.Empty), insertOffset);
			
			// Remove the $end$ keyword
			endTextRange = new TextRange(Extensions.IndexOfOrdinal(code, "$end$", 0));
			// The $end$ marker is removed from the code but its position is kept, so the caret can
			// later jump there; only the first occurrence is handled.
			if (endTextRange.StartOffset != -1) {
				string start = string.Empty;
				string end = string.Empty;
				// The bounds checks avoid Substring calls past either end when $end$ is at the
				// very start or very end of the code.
				if (endTextRange.StartOffset > 0) 
					start = code.Substring(0, endTextRange.StartOffset);
				if (endTextRange.StartOffset < (code.Length - "$end$".Length)) 
					end = code.Substring(endTextRange.StartOffset + "$end$".Length);
				code = start + end;
			}else {
				endTextRange = TextRange.Deleted;
			}
			
			// Remove "declarations" within the code
			StringBuilder pattern = new StringBuilder();
			if (codeSnippet.Declarations.Count > 0) {
				// The pattern is "\$(?<Id>((id1)|(id2)...))\$", with each ID regex-escaped so IDs
				// holding special characters match literally.
				pattern.Append(@"\$(?<Id>(");
                for (int i = 0; i < codeSnippet.Declarations.Count; i++) {
					CodeSnippetDeclaration currDeclaration = codeSnippet.Declarations[i];

					// Append pipe for alternation
					if (i > 0) pattern.Append("|");

					// Append declaration
					pattern.AppendFormat("({0})", Regex.Escape(currDeclaration.ID));
				}
				pattern.Append("))" + @"\$");
			}
			ArrayList indicators = new ArrayList();		// Holds the CodeSnippetIndicator objects
			ArrayList ranges = new ArrayList();			// Holds the QuaneniaSoftware.Drawing.Range objects
			// With no declarations the pattern stays empty and no indicators are created, which
			// leads to the immediate deactivation path further down.
			if (pattern.Length > 0) {
				regEx = new Regex(pattern.ToString());
				if (regEx != null) {
					MatchCollection matches = regEx.Matches(code);
					if ((matches != null) && (matches.Count > 0)) {

						// Matches are found once on the unmodified code, so every later index must
						// be shifted by the total growth or shrink caused by earlier default
						// substitutions.
						int totalDeclarationLengthDifference = 0;
						foreach(Match currMatch in matches) {
							string declarationID = currMatch.Groups["Id"].Value;

							// Try to find a declaration
							CodeSnippetDeclaration declaration = GetDeclaration(declarationID);

							// If declaration is not null then we found a match
							if (declaration != null) {
								// From here the ID carries its surrounding dollar signs, so its
								// length is the length of the placeholder text in the code.
								declarationID = "$" + declarationID + "$";

								// Get match text range
								int matchOffset = currMatch.Index;
                                int matchLength;
								
								// Replace the 'declaration id' within the source code to the actual value of the declaration if one was entered
								if ((declaration.Default != null) && (declaration.Default.Length > 0)) {
									matchLength = declaration.Default.Length;
									// Default substitution happens on the already-rewritten code,
									// so the match index is shifted by the running length
									// difference. Example: a 4-char "$id$" replaced by a 6-char
									// default moves later matches 2 characters right.
									code = code.Substring(0, matchOffset + totalDeclarationLengthDifference) + declaration.Default + code.Substring(matchOffset + totalDeclarationLengthDifference + declarationID.Length);
									
									// Adjust the end text range to accomodate the replaced text
									if ((matchOffset + totalDeclarationLengthDifference) < endTextRange.StartOffset) endTextRange = new TextRange(endTextRange.StartOffset + (matchLength - declarationID.Length), endTextRange.EndOffset + (matchLength - declarationID.Length));
									// Adjust the offsets in the range objects
									foreach (QuaneniaSoftware.Drawing.Range currRange in ranges) {
										// Ranges recorded earlier lie before this match, so in
										// practice these shifts only fire for ranges starting at
										// or after the replacement point; comparisons are in
										// document offsets, hence the insertOffset term.
										if (insertOffset + (matchOffset + totalDeclarationLengthDifference) < currRange.Min) currRange.Min += (matchLength - declarationID.Length);
										if (insertOffset + (matchOffset + totalDeclarationLengthDifference) < currRange.Max) currRange.Max += (matchLength - declarationID.Length);
									}
								}else {
									// No replacement needed so leave declarationID in the code for now
									matchLength = declarationID.Length;
								}
								
								// Check for an item in the hash table
								ArrayList declarations = (ArrayList)activeIndicators[declaration.ID];
								
								// Create a new indicator for the declaration
								CodeSnippetIndicator indicator = new CodeSnippetIndicator(declaration.ID, fieldStyle, dependentFieldStyle);
								indicator.IsEditable = declaration.Editable;
								indicators.Add(indicator);
								ranges.Add(new QuaneniaSoftware.Drawing.Range(insertOffset + matchOffset + totalDeclarationLengthDifference, insertOffset + matchOffset + totalDeclarationLengthDifference + matchLength));
							
								// Append to the corresponding item in the hash table
								if (declarations != null) {
									// The first occurrence of a declaration stays primary; every
									// later occurrence is a dependent copy that mirrors the
									// primary's text.
									indicator.IsDependent = true;
									declarations.Add(indicator);
								}else {
									declarations = new ArrayList();
									declarations.Add(indicator);
									activeIndicators[declaration.ID] = declarations;
								}
								
								// Track the difference in the match length and the match default so we can properly index into the code text.
								if ((declaration.Default != null) && (declaration.Default.Length > 0)) {
									totalDeclarationLengthDifference += declaration.Default.Length - declarationID.Length;
								}
							}
						}
					}
				}
			}
			
			// Remove "selected" within the code
			string selectedText = intelliPrompt.SyntaxEditor.SelectedView.SelectedText.Replace("\r", string.Empty);
			string unindentedSelectedText = selectedText;
			int selectedIndex = Extensions.IndexOfOrdinal(code, "$selected$", 0);
			while (selectedIndex != -1) {

				// Update the selected text to be indented properly
				string autoIndentString = string.Empty;
				{
					bool addTabs = false;
					// The indentation is taken from the whitespace before the first $selected$ in
					// the original code text, not the auto-indented code, and is reused for every
					// occurrence. Any non-whitespace character on that line means no extra
					// indentation.
					for (int i = Extensions.IndexOfOrdinal(e.CodeText, "$selected$", 0) - 1; i >= 0; i--) {
						switch (e.CodeText[i]) {
							case '\r':
							case '\n':
								addTabs = true;
								break;
							case ' ':
							case '\t':
								autoIndentString = e.CodeText[i] + autoIndentString;
								break;
							default:
								autoIndentString = string.Empty;
								addTabs = true;
								break;
						}
						if (addTabs) break;
					}
				}
				if (autoIndentString.Length > 0) {
					selectedText = AutoIndent(unindentedSelectedText, autoIndentString);
				}
				
				// Replace the 'selected' text within the source code to the actual value of "selected" in the previous control if any text was selected
				code = code.Substring(0, selectedIndex) + selectedText + code.Substring(selectedIndex + "$selected$".Length);
				int orig = selectedText.Length - "$selected$".Length;
				
				// Adjust the end text range to accomodate the replaced text
				if (selectedIndex < endTextRange.StartOffset) endTextRange = new TextRange(endTextRange.StartOffset + orig, endTextRange.EndOffset + orig);

				// Adjust the offsets in the range objects
				foreach (QuaneniaSoftware.Drawing.Range currRange in ranges) {
					// Unlike the default substitution, only a range starting after the insertion
					// point is shifted, and both ends move by the same amount.
					if ((insertOffset + selectedIndex) < currRange.Min) {
						currRange.Max += selectedText.Length - "$selected$".Length;
						currRange.Min += selectedText.Length - "$selected$".Length;
					}
				}
				
				// Searching resumes after the inserted text so a selection that itself contains
				// "$selected$" is not expanded again.
				selectedIndex = Extensions.IndexOfOrdinal(code, "$selected$", selectedIndex + selectedText.Length);
			}
			
			// Update $end$
			if (!endTextRange.IsDeleted) {
				// Until here $end$ was relative to the snippet code; it becomes a document offset
				// only once all substitutions are done.
				endTextRange = new TextRange(endTextRange.StartOffset + insertOffset, endTextRange.EndOffset + insertOffset);
			}

			// Calculate the snippet text range
			snippetTextRange = new TextRange(insertOffset, insertOffset + code.Length);

			// Insert the code snippet text into the document
			try {

				// Suspend events on the selection so the editor doesn't try to sync with the selection when we are setting things up
				intelliPrompt.SyntaxEditor.SelectedView.Selection.SuspendEvents();

				// Selection events stay suspended during the insert so the selection-changed
				// handler does not react to half-built indicator state.
				intelliPrompt.SyntaxEditor.Document.ReplaceText(DocumentModificationType.InsertCodeSnippetTemplate, insertOffset, deleteLength, code, DocumentModificationOptions.None, new WeakReference(intelliPrompt.SyntaxEditor.SelectedView));
				
				// Add indicators
				lock (intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
				    SpanIndicatorLayer indicatorLayer = intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Code snippets"];
				    if (indicatorLayer == null) {
					    // The layer is created once and shared; Deactivate removes it by the same
					    // name, so both names must match.
					    indicatorLayer = new SpanIndicatorLayer("Code snippets", 400); // Higher priority
					    intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.Add(indicatorLayer);
				    }
				    for (int i = 0; i < indicators.Count; i++) {
					    var range = (QuaneniaSoftware.Drawing.Range)ranges[i];
					    indicatorLayer.Add((SpanIndicator)indicators[i], range.Min, range.Length);
				    }
				}
				
				// Set the range of the first indicator
				foreach(CodeSnippetIndicator currIndicator in indicators) {
					// The first field in document order becomes active, regardless of declaration
					// order.
					if ((activeIndicator == null) || (currIndicator.TextRange.StartOffset < activeIndicator.TextRange.StartOffset)) {
						activeIndicator = currIndicator;
						activeIndicatorOriginalText = intelliPrompt.SyntaxEditor.Document.GetSubstring(activeIndicator.TextRange, LineTerminator.Newline);
					}
				}

				if (activeIndicator != null) {
					// Set all indicators active to show the user their linked item
					foreach(CodeSnippetIndicator currIndicator in (ArrayList)activeIndicators[activeIndicator.DeclarationID]) {
						currIndicator.IsActive = true;
					}

					// Make sure the first item in the code snippet which allows permits real editing is selected
					intelliPrompt.SyntaxEditor.SelectedView.Selection.SelectRange(activeIndicator.TextRange);
				}
			}
			finally {

				// Resume selection events
				intelliPrompt.SyntaxEditor.SelectedView.Selection.ResumeEvents();

			}
			
			// Activate the action and subscribe to any needed events
			if (activeIndicators.Count > 0) {
				intelliPrompt.SyntaxEditor.EditModeHandlerAdd(this);
				intelliPrompt.SyntaxEditor.Document.IndicatorRemoved += new IndicatorEventHandler(document_IndicatorRemoved);

				// Let template field activaing event subscribers know
				if (activeIndicator != null) intelliPrompt.SyntaxEditor.OnCodeSnippetFieldActivated(new CodeSnippetFieldEventArgs(activeCodeSnippet, activeIndicator.DeclarationID, activeIndicator));

			}else {
				MoveCaretToEndOffset();

				// Reset references - this is necesssary because of ReplaceText raising the TextChanging event
				//	which ultimately deactivates the code snippet, in event subscribers.  So resetting here will
				//	let the second deactivation (caused by setting the caret to the end offset) only raise the CodeSnippetDeactivated event.
				activeCodeSnippet = null;
				activeIndicators = null;
				activeIndicator = null;
				activeIndicatorOriginalText = null;
				caretWasInActiveIndicator = false;
				endTextRange = TextRange.Deleted;
				snippetTextRange = TextRange.Deleted;

				// Let subscribers know the insert snippet action was deactivated
				intelliPrompt.SyntaxEditor.OnCodeSnippetDeactivated(e);
			}
		}

		/// <summary>
		/// Gets a reference to the currently active CodeSnippet
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public CodeSnippet ActiveCodeSnippet {
			get { return activeCodeSnippet; }
		}

		/// <summary>
		/// Gets or sets whether code snippet and code snippet folder descriptions are automatically escaped for tooltip display.
		/// </summary>
		/// <value><c>true</c> to automatically escape descriptions; otherwise <c>false</c>.</value>
		[Category("Behavior"), Description("Whether code snippet and code snippet folder descriptions are automatically escaped for tooltip display."), DefaultValue(true)]
		public bool AutoEscapeInsertSnippetDescriptions {
			get { return autoEscapeInsertSnippetDescriptions; }
			set { autoEscapeInsertSnippetDescriptions = value; }
		}
		
		/// <summary>
		/// Gets or sets whether to auto-indent code snippet code based on the tabstop level of the current line.
		/// </summary>
		/// <value><c>true</c> to auto-indent code snippets; otherwise <c>false</c>.</value>
		[Category("Behavior"), Description("Whether to auto-indent code snippet code based on the tabstop level of the current line."), DefaultValue(true)]
		public bool AutoIndentSnippetCode {
			get { return autoIndentSnippetCode; }
			set { autoIndentSnippetCode = value; }
		}
		
		/// <summary>
		/// Cancels the insert snippet action.
		/// </summary>
		public void Cancel() {
			Deactivate(true);
		}
		
		/// <summary>
		/// Checks the code snippet folder(s) specified for a code snippet matching the code snippet shortcut typed, and activates the template.
		/// </summary>
		/// <returns><c>true</c> if a code snippet was activated; otherwise <c>false</c>.</returns>
		public bool CheckForCodeSnippetShortcut(CodeSnippetFolder codeSnippetFolder) {
			CodeSnippetFolderCollection codeSnippetFolders = new CodeSnippetFolderCollection();
			codeSnippetFolders.Add(codeSnippetFolder);
			return CheckForCodeSnippetShortcut(codeSnippetFolders);
		}

		/// <summary>
		/// Checks the code snippet folder(s) specified for a code snippet matching the code snippet shortcut typed, and activates the template.
		/// </summary>
		/// <returns><c>true</c> if a code snippet was activated; otherwise <c>false</c>.</returns>
		public bool CheckForCodeSnippetShortcut(CodeSnippetFolderCollection codeSnippetFolders) {
			
			// Make sure we are not active, the caret is greater than offset zero, and the selection is zero length
			if ((intelliPrompt.SyntaxEditor.Caret.Offset > 0) && (intelliPrompt.SyntaxEditor.SelectedView.Selection.IsZeroLength) && (!IsActive)) {
				
				// Make sure the member list is not visible or the selected item is a template
				if ((!intelliPrompt.MemberList.Visible) || ((intelliPrompt.MemberList.SelectedItem != null) && (intelliPrompt.MemberList.SelectedItem.Tag is CodeSnippet))) {

					// Figure out the start offset of the shortcut word
					int startOffset = intelliPrompt.SyntaxEditor.Document.GetWordTextRange(intelliPrompt.SyntaxEditor.Caret.Offset - 1).StartOffset;
					// The shortcut is the word ending just before the caret; it is replaced as a
					// whole by the activated snippet.
					int length = intelliPrompt.SyntaxEditor.Caret.Offset - startOffset;
					
					// Check to see if a matching template exists
					string shortcutText = intelliPrompt.SyntaxEditor.Document.GetSubstring(startOffset, length);
					CodeSnippet codeSnippet = codeSnippetFolders.FindCodeSnippetWithShortcut(shortcutText, true);
					if (codeSnippet != null)
					{
						// The member list is closed before insertion so its own commit does not
						// also act on the shortcut word.
						intelliPrompt.MemberList.Abort();
						Activate(codeSnippet, startOffset, length);
						return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Releases all resources used by this object.
		/// </summary>
		protected override void Dispose(bool disposing) {

			// If the call came from an explicit - not via the finalizer - Dispose() call...
			if (disposing) {
				
				// Release any nested disposable objects
				if (insertSnippetPopup != null) {
					insertSnippetPopup.Hiding -= new EventHandler(insertSnippetPopup_Hiding);
					insertSnippetPopup.Dispose();
					insertSnippetPopup = null;
				}
				imageListInitialized = false;
				imageList = null;

			}

			// Let the base class do its cleanup
			base.Dispose(disposing);
		}

		/// <summary>
		/// Gets the text associated with a declaration.
		/// </summary>
		/// <param name="declarationID">The ID of the declaration to get the text of..</param>
		/// <returns>The text associated with the specified declaration, or <see langword="null "/> if there is no matching declaration.</returns>
		public string GetTextForDeclaration(string declarationID) {
			TextRange textRange = GetTextRangeForDeclaration(declarationID);
			if (!textRange.IsDeleted) {
				return intelliPrompt.SyntaxEditor.Document.GetSubstring(textRange);
			}
			return null;
		}
		
		/// <summary>
		/// Gets the <see cref="TextRange" /> associated with a declaration.
		/// </summary>
		/// <param name="declarationID">The ID of the declaration to get the text range of..</param>
		/// <returns>The <see cref="TextRange" /> associated with the specified declaration, or <see cref="TextRange.Deleted" /> if there is no
		/// matching declaration.</returns>
		public TextRange GetTextRangeForDeclaration(string declarationID) {
			CodeSnippetIndicator indicator = GetPrimaryIndicator(declarationID);
			if (indicator != null) return indicator.TextRange;
			return TextRange.Deleted;
		}

		/// <summary>
		/// Goes to the next text input field.
		/// </summary>
		/// <returns><c>true</c> if the next text input field was found; otherwise <c>false</c>.</returns>
		public bool GotoNextField() {
			if ((activeCodeSnippet == null) || (activeIndicator == null)) return false;
			
			int caretOffset = intelliPrompt.SyntaxEditor.Caret.Offset;
			string currentDeclID = (activeIndicator != null ? activeIndicator.DeclarationID : null);
			
			lock (intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) {
			    SpanIndicatorLayer indicatorLayer = intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Code snippets"];
			    if (indicatorLayer != null) {
				    var firstIndicator = intelliPrompt.SyntaxEditor.Document.FindNextSpanIndicator(indicatorLayer, caretOffset, CodeSnippetIndicator.DefaultName) as CodeSnippetIndicator;
				    CodeSnippetIndicator currIndicator = firstIndicator;
				    bool first = true;
				    while (currIndicator != null) {
					    // Searching wraps around the layer; returning to the first indicator found
					    // means no other primary editable field exists.
					    if ((!first) && (currIndicator == firstIndicator)) break;
					    first = false;
					    if ((!currIndicator.IsDependent) && (currIndicator.IsEditable)) {
						    // Fields of the current declaration are skipped so Tab always moves to
						    // a different declaration.
						    if (currIndicator.DeclarationID != currentDeclID) {

							    // Update any dependents of the current indicator
							    UpdateDependentIndicatorText();

							    // Select the entire range
							    intelliPrompt.SyntaxEditor.SelectedView.Selection.SelectRange(currIndicator.TextRange, SelectionModes.ContinuousStream);
									
							    // Ensure the selection is visible
							    intelliPrompt.SyntaxEditor.SelectedView.EnsureVisible(currIndicator.TextRange.StartOffset, true);

							    // Set the active declaration
							    SetActiveDeclaration(currIndicator.DeclarationID);
							    return true;

						    }
					    }
					    currIndicator = intelliPrompt.SyntaxEditor.Document.FindNextSpanIndicator(indicatorLayer, currIndicator.TextRange.EndOffset, CodeSnippetIndicator.DefaultName) as CodeSnippetIndicator;
				    }
			    }
            }
			return false;
		}
		
		/// <summary>
		/// Goes to the previous text input field.
		/// </summary>
		/// <returns><c>true</c> if the previous text input field was found; otherwise <c>false</c>.</returns>
		public bool GotoPreviousField() {
			if ((activeCodeSnippet == null) || (activeIndicator == null)) return false;

			int caretOffset = intelliPrompt.SyntaxEditor.Caret.Offset;
			string currentDeclID = (activeIndicator != null ? activeIndicator.DeclarationID : null);
			
			lock (intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers.SyncRoot) { 
			    SpanIndicatorLayer indicatorLayer = intelliPrompt.SyntaxEditor.Document.SpanIndicatorLayers["Code snippets"];
			    if (indicatorLayer != null) {
				    var firstIndicator = intelliPrompt.SyntaxEditor.Document.FindPreviousSpanIndicator(indicatorLayer, caretOffset, CodeSnippetIndicator.DefaultName) as CodeSnippetIndicator;
				    CodeSnippetIndicator currIndicator = firstIndicator;
				    bool first = true;
				    while (currIndicator != null) {
					    if ((!first) && (currIndicator == firstIndicator)) break;
					    first = false;
					    if ((!currIndicator.IsDependent) && (currIndicator.IsEditable)) {
						    if (currIndicator.DeclarationID != currentDeclID) {

							    // Update any dependents of the current indicator
							    UpdateDependentIndicatorText();

							    // Set the active declaration
							    SetActiveDeclaration(currIndicator.DeclarationID);

							    // Select the entire range
							    intelliPrompt.SyntaxEditor.SelectedView.Selection.SelectRange(currIndicator.TextRange, SelectionModes.ContinuousStream);
									
							    // Ensure the selection is visible
							    intelliPrompt.SyntaxEditor.SelectedView.EnsureVisible(currIndicator.TextRange.StartOffset, true);

							    return true;

						    }
					    }
					    currIndicator = intelliPrompt.SyntaxEditor.Document.FindPreviousSpanIndicator(indicatorLayer, currIndicator.TextRange.StartOffset, CodeSnippetIndicator.DefaultName) as CodeSnippetIndicator;
				    }

			    }
            }
			return false;
		}

		/// <summary>
		/// Gets or sets an <see cref="ImageList" /> containing icons to use with <see cref="CodeSnippet" /> and <see cref="CodeSnippetFolder" /> objects.
		/// The default value is <see langword="null" />.
		/// </summary>
		/// <value>An <see cref="ImageList" /> containing icons.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ImageList ImageList {
			get {
				// Make sure the image list is initialized
				if (!imageListInitialized) {
					// The default image list is loaded lazily on first read; setting the property,
					// even to null, stops that default from being used.
					imageList = SyntaxEditor.CodeSnippetImageList;
					imageListInitialized = true;
				}
				return imageList;
			}
			set {
				if (imageList == value) return;

				// Set the property
				imageListInitialized = true;
				imageList = value;
			}
		}
		
		/// <summary>
		/// Resets the <see cref="ImageList" /> property to its default value.
		/// </summary>
		public void ResetImageList() {
			imageListInitialized = false;
			imageList = null;
		}
		
		/// <summary>
		/// Gets or sets the character used to separate the levels in the Insert Snippet popup.
		/// </summary>
		/// <value>The character used to separate the levels in the Insert Snippet popup.</value>
		[Category("Appearance"), Description("The character used to separate the levels in the Insert Snippet popup."), DefaultValue('>')]
		public char InsertSnippetPopupSeparator {
			get { return insertSnippetPopupSeparator; }
			set { insertSnippetPopupSeparator = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the insert snippet feature is actively being used.
		/// </summary>
		/// <value><c>true</c> if the insert snippet feature is active; otherwise <c>false</c>.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsActive {
			get { return (activeCodeSnippet != null); }
		}

		/// <summary>
		/// Sets the text for a declaration.  If any other declarations of the same ID exist in the inserted snippet, then their text will also be updated.
		/// </summary>
		/// <param name="declarationID">The ID of the declaration to set the text of.</param>
		/// <param name="text">The text to set.</param>
		/// <param name="updateDependentFields">Whether to update any other fields in the inserted snippet that have the specified declaration ID.</param>
		public void SetTextForDeclaration(string declarationID, string text, bool updateDependentFields) {
			CodeSnippetIndicator indicator = GetPrimaryIndicator(declarationID);
			if (indicator != null) {
				try {

					intelliPrompt.SyntaxEditor.Document.UndoRedo.StartGroup(DocumentModificationType.UpdateCodeSnippetTemplateFields);
					indicator.ForceExpandOnBoundaries = true;
					intelliPrompt.SyntaxEditor.Document.ReplaceText(DocumentModificationType.UpdateCodeSnippetTemplateFields, indicator.TextRange.StartOffset, indicator.TextRange.AbsoluteLength, text, DocumentModificationOptions.RetainSelection);
					indicator.ForceExpandOnBoundaries = false;

					if (updateDependentFields) {
						// When a dependent sync is already running, the copies are not updated;
						// the finally still closes the undo group.
						if (isUpdatingDependentIndicators) return;
						isUpdatingDependentIndicators = true;

						// Update declaration text
						UpdateDependentIndicatorTextCore(indicator, text);
			
						isUpdatingDependentIndicators = false;
					}
				}
				finally {
					intelliPrompt.SyntaxEditor.Document.UndoRedo.EndGroup();
				}
			}
		}
		
		/// <summary>
		/// Shows the insert snippet popup.
		/// </summary>
		/// <param name="offset">The document offset to show the popup at.</param>
		/// <param name="labelText">The text label to show at the top of the menu.</param>
		/// <param name="folders">A collection of <see cref="CodeSnippetFolder" /> objects.</param>
		/// <param name="type">The <see cref="CodeSnippetTypes" /> of snippets which can be displayed in the popup.</param>
		/// <returns>
		/// <c>true</c> if the popup is shown; otherwise <c>false</c>.
		/// </returns>
		public bool ShowInsertSnippetPopup(int offset, string labelText, CodeSnippetFolderCollection folders, CodeSnippetTypes type) {
			CodeSnippetFolder rootFolder = new CodeSnippetFolder("Root");
			// The given folders are wrapped in a synthetic root so the folder overload can show
			// them as top-level entries.
			rootFolder.ChildFolders.AddRange(folders.ToArray());
			return ShowInsertSnippetPopup(offset, labelText, rootFolder, type);
		}
		
		/// <summary>
		/// Shows the insert snippet popup.
		/// </summary>
		/// <param name="offset">The document offset to show the popup at.</param>
		/// <param name="labelText">The text label to show at the top of the menu.</param>
		/// <param name="folder">The <see cref="CodeSnippetFolder" /> to show contents of in the popup.</param>
		/// <param name="type">The <see cref="CodeSnippetTypes" /> of snippets which can be displayed in the popup.</param>
		/// <returns>
		/// <c>true</c> if the popup is shown; otherwise <c>false</c>.
		/// </returns>
		public bool ShowInsertSnippetPopup(int offset, string labelText, CodeSnippetFolder folder, CodeSnippetTypes type) {
			
			// Make sure the popup is not already visible
			if ((insertSnippetPopup != null) || ((folder.ChildFolders.Count == 0) && (folder.CodeSnippets.Count == 0))) return false;
			
			// Make sure at least one code snippet in the specified folder will show up in a menu
			if (!folder.HasCodeSnippetsOfType(type, true)) {
				return false;
			}

			// Create a new insert snippet popup
			insertSnippetPopup = new CodeSnippetPopup(intelliPrompt, labelText, folder, type);
			insertSnippetPopup.Hiding += new EventHandler(insertSnippetPopup_Hiding);
			
			// Force the offset to be in within the document's range
			offset = Math.Max(0, Math.Min(intelliPrompt.SyntaxEditor.Document.Length, offset));
	
			// Get the character bounds at the document offset
			Rectangle charBounds = intelliPrompt.SyntaxEditor.SelectedView.GetCharacterBounds(offset);

			// Position the popup at the character location
			insertSnippetPopup.Location = intelliPrompt.SyntaxEditor.PointToScreen(charBounds.Location);
			
			// Show the popup
			insertSnippetPopup.ShowPopup(intelliPrompt.SyntaxEditor, true);

			return true;
		}
	}
}
