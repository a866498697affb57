using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.SyntaxEditor.Commands;
using QuaneniaSoftware.Win32;
using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.WinUICore.Commands;
using Command = QuaneniaSoftware.WinUICore.Commands.Command;
using ICommandTarget = QuaneniaSoftware.WinUICore.Commands.ICommandTarget;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents the main syntax editor control.
	/// </summary>
	public partial class SyntaxEditor:
		UIControl,
		ICommandTarget,
		IWeakEventListener
	{
		/// <summary>
		/// Called when the <see cref="DocumentModifiedChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnDocumentModifiedChanged(EventArgs e) {
			DocumentModifiedChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentOutliningNodeExpandedChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="OutliningNodeEventArgs"/>.</param>
		protected virtual void OnDocumentOutliningNodeExpandedChanged(OutliningNodeEventArgs e) {
			DocumentOutliningNodeExpandedChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentPreTextChanging"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		protected virtual void OnDocumentPreTextChanging(DocumentModificationEventArgs e) {
			DocumentPreTextChanging?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentSemanticParseDataChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnDocumentSemanticParseDataChanged(EventArgs e) {
			DocumentSemanticParseDataChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentSyntaxLanguageLoaded"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="SyntaxLanguageEventArgs"/> that contains the event data.</param>
		protected virtual void OnDocumentSyntaxLanguageLoaded(SyntaxLanguageEventArgs e) {
			DocumentSyntaxLanguageLoaded?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentSyntaxLanguageLoading"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="SyntaxLanguageEventArgs"/> that contains the event data.</param>
		protected virtual void OnDocumentSyntaxLanguageLoading(SyntaxLanguageEventArgs e) {
			DocumentSyntaxLanguageLoading?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentTextChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		protected virtual void OnDocumentTextChanged(DocumentModificationEventArgs e) {
			DocumentTextChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentTextChanging"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		protected virtual void OnDocumentTextChanging(DocumentModificationEventArgs e) {
			DocumentTextChanging?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="DocumentUndoRedoStateChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="UndoRedoStateChangedEventArgs"/> that contains the event data.</param>
		protected virtual void OnDocumentUndoRedoStateChanged(UndoRedoStateChangedEventArgs e) {
			DocumentUndoRedoStateChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the component is double-clicked.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnDoubleClick(EventArgs e) {
			// Check if last mouse-up was actually the left button.
			if (LastMouseUpButton == MouseButtons.Left) {
				// Get the component-relative location
				Point p = PointToClient(MousePosition);

				// Reset splitter
				if ((HasHorizontalSplit) && (HasVerticalSplit)) {
					// The intersection of both splitters is checked first, so that a double-click
					// there resets both splits. Otherwise the single-splitter checks below would
					// reset only the horizontal one.
					if (HorizontalSplitterBounds.Contains(p))
						if (VerticalSplitterBounds.Contains(p)) {
							HorizontalSplitPosition = 0;
							VerticalSplitPosition = 0;
							return;
						}
				}

				if (HasHorizontalSplit) {
					if (HorizontalSplitterBounds.Contains(p)) {
						HorizontalSplitPosition = 0;
						return;
					}
				}

				if (HasVerticalSplit) {
					if (VerticalSplitterBounds.Contains(p)) {
						VerticalSplitPosition = 0;
						return;
					}
				}
			}

			// The base double-click runs only when no splitter was reset.
			base.OnDoubleClick(e);
		}


		/// <summary>
		/// Called when a drag-and-drop operation is completed.
		/// </summary>
		/// <param name="e">A <see cref="DragEventArgs"/> that contains the event data.</param>
		protected override void OnDragDrop(DragEventArgs e) {
			if (dropView != null) {
				// Not allowed to drop back into drag selection
				if ((dropView != dragView) || (!dragEditPositionRange.Contains(dropEditPosition))) {
					bool dragDropMove = false;
					DragDropAction dragDropAction = null;
					if (e.Data.GetDataPresent(typeof (DragDropAction).FullName)) {
						dragDropAction = DragDropAction.Deserialize(e.Data);
						// A matching document Guid means the drag came from this same document, so
						// it is handled as an internal move or copy of the dragged range.
						if ((dragDropAction != null) && (dragDropAction.Guid == document.Guid))
							dragDropMove = true;
					}

					bool isBlock = false;
					if (e.Data.GetDataPresent(typeof(ClipboardDataObject).FullName)) {
						ClipboardDataObject obj = ClipboardDataObject.Deserialize(e.Data);
						if (obj != null)
							isBlock = obj.IsBlock;
					}

					bool moveHandled = false;
					if ((e.Effect == DragDropEffects.Move) || (e.Effect == DragDropEffects.Copy)) {
						if (dragDropMove && (dragView != null)) {
							dropView.DoDragDropMove(dragView, dragDropAction.TextRange, dropEditPosition, e.Effect == DragDropEffects.Move, isBlock, dragDropTextReselectEnabled);
							// After the move has been done here, the effect is reported as Copy.
							// This stops a source that honors Move from deleting the original text
							// a second time.
							e.Effect = DragDropEffects.Copy;
							moveHandled = true;
						}
					}

					if ((!moveHandled) && (e.Effect != DragDropEffects.None)) {
						string text = null;
						if (e.Data.GetDataPresent(DataFormats.UnicodeText))
							text = e.Data.GetData(DataFormats.UnicodeText) as string;
						else if (e.Data.GetDataPresent(DataFormats.Text))
							text = e.Data.GetData(DataFormats.Text) as string;

						// Handlers of PasteDragDrop may change the text or the drop selection
						// range. Setting Text to null cancels the insertion.
						PasteDragDropEventArgs eArgs = new PasteDragDropEventArgs(PasteDragDropSource.DragDrop, e, text);
						eArgs.DropSelectionRange = new EditPositionRange(dropEditPosition);
						OnPasteDragDrop(eArgs);
						if (eArgs.Text != null) {
							// An empty drop selection range inserts at the drop position.
							// Otherwise the range given by the handler is replaced.
							if (eArgs.DropSelectionRange.IsEmpty)
								dropView.Selection.StartEditPosition = dropEditPosition;
							else
								dropView.Selection.EditPositionRange = eArgs.DropSelectionRange;
							dropView.ReplaceSelectedText(DocumentModificationType.DragAndDrop, eArgs.Text, DocumentModificationOptions.DoNotRejectOnReadOnly | (dragDropTextReselectEnabled ? DocumentModificationOptions.SuppressDynamicHighlighting : DocumentModificationOptions.None));
						}
					}
				}
				else {
					e.Effect = DragDropEffects.None;
				}
			}

			// Process focus back to control
			if (Focused)
				caret.Resume();
			else
				caret.Suspend(false);

			// Drop state is reset on every drop, including rejected ones, so the next drag starts
			// clean.
			if (dropView != null)
				dropView.IsDropSite = false;
			dropAllowed = false;
			dropEditPosition = EditPosition.Empty;
			dropView = null;
		}


		/// <summary>
		/// Called when a drag-and-drop operation enters the bounds of the control.
		/// </summary>
		/// <param name="e">A <see cref="DragEventArgs"/> that contains the event data.</param>
		protected override void OnDragEnter(DragEventArgs e) {
			// Check to make sure the control isn't read-only
			dropAllowed = !document.ReadOnly;

			// Check for data that I know
			string text = null;
			if (e.Data.GetDataPresent(DataFormats.UnicodeText))
				text = e.Data.GetData(DataFormats.UnicodeText) as string;
			else if (e.Data.GetDataPresent(DataFormats.Text))
				text = e.Data.GetData(DataFormats.Text) as string;
			PasteDragDropEventArgs pddEArgs = new PasteDragDropEventArgs(PasteDragDropSource.DragEnter, e, text);
			OnPasteDragDrop(pddEArgs);
			// A drop is allowed only when the document is writable and no PasteDragDrop handler
			// cleared the text at DragEnter.
			dropAllowed &= pddEArgs.Text != null;

			dropEditPosition = EditPosition.Empty;
			dropView = null;
			// The caret is shown during the drag even if the control does not have focus. It is
			// restored or hidden on DragLeave and DragDrop.
			caret.Suspend(true);
		}


		/// <summary>
		/// Called when a drag-and-drop operation leaves the bounds of the control.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnDragLeave(EventArgs e) {
			if (dropView != null) {
				// On leaving the control, the caret moves from the prospective drop point back to
				// the selection end.
				dropView.SetCaretPosition(dropView.Selection.EndEditPosition);
			}

			if (Focused)
				caret.Resume();
			else
				caret.Suspend(false);

			if (dropView != null)
				dropView.IsDropSite = false;
			dropAllowed = false;
			dropEditPosition = EditPosition.Empty;
			dropView = null;
		}


		/// <summary>
		/// Called when the <see cref="SyntaxEditor"/> is being dragged over.
		/// </summary>
		/// <param name="e">A <see cref="DragEventArgs"/> that contains the event data.</param>
		protected override void OnDragOver(DragEventArgs e) {
			if (dropAllowed) {
				Point p = this.PointToClient(new Point(e.X, e.Y));

				// Unregister old drop view
				EditorView oldDropView = dropView;
				if (dropView != null)
					dropView.IsDropSite = false;

				// Get reference to drop view
				dropView = (EditorView) ((IUIElement) this).HitTest(new PointHitTestParameters(p)).Element;

				if (dropView != null) {
					dropView.IsDropSite = true;
					dropView.Focus();
					// While dragging, the caret is kept showing the prospective drop position
					// inside the drop view.
					if (!caret.Visible)
						caret.Suspend(true);

					// Process possible scroll
					dropView.ProcessPossibleDragScroll(p);

					// Set the caret position (during movements)
					dropEditPosition = dropView.LocationToPosition(new Point(p.X, p.Y), LocationToPositionAlgorithm.BestFit);
					dropView.SetCaretPosition(dropEditPosition);

					// Bit 8 of KeyState is the Ctrl key. The drop becomes a move only when the
					// source allows Move and Ctrl is not held. Otherwise it becomes a copy.
					if (((e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move) && ((e.KeyState & 8) != 8))
						e.Effect = DragDropEffects.Move;
					else
						e.Effect = DragDropEffects.Copy;
					return;
				}
				else {
					if (oldDropView != null)
						oldDropView.SetCaretPosition(oldDropView.Selection.EndEditPosition);
				}
			}

			if (caret.Visible)
				caret.Suspend(false);
			dropEditPosition = EditPosition.Empty;
			e.Effect = DragDropEffects.None;
		}


		/// <summary>
		/// Called when the control font is changed.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected sealed override void OnFontChanged(EventArgs e) {
			base.OnFontChanged(e);

			// Determine if font is variable width
			Graphics g = CreateGraphics();
			StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
			// The font counts as variable width when "W" and "i" measure differently with
			// typographic formatting. For example, a monospaced font gives equal widths and yields
			// false.
			variableWidthFont = (g.MeasureString("W", Font, 1024, sf).Width != g.MeasureString("i", Font, 1024, sf).Width);
			sf.Dispose();
			g.Dispose();

			// Invalidate information needed for proper font rendering
			InvalidateFonts();
		}


		/// <summary>
		/// Called when the component receives focus.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnGotFocus(EventArgs e) {
			base.OnGotFocus(e);
			// The system caret must exist before the view reacts to gaining focus.
			CreateSystemCaret();
			SelectedView.OnGotFocus();

			// Resume the edit caret
			if (caret != null)
				caret.Resume();
		}


		/// <summary>
		/// Called when the <see cref="SyntaxEditor.IncrementalSearch"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="IncrementalSearchEventArgs"/> that contains the event data.</param>
		protected internal virtual void OnIncrementalSearch(IncrementalSearchEventArgs e) {
			IncrementalSearch?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptMemberListClosed"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="CancelEventArgs"/> that contains the event data.</param>
		protected virtual void OnIntelliPromptMemberListClosed(CancelEventArgs e) {
			IntelliPromptMemberListClosed?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptMemberListClosing"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="CancelEventArgs"/> that contains the event data.</param>
		protected virtual void OnIntelliPromptMemberListClosing(CancelEventArgs e) {
			IntelliPromptMemberListClosing?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptMemberListItemDescriptionRequested"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnIntelliPromptMemberListItemDescriptionRequested(EventArgs e) {
			IntelliPromptMemberListItemDescriptionRequested?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptMemberListSelectedItemChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected internal virtual void OnIntelliPromptMemberListSelectedItemChanged(EventArgs e) {
			IntelliPromptMemberListSelectedItemChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptParameterInfoParameterIndexChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnIntelliPromptParameterInfoParameterIndexChanged(EventArgs e) {
			IntelliPromptParameterInfoParameterIndexChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptParameterInfoSelectedIndexChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnIntelliPromptParameterInfoSelectedIndexChanged(EventArgs e) {
			IntelliPromptParameterInfoSelectedIndexChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptSmartTagClicked"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected internal virtual void OnIntelliPromptSmartTagClicked(EventArgs e) {
			IntelliPromptSmartTagClicked?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptTipImageRequested"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="IntelliPromptTipImageRequestedEventArgs"/> that contains the event data.</param>
		protected virtual void OnIntelliPromptTipImageRequested(IntelliPromptTipImageRequestedEventArgs e) {
			IntelliPromptTipImageRequested?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="IntelliPromptTipLinkClick"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="IntelliPromptTipLinkClickEventArgs"/> that contains the event data.</param>
		protected virtual void OnIntelliPromptTipLinkClick(IntelliPromptTipLinkClickEventArgs e) {
			IntelliPromptTipLinkClick?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the component receives key down.
		/// </summary>
		/// <param name="e">A <see cref="KeyEventArgs"/> that contains the event data.</param>
		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			if (e.Handled)
				return;

			// Masking with 0xFFFF keeps only the key code and drops the modifier bits of Keys. Map
			// type 2 asks for the unshifted character of that virtual key. Keys that give no
			// printable character, or that are pressed with Alt or Control, are typed here as key
			// data with a '\0' character. Plain printable keys are left for OnKeyPress, so the
			// same key is not typed twice.
			char keyChar = (char) NativeMethods.MapVirtualKey((uint) ((int) e.KeyData & 0xFFFF), 2);
			if (char.IsControl(keyChar) || keyChar == 0 || e.Alt || e.Control) {
				e.Handled = PerformKeyTyping(SelectedView, e.KeyData, '\0', OverwriteMode);
			}
		}


		/// <summary>
		/// Called when the component receives key press.
		/// </summary>
		/// <param name="e">A <see cref="KeyPressEventArgs"/> that contains the event data.</param>
		protected override void OnKeyPress(KeyPressEventArgs e) {
			base.OnKeyPress(e);
			// Character 0x200D is always swallowed and marked handled, even if a handler already
			// handled it, so it never reaches the document.
			if (e.KeyChar == 0x200D) {
				e.Handled = true;
				return;
			}

			if (e.Handled)
				return;
			// Only non-control, non-zero characters are typed here. Control keys were already
			// routed through OnKeyDown.
			if (!char.IsControl(e.KeyChar) && (e.KeyChar != 0)) {
				switch (e.KeyChar) {
					case '\b':
					case '\t':
					case '\n':
						break;

					case ' ':
						// Ctrl+Space is not typed as a space, which leaves that key combination
						// free for the key-data path in OnKeyDown.
						if ((ModifierKeys & Keys.Control) != Keys.Control)
							e.Handled = PerformKeyTyping(SelectedView, 0, e.KeyChar, OverwriteMode);
						break;

					default:
						e.Handled = PerformKeyTyping(SelectedView, 0, e.KeyChar, OverwriteMode);
						break;
				}
			}
		}


		/// <summary>
		/// Called when the <see cref="KeyTyped"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="KeyTypedEventArgs"/> that contains the event data.</param>
		protected virtual void OnKeyTyped(KeyTypedEventArgs e) {
			KeyTyped?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="KeyTyping"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="KeyTypingEventArgs"/> that contains the event data.</param>
		protected virtual void OnKeyTyping(KeyTypingEventArgs e) {
			KeyTyping?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the component loses focus.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnLostFocus(EventArgs e) {
			// The edit caret is suspended and the system caret destroyed before the base
			// notification, so that no caret is left drawn after focus moves away.
			if (caret != null)
				caret.Suspend(false);
			DestroySystemCaret();
			base.OnLostFocus(e);
			SelectedView?.OnLostFocus();
			for (int index = this.editModeHandlers.Count - 1; index >= 0; index--) {
				if (index < this.editModeHandlers.Count) {
					((ISyntaxEditorEditModeHandler) this.editModeHandlers[index]).OnLostFocus(e);
				}
			}
			Invalidate();
		}


		/// <summary>
		/// Called when the <see cref="MacroRecordingStateChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected internal virtual void OnMacroRecordingStateChanged(EventArgs e) {
			MacroRecordingStateChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the component pointer is over the component and a mouse button is pressed.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseDown(MouseEventArgs e) {
			bool consumed = false;
			for (int index = this.editModeHandlers.Count - 1; index >= 0; index--) {
				if (index < this.editModeHandlers.Count) {
					consumed |= ((ISyntaxEditorEditModeHandler) this.editModeHandlers[index]).OnMouseDown(e);
				}
			}

			if (!consumed) {
				bool splitterHit = false;
				if ((HasHorizontalSplit) && (HasVerticalSplit)) {
					if (HorizontalSplitterBounds.Contains(e.X, e.Y)) {
						if (VerticalSplitterBounds.Contains(e.X, e.Y)) {
							// A press on the splitter intersection starts a resize in both
							// directions. The single-direction checks below are skipped once a
							// splitter is hit.
							SplitterResizeInitialize(true, true, e.X, e.Y);
							splitterHit = true;
						}
					}
				}

				if ((!splitterHit) && (HasHorizontalSplit)) {
					if (HorizontalSplitterBounds.Contains(e.X, e.Y)) {
						SplitterResizeInitialize(true, false, e.X, e.Y);
						splitterHit = true;
					}
				}

				if ((!splitterHit) && (HasVerticalSplit)) {
					if (VerticalSplitterBounds.Contains(e.X, e.Y)) {
						SplitterResizeInitialize(false, true, e.X, e.Y);
					}
				}
			}

			base.OnMouseDown(e);
			// Any mouse press takes focus, even one that handlers consumed.
			Focus();
		}


		/// <summary>
		/// Called when the pointer is moved.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseMove(MouseEventArgs e) {
			if (splitterResizing) {
				// Splitter resizing works in screen coordinates.
				Point p = PointToScreen(new Point(e.X, e.Y));
				SplitterResizeMouseMove(p.X, p.Y);
			}

			base.OnMouseMove(e);
		}


		/// <summary>
		/// Called when the component pointer is over the component and a mouse button is released.
		/// </summary>
		/// <param name="e">A <see cref="MouseEventArgs"/> that contains the event data.</param>
		protected override void OnMouseUp(MouseEventArgs e) {
			// Any mouse-up ends a splitter resize that may be in progress.
			SplitterResizeTerminate(false);
			base.OnMouseUp(e);
		}


		/// <summary>
		/// Called when the mouse wheel is rotated.
		/// </summary>
		/// <param name="e">The mouse event args.</param>
		protected override void OnMouseWheel(MouseEventArgs e) {
			// This always has to be done, because OnMouseWheel occured, not because panning is being done
			int wheelScrollDelta = SystemInformation.MouseWheelScrollDelta;
			// Any wheel rotation ends panning, whether or not panning was in progress.
			StopPanning();

			// Send event to handlers
			bool consumed = false;
			// The loop walks backwards and checks against Count each time, because a handler may
			// remove itself or others during the callback. Every handler is called even after one
			// has consumed the event, since the results are OR-ed together.
			for (int index = this.editModeHandlers.Count - 1; index >= 0; index--) {
				if (index < this.editModeHandlers.Count) {
					consumed |= ((ISyntaxEditorEditModeHandler) this.editModeHandlers[index]).OnMouseWheel(e);
				}
			}

			if (e.Delta != 0) {
				// This converts the wheel delta to lines. For example, a delta of 120 with 3
				// scroll lines and a wheel delta of 120 gives 3 lines. A delta of 40 gives 1 line,
				// and a delta of 20 would give 0, which is then raised to 1. The scroll is
				// therefore never zero while the wheel moved, in either direction.
				int scrollDelta = (e.Delta * SystemInformation.MouseWheelScrollLines) / wheelScrollDelta;
				if (e.Delta > 0)
					scrollDelta = Math.Max(1, scrollDelta);
				else
					scrollDelta = Math.Min(-1, scrollDelta);

				if (!consumed) {
					EditorView view = SelectedView;
					// A positive delta (wheel rotated away from the user) lowers the first visible
					// line. The result is clamped to the range 0 to VerticalScrollBarMaximum.
					view.FirstVisibleDisplayLineIndex = Math.Max(0, Math.Min(view.VerticalScrollBarMaximum, view.FirstVisibleDisplayLineIndex - scrollDelta));
				}
			}

			base.OnMouseWheel(e);
		}


		/// <summary>
		/// Called when the overwrite mode is changed.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnOverwriteModeChanged(EventArgs e) {
			OverwriteModeChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the parent is changed.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnParentChanged(EventArgs e) {
			// The Deactivate handler of the old parent form is detached before the parent changes,
			// so the form no longer keeps calling into this control. Errors while detaching are
			// ignored.
			if (attachedToParentFormDeactivate) {
				attachedToParentFormDeactivate = false;
				try {
					if (parentForm != null)
						parentForm.Deactivate -= parentForm_Deactivate;
				}
				catch {}

				parentForm = null;
			}

			base.OnParentChanged(e);
		}


		/// <summary>
		/// Called when data is pasted into the document.
		/// </summary>
		/// <param name="e">A <see cref="PasteDragDropEventArgs"/> that contains the event data.</param>
		protected internal virtual void OnPasteDragDrop(PasteDragDropEventArgs e) {
			PasteDragDrop?.Invoke(this, e);
		}


		/// <summary>
		/// Called when a print-based operation is being performed.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		protected override void OnPrint(PaintEventArgs e) {
			Render(e);
		}


		/// <summary>
		/// Called when the component is redrawn.
		/// </summary>
		/// <param name="e">A <see cref="PaintEventArgs"/> that contains the event data.</param>
		protected override void OnRender(PaintEventArgs e) {
			if (HasHorizontalSplit) {
				Rectangle r = Rectangle.Intersect(HorizontalSplitterBounds, e.ClipRectangle);
				// A splitter is drawn only when it intersects the clip rectangle.
				if ((r.Width != 0) && (r.Height != 0))
					RendererResolved.DrawSplitter(e, HorizontalSplitterBounds, this, Orientation.Horizontal);
			}

			if (HasVerticalSplit) {
				Rectangle r = Rectangle.Intersect(VerticalSplitterBounds, e.ClipRectangle);
				if ((r.Width != 0) && (r.Height != 0))
					RendererResolved.DrawSplitter(e, VerticalSplitterBounds, this, Orientation.Vertical);
			}
		}


		/// <summary>
		/// Called when the control is resized.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected override void OnResize(EventArgs e) {
			// When EnsureProperHeight returns false, the rest of the resize handling, including
			// the base call, is skipped.
			if (!EnsureProperHeight())
				return;

			base.OnResize(e);
			// Wrapped line breaks depend on the width, so display lines are rebuilt before
			// arranging and painting.
			if ((wordWrap != WordWrapType.None)) {
				ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateDisplayLines);
				ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateArrange | UserInterfaceCommands.InvalidatePaint);
			}

			// Open popups are repositioned to follow the new size.
			intelliPrompt?.ArrangePopups();
		}


		/// <summary>
		/// Called when the <see cref="SelectedViewChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		protected virtual void OnSelectedViewChanged(EventArgs e) {
			SelectedViewChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="SelectionChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="SelectionEventArgs"/> that contains the event data.</param>
		protected virtual void OnSelectionChanged(SelectionEventArgs e) {
			SelectionChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="SmartIndent"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="SmartIndentEventArgs"/> that contains the event data.</param>
		protected virtual void OnSmartIndent(SmartIndentEventArgs e) {
			SmartIndent?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="TokenMouseEnter"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewMouseEventArgs"/> that contains the event data.</param>
		protected internal virtual void OnTokenMouseEnter(EditorViewMouseEventArgs e) {
			TokenMouseEnter?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="TokenMouseLeave"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewMouseEventArgs"/> that contains the event data.</param>
		protected internal virtual void OnTokenMouseLeave(EditorViewMouseEventArgs e) {
			TokenMouseLeave?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="TriggerActivated"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="TriggerEventArgs"/> that contains the event data.</param>
		protected virtual void OnTriggerActivated(TriggerEventArgs e) {
			TriggerActivated?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="UserInterfaceUpdate"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnUserInterfaceUpdate(EventArgs e) {
			UserInterfaceUpdate?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="UserMarginPaint"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="UserMarginPaintEventArgs"/> that contains the event data.</param>
		protected internal virtual void OnUserMarginPaint(UserMarginPaintEventArgs e) {
			UserMarginPaint?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewBracketHighlightingUpdate"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewBracketHighlightingEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewBracketHighlightingUpdate(EditorViewBracketHighlightingEventArgs e) {
			ViewBracketHighlightingUpdate?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewButtonLinkClicked"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewButtonLinkEventArgs"/> that contains the event data.</param>
		protected internal virtual void OnViewButtonLinkClicked(EditorViewButtonLinkEventArgs e) {
			ViewButtonLinkClicked?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewHorizontalScroll"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewHorizontalScroll(EditorViewEventArgs e) {
			ViewHorizontalScroll?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewMouseDown"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewMouseEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewMouseDown(EditorViewMouseEventArgs e) {
			ViewMouseDown?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewMouseHover"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewMouseEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewMouseHover(EditorViewMouseEventArgs e) {
			ViewMouseHover?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewSplitAdded"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="SyntaxEditorSplitEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewSplitAdded(SyntaxEditorSplitEventArgs e) {
			ViewSplitAdded?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewSplitMoved"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="SyntaxEditorSplitEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewSplitMoved(SyntaxEditorSplitEventArgs e) {
			ViewSplitMoved?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewSplitRemoved"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="SyntaxEditorSplitEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewSplitRemoved(SyntaxEditorSplitEventArgs e) {
			ViewSplitRemoved?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="ViewVerticalScroll"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EditorViewEventArgs"/> that contains the event data.</param>
		protected virtual void OnViewVerticalScroll(EditorViewEventArgs e) {
			ViewVerticalScroll?.Invoke(this, e);
		}


		/// <summary>
		/// Called when the <see cref="Control.Visible"/> property changes.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected override void OnVisibleChanged(EventArgs e) {
			base.OnVisibleChanged(e);
			// Popups are hidden when the control becomes invisible, but not while it is being
			// disposed.
			if (!IsDisposed && (!Visible) && (intelliPrompt != null))
				intelliPrompt.HideAllPopups();
		}


		/// <summary>
		/// Called when the <see cref="WordWrapChanged"/> event occurs.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/>.</param>
		protected virtual void OnWordWrapChanged(EventArgs e) {
			WordWrapChanged?.Invoke(this, e);
		}


		/// <summary>
		/// Gets or sets overwrite mode of the caret.
		/// </summary>
		/// <value>A <see cref="System.Boolean"/> that indicates if overwrite mode is enabled.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool OverwriteMode {
			get { return caret.OverwriteMode; }
			set {
				// Setting the same value raises no OverwriteModeChanged event.
				if (caret.OverwriteMode == value)
					return;
				caret.OverwriteMode = value;
				OnOverwriteModeChanged(EventArgs.Empty);
			}
		}


		/// <summary>
		/// Raises an <see cref="Command"/> using the <see cref="ICommandTarget"/> interface implementation.
		/// </summary>
		/// <param name="command">A <see cref="Command"/> to raise.</param>
		/// <returns>
		/// <c>true</c> if the command was handled; otherwise, <c>false</c> to allow other targets.
		/// </returns>
		public virtual bool RaiseCommand(Command command) {
			// When a forward target is set, every command goes to that target and is never handled
			// here.
			if (forwardCommandsTo != null)
				return forwardCommandsTo.RaiseCommand(command);

			// Edit commands are always reported as handled once passed to the selected view. Other
			// commands return false so that other targets can take them.
			if (command is EditCommand) {
				SelectedView.RaiseEditCommand((EditCommand) command);
				return true;
			}

			return false;
		}
	}
}
