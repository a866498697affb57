/*
 * An owner-drawn WinForms list box shows member-list items and picks the item that best matches
 * typed text. SelectByText tries a prefix match first, then a looser word or capital-letter match,
 * and finally shorter and shorter prefixes of the text. A full match becomes a real, highlighted
 * selection, and a partial match becomes a "virtual" selection that is drawn without the
 * highlight. The virtualSelection flag is shared state: the VirtualSelectedIndex setter sets it,
 * the SelectedIndex override clears it, and OnDrawItem and each item's OnRender read it to choose
 * colors. Row height follows the font and image list, and a Scroll event is raised from WndProc
 * after the base control handles scroll messages.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using QuaneniaSoftware.Win32;

namespace QuaneniaSoftware.SyntaxEditor {
    [ToolboxItem(false)]
    public class IntelliPromptMemberListBox : System.Windows.Forms.ListBox {
        /// <summary>
        /// Raised only when the virtual flag actually flips, by either the VirtualSelectedIndex
        /// setter or the SelectedIndex override.
        /// </summary>
        public event EventHandler IsSelectionVirtualChanged;
        public event EventHandler Scroll;
        private ImageList imageList;
        private bool requiresExactMatch;
        private bool caseSensitiveMatch = true;
        /// <summary>
        /// True when the current selection came through VirtualSelectedIndex as a partial match,
        /// and false after any assignment through the SelectedIndex override.
        /// </summary>
        private bool virtualSelection;

        /// <summary>
        /// OwnerDrawFixed sends every row through OnDrawItem at one shared ItemHeight, and that
        /// height is computed after Font is assigned because it depends on FontHeight.
        /// </summary>
        public IntelliPromptMemberListBox() : base() {
            DrawMode = DrawMode.OwnerDrawFixed;
            Font = SystemInformation.MenuFont;
            BackColor = GetBackColor();
            UpdateItemHeight();
        }

        /// <summary>
        /// The widest item text, measured with a temporary Graphics, plus ItemHeight for the square
        /// icon column and 8 pixels of padding; for example, widest text 120 and ItemHeight 16 give
        /// 144.
        /// </summary>
        internal int IdealWidth {
            get {
                int maxWidth = 0;
                Graphics g = CreateGraphics();
                foreach (IntelliPromptMemberListItem item in Items)
                    maxWidth = Math.Max(maxWidth, item.GetDesiredWidth(g, this));
                g.Dispose();

                maxWidth += this.ItemHeight + 8;

                return maxWidth;
            }
        }

        /// <summary>
        /// Moves the view three rows, clamped to the last item index; ScrollUp clamps at the first
        /// row instead.
        /// </summary>
        internal void ScrollDown() {
            SetTopIndex(Math.Min(this.Items.Count - 1, this.TopIndex + 3));
        }

        internal void ScrollUp() {
            SetTopIndex(Math.Max(0, this.TopIndex - 3));
        }

        /// <summary>
        /// Returns true only when the loose-match fallback in pre-text mode finds more than one
        /// candidate; every other path returns false. If nothing matches at all, the first item
        /// becomes the virtual selection.
        /// </summary>
        internal bool SelectByText(bool matchBasedOnItemPreText, int maximumMembers, string text) {
            // Keeps the previous selected index and flag so the list is repainted only when the
            // selection or its style changes.
            int oldTopIndex = this.SelectedIndex;
            bool oldIsSelectionvirtual = this.IsSelectionVirtual;
            ObjectCollection items = this.Items;

            bool multipleMatches = false;
            // Pre-text mode matches against AutoCompletePreText, or Text when that is null, with a
            // manual scan; the other mode uses ListBox.FindString on the displayed text.
            if (matchBasedOnItemPreText) {
                int searchLength = text.Length;

                if (searchLength > 0) {
                    int index = -1;
                    // The first item that starts with the text, ignoring case, is kept as a
                    // candidate; a later case-sensitive (and, if required, ordinal-exact) match
                    // replaces it. After a candidate is found, the first non-matching item ends
                    // the scan, so only one contiguous run of matches counts. For example, "ab"
                    // against "ABC", "abd" picks index 1.
                    for (int i = 0; i < items.Count; i++) {
                        // Skip items whose text starts with "*"
                        if (!((IntelliPromptMemberListItem)items[i]).Text.StartsWith("*")) {
                            string itemText = ((IntelliPromptMemberListItem)items[i]).AutoCompletePreText;
                            if (itemText == null)
                                itemText = ((IntelliPromptMemberListItem)items[i]).Text;

                            if (string.Compare(text, 0, itemText, 0, searchLength, true) == 0) {
                                if (index == -1) {
                                    // With RequiresExactMatch, the first candidate must equal the
                                    // whole text, ignoring case.
                                    if (!this.RequiresExactMatch || text.Equals(itemText, StringComparison.OrdinalIgnoreCase))
                                        index = i;
                                }

                                // Return if not doing a case sensitive match
                                if (!this.CaseSensitiveMatch)
                                    break;

                                // Skip other comparisons if we don't have an actual match
                                if ((string.Compare(text, 0, itemText, 0, searchLength, false) != 0) || (this.RequiresExactMatch && (!text.Equals(itemText, StringComparison.Ordinal))))
                                    continue;

                                index = i;
                                break;
                            }
                            else if (index != -1)
                                break;
                        }
                    }

                    // Validate that we have an actual match
                    if (index == -1) {
                        // Reached when no item starts with the text: it looks for items that
                        // contain the text after an underscore, contain it with its first letter
                        // capitalized, or whose capitals spell it. Take(2) is enough to tell one
                        // candidate from several.
                        var softMatches = items.OfType<IntelliPromptMemberListItem>().Select((x, i) => new {
                                Match = IsSoftMatch(x.AutoCompletePreText ?? x.Text, text),
                                i
                        }).Where(x => x.Match).Take(2).ToArray();

                        // Set the selected index to it
                        if (softMatches.Any()) {
                            index = softMatches.First().i;
                            multipleMatches = softMatches.Length > 1;
                        }
                    }

                    // Select the item if there is an item in the list that starts with the specified text
                    if (index != -1) {
                        // Centers the selection: with index 20, 30 items and maximumMembers 9, the
                        // top row becomes 20 - 4 = 16.
                        int visible = Math.Min(this.Items.Count, maximumMembers);
                        SetTopIndex(Math.Max(0, index - visible / 2));
                        this.SelectedIndex = index;

                        if ((index != oldTopIndex) || (oldIsSelectionvirtual != this.virtualSelection))
                            this.Invalidate();
                        return multipleMatches;
                    }
                }

                // The appended space makes the first truncation remove only that space, so the
                // full text is tried as a prefix first. Without exact matching, the first try is
                // the text minus its last character.
                if (this.RequiresExactMatch)
                    text += " ";
                // Shortens the text one character at a time and virtually selects the first item
                // whose pre-text starts with it. Unlike the first scan, this one does not skip
                // items that start with an asterisk. Once the text is shortened to empty, the
                // zero-length compare matches item 0.
                while (text.Length > 0) {
                    // Reduce the search string by a letter
                    text = text.Substring(0, text.Length - 1);
                    searchLength = text.Length;
                    for (int i = 0; i < items.Count; i++) {
                        string itemText = ((IntelliPromptMemberListItem)items[i]).AutoCompletePreText;

                        if (itemText == null)
                            itemText = ((IntelliPromptMemberListItem)items[i]).Text;

                        if (string.Compare(text, 0, itemText, 0, searchLength, true) == 0) {
                            this.VirtualSelectedIndex = i;

                            if ((i != oldTopIndex) || (!oldIsSelectionvirtual))
                                this.Invalidate();
                            return multipleMatches;
                        }
                    }
                }
            }
            else {
                int searchLength = text.Length;

                // Search for the first match
                if (searchLength > 0) {
                    // FindString returns the first item whose displayed text (ToString, which is
                    // Text) starts with the string, ignoring case.
                    int firstMatchIndex = this.FindString(text);
                    if (firstMatchIndex != -1) {
                        // Without exact matching, FindString's result stands unless a
                        // case-sensitive match follows it; with exact matching, the index starts
                        // at -1 and must be confirmed below.
                        int lastMatchIndex = this.RequiresExactMatch ? -1 : firstMatchIndex;

                        if (this.RequiresExactMatch) {
                            // Walks the items that equal the text ignoring case, keeping the first
                            // one but preferring an ordinal-equal one; the first non-equal item
                            // ends the walk.
                            for (int i = firstMatchIndex; i < items.Count; i++) {
                                string itemText = ((IntelliPromptMemberListItem)items[i]).Text;
                                if (!text.Equals(itemText, StringComparison.OrdinalIgnoreCase))
                                    break;

                                if (lastMatchIndex == -1)
                                    lastMatchIndex = i;

                                if (text.Equals(itemText, StringComparison.Ordinal)) {
                                    lastMatchIndex = i;
                                    break;
                                }
                            }
                        }
                        else if (this.CaseSensitiveMatch) {
                            // Among the run of case-insensitive prefix matches, the first
                            // case-sensitive one wins; if there is none, FindString's first result
                            // is kept.
                            for (int i = firstMatchIndex; i < items.Count; i++) {
                                string itemText = ((IntelliPromptMemberListItem)items[i]).Text;
                                if (string.Compare(text, 0, itemText, 0, searchLength, true) != 0)
                                    break;

                                if (string.Compare(text, 0, itemText, 0, searchLength, false) == 0) {
                                    lastMatchIndex = i;
                                    break;
                                }
                            }
                        }

                        // Validate that we have an actual match
                        if (lastMatchIndex == -1) {
                            // Only reachable with RequiresExactMatch when some item starts with
                            // the text but none equals it; only the first loose match is taken, so
                            // multipleMatches stays false here.
                            var softMatch = items.OfType<IntelliPromptMemberListItem>().Select((x, i) => new {
                                Match = IsSoftMatch(x.AutoCompletePreText ?? x.Text, text),
                                i
                            }).FirstOrDefault(x => x.Match);

                            if (softMatch != null) {
                                lastMatchIndex = softMatch.i;
                            }
                        }

                        // Select the item if there is an item in the list that starts with the specified text
                        if (lastMatchIndex != -1) {
                            int visible = Math.Min(this.Items.Count, maximumMembers);
                            SetTopIndex(Math.Max(0, lastMatchIndex - visible / 2));
                            this.SelectedIndex = lastMatchIndex;

                            if ((lastMatchIndex != oldTopIndex) || (oldIsSelectionvirtual != this.virtualSelection))
                                this.Invalidate();
                            return multipleMatches;
                        }
                    }
                }

                if (this.RequiresExactMatch)
                    text += " ";
                // The searchLength guard skips shortening entirely when the original text was
                // empty.
                while (searchLength > 0 && text.Length > 0) {
                    // Reduce the search string by a letter
                    text = text.Substring(0, text.Length - 1);
                    int newSelectedIndex = this.FindString(text);
                    if (newSelectedIndex != -1) {
                        this.VirtualSelectedIndex = newSelectedIndex;

                        if ((newSelectedIndex != oldTopIndex) || (!oldIsSelectionvirtual))
                            this.Invalidate();
                        return multipleMatches;
                    }
                }
            }

            // Fallback: the first row becomes a virtual selection.
            this.VirtualSelectedIndex = 0;
            if ((0 != oldTopIndex) || (!oldIsSelectionvirtual))
                this.Invalidate();

            return multipleMatches;
        }

        private static bool IsSoftMatch(string text, string search) {
            return IsWordMatch(text, search) || IsCamelMatch(text, search);
        }

        /// <summary>
        /// True when the lowercased text contains "_" plus the lowercased search, or, for searches
        /// of two or more characters, when the text contains the search with its first letter
        /// capitalized (case-sensitive); so "GetValue" matches "value", and a single letter matches
        /// only after an underscore.
        /// </summary>
        private static bool IsWordMatch(string text, string search) {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
                return false;

            var lower = text.ToLowerInvariant();
            var lowerSearch = search.ToLowerInvariant();

            if (!lower.Contains("_" + lowerSearch)) {
                if (search.Length > 1) {
                    return text.Contains(char.ToUpper(search[0]) + search.Substring(1));
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// The uppercase letters of the text, in order, must equal the uppercased search with none
        /// skipped. "GetValueOrDefault" matches "gvo" because G, V and O line up, but not "gvd",
        /// where O is compared to D. Text that does not start with a capital or is entirely
        /// uppercase never matches.
        /// </summary>
        private static bool IsCamelMatch(string text, string search) {
            if (string.IsNullOrEmpty(search) || string.IsNullOrEmpty(text))
                return false;

            if (search.Length < 2)
                return false;

            search = search.ToUpperInvariant();

            if (!char.IsUpper(text[0]))
                return false;

            if (text.ToUpperInvariant() == text)
                return false;

            // Enumerate all capitalized characters
            int searchIndex = 0;
            foreach (char c in text) {
                if (char.IsUpper(c)) {
                    if (c != search[searchIndex])
                        return false;

                    if (++searchIndex == search.Length) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writing TopIndex sends LB_SETTOPINDEX, which WndProc turns into a Scroll event, so
        /// unchanged values are not written.
        /// </summary>
        private void SetTopIndex(int value) {
            if (this.TopIndex != value)
                this.TopIndex = value;
        }

        private void UpdateItemHeight() {
            // The taller of the image height and the font height plus 2; for example, 16-pixel
            // images with FontHeight 13 give 16.
            this.ItemHeight = Math.Max((imageList != null) ? imageList.ImageSize.Height : 0, this.FontHeight + 2);
        }

        internal int VirtualSelectedIndex {
            get {
                return this.SelectedIndex;
            }
            // The flag is set before base.SelectedIndex, and base is used directly, so the
            // override does not clear the flag again; any handlers run by the base setter already
            // see a virtual selection.
            set {
                bool oldvirtualSelection = this.virtualSelection;
                this.virtualSelection = true;
                base.SelectedIndex = value;
                if (!oldvirtualSelection)
                    this.OnIsSelectionVirtualChanged(EventArgs.Empty);
            }
        }

        [Category("Behavior"), DefaultValue(true), Description("Whether to match items using case sensitive comparisons.")]
        public bool CaseSensitiveMatch {
            get {
                return this.caseSensitiveMatch;
            }
            set {
                this.caseSensitiveMatch = value;
            }
        }

        [Category("Behavior"), DefaultValue(null), Description("The ImageList control used by the control.")]
        public ImageList ImageList {
            get {
                return this.imageList;
            }
            set {
                this.imageList = value;
                this.UpdateItemHeight();
            }
        }

        public bool IsSelectionVirtual {
            get {
                return this.virtualSelection;
            }
        }

        public int ItemsVisible {
            get {
                // Integer division counts only whole rows: a 100-pixel client area with 16-pixel
                // rows gives 6.
                return this.ClientSize.Height / this.ItemHeight;
            }
        }

        /// <summary>
        /// Clicking a virtually selected row reassigns the same index through the override, which
        /// turns it into a real, highlighted selection and raises IsSelectionVirtualChanged.
        /// </summary>
        protected override void OnClick(EventArgs e) {
            if (this.virtualSelection) {
                this.SelectedIndex = this.SelectedIndex;
                this.Invalidate();
            }
            base.OnClick(e);
        }

        /// <summary>
        /// In dark theme, rows use light gray with a ControlLight icon margin, and otherwise both
        /// are the Window color. The brushes are shared system or static brushes, so OnDrawItem
        /// does not dispose them.
        /// </summary>
        private static Color GetBackColor() {
            if (!SyntaxEditor.IsDarkThemeEnabled) {
                return SystemColors.Window;
            }

            return Color.LightGray;
        }

        private static Brush GetBackBrush() {
            if (!SyntaxEditor.IsDarkThemeEnabled) {
                return SystemBrushes.Window;
            }

            return Brushes.LightGray;
        }

        private static Color GetMarginBackColor() {
            if (!SyntaxEditor.IsDarkThemeEnabled) {
                return SystemColors.Window;
            }

            return SystemColors.ControlLight;
        }

        private static Brush GetMarginBackBrush() {
            if (!SyntaxEditor.IsDarkThemeEnabled) {
                return SystemBrushes.Window;
            }

            return SystemBrushes.ControlLight;
        }

        protected override void OnDrawItem(DrawItemEventArgs e) {
            // Reapplies the background when the theme has changed since the last paint.
            if (BackColor != GetBackColor()) {
                BackColor = GetBackColor();
            }
            Graphics g = e.Graphics;

            // Make sure there are actually items
            if (e.Index == -1) {
                // An index of -1 means there is no item to draw, so only the background is
                // painted.
                g.FillRectangle(GetBackBrush(), e.Bounds);
                return;
            }

            // Get the item
            IntelliPromptMemberListItem item = (IntelliPromptMemberListItem)Items[e.Index];
            if ((DrawItemState.Selected & e.State) == DrawItemState.Selected) {
                // A virtual selection is painted like an unselected row, so the partial match
                // shows without the highlight bar.
                if (this.virtualSelection) {
                    g.FillRectangle(GetBackBrush(), e.Bounds);
                    if (SyntaxEditor.IsDarkThemeEnabled) {
                        g.FillRectangle(GetMarginBackBrush(), new Rectangle(e.Bounds.Left, e.Bounds.Top, e.Bounds.Height + 3, e.Bounds.Height));
                    }
                }
                else if (imageList != null) {
                    // The icon margin is Height + 3 wide, and the highlight bar starts after the
                    // icon, inset by 1 pixel. With bounds Left 0, Width 200, Height 16, the margin
                    // is 19 wide and the bar runs from x = 20 with width 179 and height 14.
                    g.FillRectangle(GetMarginBackBrush(), new Rectangle(e.Bounds.Left, e.Bounds.Top, e.Bounds.Height + 3, e.Bounds.Height));
                    g.FillRectangle(SystemBrushes.Highlight, new Rectangle(e.Bounds.Left + e.Bounds.Height + 4, e.Bounds.Top + 1, e.Bounds.Width - (e.Bounds.Left + e.Bounds.Height) - 5, e.Bounds.Height - 2));
                }
                else
                    g.FillRectangle(SystemBrushes.Highlight, new Rectangle(e.Bounds.Left + 1, e.Bounds.Top + 1, e.Bounds.Width - 2, e.Bounds.Height - 2));
                Pen focusPen = new Pen(SystemColors.WindowText);
                focusPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                focusPen.Dispose();
            }
            else {
                // Unselected rows get the plain background plus the margin column in dark theme.
                g.FillRectangle(GetBackBrush(), e.Bounds);
                if (SyntaxEditor.IsDarkThemeEnabled) {
                    g.FillRectangle(GetMarginBackBrush(), new Rectangle(e.Bounds.Left, e.Bounds.Top, e.Bounds.Height + 3, e.Bounds.Height));
                }
            }

            // Render the item
            item.OnRender(e, this);
        }

        protected override void OnFontChanged(EventArgs e) {
            base.OnFontChanged(e);
            // Row height depends on FontHeight, so it is recomputed after every font change.
            this.UpdateItemHeight();
        }

        protected virtual void OnIsSelectionVirtualChanged(EventArgs e) {
            if (this.IsSelectionVirtualChanged != null)
                this.IsSelectionVirtualChanged(this, e);
        }

        [Category("Behavior"), DefaultValue(false), Description("Whether a full match only occurs if the text being matched is the same as the matched item's text.")]
        public bool RequiresExactMatch {
            get {
                return this.requiresExactMatch;
            }
            set {
                this.requiresExactMatch = value;
            }
        }

        public override int SelectedIndex {
            get {
                return base.SelectedIndex;
            }
            set {
                // Clearing the flag before the base setter means every normal assignment,
                // including those in SelectByText and OnClick, turns the selection into a real
                // one; the event fires only when the flag goes from true to false.
                bool oldvirtualSelection = this.virtualSelection;
                this.virtualSelection = false;
                base.SelectedIndex = value;
                if (oldvirtualSelection)
                    this.OnIsSelectionVirtualChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// The base runs first, so TopIndex is already updated when Scroll handlers read it; the
        /// event fires for scroll bar messages and for LB_SETTOPINDEX, which setting TopIndex also
        /// sends.
        /// </summary>
        protected override void WndProc(ref Message m) {
            // Call the base
            base.WndProc(ref m);

            // Handle scrolling messages
            switch (m.Msg) {
                case NativeMethods.WM_VSCROLL:
                case NativeMethods.LB_SETTOPINDEX:
                    if (this.Scroll != null)
                        this.Scroll(this, EventArgs.Empty);
                    break;
            }
        }
    }
}
