using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Win32;
using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.WinUICore.Commands;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {
    /// <summary>
    /// Represents a syntax editor.
    /// </summary>
    public partial class SyntaxEditor : UIControl, ICommandTarget, IWeakEventListener {

        #region UniversalTimer Class

        /// <summary>
        /// Handler signature for timer callbacks. The editor is passed in, so a handler needs no
        /// captured state.
        /// </summary>
        internal delegate void UniversalTimerHandler(SyntaxEditor syntaxEditor);

        /// <summary>
        /// Shared timer state. Each constant below names one timer purpose by a distinct integer
        /// from 0 to 6; a new purpose needs a number not already used.
        /// </summary>
        internal class UniversalTimer {
            internal const int Caret = 0;
            internal const int CodeSnippetPopupCaret = 1;
            internal const int MemberListDescriptionTip = 2;
            internal const int InsertCodeSnippetMemberListDescriptionTip = 3;
            internal const int EditorViewMouse = 4;
            internal const int UserInterfaceUpdate = 5;
            internal const int SmartTagPopupClose = 6;

            internal SyntaxEditor.UniversalTimerHandlerData[] Handlers;
            internal int ProcessingCount;
            internal System.Windows.Forms.Timer Timer;

            public UniversalTimer() { }
        }

        internal class UniversalTimerHandlerData {
            internal SyntaxEditor.UniversalTimerHandler Handler;
            /// <summary>
            /// Interval and LastInterval are short, so neither can hold more than 32767.
            /// </summary>
            internal short Interval;
            internal short LastInterval;
            internal DateTime StartTime;

            public UniversalTimerHandlerData() { }
        }

        #endregion


        #region RefreshOutliningDelegate Implementation

        /// <summary>
        /// Handles Refresh Outlining events that are raised from an asynchronous thread.
        /// </summary>
        private delegate void RefreshOutliningDelegate(TextRange textRange);

        #endregion


        #region RaiseDocumentSemanticParseDataChangedEventDelegate Implementation

        /// <summary>
        /// Handles document semantic parse data changed events that are raised from an asynchronous thread.
        /// </summary>
        private delegate void RaiseDocumentSemanticParseDataChangedEventDelegate(EventArgs e);

        #endregion


        #region UserInterfaceCommandDelegate Implementation

        /// <summary>
        /// Handles user interface commands that are raised from an asynchronous thread.
        /// </summary>
        private delegate void UserInterfaceCommandDelegate(UserInterfaceCommands commands);

        #endregion


        #region VirtualSpaceAtDocumentEndEnabled

        /// <summary>
        /// Gets or sets whether virtual space at the end of a <see cref="Document"/> is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if virtual space at the end of a <see cref="Document"/> is enabled; otherwise, <c>false</c>.
        /// </value>
        [
        Category("Appearance"),
        Description("Whether virtual space at the end of a Document is enabled."),
        DefaultValue(false)
        ]
        public bool VirtualSpaceAtDocumentEndEnabled {
            get {
                return this.virtualSpaceAtDocumentEndEnabled;
            }
            set {
                if (this.virtualSpaceAtDocumentEndEnabled != value) {
                    this.virtualSpaceAtDocumentEndEnabled = value;

                    // Turning virtual space off collapses any selection with an end in virtual
                    // space onto its EndOffset. This keeps a caret out of space that no longer
                    // exists. Turning it on leaves selections alone.
                    if (!this.virtualSpaceAtDocumentEndEnabled) {
                        // Loop through all of the EditorViews
                        foreach (EditorView view in this.Views)
                            if (view.IsEditPositionVirtual(view.Selection.EndEditPosition, false) || view.IsEditPositionVirtual(view.Selection.StartEditPosition, false))
                                view.Selection.StartOffset = view.Selection.EndOffset;
                    }

                    // The whole control is invalidated, not just repainted, because the reachable
                    // area has changed.
                    this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
                }
            }
        }


        #endregion


        #region VirtualSpaceAtLineEndEnabled

        /// <summary>
        /// Gets or sets whether virtual space at the end of lines is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if virtual space at the end of lines is enabled; otherwise, <c>false</c>.
        /// </value>
        [
        Category("Appearance"),
        Description("Whether virtual space at the end of lines is enabled."),
        DefaultValue(false)
        ]
        public bool VirtualSpaceAtLineEndEnabled {
            get {
                return this.virtualSpaceAtLineEndEnabled;
            }
            set {
                if (this.virtualSpaceAtLineEndEnabled != value) {
                    this.virtualSpaceAtLineEndEnabled = value;
                    // Any change to this setting, on or off, switches word wrapping off. The
                    // change goes through the WordWrap property, so WordWrapChanged is raised and
                    // the layout is invalidated. The field is stored first, and WordWrap set to
                    // None does not touch it again.
                    if (this.wordWrap != WordWrapType.None) this.WordWrap = WordWrapType.None;

                    // Same collapse rule as VirtualSpaceAtDocumentEndEnabled, so no selection end
                    // is left past a line end.
                    if (!this.virtualSpaceAtLineEndEnabled) {
                        // Loop through all of the EditorViews
                        foreach (EditorView view in this.Views)
                            if (view.IsEditPositionVirtual(view.Selection.EndEditPosition, false) || view.IsEditPositionVirtual(view.Selection.StartEditPosition, false))
                                view.Selection.StartOffset = view.Selection.EndOffset;
                    }

                    this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
                }
            }
        }


        #endregion


        #region WhitespaceHardLineEndCharacter

        /// <summary>
        /// Gets or sets the character to use when drawing a hard end-of-line character in place of line feeds.
        /// </summary>
        /// <value>A <see cref="char"/>.</value>
        [
        Category("Appearance"),
        Description("The character to use when drawing a hard end-of-line character in place of line feeds."),
        DefaultValue('¶')
        ]
        public char WhitespaceHardLineEndCharacter {
            get {
                return this.whitespaceHardLineEndCharacter;
            }
            set {
                if (this.whitespaceHardLineEndCharacter != value) {
                    this.whitespaceHardLineEndCharacter = value;
                    // A new glyph character goes through InvalidateFonts, while the visibility
                    // flags below only request a repaint.
                    this.InvalidateFonts();
                }
            }
        }


        #endregion


        #region WhitespaceLineEndsVisible

        /// <summary>
        /// Gets or sets whether to show an end-of-line character in place of line feeds.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/>.
        /// </value>
        [
        Category("Appearance"),
        Description("Whether to show an end-of-line character in place of line feeds."),
        DefaultValue(false)
        ]
        public bool WhitespaceLineEndsVisible {
            get {
                return this.whitespaceLineEndsVisible;
            }
            set {
                if (this.whitespaceLineEndsVisible != value) {
                    this.whitespaceLineEndsVisible = value;
                    // Showing or hiding glyphs only repaints; layout is not recomputed.
                    this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
                }
            }
        }


        #endregion


        #region WhitespaceSoftLineEndCharacter

        /// <summary>
        /// Gets or sets the character to use when drawing a soft end-of-line character in place of line feeds.
        /// </summary>
        /// <value>A <see cref="char"/>.</value>
        [
        Category("Appearance"),
        Description("The character to use when drawing a soft end-of-line character in place of line feeds."),
        DefaultValue('¶')
        ]
        public char WhitespaceSoftLineEndCharacter {
            get {
                return this.whitespaceSoftLineEndCharacter;
            }
            set {
                if (this.whitespaceSoftLineEndCharacter != value) {
                    this.whitespaceSoftLineEndCharacter = value;
                    this.InvalidateFonts();
                }
            }
        }


        #endregion


        #region WhitespaceSpacesVisible

        /// <summary>
        /// Gets or sets whether to display a space glyph in place of spaces.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/>.
        /// </value>
        [
        Category("Appearance"),
        Description("Whether to display a space glyph in place of spaces."),
        DefaultValue(false)
        ]
        public bool WhitespaceSpacesVisible {
            get {
                return this.whitespaceSpacesVisible;
            }
            set {
                if (this.whitespaceSpacesVisible != value) {
                    this.whitespaceSpacesVisible = value;
                    this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
                }
            }
        }


        #endregion


        #region WhitespaceTabsVisible

        /// <summary>
        /// Gets or sets whether to display a tab glyph in place of tabs.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/>.
        /// </value>
        [
        Category("Appearance"),
        Description("Whether to display a tab glyph in place of tabs."),
        DefaultValue(false)
        ]
        public bool WhitespaceTabsVisible {
            get {
                return this.whitespaceTabsVisible;
            }
            set {
                if (this.whitespaceTabsVisible != value) {
                    this.whitespaceTabsVisible = value;
                    this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
                }
            }
        }


        #endregion


        /// <summary>
        /// Processes Windows messages.
        /// </summary>
        /// <param name="m">A <see cref="Message"/>.</param>
        protected override void WndProc(ref Message m) {
            if (m.Msg == NativeMethods.WM_CONTEXTMENU) {
                bool showContextMenu = true;
                // The current cursor position is used rather than the coordinates carried in the
                // message.
                Point p = this.PointToClient(Control.MousePosition);

                // We need to avoid showing the context menu if the originator is a hosted control
                foreach (Control control in this.Controls) {
                    // A visible hosted child under the cursor suppresses the editor's menu, so the
                    // child can show its own. Only direct children are checked.
                    if (control.Bounds.Contains(p) && control.Visible) {
                        showContextMenu = false;
                        break;
                    }
                }

                // An LParam of -1 marks a keyboard-invoked menu, so the argument is true only for
                // mouse invocation. The message is consumed only when a menu was shown; otherwise
                // the base class gets it.
                if (showContextMenu && this.ShowContextMenu(!(m.LParam.ToInt32() == -1)))
                    return;
            }

            // Pass the message along
            base.WndProc(ref m);
        }


        #region WordWrap

        /// <summary>
        /// Gets or sets the type of word wrapping to perform.
        /// </summary>
        /// <value>A <see cref="WordWrapType"/>.</value>
        [
        Category("Appearance"),
        Description("The type of word wrapping to perform."),
        DefaultValue(WordWrapType.None)
        ]
        public WordWrapType WordWrap {
            get {
                return this.wordWrap;
            }
            set {
                if (this.wordWrap != value) {

                    // Turn off invalid settings
                    if (value != WordWrapType.None) {
                        this.virtualSpaceAtLineEndEnabled = false;
                        if (this.VerticalSplitPosition != 0) this.VerticalSplitPosition = 0;
                    }

                    this.wordWrap = value;
                    this.InvalidateAll(false, false);

                    // Raised only after the new value is stored and the layout invalidated.
                    this.OnWordWrapChanged(EventArgs.Empty);
                }
            }
        }

        #endregion


        #region WordWrapColumnIndex

        /// <summary>
        /// Gets or sets the index of the column at which word wrapping should be performed.  A value of -1 indicates to wrap at the right side of the control.
        /// </summary>
        /// <value>
        /// An <see cref="int"/>.
        /// </value>
        [
        Category("Appearance"),
        Description("The index of the column at which word wrapping should be performed.  A value of -1 indicates to wrap at the right side of the control."),
        DefaultValue(-1)
        ]
        public int WordWrapColumnIndex {
            get {
                return this.wordWrapColumnIndex;
            }
            set {
                if (this.wordWrapColumnIndex != value) {
                    // No range check is made. The summary gives -1 as wrapping at the control's
                    // right side; other negative values are stored as given.
                    this.wordWrapColumnIndex = value;
                    this.InvalidateAll(false, false);
                }
            }
        }


        #endregion


        #region WordWrapGlyphVisible

        /// <summary>
        /// Gets or sets whether to draw a word wrap glyph along the right side of lines with soft line breaks.
        /// </summary>
        /// <value>
        /// A <see cref="bool"/>.
        /// </value>
        [
        Category("Appearance"),
        Description("Whether to draw a word wrap glyph along the right side of lines with soft line breaks."),
        DefaultValue(false)
        ]
        public bool WordWrapGlyphVisible {
            get {
                return this.wordWrapGlyphVisible;
            }
            set {
                if (this.wordWrapGlyphVisible != value) {
                    this.wordWrapGlyphVisible = value;
                    this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
                }
            }
        }


        #endregion


        #region VerticalSplitPosition

        /// <summary>
        /// Gets or sets the vertical split position.
        /// </summary>
        /// <value>
        /// An <see cref="int"/>.
        /// </value>
        [
        Category("Appearance"),
        Description("The vertical split position."),
        DefaultValue(0),
        RefreshProperties(RefreshProperties.Repaint)
        ]
        public int VerticalSplitPosition {
            get {
                return this.vSplitPosition;
            }
            set {
                bool previousStateSplit = false;
                bool previousStateNoSplit = false;
                bool splitRemoved = false;
                // Negative values clamp to 0, and 0 means no vertical split.
                value = Math.Max(0, value);

                if (this.vSplitPosition != value) {
                    // Without views nothing is stored, so a position set before views exist is
                    // dropped.
                    if (this.HasViews) {
                        // Wrapping only blocks adding or moving a split; removing one (value 0) is
                        // always allowed.
                        if ((value > 0) && (this.wordWrap != WordWrapType.None))
                            throw (new ApplicationException("Vertical splitting is not permitted when word wrapping is active."));


                        // Create or destroy an editor view
                        if (value == 0) {
                            // Removing split
                            splitRemoved = true;

                            // Two views means only the vertical pair is present. Otherwise a
                            // horizontal split also exists, so both left-hand views are removed to
                            // leave the right-hand column.
                            if (this.Views.Count == 2)
                                this.DestroyView(EditorViewLocation.Left);
                            else {
                                this.DestroyView(EditorViewLocation.UpperLeft);
                                this.DestroyView(EditorViewLocation.Left);
                            }

                            this.vSplitPosition = value;
                        }
                        else {
                            // Adding split
                            if (this.splitType == SyntaxEditorSplitType.None)
                                throw (new ApplicationException("Splitting is not permitted on this view splitter."));
                            else if (this.splitType == SyntaxEditorSplitType.DualHorizontal)
                                throw (new ApplicationException("Vertical splitting is not permitted on this dual horizontal splitter."));

                            // Coming from no split, one view gains a Left partner. A horizontally
                            // split pair gains Left and UpperLeft, giving four views.
                            if (this.vSplitPosition == 0) {
                                previousStateSplit = true;

                                if (this.Views.Count == 1)
                                    this.CreateView(EditorViewLocation.Left);
                                else {
                                    this.CreateView(EditorViewLocation.Left);
                                    this.CreateView(EditorViewLocation.UpperLeft);
                                }
                            }
                            else
                                previousStateNoSplit = true;

                            this.vSplitPosition = value;

                            // Keeps at least minimumEditorViewExtent pixels for the right-hand
                            // view. For example, width 400, extent 30 and a request of 390 stores
                            // 370. A control narrower than the extent stores 0.
                            if (this.vSplitPosition > this.ClientRectangle.Width - this.minimumEditorViewExtent)
                                this.vSplitPosition = Math.Max(0, this.ClientRectangle.Width - this.minimumEditorViewExtent);
                        }

                        // The split is also kept as a fraction of the width, e.g. 120 of 480 gives
                        // 0.25. A zero width divides by 1 to avoid division by zero.
                        this.vSplitPercentage = (float)this.vSplitPosition / (float)((this.ClientRectangle.Width == 0) ? 1 : this.ClientRectangle.Width);
                        if (this.wordWrap != WordWrapType.None)
                            this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
                        else
                            this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateArrange | UserInterfaceCommands.InvalidatePaint);

                        // Exactly one of the three split events is raised, matching the transition
                        // that just happened.
                        if (previousStateSplit) {
                            // Transition from no split to split
                            if ((this.selectedView != null) && (this.selectedView.FirstVisibleDisplayLineIndex != 0)) {
                                // New views take the selected view's first visible line, so
                                // splitting does not jump the text. This applies only when that
                                // view is scrolled past line 0.
                                switch (this.Views.Count) {
                                    case 2:
                                        this.GetView(EditorViewLocation.Left).FirstVisibleDisplayLineIndex = this.selectedView.FirstVisibleDisplayLineIndex;
                                        break;
                                    case 4:
                                        this.GetView(EditorViewLocation.Left).FirstVisibleDisplayLineIndex = this.selectedView.FirstVisibleDisplayLineIndex;
                                        this.GetView(EditorViewLocation.UpperLeft).FirstVisibleDisplayLineIndex = this.selectedView.FirstVisibleDisplayLineIndex;
                                        break;
                                }
                            }

                            this.OnViewSplitAdded(new SyntaxEditorSplitEventArgs(Orientation.Vertical));
                        }
                        else if (previousStateNoSplit) {
                            // Existing split was moved
                            this.OnViewSplitMoved(new SyntaxEditorSplitEventArgs(Orientation.Vertical));
                        }
                        else if (splitRemoved)
                            this.OnViewSplitRemoved(new SyntaxEditorSplitEventArgs(Orientation.Vertical));
                    }
                }
            }
        }


        #endregion


        /// <summary>
        /// Gets a reference to the collection of <see cref="EditorView"/> objects.
        /// </summary>
        /// <value>
        /// An <see cref="EditorViewCollection"/> containing <see cref="EditorView"/> objects.
        /// </value>
        [
        Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public EditorViewCollection Views {
            get {
                // The view collection is the control's logical-tree child list, cast to its
                // concrete type.
                return (EditorViewCollection)((ILogicalTreeNode)this).Children;
            }
        }


        #region ResetViews

        /// <summary>
        /// Resets all view splits.
        /// </summary>
        public void ResetViews() {
            if (this.HasViews) {
                // Each location is checked before DestroyView, so only views that exist are
                // destroyed. With no views at all, a Default view is created instead.
                if (this.ViewExists(EditorViewLocation.Upper))
                    this.DestroyView(EditorViewLocation.Upper);
                if (this.ViewExists(EditorViewLocation.Left))
                    this.DestroyView(EditorViewLocation.Left);
                if (this.ViewExists(EditorViewLocation.UpperLeft))
                    this.DestroyView(EditorViewLocation.UpperLeft);
            }
            else
                this.CreateView(EditorViewLocation.Default);

            this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
        }


        #endregion


        /// <summary>
        /// Removes control characters.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <returns>
        /// A clean <see cref="string"/>.
        /// </returns>
        public static string CleanText(string s) {
            // Only U+200D is removed; every other control character passes through unchanged. A
            // null argument throws NullReferenceException.
            return s.Replace("\u200d", "");
        }
    }
}
