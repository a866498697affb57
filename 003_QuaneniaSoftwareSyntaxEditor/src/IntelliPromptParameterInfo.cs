using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor
{
    /// <summary>
    /// Represents a parameter information pop-up.
    /// </summary>
    [TypeConverter(typeof(ExpandableNullableObjectConverter))]
    public class IntelliPromptParameterInfo : DisposableObject, ISyntaxEditorEditModeHandler
    {
        private Object context;
        /// <summary>
        /// Also decides whether the editor sends deactivate notifications to this handler at all.
        /// </summary>
        private Boolean hideOnParentFormDeactivate;
        private StringCollection info;
        private IntelliPrompt intelliPrompt;
        private Int32 maximumWidth;
        private Int32 parameterIndex;
        private Boolean arrowKeySelectionEnabled = true;
        private Char closeDelimiterCharacter = ')';
        private Char parameterDelimiterCharacter = ',';
        private MarkupLabelPopup popup;
        private Int32 selectedIndex;
        private Object tag;
        /// <summary>
        /// Starts as deleted, which turns off range tracking and parameter index updates until a
        /// caller assigns a range.
        /// </summary>
        private TextRange validTextRange = TextRange.Deleted;

        /// <summary>
        /// Initializes a new instance of the <see cref="IntelliPromptParameterInfo"/> class.
        /// </summary>
        /// <param name="intelliPrompt">The parent <see cref="IntelliPrompt"/> instance.</param>
        internal IntelliPromptParameterInfo(IntelliPrompt intelliPrompt)
        {
            this.intelliPrompt = intelliPrompt;
            this.info = new StringCollection();
        }

        /// <summary>
        /// Processes the mouse hover event.
        /// </summary>
        /// <param name="e">The <see cref="EditorViewMouseEventArgs"/> that contains the event data.</param>
        /// <returns>True if the event was processed; otherwise, false.</returns>
        Boolean ISyntaxEditorEditModeHandler.OnEditorViewMouseHover(EditorViewMouseEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Processes keyboard input for the general editor.
        /// </summary>
        /// <param name="e">The <see cref="KeyTypingEventArgs"/> that contains the event data.</param>
        void ISyntaxEditorEditModeHandler.OnKeyTyping(KeyTypingEventArgs e)
        {
            if (Visible)
            {
                switch (e.KeyData)
                {
                    case Keys.Escape:
                        Hide();
                        break;

                    case Keys.Down:
                        // With only one overload the arrow keys fall through to the editor and
                        // move the caret as usual.
                        if ((arrowKeySelectionEnabled) && (info.Count > 1))
                        {
                            SelectNext();
                            e.Cancel = true;
                        }
                        break;

                    case Keys.Up:
                        if ((arrowKeySelectionEnabled) && (info.Count > 1))
                        {
                            SelectPrevious();
                            e.Cancel = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="IntelliPromptParameterInfo"/> instance lost the focus.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        void ISyntaxEditorEditModeHandler.OnLostFocus(EventArgs e)
        {
        }

        /// <summary>
        /// Processes the mouse down event.
        /// </summary>
        /// <param name="e">The <see cref="MouseEventArgs"/> that contains the event data.</param>
        /// <returns>True if the event was processed; otherwise, false.</returns>
        Boolean ISyntaxEditorEditModeHandler.OnMouseDown(MouseEventArgs e)
        {
            if (Visible)
            {
                SyntaxEditorHitTestResult result = intelliPrompt.SyntaxEditor.HitTest(new Point(e.X, e.Y));
                // With no valid range there is nothing to keep the popup tied to, so any click
                // hides it; otherwise only clicks outside the text area do.
                if ((validTextRange.IsDeleted) || (result.Target != SyntaxEditorHitTestTarget.TextArea))
                    Hide();
            }

            return false;
        }

        /// <summary>
        /// Processes the mouse wheel event.
        /// </summary>
        /// <param name="e">The <see cref="MouseEventArgs"/> that contains the event data.</param>
        /// <returns>True if the event was processed; otherwise, false.</returns>
        Boolean ISyntaxEditorEditModeHandler.OnMouseWheel(MouseEventArgs e)
        {
            return false;
        }

        /// <summary>
        /// Occurs when the selected <see cref="EditorView"/> of the parent <see cref="SyntaxEditor"/> is changed.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        void ISyntaxEditorEditModeHandler.OnSelectedViewChanged(System.EventArgs e)
        {
            if (Visible)
                Hide();
        }

        /// <summary>
        /// Occurs after a selection is changed.
        /// </summary>
        /// <param name="e">A <see cref="SelectionEventArgs"/> that describes the event data.</param>
        void ISyntaxEditorEditModeHandler.OnSelectionChanged(SelectionEventArgs e)
        {
            // Selection changes in views without focus are ignored so a second view cannot close
            // the popup.
            if ((!validTextRange.IsDeleted) && ((e.Selection.View.HasFocus)))
            {

                if (!validTextRange.Contains(e.Selection.EndOffset))
                {
                    Hide();
                    return;
                }
                UpdateParameterIndex();
            }
        }

        /// <summary>
        /// Occurs before the document text is changed.
        /// </summary>
        /// <param name="e">A <see cref="DocumentModificationEventArgs"/> that describes the event data.</param>
        void ISyntaxEditorEditModeHandler.OnTextChanging(DocumentModificationEventArgs e)
        {
            if (!validTextRange.IsDeleted)
            {
                // An edit that starts before the range could shift the call's opening, so the
                // popup closes instead of tracking it.
                if (e.Modification.StartOffset < validTextRange.StartOffset)
                {
                    Hide();
                    return;
                }

                // The range is adjusted before the edit is applied; if the edit deletes the range
                // entirely, the popup closes.
                if (validTextRange.AdjustForModification(e.Modification, true, true, true))
                {
                    if ((validTextRange.IsDeleted) && (this.Visible))
                        Hide();
                }
            }
        }

        /// <summary>
        /// Occurs when the parent form for the SyntaxEditor is deactivated.
        /// </summary>
        void ISyntaxEditorEditModeHandler.ParentFormDeactivate()
        {
            if (Visible)
                Hide();
        }

        /// <summary>
        /// Gets whether the edit mode handler needs to be notified when the parent form deactivates.
        /// </summary>
        bool ISyntaxEditorEditModeHandler.RequiresParentFormDeactivateNotification
        {
            get { return this.hideOnParentFormDeactivate; }
        }

        /// <summary>
        /// Ensures the popup has been created.
        /// </summary>
        private void EnsurePopupCreated()
        {
            if (popup == null)
            {
                popup = new MarkupLabelPopup(intelliPrompt);
                popup.DropShadowEnabled = intelliPrompt.DropShadowEnabled;
            }
        }

        internal void SetDropShadowEnabled(Boolean value)
        {
            if (popup != null)
                popup.DropShadowEnabled = value;
        }

        private void ShowCore(Rectangle bounds)
        {
            // Hide
            Hide();

            // Ensure the popup is created
            EnsurePopupCreated();

            // Read before ShowPopup, which may take focus; focus goes back to the editor only if
            // the editor had it.
            bool editorHasFocus = intelliPrompt.SyntaxEditor.Focused;

            // Set the selected index
            selectedIndex = Math.Max(0, Math.Min(info.Count - 1, selectedIndex));

            // Position it correctly
            if (!UpdateSizeAndPosition(bounds))
                return;

            // Show it
            popup.ShowPopup(intelliPrompt.SyntaxEditor, false);
            if (editorHasFocus)
                intelliPrompt.SyntaxEditor.Focus();

            // Add the edit mode handler
            intelliPrompt.SyntaxEditor.EditModeHandlerAdd(this);
        }

        private Boolean UpdateSizeAndPosition(Rectangle caretBounds)
        {
            // Get the size of the caret
            Rectangle caretPopupExclusionRectangle = intelliPrompt.SyntaxEditor.InflateCaretPopupExclusionZone(caretBounds);

            // Adjust the desktop location
            caretPopupExclusionRectangle = intelliPrompt.SyntaxEditor.RectangleToScreen(caretPopupExclusionRectangle);

            // Determine location
            Point preferredLocation = new Point(caretPopupExclusionRectangle.Left, caretPopupExclusionRectangle.Bottom);

            // Set the size
            if (!MeasureAndResize(preferredLocation))
                return false;

            // Get the screen of the location
            Screen currentScreen = Screen.FromPoint(preferredLocation);

            // Adjust the location to make sure it fits on the current display
            Size popupSize = popup.Size;
            // The popup is shifted left to fit the right edge, then held at the left edge, which
            // wins if it is wider than the screen.
            if (preferredLocation.X + popupSize.Width >= currentScreen.WorkingArea.Right)
                preferredLocation.X = currentScreen.WorkingArea.Right - popupSize.Width - 1;
            if (preferredLocation.X < currentScreen.WorkingArea.Left)
                preferredLocation.X = currentScreen.WorkingArea.Left;
            // Without room below, the popup flips above the caret; if it still overlaps the
            // exclusion zone it is pushed fully above it.
            if (preferredLocation.Y + popupSize.Height >= currentScreen.WorkingArea.Bottom)
            {
                preferredLocation.Y = preferredLocation.Y - popupSize.Height - 1;
                if (caretPopupExclusionRectangle.IntersectsWith(new Rectangle(preferredLocation, popupSize)))
                    preferredLocation.Y = caretPopupExclusionRectangle.Top - popupSize.Height;
            }
            if (preferredLocation.Y < currentScreen.WorkingArea.Top)
                preferredLocation.Y = currentScreen.WorkingArea.Top;

            // Set the location
            popup.Location = preferredLocation;

            return true;
        }

        /// <summary>
        /// Lets the popup, if created, check its z-order against windows it might be hidden by.
        /// </summary>
        public void CheckZOrder()
        {
            if (popup != null)
                popup.CheckZOrder();
        }

        /// <summary>
        /// Updates the size and position of the popup relative to the caret.
        /// </summary>
        public void UpdateSizeAndPosition()
        {
            Rectangle caretBounds = intelliPrompt.SyntaxEditor.Caret.Bounds;
            UpdateSizeAndPosition(caretBounds);
        }

        /// <summary>
        /// Gets or sets whether arrow key selection is enabled.
        /// </summary>
        [Category("Behavior")]
        [Description("Whether arrow key selection is enabled.")]
        [DefaultValue(true)]
        public Boolean ArrowKeySelectionEnabled
        {
            get { return this.arrowKeySelectionEnabled; }
            set
            {
                this.arrowKeySelectionEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets the background color for the parameter info information.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color BackColor
        {
            get
            {
                EnsurePopupCreated();
                return popup.LabelBackColor;
            }
            set
            {
                EnsurePopupCreated();
                popup.LabelBackColor = value;
            }
        }

        /// <summary>
        /// Gets a value representing the bounds of this instance.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Rectangle Bounds
        {
            get
            {
                if (popup != null)
                    return popup.Bounds;
                return Rectangle.Empty;
            }
        }

        /// <summary>
        /// Gets or sets the character that flags the close of the parameter info context (for automatic activity).
        /// </summary>
        [Category("Behavior")]
        [Description("The character that flags the close of the parameter info context.")]
        [DefaultValue(')')]
        public Char CloseDelimiterCharacter
        {
            get { return this.closeDelimiterCharacter; }
            set
            {
                this.closeDelimiterCharacter = value;
            }
        }

        /// <summary>
        /// Gets or sets the context in which the parameter info is being displayed.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Object Context
        {
            get { return this.context; }
            set
            {
                this.context = value;
            }
        }

        /// <summary>
        /// Gets a value representing the desktop bounds of this instance.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Rectangle DesktopBounds
        {
            get
            {
                if (popup != null)
                    return popup.DesktopBounds;
                return Rectangle.Empty;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (popup != null))
            {
                popup.Dispose();
                popup = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets or sets the font to use for text in the popup.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Font Font
        {
            get
            {
                EnsurePopupCreated();
                return popup.Font;
            }
            set
            {
                EnsurePopupCreated();
                popup.Font = value;
            }
        }

        /// <summary>
        /// Hides the parameter info popup.
        /// </summary>
        public void Hide()
        {
            // The handler is removed even when the popup is already hidden; the state is reset
            // only when it was actually visible.
            intelliPrompt.SyntaxEditor.EditModeHandlerRemove(this);

            if ((popup != null) && (popup.Visible))
            {
                popup.HidePopup(null);
                context = null;
                parameterIndex = 0;
                validTextRange = TextRange.Deleted;
            }
        }

        /// <summary>
        /// Gets or sets whether the hide the parameter info popup when the parent form is deactivated.
        /// </summary>
        [Category("Behavior")]
        [Description("Whether to hide the parameter info when the parent form is deactivated.")]
        [DefaultValue(false)]
        public Boolean HideOnParentFormDeactivate
        {
            get { return this.hideOnParentFormDeactivate; }
            set
            {
                this.hideOnParentFormDeactivate = value;
            }
        }

        /// <summary>
        /// Gets the possible parameter information.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public StringCollection Info
        {
            get { return this.info; }
        }

        /// <summary>
        /// Gets or sets the maximum width for the popup.
        /// </summary>
        [Category("Appearance")]
        [Description("The maximum width of the popup.")]
        [DefaultValue(0)]
        public Int32 MaximumWidth
        {
            get { return this.maximumWidth; }
            set
            {
                this.maximumWidth = value;
            }
        }

        /// <summary>
        /// Measures the contents of the popup and resizes it as needed.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <returns>Whether or not the popup is showing.</returns>
        public Boolean MeasureAndResize(Point location)
        {
            // With no overloads there is nothing to show, and callers treat false as "do not
            // display".
            if (info.Count == 0)
                return false;

            EnsurePopupCreated();

            // Set the selected index
            selectedIndex = Math.Max(0, Math.Min(info.Count - 1, selectedIndex));

            // Determine the markup
            string markupText = info[selectedIndex];
            if (info.Count > 1)
            {
                // With several overloads a header is added with clickable arrows and a counter,
                // for example "2 of 3", using the one-based position.
                markupText = String.Format("<a href=\"ParameterInfo:SelectPrevious\"><img src=\"glyph:UpArrow\"/></a> {0} of {1} <a href=\"ParameterInfo:SelectNext\"><img src=\"glyph:DownArrow\"/></a> &nbsp;{2}",
                    selectedIndex + 1,
                    info.Count,
                    markupText);
            }

            // Determine the maximum width
            var maxWidth = Math.Min(this.maximumWidth > 0 ? this.maximumWidth : Int32.MaxValue, Screen.FromPoint(location).WorkingArea.Width);

            popup.MaxWidth = maxWidth;
            popup.MarkupText = markupText;

            popup.ResizePopup();
            popup.Invalidate();

            return true;
        }

        /// <summary>
        /// Gets or sets the character that separates parameters for automated ParameterIndex updating.
        /// </summary>
        [Category("Behavior")]
        [Description("The character that separates parameters for automated ParameterIndex updating.")]
        [DefaultValue(',')]
        public Char ParameterDelimiterCharacter
        {
            get { return this.parameterDelimiterCharacter; }
            set
            {
                this.parameterDelimiterCharacter = value;
            }
        }

        /// <summary>
        /// Gets or sets the index of the currently relevant parameter.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Int32 ParameterIndex
        {
            get { return this.parameterIndex; }
            set {
                if (parameterIndex != value)
                {
                    parameterIndex = value;
                    // The change event fires only while visible, so setting the value while hidden
                    // is silent.
                    if (Visible)
                        intelliPrompt.SyntaxEditor.RaiseIntelliPromptParameterInfoParameterIndexChangedEvent(System.EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gets or sets the index of the selected item.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Int32 SelectedIndex
        {
            get { return this.selectedIndex; }
            set
            {
                if (selectedIndex != value)
                {
                    selectedIndex = value;
                    if (Visible)
                        intelliPrompt.SyntaxEditor.RaiseIntelliPromptParameterInfoSelectedIndexChangedEvent(System.EventArgs.Empty);

                    if (popup != null)
                    {
                        // A visible popup is rebuilt for the new overload at its current place,
                        // which may change its size.
                        MeasureAndResize(popup.Location);
                        popup.Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Selects the next item in the parameter info list.
        /// </summary>
        public void SelectNext()
        {
            // Wraps around both ways: Next from the last goes to 0, Previous from 0 goes to the
            // last.
            if (SelectedIndex >= info.Count - 1)
                SelectedIndex = 0;
            else
                SelectedIndex += 1;
        }

        /// <summary>
        /// Selects the previous item in the parameter info list.
        /// </summary>
        public void SelectPrevious()
        {
            if (SelectedIndex <= 0)
                SelectedIndex = info.Count-1;
            else
                SelectedIndex -= 1;
        }

        /// <summary>
        /// Shows the popup relative to the specified offset.
        /// </summary>
        /// <param name="offset">The offset.</param>
        public void Show(Int32 offset)
        {
            // Clamped so a caller's offset past the end still maps to a real character; an empty
            // document gives -1, which becomes 0.
            offset = Math.Max(0, Math.Min(intelliPrompt.SyntaxEditor.Document.Length-1, offset));
            Rectangle targetBounds = intelliPrompt.SyntaxEditor.SelectedView.GetCharacterBounds(offset);
            Rectangle caretBounds = intelliPrompt.SyntaxEditor.SelectedView.GetCharacterBounds(intelliPrompt.SyntaxEditor.SelectedView.Selection.EndOffset);
            // If the caret is on screen, the anchor spans both the target and caret rows so the
            // popup covers neither.
            if (intelliPrompt.SyntaxEditor.SelectedView.Bounds.Contains(caretBounds))
                ShowCore(new Rectangle(targetBounds.Left, Math.Min(targetBounds.Top, caretBounds.Top), 1, Math.Max(targetBounds.Bottom, caretBounds.Bottom) - Math.Min(targetBounds.Top, caretBounds.Top)));
            else
                ShowCore(targetBounds);
        }

        /// <summary>
        /// Shows the popup relative to the specified location.
        /// </summary>
        /// <param name="location">The location.</param>
        public void Show(Point location)
        {
            // The location is in screen coordinates and is turned into editor client coordinates,
            // which ShowCore expects.
            Rectangle targetBounds = new Rectangle(location, new Size(1, 0));
            targetBounds = intelliPrompt.SyntaxEditor.RectangleToClient(targetBounds);
            ShowCore(targetBounds);
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Object Tag
        {
            get { return this.tag; }
            set
            {
                this.tag = value;
            }
        }

        /// <summary>
        /// Counts delimiters from the start of the valid range up to the caret, clipped to the
        /// range end; returns false only when tracking is off.
        /// </summary>
        public Boolean UpdateParameterIndex()
        {
            // A '\0' delimiter turns off automatic index tracking.
            if ((validTextRange.IsDeleted) || (parameterDelimiterCharacter == '\x0'))
                return false;

            Int32 index = 0;
            Int32 stopOffset;
            Int32 relStopOffset = Math.Min(intelliPrompt.SyntaxEditor.Caret.Offset, validTextRange.EndOffset);
            TextStream scan = intelliPrompt.SyntaxEditor.Document.GetTextStream(validTextRange.StartOffset);
            // Only characters at the start of a token count, so delimiters inside strings or
            // comments are skipped.
            while (scan.Offset < relStopOffset)
            {
                if (scan.IsAtTokenStart)
                {
                    switch (scan.Character)
                    {
                        case '<':
                            // Nested brackets are skipped as a whole so commas inside them are not
                            // counted; '<' counts only when the token is paired, so it is skipped
                            // when it acts as a comparison.
                            if (scan.Token.IsPaired)
                            {
                                stopOffset = 0;
                                while (scan.Offset < relStopOffset)
                                {
                                    if ((scan.Character == '>') && (scan.Token.IsPaired))
                                    {
                                        if (--stopOffset == 0)
                                            break;
                                    }
                                    else if ((scan.Character == '<') && (scan.Token.IsPaired))
                                        ++stopOffset;

                                    scan.ReadCharacter();
                                }
                                goto STOP_SCAN;
                            }
                            break;

                        case '(':
                            stopOffset = 0;
                            while (scan.Offset < relStopOffset)
                            {
                                if (scan.Character == ')')
                                {
                                    if (--stopOffset == 0)
                                        break;
                                }
                                else if (scan.Character == '(')
                                    ++stopOffset;

                                scan.ReadCharacter();
                            }
                            goto STOP_SCAN;

                        case '{':
                            stopOffset = 0;
                            while (scan.Offset < relStopOffset)
                            {
                                if (scan.Character == '}')
                                {
                                    if (--stopOffset == 0)
                                        break;
                                }
                                else if (scan.Character == '{')
                                    ++stopOffset;

                                scan.ReadCharacter();
                            }
                            goto STOP_SCAN;

                        case '[':
                            stopOffset = 0;
                            while (scan.Offset < relStopOffset)
                            {
                                if (scan.Character == ']')
                                {
                                    if (--stopOffset == 0)
                                        break;
                                }
                                else if (scan.Character == '[')
                                    ++stopOffset;

                                scan.ReadCharacter();
                            }
                            goto STOP_SCAN;
                    }

                    // A close delimiter before the caret means the caret has left the call, so the
                    // popup hides.
                    if (scan.Character == closeDelimiterCharacter)
                    {
                        if (Visible)
                            Hide();

                        return true;
                    }

                    if (scan.Character == parameterDelimiterCharacter)
                        ++index;
                }
              STOP_SCAN:
                scan.ReadCharacter();
            }
            // The index is zero-based: "f(a, b|" has one delimiter before the caret and gives
            // index 1.
            ParameterIndex = index;

            return true;
        }

        /// <summary>
        /// Gets or sets the <see cref="TextRange"/> in which this parameter info instance remains valid.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TextRange ValidTextRange
        {
            get { return this.validTextRange; }
            set
            {
                this.validTextRange = value;
            }
        }

        /// <summary>
        /// Gets whether the parameter info is visible.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Boolean Visible
        {
            get
            {
                return ((popup != null) && (popup.Visible));
            }
        }
    }
}
