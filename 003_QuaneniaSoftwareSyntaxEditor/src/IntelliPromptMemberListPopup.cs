using QuaneniaSoftware.WinUICore;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor
{
    /// <summary>
    /// Represents the popup portion of an IntelliSense member list.
    /// </summary>
    internal class IntelliPromptMemberListPopup : PopupControl
    {

        // Private members
        private CancelEventArgs cancelEventArgs;
        /// <summary>
        /// Created once in the constructor and disposed only in Dispose, so every member except
        /// Dispose may assume it is non-null.
        /// </summary>
        private MarkupLabelPopup descriptionTip;
        private IntelliPrompt intelliPrompt;
        private IntelliPromptMemberListBox listBox;
        private IIntelliPromptMemberListPopupTarget target;
        /// <summary>
        /// Timer slot shared with the owning editor; the tick handler is registered against this
        /// ID, so it must be unique among that editor's universal timers.
        /// </summary>
        private int universalTimerID;

        /// <summary>
        /// Delay in milliseconds between the last selection or scroll change and the description
        /// tip appearing.
        /// </summary>
        private const int DescriptionTipInterval = 400;

        /// <summary>
        /// Initializes an instance of the <see cref="IntelliPromptMemberListPopup"/> class.
        /// </summary>
        /// <param name="intelliPrompt">The parent <see cref="IntelliPrompt"/> instance.</param>
        /// <param name="target">The owner of the popup.</param>
        /// <param name="universalTimerID">The ID of the universal timer to use for the description tip.</param>
        public IntelliPromptMemberListPopup(IntelliPrompt intelliPrompt, IIntelliPromptMemberListPopupTarget target, int universalTimerID)
        {
            // Required for designer support
            InitializeComponent();

            this.intelliPrompt = intelliPrompt;
            this.target = target;
            this.universalTimerID = universalTimerID;

            // The popup is closed explicitly by its target, not when it loses focus, because focus
            // is moved back to the editor after each mouse interaction.
            AutoClose = false;
            DropShadowEnabled = intelliPrompt.DropShadowEnabled;

            descriptionTip = new MarkupLabelPopup(intelliPrompt);

            // The editor keeps this handler until Dispose registers null for the same ID; skipping
            // that would leave the editor calling into a disposed popup.
            intelliPrompt.SyntaxEditor.RegisterUniversalTimerHandler(universalTimerID, new SyntaxEditor.UniversalTimerHandler(ProcessUniversalTimerTick));
        }

        /// <summary>
        /// Required method for Designer support - do not modify the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.listBox = new IntelliPromptMemberListBox();
            this.SuspendLayout();
            // 
            // listBox
            // 
            this.listBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.listBox.Location = new System.Drawing.Point(4, 4);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(284, 53);
            this.listBox.Sorted = true;
            this.listBox.TabIndex = 0;
            this.listBox.VirtualSelectedIndex = -1;
            this.listBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listBox_KeyDown);
            this.listBox.Click += new System.EventHandler(this.listBox_Click);
            this.listBox.DoubleClick += new System.EventHandler(this.listBox_DoubleClick);
            this.listBox.IsSelectionVirtualChanged += new System.EventHandler(this.listBox_IsSelectionVirtualChanged);
            this.listBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.listBox_MouseUp);
            this.listBox.Scroll += new System.EventHandler(this.listBox_Scroll);
            this.listBox.SelectedIndexChanged += new System.EventHandler(this.listBox_SelectedIndexChanged);
            // 
            // IntelliPromptMemberListPopup
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 61);
            this.ControlBox = false;
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.listBox});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IntelliPromptMemberListPopup";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Handles the Click event of the <see cref="IntelliPromptMemberListPopup.listBox"/> control
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void listBox_Click(object sender, EventArgs e)
        {
            // A click that lands on no item leaves SelectedIndex at -1 and must not complete.
            if (intelliPrompt.MemberList.CompleteOnSingleClickEnabled && (listBox.SelectedIndex != -1))
                target.Complete();
        }

        /// <summary>
        /// Handles the DoubleClick event of the <see cref="IntelliPromptMemberListPopup.listBox"/> control
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void listBox_DoubleClick(object sender, EventArgs e)
        {
            if (listBox.SelectedIndex != -1)
                target.Complete();
        }

        /// <summary>
        /// Handles the IsSelectionVirtualChanged event of the <see cref="IntelliPromptMemberListPopup.listBox"/> control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void listBox_IsSelectionVirtualChanged(object sender, EventArgs e)
        {
            RestartDescriptionTipTimer();
        }

        /// <summary>
        /// Handles the KeyDown event of the <see cref="IntelliPromptMemberListPopup.listBox"/> control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void listBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // Only handle if a valid item was selected
                    if (listBox.SelectedIndex == -1)
                        break;

                    target.Complete();
                    break;

                case Keys.Escape:
                    target.Abort();
                    break;
            }
        }

        /// <summary>
        /// Handles the MouseUp event of the <see cref="IntelliPromptMemberListPopup.listBox"/> control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void listBox_MouseUp(object sender, MouseEventArgs e)
        {
            // Focus goes back to the editor after a mouse interaction so typing continues in the
            // document while the list stays open.
            target.Focus();
        }

        /// <summary>
        /// Handles the Scroll event of the <see cref="IntelliPromptMemberListPopup.listBox"/> control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void listBox_Scroll(object sender, EventArgs e)
        {
            // Scrolling can move the selected item out of view, so any shown tip is hidden and the
            // visibility check runs again after the delay.
            RestartDescriptionTipTimer();
            target.Focus();
        }

        /// <summary>
        /// Handles the SelectedIndexChanged event of the <see cref="IntelliPromptMemberListPopup.listBox"/> control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void listBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Listeners are told first, so a description they set in response is available when
            // the timer later fires.
            target.RaiseIntelliPromptMemberListSelectedItemChangedEvent(EventArgs.Empty);
            RestartDescriptionTipTimer();
        }

        /// <summary>
        /// Returns whether the specified point falls inside the description tip.
        /// </summary>
        /// <param name="pt">The <see cref="Point"/> to test.</param>
        /// <returns>Whether the point falls within the description tip.</returns>
        internal bool DescriptionTipContainsLocation(Point pt)
        {
            return ((descriptionTip != null) && (descriptionTip.Visible) && (descriptionTip.RectangleToScreen(descriptionTip.ClientRectangle).Contains(pt)));
        }

        /// <summary>
        /// Gets or sets the font to be used by the description tip.
        /// </summary>
        internal Font DescriptionTipFont
        {
            get { return descriptionTip.Font; }
            set { descriptionTip.Font = value; }
        }

        /// <summary>
        /// Gets whether the description tip contains the input focus.
        /// </summary>
        internal bool DescriptionTipContainsFocus
        {
            get
            {
                return ((descriptionTip != null) && (descriptionTip.ContainsFocus));
            }
        }

        /// <summary>
        /// Hides the description tip.
        /// </summary>
        private void HideDescriptionTip()
        {
            if ((descriptionTip != null) && (descriptionTip.Visible))
            {
                // The tip is only hidden when visible; clearing MarkupText makes the next
                // UpdateDescriptionTip see a change and re-measure even for the same item.
                descriptionTip.HidePopup(null);
                descriptionTip.MarkupText = null;
            }
        }

        /// <summary>
        /// Gets the member list list box.
        /// </summary>
        internal IntelliPromptMemberListBox ListBox
        {
            get { return listBox; }
        }

        /// <summary>
        /// Processes a universal timer tick.
        /// </summary>
        /// <param name="syntaxEditor">The <see cref="SyntaxEditor"/> instance.</param>
        private void ProcessUniversalTimerTick(SyntaxEditor syntaxEditor)
        {
            UpdateDescriptionTip();
        }

        /// <summary>
        /// Restarts the internal tip timer.
        /// </summary>
        internal void RestartDescriptionTipTimer()
        {
            // Stop, hide, then start: every selection or scroll change pushes the tip out by the
            // full interval, so it appears only once the selection settles.
            intelliPrompt.SyntaxEditor.StopUniversalTimer(universalTimerID);
            HideDescriptionTip();
            intelliPrompt.SyntaxEditor.StartUniversalTimer(universalTimerID, DescriptionTipInterval);
        }

        internal void SetDropShadowEnabled(bool value)
        {
            this.DropShadowEnabled = value;
            if (descriptionTip != null)
                descriptionTip.DropShadowEnabled = value;
        }

        /// <summary>
        /// Updates the description tip.
        /// </summary>
        internal void UpdateDescriptionTip()
        {
            // Hide the tip if it's not needed
            if (!Visible)
            {
                HideDescriptionTip();
                return;
            }

            // Hide the tip if the selected item is virtual
            if (listBox.IsSelectionVirtual)
            {
                HideDescriptionTip();
                return;
            }

            // Hide the tip if the item is not visible
            if ((listBox.SelectedIndex < listBox.TopIndex) || (listBox.SelectedIndex >= listBox.TopIndex + listBox.ItemsVisible))
            {
                HideDescriptionTip();
                return;
            }

            // Get the description
            string markupText = ((IntelliPromptMemberListItem)listBox.SelectedItem).Description;
            // A blank description gives listeners one chance to supply it on demand; if it is
            // still blank the tip stays hidden.
            if ((markupText == null) || (markupText.Trim().Length == 0))
            {
                target.RaiseIntelliPromptMemberListItemDescriptionRequestedEvent(EventArgs.Empty);
                markupText = ((IntelliPromptMemberListItem)listBox.SelectedItem).Description;
                if ((markupText == null) || (markupText.Trim().Length == 0))
                {
                    HideDescriptionTip();
                    return;
                }
            }

            // Get the quick info max width
            var maxWidth = int.MaxValue;
            // A QuickInfo MaximumWidth of zero or less means no limit for the tip either.
            if ((intelliPrompt != null) && (intelliPrompt.QuickInfo != null) && (intelliPrompt.QuickInfo.MaximumWidth > 0))
                maxWidth = intelliPrompt.QuickInfo.MaximumWidth;

            // Initialize the tip
            if (descriptionTip.MarkupText != markupText)
            {
                descriptionTip.MaxWidth = maxWidth;
                descriptionTip.MarkupText = markupText;
                descriptionTip.ResizePopup();
            }

            // Determine its location
            Rectangle selectedItemRectangle = listBox.GetItemRectangle(listBox.SelectedIndex);
            // The tip's top edge lines up with the selected row, 2 pixels past the list's right
            // edge.
            Point tipLocation = listBox.PointToScreen(new Point(listBox.Right + 2, selectedItemRectangle.Top));
            // The 7 extra pixels leave room for the tip's border and shadow when testing whether
            // it fits on screen.
            int tipWidth = descriptionTip.Width + 7;

            // Should it instead be displayed on the left?
            Rectangle workingArea = Screen.FromPoint(tipLocation).WorkingArea;
            // When the tip does not fit on the right, it moves to the left side if it fits there;
            // otherwise it stays on whichever side has more room and is narrowed, to no less than
            // 50 pixels.
            if (tipLocation.X + tipWidth > workingArea.Right)
            {
                Point tipLocation2 = listBox.PointToScreen(new Point(listBox.Left - 3, selectedItemRectangle.Top));
                if (tipLocation2.X - tipWidth > workingArea.Left)
                {
                    tipLocation = new Point(tipLocation2.X - tipWidth, tipLocation.Y);
                }
                else if (workingArea.Right - tipLocation.X > tipLocation2.X - workingArea.Left)
                {
                    descriptionTip.MaxWidth = Math.Min(maxWidth, Math.Max(50, workingArea.Right - tipLocation.X));
                    descriptionTip.ResizePopup();
                }
                else
                {
                    descriptionTip.MaxWidth = Math.Min(maxWidth, Math.Max(50, tipLocation2.X - workingArea.Left));
                    descriptionTip.ResizePopup();
                    // The width is read again because ResizePopup may have narrowed the tip, and
                    // it must end 7 pixels left of the list.
                    tipLocation = new Point(tipLocation2.X - descriptionTip.Width - 7, tipLocation.Y);
                }
            }

            // Is it covering the caret?
            Rectangle caretBounds = intelliPrompt.SyntaxEditor.RectangleToScreen(intelliPrompt.SyntaxEditor.Caret.Bounds);
            // When the tip overlaps the caret line vertically, it is moved above the caret with a
            // gap of a tenth of the font height.
            if ((tipLocation.Y < caretBounds.Bottom) && (tipLocation.Y + descriptionTip.Height > caretBounds.Top))
                tipLocation.Y = caretBounds.Top - descriptionTip.Height - (this.Font.Height / 10);

            // Display the tip
            descriptionTip.Location = tipLocation;
            descriptionTip.ShowPopup(this, false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (intelliPrompt != null)
                {
                    intelliPrompt.SyntaxEditor.RegisterUniversalTimerHandler(universalTimerID, null);
                    intelliPrompt = null;
                }

                if (descriptionTip != null)
                {
                    descriptionTip.Dispose();
                    descriptionTip = null;
                }

                if (listBox != null)
                {
                    listBox.Dispose();
                    listBox = null;
                }
            }

            base.Dispose(disposing);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);

            if (Controls.Count > 0)
                SelectNextControl(Controls[0], true, true, true, true);
        }

        protected override void OnHidden(EventArgs e)
        {
            base.OnHidden(e);

            HideDescriptionTip();

            // Passes the same args that the closing step filled in, so listeners learn whether the
            // close completed or was cancelled.
            target.RaiseIntelliPromptMemberListClosedEvent(cancelEventArgs);
        }

        protected override void OnHiding(KeyPressEventArgs e)
        {
            // Closing starts as cancelled and becomes a completion only when DialogResult is OK;
            // listeners may change either way before auto-complete runs.
            HideDescriptionTip();

            base.OnHiding(e);

            cancelEventArgs = new CancelEventArgs(true);
            if (this.DialogResult == DialogResult.OK)
                cancelEventArgs.Cancel = false;
            target.RaiseIntelliPromptMemberListClosingEvent(cancelEventArgs);

            if (!cancelEventArgs.Cancel)
                target.PerformAutoComplete(e);

            target.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            if (listBox != null)
            {
                // The 4-pixel inset on every side keeps the raised 3D border drawn in
                // OnPaintBackground visible around the list.
                var listBoxBounds = new Rectangle(ClientRectangle.Left + 4, ClientRectangle.Top + 4, ClientRectangle.Width - 8, ClientRectangle.Height - 8);
                if (listBox.Bounds != listBoxBounds)
                    ListBox.Bounds = listBoxBounds;
            }

            base.OnLayout(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(SystemBrushes.Control, ClientRectangle);
            ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Raised);
        }

    }
}
