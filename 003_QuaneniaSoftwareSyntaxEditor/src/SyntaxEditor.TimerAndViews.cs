/*
 * Multiplexes one WinForms timer across seven handler slots, manages the split editor views and
 * the splitter drag, creates the system caret, applies auto-replace triggers on key presses,
 * starts drag-and-drop of a selection, tracks edit mode handlers and dispatches user-interface
 * invalidation commands. For the timer, StartUniversalTimer stamps a slot with an interval and
 * start time, and ProcessUniversalTimerTick fires the slots that are due and sets the shared Timer
 * to the soonest remaining wait, stopping it when no slot is pending. Split views occupy four
 * location fields: the left and upper-left views share one DisplayLineCollection, and the default
 * and upper views share the other. Most other members coordinate the selected view, the document
 * and the views collection.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.SyntaxEditor.Commands;
using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.Win32;
using Range = QuaneniaSoftware.Drawing.Range;

namespace QuaneniaSoftware.SyntaxEditor
{
    public partial class SyntaxEditor : UIControl, ICommandTarget, IWeakEventListener
    {
        // Universal timer
        private void CreateUniversalTimer()
        {
            // Builds the shared timer disabled, with seven slots: slot 0 is bound to the caret and
            // slot 5 to the user interface update, and the rest have no handler. The caret must
            // already be assigned, because the delegate is bound to that instance here.
            universalTimer = new UniversalTimer();
            universalTimer.Timer = new Timer();
            universalTimer.Timer.Enabled = false;
            universalTimer.Timer.Tick += new EventHandler(universalTimer_Tick);
            // Slot indexes passed to the register, start and stop methods must fall in 0 to 6, or
            // the array access throws.
            universalTimer.Handlers = new UniversalTimerHandlerData[7];

            // A slot with no handler can still be started; when it comes due its interval is
            // simply cleared.
            UniversalTimerHandlerData handlerData;

            // Index 0 - Caret
            handlerData = new UniversalTimerHandlerData();
            handlerData.Handler = new UniversalTimerHandler(caret.ProcessUniversalTimerTick);
            universalTimer.Handlers[0] = handlerData;

            // Index 1 - Available
            handlerData = new UniversalTimerHandlerData();
            universalTimer.Handlers[1] = handlerData;

            // Index 2 - Available
            handlerData = new UniversalTimerHandlerData();
            universalTimer.Handlers[2] = handlerData;

            // Index 3 - Available
            handlerData = new UniversalTimerHandlerData();
            universalTimer.Handlers[3] = handlerData;

            // Index 4 - Available
            handlerData = new UniversalTimerHandlerData();
            universalTimer.Handlers[4] = handlerData;

            // Index 5 - User interface update
            handlerData = new UniversalTimerHandlerData();
            handlerData.Handler = new UniversalTimerHandler(ProcessUniversalTimerUserInterfaceUpdateTick);
            universalTimer.Handlers[5] = handlerData;

            // Index 6 - Available
            handlerData = new UniversalTimerHandlerData();
            universalTimer.Handlers[6] = handlerData;
        }

        private void DisposeUniversalTimer()
        {
            // Handlers is cleared first so that IsUniversalTimerEnabled reports false and the
            // start and stop methods do nothing afterwards.
            universalTimer.Handlers = null;
            if (universalTimer.Timer != null)
            {
                // Removing a new delegate instance works because delegates compare equal by target
                // and method.
                universalTimer.Timer.Tick -= new EventHandler(universalTimer_Tick);
                universalTimer.Timer.Enabled = false;
                universalTimer.Timer.Dispose();
                universalTimer.Timer = null;
            }
        }

        internal bool IsUniversalTimerEnabled(int handlerIndex)
        {
            // A slot counts as running while its Interval is positive; both firing and stopping
            // set it back to 0.
            return ((universalTimer.Handlers != null) &&
                (universalTimer.Handlers[handlerIndex].Interval > 0));
        }

        /// <summary>
        /// Notifies the document's language first and then raises the control's own user interface
        /// update event.
        /// </summary>
        private void ProcessUniversalTimerUserInterfaceUpdateTick(SyntaxEditor syntaxEditor)
        {
            this.document.Language.RaiseOnSyntaxEditorUserInterfaceUpdate(this, EventArgs.Empty);
            this.OnUserInterfaceUpdate(EventArgs.Empty);
        }

        /// <summary>
        /// Fires each slot whose interval has elapsed since its start time, then sets the Timer
        /// interval to the shortest remaining wait among the slots still pending. For example, a
        /// 500 ms slot started 480 ms ago leaves 20 ms, which is raised to 50, and a 1000 ms slot
        /// started 100 ms ago leaves 900, so the Timer runs at 50 ms.
        /// </summary>
        private void ProcessUniversalTimerTick()
        {
            // Handlers may call StartUniversalTimer or StopUniversalTimer. While this count is
            // nonzero, those calls only update slot fields and do not re-enter this method.
            universalTimer.ProcessingCount++;
            try
            {
                // int.MaxValue marks that no slot is pending, which stops the Timer below.
                int minTimeLeft = int.MaxValue;

                // Iterate through universal timer handler data
                for (int index = 0; index < universalTimer.Handlers.Length; index++)
                {
                    UniversalTimerHandlerData handlerData = universalTimer.Handlers[index];
                    if (handlerData.Interval > 0)
                    {
                        // Elapsed time is measured with the wall clock from the moment the slot
                        // was started.
                        int elapsedMilliseconds = (int)DateTime.Now.Subtract(handlerData.StartTime).TotalMilliseconds;
                        if (elapsedMilliseconds >= handlerData.Interval)
                        {
                            // The interval is cleared before the handler runs, so each start fires
                            // once. A handler that wants to repeat must start its slot again.
                            handlerData.Interval = 0;
                            if (handlerData.Handler != null)
                                handlerData.Handler(this);
                        }

                        // Recalculate timer interval
                        if (handlerData.Interval > 0)
                        {
                            elapsedMilliseconds = (int)DateTime.Now.Subtract(handlerData.StartTime).TotalMilliseconds;
                            // The remaining wait is never below 50 ms, so a slot that is nearly
                            // due does not produce a very short Timer interval.
                            minTimeLeft = Math.Min(minTimeLeft, Math.Max(50, handlerData.Interval - elapsedMilliseconds));
                        }
                    }
                }

                // Update the interval
                if ((minTimeLeft > 0) && (minTimeLeft != int.MaxValue))
                    universalTimer.Timer.Interval = minTimeLeft;

                // Start or stop the timer
                try
                {
                    if ((minTimeLeft > 0) && (minTimeLeft != int.MaxValue))
                    {
                        if (!universalTimer.Timer.Enabled)
                            universalTimer.Timer.Start();
                    }
                    else
                    {
                        if (universalTimer.Timer.Enabled)
                            universalTimer.Timer.Stop();
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // Runs even if a handler throws, so later start and stop calls can trigger
                // processing again.
                universalTimer.ProcessingCount--;
            }
        }

        /// <summary>
        /// Does nothing once the timer is disposed or before it exists. A later registration
        /// replaces the earlier one for that slot.
        /// </summary>
        internal void RegisterUniversalTimerHandler(int handlerIndex, UniversalTimerHandler handler)
        {
            if ((this.universalTimer != null) &&
                (this.universalTimer.Handlers != null))
            this.universalTimer.Handlers[handlerIndex].Handler = handler;
        }

        /// <summary>
        /// Restarts the slot with the interval it was last started with.
        /// </summary>
        internal void StartUniversalTimer(int handlerIndex)
        {
            StartUniversalTimer(handlerIndex, universalTimer.Handlers[handlerIndex].LastInterval);
        }

        /// <summary>
        /// Stops the slot first, so a running slot restarts its countdown from now. Intervals are
        /// capped at short.MaxValue, so 40000 becomes 32767 ms, and an interval of 0 leaves the
        /// slot inactive.
        /// </summary>
        internal void StartUniversalTimer(int handlerIndex, int interval)
        {
            this.StopUniversalTimer(handlerIndex);
            if (this.universalTimer.Handlers == null)
                return;

            universalTimer.Handlers[handlerIndex].Interval = (short)Math.Min(short.MaxValue, interval);
            universalTimer.Handlers[handlerIndex].LastInterval = universalTimer.Handlers[handlerIndex].Interval;
            universalTimer.Handlers[handlerIndex].StartTime = DateTime.Now;

            // Process the timer
            if (universalTimer.ProcessingCount == 0)
                ProcessUniversalTimerTick();
        }

        /// <summary>
        /// Acts only on a running slot. After clearing it, the method recomputes so that the Timer
        /// can stop once nothing is pending.
        /// </summary>
        internal void StopUniversalTimer(int handlerIndex)
        {
            if (IsUniversalTimerEnabled(handlerIndex))
            {
                universalTimer.Handlers[handlerIndex].Interval = 0;

                // Process the timer
                if (universalTimer.ProcessingCount == 0)
                    ProcessUniversalTimerTick();
            }
        }

        // Context menu handlers

        private void defaultContextMenuCopyMenuItem_Click(object sender, EventArgs e)
        {
            // Copy, cut, delete, paste and select-all act on the selected view. Undo and redo act
            // on the document's UndoRedo rather than on any view.
            this.SelectedView.CopyToClipboard();
        }

        private void defaultContextMenuCutMenuItem_Click(object sender, EventArgs e)
        {
            this.SelectedView.CutToClipboard();
        }

        private void defaultContextMenuDeleteMenuItem_Click(object sender, EventArgs e)
        {
            this.SelectedView.Delete();
        }

        private void defaultContextMenuPasteMenuItem_Click(object sender, EventArgs e)
        {
            this.SelectedView.PasteFromClipboard();
        }

        private void defaultContextMenuRedoMenuItem_Click(object sender, EventArgs e)
        {
            this.document.UndoRedo.Redo();
        }

        private void defaultContextMenuSelectAllMenuItem_Click(object sender, EventArgs e)
        {
            this.SelectedView.Selection.SelectAll();
        }

        private void defaultContextMenuUndoMenuItem_Click(object sender, EventArgs e)
        {
            this.document.UndoRedo.Undo();
        }

        /// <summary>
        /// Displays the context menu.
        /// </summary>
        /// <param name="causedByMouse">A value indicating whether the context menu is a result
        /// of a mouse click.</param>
        /// <returns><see langword="true"/> if the context menu was displayed; otherwise, <see langword="false"/>.</returns>
        private bool ShowContextMenu(bool causedByMouse)
        {
            return false;
        }

        private bool ShowPrintDialog(DefaultableBoolean useExtendedDialog)
        {
            // Allows page ranges and selection printing, and sets the end page to the total page
            // count. DefaultableBoolean.Default leaves UseEXDialog at its WinForms default.
            PrintDialog printDialog = new PrintDialog();
            printDialog.Document = printSettings.PrintDocument;
            printDialog.AllowSomePages = true;
            printDialog.AllowSelection = true;
            printDialog.PrinterSettings.ToPage = printSettings.TotalPageCount;
            if (useExtendedDialog != DefaultableBoolean.Default)
                printDialog.UseEXDialog = (useExtendedDialog == DefaultableBoolean.True);
            // Any result other than Cancel counts as accepted.
            bool result = (printDialog.ShowDialog() != DialogResult.Cancel);
            printDialog.Dispose();
            return result;
            
        }

        #region Internal Methods

        /// <summary>
        /// Ignores null and the view that is already selected. Otherwise the old view loses focus
        /// before the new one gains it, and then edit mode handlers are notified.
        /// </summary>
        internal void ChangeView(EditorView view)
        {
            if ((view == null) || (view == selectedView))
                return;

            EditorView oldSelectedView = selectedView;
            selectedView = view;

            if (oldSelectedView != null)
                oldSelectedView.OnLostFocus();
            this.SelectedView.OnGotFocus();

            EventArgs e = EventArgs.Empty;
            // Notify all edit mode handlers
            for (int index = (editModeHandlers.Count - 1); index >= 0; index--)
            {
                if (index < editModeHandlers.Count)
                    ((ISyntaxEditorEditModeHandler)editModeHandlers[index]).OnSelectedViewChanged(e);
            }
            // The selection-changed event and popup arrangement are skipped while the control is
            // disposing.
            if (!this.disposing)
            {
                OnSelectedViewChanged(e);
                intelliPrompt.ArrangePopups();
            }
        }

        /// <summary>
        /// Does nothing if the location already has a view. The display line collection for the
        /// column is created lazily and shared by both views in that column.
        /// </summary>
        private void CreateView(EditorViewLocation viewLocation)
        {
            if (this.ViewExists(viewLocation))
                return;

            EditorView view = new EditorView(this, viewLocation);
            DisplayLineCollection displayLines;
            // Default and Upper fall through to the right-hand collection.
            if ((viewLocation == EditorViewLocation.Left) || (viewLocation == EditorViewLocation.UpperLeft))
            {
                if (displayLinesLeft == null)
                    displayLinesLeft = new DisplayLineCollection(this, false);
                displayLines = displayLinesLeft;
            }
            else
            {
                if (displayLinesRight == null)
                    displayLinesRight = new DisplayLineCollection(this, false);
                displayLines = displayLinesRight;
            }
            view.SetDisplayLines(displayLines);

            view.UpdateScrollBarsVisible();

            // The view is added to Views and then stored in the field for its location. The field
            // mapping is the same one GetView reads.
            this.Views.Add(view);

            switch (viewLocation)
            {
                case EditorViewLocation.Default:
                    editorViewLowerRight = view;
                    break;

                case EditorViewLocation.Upper:
                    editorViewUpperRight = view;
                    break;

                case EditorViewLocation.Left:
                    editorViewLowerLeft = view;
                    break;

                case EditorViewLocation.UpperLeft:
                    editorViewUpperLeft = view;
                    break;
            }

            // The new pane copies the current selection, including its mode, from the selected
            // view. For the very first view there is nothing to copy.
            if (selectedView != null)
            view.Selection.SelectRange(selectedView.Selection.StartEditPosition, selectedView.Selection.EndEditPosition, selectedView.Selection.Mode);
        }

        /// <summary>
        /// Clears the location field, moves selection, removes and disposes the view, and then
        /// drops any display line collection that no longer has a view in its column.
        /// </summary>
        private void DestroyView(EditorViewLocation viewLocation)
        {
            if (!this.ViewExists(viewLocation))
                return;

            EditorView view = GetView(viewLocation);
            switch (viewLocation)
            {
                case EditorViewLocation.Left:
                    editorViewLowerLeft = null;
                    break;

                case EditorViewLocation.UpperLeft:
                    editorViewUpperLeft = null;
                    break;

                case EditorViewLocation.Default:
                    editorViewLowerRight = null;
                    break;

                case EditorViewLocation.Upper:
                    editorViewUpperRight = null;
                    break;
            }

            // Focus moves to the first view in Views. If the view being removed is that first
            // view, selectedView is cleared with no focus notifications.
            if (this.Views.IndexOf(view) != 0)
                this.ChangeView(this.Views[0]);
            else
                selectedView = null;

            this.Views.Remove(view);
            view.Dispose();
            view = null;

            // Remove displaylines
            if ((displayLinesLeft != null) && (editorViewLowerLeft == null) && (editorViewUpperLeft == null))
                displayLinesLeft = null;
            if ((displayLinesRight != null) && (editorViewLowerRight == null) && (editorViewUpperRight == null))
                displayLinesRight = null;
        }

        private EditorView GetView(EditorViewLocation viewLocation)
        {
            // Location values other than the four listed return null, so ViewExists treats them as
            // absent.
            switch (viewLocation)
            {
                case EditorViewLocation.Default:
                    return editorViewLowerRight;

                case EditorViewLocation.Upper:
                    return editorViewUpperRight;

                case EditorViewLocation.Left:
                    return editorViewLowerLeft;

                case EditorViewLocation.UpperLeft:
                    return editorViewUpperLeft;
            }

            return null;
        }

        private bool HasViews
        {
            get { return ((editorViewLowerRight != null) ||
                (editorViewUpperRight != null) ||
                (editorViewLowerLeft != null) ||
                (editorViewUpperLeft != null)); }
        }

        /// <summary>
        /// A band splitterWidth tall, centred on hSplitPosition. For example, a position of 200
        /// with a width of 6 gives a top of ClientRectangle.Top + 197 and a height of 6.
        /// </summary>
        private Rectangle HorizontalSplitterBounds
        {
            get
            {
                if (this.HasHorizontalSplit)
                    return new Rectangle(this.ClientRectangle.Left, this.ClientRectangle.Top + hSplitPosition - (splitterWidth / 2),
                        this.ClientRectangle.Width, splitterWidth);
                else
                    return Rectangle.Empty;
            }
        }

        /// <summary>
        /// Initializes resizing the splitter.
        /// </summary>
        /// <param name="horizontal">Whether to allow resizing horizontally.</param>
        /// <param name="vertical">Whether to allow resizing vertically.</param>
        /// <param name="x">The x-coordinate, in client coordinates, of the mouse pointer.</param>
        /// <param name="y">The y-coordinate, in client coordinates, of the mouse pointer</param>
        /// <returns>
        /// Whether the splitter position is allowed to be changed.
        /// </returns>
        internal bool SplitterResizeInitialize(bool horizontal, bool vertical, int x, int y)
        {
            // Computes the offsets the mouse may move from its down point, in screen coordinates.
            // For example, with a client top at screen y 100, a bottom at 500, the mouse at 300, a
            // splitter width of 6 and a minimum extent of 40, the range is -197 to 160.
            this.splitterResizeHorizontal = horizontal;
            this.splitterResizeVertical = vertical;

            // The down point is kept in screen coordinates. Later moves convert it back to client
            // space with PointToClient.
            splitterResizeMouseDownLocation = this.PointToScreen(new Point(x, y));
            splitterResizeOffset = 0;

            Rectangle rectangle = this.RectangleToScreen(this.ClientRectangle);
            if (splitterResizeHorizontal)
                splitterResizeOffsetRange = new Range(rectangle.Top - splitterResizeMouseDownLocation.Y + (int)Math.Ceiling(this.splitterWidth / 2.0),
                    rectangle.Bottom - splitterResizeMouseDownLocation.Y - this.minimumEditorViewExtent);
            if (splitterResizeVertical)
                splitterResizeOffsetRange = new Range(rectangle.Left - splitterResizeMouseDownLocation.X + (int)Math.Ceiling(this.splitterWidth / 2.0),
                    rectangle.Right - splitterResizeMouseDownLocation.X - this.minimumEditorViewExtent);

            // Resizing starts only when the range is non-empty, meaning there is room between the
            // near edge and the minimum view extent.
            if (splitterResizeOffsetRange.Min < splitterResizeOffsetRange.Max)
                splitterResizing = true;

            return this.splitterResizing;
        }

        /// <summary>
        /// Handles the mouse moving a splitter during resizing.
        /// </summary>
        /// <param name="x">The x-coordinate, in client coordinates, of the mouse pointer.</param>
        /// <param name="y">The y-coordinate, in client coordinates, of the mouse pointer</param>
        internal void SplitterResizeMouseMove(int x, int y)
        {
            // Clamps the mouse travel to the range set at initialization and adds it to the down
            // point converted to client coordinates. For example, with a range of -197 to 160, a
            // raw travel of 250 becomes 160.
            if (splitterResizing)
            {
                // Painting is suspended so that the split position change is drawn once, when
                // painting resumes.
                this.SuspendPainting();
                try
                {
                    if (splitterResizeHorizontal)
                    {
                        splitterResizeOffset = Math.Max(splitterResizeOffsetRange.Min,
                            Math.Min(splitterResizeOffsetRange.Max, y - splitterResizeMouseDownLocation.Y));
                        this.HorizontalSplitPosition = this.PointToClient(new Point(0, splitterResizeMouseDownLocation.Y)).Y +
                            splitterResizeOffset;
                    }
                    if (splitterResizeVertical)
                    {
                        splitterResizeOffset = Math.Max(splitterResizeOffsetRange.Min, 
                            Math.Min(splitterResizeOffsetRange.Max, x - splitterResizeMouseDownLocation.X));
                        this.VerticalSplitPosition = this.PointToClient(new Point(splitterResizeMouseDownLocation.X, 0)).X +
                            splitterResizeOffset;
                    }
                }
                finally
                {
                    this.ResumePainting();
                }
                // Force a repaint now
                this.Update();
                if (editorView1HorizontalScrollBar != null)
                    editorView1HorizontalScrollBar.Update();
                if (editorView2HorizontalScrollBar != null)
                    editorView2HorizontalScrollBar.Update();
                if (editorView3HorizontalScrollBar != null)
                    editorView3HorizontalScrollBar.Update();
                if (editorView4HorizontalScrollBar != null)
                    editorView4HorizontalScrollBar.Update();
                if (editorView1VerticalScrollBar != null)
                    editorView1VerticalScrollBar.Update();
                if (editorView2VerticalScrollBar != null)
                    editorView2VerticalScrollBar.Update();
                if (editorView3VerticalScrollBar != null)
                    editorView3VerticalScrollBar.Update();
                if (editorView4VerticalScrollBar != null)
                    editorView4VerticalScrollBar.Update();
            }
        }

        /// <summary>
        /// Handles terminating splitter resizing.
        /// </summary>
        /// <param name="cancel">Whether the resizing action should be aborted.</param>
        internal void SplitterResizeTerminate(bool cancel)
        {
            // Forcefully close the splitter if under the splitter view split size
            if (splitterResizing)
            {
                // A split left closer to the edge than one sixth of the minimum view extent is set
                // to 0. For example, an extent of 60 gives a threshold of 10, so a position of 8
                // becomes 0.
                splitterResizing = false;
                if (splitterResizeHorizontal && (this.HorizontalSplitPosition < (this.minimumEditorViewExtent / 6)))
                    this.HorizontalSplitPosition = 0;
                if (splitterResizeVertical && (this.VerticalSplitPosition < (this.minimumEditorViewExtent / 6)))
                    this.VerticalSplitPosition = 0;
            }
        }

        internal bool SplitterResizing
        {
            get { return splitterResizing; }
        }

        private Rectangle VerticalSplitterBounds
        {
            get
            {
                // A band splitterWidth wide, centred on vSplitPosition and spanning the full
                // client height, or empty when there is no vertical split.
                if (this.HasVerticalSplit)
                    return new Rectangle(this.ClientRectangle.Left + vSplitPosition - (splitterWidth / 2), this.ClientRectangle.Top,
                        splitterWidth, this.ClientRectangle.Height);
                else
                    return Rectangle.Empty;
            }
        }

        private bool ViewExists(EditorViewLocation viewLocation)
        {
            return (GetView(viewLocation) != null);
        }

        #endregion

        #region System Caret Methods

        private void CreateSystemCaret()
        {
            // A system caret is created at most once until it is destroyed, and only when a view
            // is selected and the control is not disposing.
            if ((this.ScreenReaderSupportEnabled) &&
                (!this.systemCaretCreated) && (!disposing) && (selectedView != null))
            {
                // The caret is 1 pixel wide and one display line of the selected view tall. A zero
                // bitmap handle gives a solid caret.
                NativeMethods.CreateCaret(this.Handle, IntPtr.Zero, 1, this.selectedView.DisplayLineHeight);
                this.systemCaretCreated = true;
            }
        }

        private void DestroySystemCaret()
        {
            if (systemCaretCreated)
            {
                // The flag is cleared before the native call, so a repeated call does not destroy
                // the caret twice.
                systemCaretCreated = false;
                NativeMethods.DestroyCaret();
            }
        }

        private bool ScreenReaderSupportEnabled
        {
            get { return false; }
        }

        internal void UpdateSystemCaretPosition()
        {
            if (systemCaretCreated)
            {
                // Moves the system caret to the bounds of the drawn caret, so tools that follow
                // the Win32 caret track the editor's insertion point.
                if (this.caret != null)
                    NativeMethods.SetCaretPos(this.caret.Bounds.X, this.caret.Bounds.Y);
            }
        }

        #endregion

        /// <summary>
        /// Indicates if ENTER keypresses are accepted as input.
        /// </summary>
        [Category("Behavior")]
        [Description("Indicates if ENTER keypresses are accepted as input.")]
        [DefaultValue(true)]
        internal bool AcceptsReturn
        {
            // Follows the document's Multiline setting and has no setter.
            get { return this.document.Multiline; }
        }

        /// <summary>
        /// Looks up the token at the start of the selection and uses that token's language, or the
        /// document's language. For each auto-replace trigger that lists the typed character and
        /// the token's lexical state, it tries the language's entries and, if the trigger allows
        /// it, the control's global entries. It returns the CancelKeyPress value of the last
        /// replacement made, or false if none was made.
        /// </summary>
        private bool CheckAutoReplaceTriggers(char keyChar)
        {
            bool cancelKeyPress = false;
            if (this.autoReplaceTriggersEnabled && !this.document.ReadOnly)
            {
                int offset = this.SelectedView.Selection.FirstOffset;

                // Get the token
                int tokenIndex = this.document.Tokens.IndexOf(offset);
                IToken token = this.document.Tokens[tokenIndex];

                // Ignore ranges if document or token is readonly
                if (!this.document.IsTextRangeReadOnly(this.document.Tokens.GetTokenTextRange(tokenIndex)))
                {
                    // Determine the language to use
                    SyntaxLanguage language = ((token.Language != null) ? token.Language : this.document.Language);
                    ILexicalState lexicalState = token.LexicalState;
                    foreach (Trigger trigger in language.Triggers)
                    {
                        // Only handle AutoReplace triggers
                        if (trigger is AutoReplaceTrigger)
                        {
                            // Look up triggers with keyChar as a character on our valid lexical states
                            AutoReplaceTrigger autoReplaceTrigger = (AutoReplaceTrigger)trigger;
                            if (autoReplaceTrigger.Characters.Contains(keyChar) &&
                                autoReplaceTrigger.ValidLexicalStates.Contains(lexicalState))
                            {
                                // The language lookup takes precedence. The global collection is
                                // consulted only when that lookup returns nothing.
                                AutoReplaceEventArgs autoReplaceEventArgs = language.AutoReplace.CheckAutoReplace(this.document, language, offset, keyChar);
                                // Get from global collection
                                if (autoReplaceTrigger.AllowGlobalLookup && (autoReplaceEventArgs == null))
                                    autoReplaceEventArgs = this.autoReplace.CheckAutoReplace(this.document, language, offset, keyChar);
                                if (autoReplaceEventArgs != null)
                                {
                                    this.RaiseTriggerActivatedEvent(new TriggerEventArgs(autoReplaceTrigger));

                                    // The performing event is raised before the text changes, and
                                    // the performed event after.
                                    this.OnAutoReplacePerforming(autoReplaceEventArgs);

                                    // Suspend selection events and select and replace the auto-replace region
                                    Selection selection = this.SelectedView.Selection;
                                    // Selection events stay suspended across the select and
                                    // replace steps, and the finally block resumes them even if
                                    // the replacement throws.
                                    try
                                    {
                                        selection.SuspendEvents();
                                        this.SelectedView.Selection.SelectRange(autoReplaceEventArgs.Offset, autoReplaceEventArgs.Length);
                                        // The change is tagged as an auto-replace modification and
                                        // checked against read-only ranges.
                                        this.SelectedView.ReplaceSelectedText(DocumentModificationType.AutoReplace, autoReplaceEventArgs.AutoReplaceEntry.ReplaceText,
                                            DocumentModificationOptions.CheckReadOnly);
                                    }
                                    finally
                                    {
                                        selection.ResumeEvents();
                                    }

                                    this.OnAutoReplacePerformed(autoReplaceEventArgs);

                                    // Stop the keypress
                                    cancelKeyPress = autoReplaceEventArgs.CancelKeyPress;
                                }
                            }
                        }
                    }
                }
            }

            return cancelKeyPress;
        }

        private void ConfigureGlobalRenderer(bool attach)
        {
            // Attaching adds a usage count on the shared renderer factory and listens for renderer
            // property changes; detaching undoes both in reverse order. The installed flag turns
            // repeated attach or detach calls into no-ops, so the usage count stays balanced.
            lock (this)
            {
                if (attach)
                {
                    // Make sure we aren't already attached
                    if (globalRendererInstalled)
                        return;

                    // Add renderer factory
                    globalRendererInstalled = true;
                    QuaneniaSoftware.WinUICore.UIRendererManager.IncrementUsageCount(typeof(ISyntaxEditorRenderer), new SyntaxEditorRendererFactory());

                    // Register global property changed event for listening for renderer swaps
                    QuaneniaSoftware.WinUICore.UIRendererManager.RendererData rendererData = QuaneniaSoftware.WinUICore.UIRendererManager.GetRendererData(typeof(ISyntaxEditorRenderer));
                    if (rendererData != null)
                        rendererData.AddRendererPropertyChangedListener(this);
                }
                else
                {
                    // Make sure we are attached
                    if (!globalRendererInstalled)
                        return;

                    // Unregister global property changed event for listening for renderer swaps
                    globalRendererInstalled = false;
                    QuaneniaSoftware.WinUICore.UIRendererManager.RendererData rendererData = QuaneniaSoftware.WinUICore.UIRendererManager.GetRendererData(typeof(ISyntaxEditorRenderer));
                    if (rendererData != null)
                        rendererData.RemoveRendererPropertyChangedListener(this);

                    // Remove renderer factory
                    QuaneniaSoftware.WinUICore.UIRendererManager.DecrementUsageCount(typeof(ISyntaxEditorRenderer));
                }
            }
        }

        internal void DoDragDrop(EditorView view)
        {
            // Records the dragging view and its normalized range for the duration of the drag.
            // Both are reset when the drag ends.
            this.dragView = view;
            // Store the normalized edit position range of the selection being dragged
            dragEditPositionRange = dragView.Selection.EditPositionRange.NormalizedEditPositionRange;

            IDataObject dataObject = new DataObject();

            // Non-block selections can also carry HTML and RTF, depending on the cut/copy/drag
            // flags. Block selections instead carry a serialized ClipboardDataObject under its
            // type name.
            if (dragView.Selection.Mode != SelectionModes.Block)
            {
                if (cutCopyDragWithHtml)
                    dataObject.SetData(DataFormats.Html, true, this.document.GetSubstringAsHtmlForClipboard(dragView.Selection.FirstOffset, 
                        dragView.Selection.Length, view.SyntaxEditor.Font));
                if (cutCopyDragWithRtf)
                    dataObject.SetData(DataFormats.Rtf, true, this.document.GetSubstringAsRtf(this.Font, dragView.Selection.FirstOffset, dragView.Selection.Length,
                        LineTerminator.CarriageReturnNewline));
            }
            else
                dataObject.SetData(typeof(QuaneniaSoftware.SyntaxEditor.Commands.ClipboardDataObject).FullName, false,
                    new QuaneniaSoftware.SyntaxEditor.Commands.ClipboardDataObject(false, true).Serialize());

            // Plain Unicode text and ANSI text are always included.
            dataObject.SetData(DataFormats.UnicodeText, true, dragView.SelectedText);
            dataObject.SetData(DataFormats.Text, true, dragView.SelectedText);
            CutCopyDragEventArgs e = new CutCopyDragEventArgs(CutCopyDragSource.Drag, dataObject);

            // Handlers of the cut/copy/drag event can change the data object. Everything after
            // this uses e.DataObject.
            this.OnCutCopyDrag(e);

            // Adds the source document's Guid, the edit position range and the text range under
            // the DragDropAction type name.
            DragDropAction dragDropAction = new DragDropAction(this.document.Guid, dragEditPositionRange, 
                dragView.Selection.TextRange.NormalizedTextRange);
            e.DataObject.SetData(typeof(DragDropAction).FullName, false, dragDropAction.Serialize());

            // Painting is resumed before DoDragDrop, which does not return until the drop ends, so
            // the control can paint during the drag.
            this.ResumePainting();
            DragDropEffects dragDropEffects;
            // A read-only selection only offers Copy, so it is never deleted by a move.
            if (dragView.Selection.IsReadOnly)
                dragDropEffects = this.DoDragDrop(e.DataObject, DragDropEffects.Copy);
            else
                dragDropEffects = this.DoDragDrop(e.DataObject, DragDropEffects.Copy | DragDropEffects.Move);
            // If the drop was cancelled, the view scrolls back to its caret. After a move, the
            // source selection is deleted as a drag-and-drop modification.
            if (dragDropEffects == DragDropEffects.None)
            {
                dragView.ScrollToCaret();
            }
            else if (dragDropEffects == DragDropEffects.Move)
            {
                dragView.DeleteSelectedText(DocumentModificationType.DragAndDrop);
            }

            dragView = null;
            dragEditPositionRange = EditPositionRange.Empty;
            dragDropAction = null;
        }

        /// <summary>
        /// Duplicate handlers are ignored. The first handler that needs parent-form deactivate
        /// notification subscribes the control to the Deactivate event of its outermost form, and
        /// the subscription is made only once.
        /// </summary>
        internal void EditModeHandlerAdd(ISyntaxEditorEditModeHandler editModeHandler)
        {
            if (editModeHandlers.Contains(editModeHandler))
                return;

            editModeHandlers.Add(editModeHandler);

            if (!attachedToParentFormDeactivate && editModeHandler.RequiresParentFormDeactivateNotification)
            {
                parentForm = this.FindForm();
                // Climbs from forms that are hosted as child controls up to a top-level form.
                while ((parentForm != null) && !parentForm.TopLevel && (parentForm.Parent != null))
                    parentForm = parentForm.Parent.FindForm();

                if (parentForm != null)
                {
                    // Go back up to MDI parent if found
                    if (parentForm.IsMdiChild && (parentForm.MdiParent != null))
                        parentForm = parentForm.MdiParent;

                    parentForm.Deactivate += new EventHandler(this.parentForm_Deactivate);
                    attachedToParentFormDeactivate = true;
                }
            }
        }

        /// <summary>
        /// The Deactivate subscription is removed only when no handlers remain at all. Any
        /// exception from unhooking is swallowed.
        /// </summary>
        internal void EditModeHandlerRemove(ISyntaxEditorEditModeHandler editModeHandler)
        {
            if (editModeHandlers.Contains(editModeHandler))
                editModeHandlers.Remove(editModeHandler);

            if ((editModeHandlers.Count == 0) && (attachedToParentFormDeactivate))
            {
                attachedToParentFormDeactivate = false;
                try
                {
                    if (parentForm != null)
                        parentForm.Deactivate -= new EventHandler(this.parentForm_Deactivate);
                }
                catch
                {
                }
                parentForm = null;
            }
        }

        /// <summary>
        /// Ensures that the control's height is the correct size for a single line editor.
        /// </summary>
        /// <returns><see langword="true"/> if the height matched; otherwise, <see langword="false"/>.</returns>
        private bool EnsureProperHeight()
        {
            // Applies only to single-line documents, whose height is set to the font height plus
            // 6. For example, a font height of 15 gives 21. Returns false when the height had to
            // change.
            if ((this.document != null) && !this.document.Multiline)
            {
                int destinationHeight = this.Font.Height + 6;
                if (this.Height != destinationHeight)
                {
                    this.Height = destinationHeight;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Executes the provided user interface action.
        /// </summary>
        /// <param name="invalidationTypes">The invalidation action on which to operate.</param>
        internal void ExecuteUserInterfaceCommand(UserInterfaceCommands invalidationTypes)
        {
            // The five suspend, resume and force commands are matched exactly and return at once.
            // Any other value is read as a combination of invalidation flags and handled in the
            // order below.
            switch (invalidationTypes)
            {
                case UserInterfaceCommands.SuspendPainting:
                    this.SuspendPainting();
                    return;
                case UserInterfaceCommands.ResumePainting:
                    this.ResumePainting();
                    return;

                case UserInterfaceCommands.SuspendSelectionEvents:
                    foreach (EditorView view in this.Views)
                        view.Selection.SuspendEvents();
                    return;
                case UserInterfaceCommands.ResumeSelectionEvents:
                    foreach (EditorView view in this.Views)
                        view.Selection.ResumeEvents();
                    return;

                case UserInterfaceCommands.ForceSelectionChangedEvent:
                    foreach (EditorView view in this.Views)
                        view.Selection.ResumeEvents(true);
                    return;
            }

            // Process measuring invalidation
            if ((invalidationTypes & UserInterfaceCommands.InvalidateCharacterWidths) == UserInterfaceCommands.InvalidateCharacterWidths)
                renderingCache.RemeasureAllText();

            // Process arrange invalidation
            if ((invalidationTypes & UserInterfaceCommands.InvalidateArrange) == UserInterfaceCommands.InvalidateArrange)
                this.Invalidate(InvalidationLevels.Rendering, InvalidationTypes.Arrange | InvalidationTypes.AffectsSize | InvalidationTypes.AffectsDisplay);

            // Process display lines invalidation
            if ((invalidationTypes & UserInterfaceCommands.InvalidateDisplayLines) == UserInterfaceCommands.InvalidateDisplayLines)
            {
                // Set the availableWidth for the display lines account for left/right clearance
                if (editorViewLowerRight != null)
                    displayLinesRight.SetAvailableWidth(Math.Max((this.wordWrap == WordWrapType.None ? int.MaxValue : 
                        ((displayLinesRight.WordWrapColumnIndex > 0) ? 
                        (displayLinesRight.WordWrapColumnIndex * characterWidth) + 1 : editorViewLowerRight.TextAreaBounds.Width)), 
                        characterWidth * 5) - characterWidth);
                if (editorViewLowerLeft != null)
                    displayLinesLeft.SetAvailableWidth(Math.Max((this.wordWrap == WordWrapType.None ? int.MaxValue :
                        ((displayLinesLeft.WordWrapColumnIndex > 0) ?
                        (displayLinesLeft.WordWrapColumnIndex * characterWidth) + 1 : editorViewLowerLeft.TextAreaBounds.Width)),
                        characterWidth * 5) - characterWidth);

                // Each collection is invalidated only when UpdateUseDocumentLines returns false.
                if ((displayLinesLeft != null) && !displayLinesLeft.UpdateUseDocumentLines())
                    displayLinesLeft.Invalidate();

                if ((displayLinesRight != null) && !displayLinesRight.UpdateUseDocumentLines())
                    displayLinesRight.Invalidate();
            }

            // Process paint invalidation
            if ((invalidationTypes & UserInterfaceCommands.InvalidatePaint) == UserInterfaceCommands.InvalidatePaint)
            {
                // Invalidates the full bounds of every view.
                foreach (EditorView view in this.Views)
                    view.InvalidateCore(view.Bounds);
            }

            // Process indicator margin invalidation
            if ((invalidationTypes & UserInterfaceCommands.InvalidateIndicatorMargin) == UserInterfaceCommands.InvalidateIndicatorMargin)
            {
                foreach (EditorView view in this.Views)
                    view.InvalidateIndicatorMargin();
            }
        }

        internal HighlightingStyleResolver HighlightingStyleResolver
        {
            get
            {
                // Created on first access from the font and text area back color current at that
                // moment, then cached in the field.
                if (highlightingStyleResolver == null)
                    this.highlightingStyleResolver = new HighlightingStyleResolver(this.Font, this.RendererResolved.TextAreaBackColor);
                return this.highlightingStyleResolver;
            }
        }
    }
}
