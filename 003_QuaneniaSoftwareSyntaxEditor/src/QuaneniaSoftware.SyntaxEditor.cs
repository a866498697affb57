using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.WinUICore.Commands;
using ScrollBar = QuaneniaSoftware.WinUICore.ScrollBar;

namespace QuaneniaSoftware.SyntaxEditor {
    #region SyntaxEditor

    /// <summary>
    /// Represents the primary control that contains an <see cref="EditorView"/> and one or more
    /// other views.
    /// </summary>
    public partial class SyntaxEditor : UIControl, ICommandTarget, IWeakEventListener {

        #region Public Properties

        /// <summary>
        /// Gets the collection of column guides for the editor.
        /// </summary>
        /// <value>
        /// The collection of column guides for the editor.
        /// </value>
        [Category("Appearance")]
        [Description("The collection of column guides for the editor.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public ColumnGuideCollection ColumnGuides {
            get {
                return this.columnGuides;
            }
        }

        /// <summary>
        /// Indicates whether the ColumnGuides should be serialized.
        /// </summary>
        /// <returns>
        /// True if the ColumnGuides should be serialized; otherwise, false.
        /// </returns>
        public virtual bool ShouldSerializeColumnGuides() {
            // An empty collection is not serialized, which keeps designer code free of an empty
            // guide list.
            return (this.ColumnGuides.Count > 0);
        }

        /// <summary>
        /// Gets or sets whether to apply background highlighting to the line that the caret is on.
        /// </summary>
        /// <value>
        /// True to apply background highlighting to the line that the caret is on; otherwise, false.
        /// The default is False.
        /// </value>
        [Category("Appearance")]
        [Description("Whether to apply background highlighting to the line that the caret is on.")]
		[DefaultValue(false)]
		public bool CurrentLineHighlightingVisible {
			get {
				return this.currentLineHighlightingVisible;
			}
			set {
				// Skipping an unchanged value avoids a needless repaint.
				if (this.currentLineHighlightingVisible == value) return;
				this.currentLineHighlightingVisible = value;
				ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
			}
		}

        /// <summary>
        /// Gets or sets the cursor used for the control. 
        /// </summary>
        /// <value>
        /// The mouse cursor displayed when the mouse pointer is over the control.  For this property, 
        /// the default is the standard arrow cursor.
        /// </value>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override Cursor Cursor {
            get {
                // An explicitly assigned cursor takes precedence. Assigning null falls back to the
                // base cursor.
                if (this.cursor != null) return this.cursor;
                return base.Cursor;
            }
            set {
                this.cursor = value;
                base.Cursor = value;
            }
        }

        /// <summary>
        /// Gets or sets whether cut/copy operations on a blank line with no selection overwrites the clipboard with
        /// the blank line.
        /// </summary>
        /// <value>
        /// True if cut/copy operations on a blank line with no selection overwrites the clipboard with the blank line;
        /// otherwise, false.  The default is true.
        /// </value>
        [Category("Behavior")]
        [Description("Whether cut/copy operations on a blank line with no selection overwrites the clipboard with the blank line.")]
        [DefaultValue(true)]
        public bool CutCopyBlankLineWhenNoSelection {
            get {
                return this.cutCopyBlankLineWhenNoSelection;
            }
            set {
                this.cutCopyBlankLineWhenNoSelection = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the cutting and copying of text to the clipboard
        /// or dragging text also copies the text in HTML format, which retains
        /// syntax highlighting.
        /// </summary>
        /// <value>
        /// True if text cutting, copying or dragging also copies in HTML format; otherwise, false.
        /// The default is false.
        /// </value>
        [Category("Behavior")]
        [Description("Whether the cutting and copying of text to the clipboard or dragging text also copies the text in HTML format, which retains syntax highlighting.")]
        [DefaultValue(false)]
        public bool CutCopyDragWithHtml {
            get {
                return this.cutCopyDragWithHtml;
            }
            set {
                this.cutCopyDragWithHtml = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the cutting and copying of text to the clipboard
        /// or dragging text also copies the text in RTF format, which retains
        /// syntax highlighting.
        /// </summary>
        /// <value>
        /// True if text cut, copy or drag also copies in RTF format; otherwise, false.
        /// The default is true.
        /// </value>
        [Category("Behavior")]
        [Description("Whether the cutting and copying of text to the clipboard or dragging text also copies the text in RTF format, which retains syntax highlighting.")]
        [DefaultValue(true)]
        public bool CutCopyDragWithRtf {
            get {
                return this.cutCopyDragWithRtf;
            }
            set {
                this.cutCopyDragWithRtf = value;
            }
        }

        /// <summary>
        /// Gets or sets whether a default context menu should be enabled.
        /// </summary>
        /// <value>
        /// True if a defautl context menu should be enabled; otherwise, false.
        /// </value>
        [Category("Behavior")]
        [Description("Whether a default context menu should be enabled.")]
        [DefaultValue(true)]
        public bool DefaultContextMenuEnabled {
            get {
				return this.defaultContextMenuEnabled;
			}
            set {
                this.defaultContextMenuEnabled = value;
            }
        }

        /// <summary>
        /// Gets the default size of the control.
        /// </summary>
        /// <value>
        /// The default System.Drawing.Size of the control.
        /// </value>
        protected override Size DefaultSize {
            get { 
                return new Size(300, 300);
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// See <see cref="UIControl.Dispose(bool)"/> for more information.
        /// </summary>
        protected override void Dispose(bool disposing) {
			if (disposing) {
                this.disposing = true;

				this.DestroySystemCaret();

				this.DisposeUniversalTimer();

				// Remove event handlers
				if (this.editModeHandlers != null) {
					int count = this.editModeHandlers.Count;
					// Walks the handlers from last to first because each removal shrinks the list.
					// The bounds check skips indexes that have already gone, which covers a
					// removal that takes more than one handler with it.
					for (int i = count - 1; i >= 0; i--) {
						if (i < this.editModeHandlers.Count)
							this.EditModeHandlerRemove((ISyntaxEditorEditModeHandler)this.editModeHandlers[i]);
					}
				}

				// Destroy any existing child views
				if (this.ViewExists(EditorViewLocation.UpperLeft))
					this.DestroyView(EditorViewLocation.UpperLeft);

				if (this.ViewExists(EditorViewLocation.Left))
					this.DestroyView(EditorViewLocation.Left);

				if (this.ViewExists(EditorViewLocation.Upper))
					this.DestroyView(EditorViewLocation.Upper);

				if (this.ViewExists(EditorViewLocation.Default))
					this.DestroyView(EditorViewLocation.Default);

				// Dispose the IntelliPrompt
				if (this.intelliPrompt != null) {
					this.intelliPrompt.Dispose();
					this.intelliPrompt = null;
				}

				// Dispose the Document
				this.SetDocument(null);

				// Dispose all original children
				if (this.editorView1HorizontalScrollBar != null) {
					this.Controls.Remove(this.editorView1HorizontalScrollBar);
					this.editorView1HorizontalScrollBar.Dispose();
					this.editorView1HorizontalScrollBar = null;
				}
				if (this.editorView1VerticalScrollBar != null) {
					this.Controls.Remove(this.editorView1VerticalScrollBar);
					this.editorView1VerticalScrollBar.Dispose();
					this.editorView1VerticalScrollBar = null;
				}
				if (this.editorView2HorizontalScrollBar != null) {
					this.Controls.Remove(this.editorView2HorizontalScrollBar);
					this.editorView2HorizontalScrollBar.Dispose();
					this.editorView2HorizontalScrollBar = null;
				}
				if (this.editorView2VerticalScrollBar != null) {
					this.Controls.Remove(this.editorView2VerticalScrollBar);
					this.editorView2VerticalScrollBar.Dispose();
					this.editorView2VerticalScrollBar = null;
				}
				if (this.editorView3HorizontalScrollBar != null) {
					this.Controls.Remove(this.editorView3HorizontalScrollBar);
					this.editorView3HorizontalScrollBar.Dispose();
					this.editorView3HorizontalScrollBar = null;
				}
				if (this.editorView3VerticalScrollBar != null) {
					this.Controls.Remove(this.editorView3VerticalScrollBar);
					this.editorView3VerticalScrollBar.Dispose();
					this.editorView3VerticalScrollBar = null;
				}
				if (this.editorView4HorizontalScrollBar != null) {
					this.Controls.Remove(this.editorView4HorizontalScrollBar);
					this.editorView4HorizontalScrollBar.Dispose();
					this.editorView4HorizontalScrollBar = null;
				}
				if (this.editorView4VerticalScrollBar != null) {
					this.Controls.Remove(this.editorView4VerticalScrollBar);
					this.editorView4VerticalScrollBar.Dispose();
					this.editorView4VerticalScrollBar = null;
				}

				// Clear the rendering cache
				if (this.renderingCache != null) {
					this.renderingCache.Dispose();
					this.renderingCache = null;
				}

				// Clear the highlighting style resolver
				this.highlightingStyleResolver = null;

				// Clear the default column guides
				if (this.columnGuides != null) {
					this.columnGuides.Dispose();
					this.columnGuides = null;
				}

				// Dispose the macro recorder
				if (this.macroRecording != null) {
					this.macroRecording.Dispose();
					this.macroRecording = null;
				}

				// Dispose print settings
				if (this.printSettings != null) {
					this.printSettings.Dispose();
					this.printSettings = null;
				}

				// Clear the button collections
				if (this.scrollBarBottomButtons != null) {
					this.scrollBarBottomButtons.Dispose();
					this.scrollBarBottomButtons = null;
				}
				if (this.scrollBarLeftButtons != null) {
					this.scrollBarLeftButtons.Dispose();
					this.scrollBarLeftButtons = null;
				}
				if (this.scrollBarRightButtons != null) {
					this.scrollBarRightButtons.Dispose();
					this.scrollBarRightButtons = null;
				}
				if (this.scrollBarTopButtons != null) {
					this.scrollBarTopButtons.Dispose();
					this.scrollBarTopButtons = null;
				}

				// Dispose resources
				if (this.incrementalSearchBackwardCursor != null) {
					this.incrementalSearchBackwardCursor.Dispose();
					this.incrementalSearchBackwardCursor = null;
				}
				if (this.incrementalSearchForwardCursor != null) {
					this.incrementalSearchForwardCursor.Dispose();
					this.incrementalSearchForwardCursor = null;
				}
				if (this.panVerticalImage != null) {
					this.panVerticalImage.Dispose();
					this.panVerticalImage = null;
				}
				if (this.reverseArrowCursor != null) {
					this.reverseArrowCursor.Dispose();
					this.reverseArrowCursor = null;
				}
			}

			// Base dispose
			base.Dispose(disposing);
			if (disposing) {
				
				if (this.renderer != null) {
					// The handler is unhooked through RendererResolved, not through the field,
					// before the field is cleared. Clearing the field first could make the
					// property resolve to a different object, and the handler would stay attached.
					this.RendererResolved.PropertyChanged -= this.renderer_PropertyChanged;
					this.renderer = null;
				}
				if (this.licenseToken != null) {
					this.licenseToken.Dispose();
					this.licenseToken = null;
				}
				this.ConfigureGlobalRenderer(false);
			}
		}

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the <see cref="Document"/> being edited by the control.
        /// </summary>
        /// <value>
        /// A <see cref="Document"/> that is being edited by the control.
        /// </value>
        /// <remarks>
        /// When the document is set to null, a new document is created.
        /// </remarks>
        [Category("Data")]
        [Description("The Document being edited by the control.")]
        public Document Document {
            get { 
                return this.document;
            }
            set {

                // Handle a null document
                if (value == null) value = new Document();

                // Save the new document
                this.SetDocument(value);

                // Force a repaint
                this.InvalidateAll(true, true);
            }
        }

        /// <summary>
        /// Gets or sets whether to reselect text that is dragged and dropped into the control.
        /// </summary>
        /// <value>
        /// True if dragged and dropped text should be reselected; otherwise, false.
        /// </value>
        [Category("Behavior")]
        [Description("Whether to reselect text that is dragged and dropped into the control.")]
        [DefaultValue(true)]
        public bool DragDropTextReselectEnabled {
            get {
                return this.dragDropTextReselectEnabled;
            }
            set {
                this.dragDropTextReselectEnabled = value;
            }
        }

        /// <summary>
        /// Gets the font used to render text.
        /// </summary>
        /// <value>
        /// A <see cref="Font"/> that represents the font of the <see cref="UIControl"/>.
        /// </value>
        [EditorBrowsable(EditorBrowsableState.Always)]
        [Browsable(true)]
        public override Font Font {
            get {
                return base.Font;
            }
            set {
                base.Font = value;
            }
        }
		
        /// <summary>
        /// See <see cref="Control.ResetFont"/> for more information.
        /// </summary>
        public override void ResetFont() {
			this.Font = new Font("Courier New", 10);
        }
		
        /// <summary>
        /// Indicates whether the Font property should be serialized.
        /// </summary>
        /// <returns>
        /// True if the Font property should be serialized; otherwise, false.
        /// </returns>
        public bool ShouldSerializeFont() {
            // Serialized only when it differs from the Courier New 10 that ResetFont applies, so
            // the default font stays out of designer code.
            using (Font defaultFont = new Font("Courier New", 10))
                return !this.Font.Equals(defaultFont);
        }

        /// <summary>
        /// See <see cref="UIControl.ForeColor"/> for more information.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override Color ForeColor {
            get {
                return base.ForeColor;
            }
            set {
                base.ForeColor = value;
            }
        }

        /// <summary>
        /// Gets or sets the control that all handled commands will be routed to within this
        /// control.
        /// </summary>
        /// <value>
        /// An <see cref="ICommandTarget"/> object that all handled commands will be routed to
        /// within this control.
        /// </value>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ICommandTarget ForwardCommandsTo {
            get {
                return this.forwardCommandsTo;
            }
            set {
                this.forwardCommandsTo = value;
            }
        }

        /// <summary>
        /// Gets the cursor used for the <see cref="UIElement"/>.
        /// </summary>
        /// <param name="point">The point where the request is taking place.</param>
        /// <returns>A <see cref="Cursor"/> object when overridden in a derived class; otherwise, null.</returns>
        public override Cursor GetCursor(Point point) {
            // The four-way cursor is checked first because the splitter crossing lies inside both
            // splitter bounds. Checked later, it would be shadowed by HSplit.
            if (this.HasHorizontalSplit && this.HasVerticalSplit) {
                if (this.HorizontalSplitterBounds.Contains(point)) {
                    if (this.VerticalSplitterBounds.Contains(point))
                        return Cursors.SizeAll;
                }
            }
            if (this.HasHorizontalSplit) {
                if (this.HorizontalSplitterBounds.Contains(point))
                    return Cursors.HSplit;
            }

            if (this.HasVerticalSplit) {
                if (this.VerticalSplitterBounds.Contains(point))
                    return Cursors.VSplit;
            }

            // Let another element determine the cursor
            return null;
        }

        /// <summary>
        /// Gets or sets whether there currently is a horizontal split.
        /// </summary>
        /// <value>
        /// True if there currently is a horizontal split; otherwise, false.  The default is false.
        /// </value>
        [Category("Appearance")]
        [Description("Whether there currently is a horizontal split.")]
        [DefaultValue(false)]
        [RefreshProperties(RefreshProperties.Repaint)]
        public bool HasHorizontalSplit {
            get {
                // A split exists only while its stored percentage is nonzero. The percentage, not
                // the pixel position, is the source of truth here.
                return (this.hSplitPercentage != 0.0f);
            }
            set {
                if (this.HasHorizontalSplit == value) return;

                // Turning the split on places it at half the client height, for example 400 px
                // gives 200. Turning it off sets the position to zero, which removes the upper
                // pane(s).
                this.HorizontalSplitPosition = (value ? (this.ClientRectangle.Height / 2) : 0);
            }
        }

        /// <summary>
        /// Gets or sets whether there currently is a vertical split.
        /// </summary>
        /// <value>
        /// True if there currently is a vertical split; otherwise, false.  The default is false.
        /// </value>
        [Category("Appearance")]
        [Description("Whether there currently is a vertical split.")]
        [DefaultValue(false)]
        [RefreshProperties(RefreshProperties.Repaint)]
        public bool HasVerticalSplit {
            get {
                return (this.vSplitPercentage != 0.0f);
            }
            set {
                if (this.HasVerticalSplit == value) return;

                // Turning the split on places it at half the client width. Turning it off sets the
                // position to zero.
                this.VerticalSplitPosition = (value ? (this.ClientRectangle.Width / 2) : 0);
            }
        }

        /// <summary>
        /// Gets or sets whether to hide the selection when the control loses focus.
        /// </summary>
        /// <value>
        /// True to hide the selection when the control loses focus; otherwise, false.
        /// The default is False.
        /// </value>
        [Category("Appearance")]
        [Description("Whether to hide the selection when the control loses focus.")]
        [DefaultValue(false)]
        public bool HideSelection {
            get {
                return this.hideSelection;
            }
            set {
                if (this.hideSelection == value) return;
                this.hideSelection = value;
                ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
            }
        }

        /// <summary>
        /// Performs a hit test at the specified point.
        /// </summary>
        /// <param name="point">The point to perform the hit test at, in window coordinates.</param>
        /// <returns>
        /// A <see cref="SyntaxEditorHitTestResult"/> object that indicates the result of hit testing this sub-item.
        /// </returns>
        public SyntaxEditorHitTestResult HitTest(Point point) {

			// Check for an EditorView hit
			EditorView editorView = ((IUIElement)this).HitTest(new PointHitTestParameters(point)).Element as EditorView;
			// When a pane is hit, its visible scroll bars are checked first because they are child
			// controls placed over the view. After that come the view's own elements, then the
			// margins in a fixed priority order.
			if (editorView != null) {
				foreach (Control control in this.Controls) {
					if (control is ScrollBar) {
						if (control.Visible) {
							if (control.Bounds.Contains(point)) {
								return new SyntaxEditorHitTestResult((((ScrollBar)control).Orientation == Orientation.Horizontal ? SyntaxEditorHitTestTarget.HorizontalScrollBar : SyntaxEditorHitTestTarget.VerticalScrollBar), editorView, (ScrollBar)control, point);
							}
						}
					}
				}

				IUIElement element = ((IUIElement)editorView).HitTest(new PointHitTestParameters(point)).Element;
				if (element is EditorViewButtonLink)
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.EditorViewButtonLink, editorView, element, point);
				if (element is EditorViewSplitButton)
					return new SyntaxEditorHitTestResult((((EditorViewSplitButton)element).Orientation == Orientation.Horizontal ? SyntaxEditorHitTestTarget.HorizontalSplitButton : SyntaxEditorHitTestTarget.VerticalSplitButton), editorView, element, point);
				if (element is EditorViewScrollBarBlock)
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.ScrollBarBlock, editorView, element, point);
				// A margin counts only while it is visible. Hidden margins fall through to the
				// next region, so their bounds never produce a hit.
				if (editorView.IndicatorMarginBounds.Contains(point) && this.IndicatorMarginVisible)
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.IndicatorMargin, editorView, editorView, point);
				if (editorView.LineNumberMarginBounds.Contains(point) && this.LineNumberMarginVisible)
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.LineNumberMargin, editorView, editorView, point);
				if (editorView.UserMarginBounds.Contains(point) && this.userMarginVisible)
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.UserMargin, editorView, editorView, point);
				if (editorView.SelectionMarginBounds.Contains(point))
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.SelectionMargin, editorView, editorView, point);
				if (editorView.TextAreaBounds.Contains(point))
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.TextArea, editorView, editorView, point);
				// The word wrap margin registers only when wordWrapColumnIndex is not -1.
				if (editorView.WordWrapMarginBounds.Contains(point) && this.wordWrapColumnIndex != -1)
					return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.WordWrapMargin, editorView, editorView, point);
			}
			else {
				// Check all splitters
				if (this.HasHorizontalSplit && this.HasVerticalSplit) {
					if (this.HorizontalSplitterBounds.Contains(point)) {
						if (this.VerticalSplitterBounds.Contains(point))
							return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.FourWaySplitter, point);
					}
				}
				if (this.HasHorizontalSplit) {
					if (this.HorizontalSplitterBounds.Contains(point))
						return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.HorizontalSplitter, point);
				}
				if (this.HasVerticalSplit) {
					if (this.VerticalSplitterBounds.Contains(point))
						return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.VerticalSplitter, point);
				}
			}

			// Return unknown
			return new SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget.Unknown, editorView, editorView, point);
		}

        /// <summary>
        /// Gets or sets the horizontal split position.
        /// </summary>
        /// <value>
        /// The horizontal split position.  The default is zero.
        /// </value>
        [Category("Appearance")]
        [Description("The horizontal split position.")]
        [DefaultValue(0)]
        [RefreshProperties(RefreshProperties.Repaint)]
        public int HorizontalSplitPosition {
            get {
                return this.hSplitPosition;
            }
            set {
                bool added = false;
                bool moved = false;
                bool removed = false;
                // Negative positions are clamped to zero, which means "no split". Setting the
                // current value again returns early, so no events are raised.
                if (value < 0) value = 0;
                if (this.hSplitPosition == value) return;

                // With no views there is nothing to split, so the request is dropped and the
                // position stays unchanged.
                if (!this.HasViews) return;

                if (value == 0) {
                    removed = true;

                    // Two views means only the horizontal split exists. Otherwise the vertical
                    // split also exists, so both upper panes have to go.
                    if (this.Views.Count == 2)
                        this.DestroyView(EditorViewLocation.Upper);
                    else {
                        this.DestroyView(EditorViewLocation.UpperLeft);
                        this.DestroyView(EditorViewLocation.Upper);
                    }

                    this.hSplitPosition = value;
                }
                else {
                    // Only removing a split is allowed for a None or DualVertical split type.
                    // Adding or moving a split throws before any view is created.
                    if (this.splitType == SyntaxEditorSplitType.None)
                        throw new ApplicationException("Splitting is not permitted on this view splitter.");
                    else if (this.splitType == SyntaxEditorSplitType.DualVertical)
                        throw new ApplicationException("Horizontal splitting is not permitted on this dual vertical splitter.");

                    if (this.hSplitPosition == 0) {
                        added = true;

                        // One view gets a single upper pane. With two views (a vertical split)
                        // both the upper and upper-left panes are needed to keep a 2x2 grid.
                        if (this.Views.Count == 1)
                            this.CreateView(EditorViewLocation.Upper);
                        else {
                            this.CreateView(EditorViewLocation.Upper);
                            this.CreateView(EditorViewLocation.UpperLeft);
                        }
                    }
                    else
                        moved = true;

                    this.hSplitPosition = value;
                    // The position is clamped so the lower pane keeps at least
                    // minimumEditorViewExtent. For example, height 300 with extent 20 caps the
                    // position at 280. On a very small control the clamp can reach zero.
                    if (this.hSplitPosition > this.ClientRectangle.Height - this.minimumEditorViewExtent)
                        this.hSplitPosition = System.Math.Max(0, this.ClientRectangle.Height - this.minimumEditorViewExtent);
                }

                // The percentage is stored so the split can follow resizes. A zero height is
                // treated as 1 to avoid dividing by zero, which makes the percentage equal the raw
                // position.
                this.hSplitPercentage = (float)this.hSplitPosition / (this.ClientRectangle.Height == 0 ? 1 : (float)this.ClientRectangle.Height);

                ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateArrange | UserInterfaceCommands.InvalidatePaint);

                if (added) {
                    // The clamp above can push a newly added split back to zero. In that case the
                    // panes just created are destroyed again and no Added event is raised.
                    if (this.hSplitPosition == 0) {
                        if (this.Views.Count == 2)
                            this.DestroyView(EditorViewLocation.Upper);
                        else {
                            this.DestroyView(EditorViewLocation.UpperLeft);
                            this.DestroyView(EditorViewLocation.Upper);
                        }
                    }
                    else {
                        // Synchronize upper view(s) with selected view
                        if (this.selectedView != null) {
                            // A new upper pane starts at the top. It is scrolled to match the
                            // selected view only when that view is not already at line zero.
                            if (this.selectedView.FirstVisibleDisplayLineIndex != 0) {
                                switch (this.Views.Count) {
                                    case 2:
                                        this.GetView(EditorViewLocation.Upper).FirstVisibleDisplayLineIndex = this.selectedView.FirstVisibleDisplayLineIndex;
                                        break;
                                    case 4:
                                        this.GetView(EditorViewLocation.Upper).FirstVisibleDisplayLineIndex = this.selectedView.FirstVisibleDisplayLineIndex;
                                        this.GetView(EditorViewLocation.UpperLeft).FirstVisibleDisplayLineIndex = this.selectedView.FirstVisibleDisplayLineIndex;
                                        break;
                                }
                            }
                        }

                        // The Added event is raised only after the upper panes are synchronised,
                        // so handlers see their final scroll position.
                        this.OnViewSplitAdded(new SyntaxEditorSplitEventArgs(Orientation.Horizontal));
                    }
                }
                else if (moved)
                    this.OnViewSplitMoved(new SyntaxEditorSplitEventArgs(Orientation.Horizontal));
                else if (removed)
                    this.OnViewSplitRemoved(new SyntaxEditorSplitEventArgs(Orientation.Horizontal));
            }
        }

        /// <summary>
        /// Gets or sets whether to show indentation guides.
        /// </summary>
        /// <value>
        /// True to show indentation guides; otherwise, false.  The default is true.
        /// </value>
        [Category("Appearance")]
        [Description("Whether to show indentation guides.")]
        [DefaultValue(true)]
        public bool IndentationGuidesVisible {
            get {
                return this.indentationGuidesVisible;
            }
            set {
                if (this.indentationGuidesVisible == value) return;
                this.indentationGuidesVisible = value;
                this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
            }
        }

        /// <summary>
        /// Gets or sets the type of indentation to perform when the ENTER key is pressed.
        /// </summary>
        /// <value>
        /// An <see cref="IndentType"/> value which specifies the indentation type to perform
        /// when the ENTER key is pressed.  The default is <see cref="QuaneniaSoftware.SyntaxEditor.IndentType.Smart"/>.
        /// </value>
        [Category("Behavior")]
        [Description("The type of indentation to perform when the ENTER key is pressed.")]
        [DefaultValue(IndentType.Smart)]
        public IndentType IndentType {
            get {
                return this.indentType;
            }
            set {
                this.indentType = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to show the indicator margin.
        /// </summary>
        /// <value>
        /// True to show the indicator margin; otherwise, false.  The default is true.
        /// </value>
        [Category("Appearance")]
        [Description("Whether to show the indicator margin.")]
        [DefaultValue(true)]
        public bool IndicatorMarginVisible {
            get {
                return this.indicatorMarginVisible;
            }
            set {
                if (this.indicatorMarginVisible == value) return;
                this.indicatorMarginVisible = value;
                // Margin visibility changes the layout, not just the paint, so everything is
                // invalidated.
                ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
            }
        }

        /// <summary>
        /// Gets or sets the width of the indicator margin.
        /// </summary>
        /// <value>
        /// The width of the indicator margin.  The default is 18.
        /// </value>
        [Category("Appearance")]
        [Description("The width of the indicator margin.")]
        [DefaultValue(18)]
        public int IndicatorMarginWidth {
            get {
                return this.indicatorMarginWidth;
            }
            set {
                if (this.indicatorMarginWidth == value) return;
                this.indicatorMarginWidth = value;
                ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
            }
        }

        /// <summary>
        /// Gets the object that provides access to all IntelliPrompt features.
        /// </summary>
        /// <value>
        /// The object that provides access to all IntelliPrompt features.
        /// </value>
        [Category("Behavior")]
        [Description("The object that provides access to all IntelliPrompt features.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public IntelliPrompt IntelliPrompt {
            get {
                return this.intelliPrompt;
            }
        }

        /// <summary>
        /// See <see cref="Control.IsInputChar(System.Char)"/> for more information.
        /// </summary>
        protected override bool IsInputChar(char charCode) {
            // Every character is treated as input, so no character is routed to dialog mnemonic
            // processing.
            return true;
        }

        /// <summary>
        /// See <see cref="Control.IsInputKey(System.Windows.Forms.Keys)"/> for more information.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) {
            switch (keyData & Keys.KeyCode) {
                case Keys.Escape:
                    // Escape is taken as input only while there is a non-empty selection,
                    // presumably so it can clear it. Otherwise it passes to the form, for example
                    // to a cancel button.
                    return (this.SelectedView != null && (!this.SelectedView.Selection.IsZeroLength));
                case Keys.PageDown:
                case Keys.PageUp:
                case Keys.End:
                case Keys.Home:
                case Keys.Left:
                case Keys.Up:
                case Keys.Right:
                case Keys.Down:
                    return true;
                case Keys.Enter:
                    return this.AcceptsReturn;
                case Keys.Tab:
                    // Tab is kept while the member list is shown even if acceptsTab is false, so
                    // that Tab can commit the completion.
                    return this.acceptsTab || (this.intelliPrompt != null && this.intelliPrompt.MemberList != null && this.intelliPrompt.MemberList.Visible);
                default:
                    return base.IsInputKey(keyData);
            }
        }

        /// <summary>
        /// Indicates whether the specified selection mode is enabled.
        /// </summary>
        /// <param name="mode">An option from the <see cref="SelectionModes"/> enumeration.</param>
        public bool IsSelectionModeEnabled(SelectionModes mode) {
            // All bits of mode must be enabled. A combined mode with only some bits set returns
            // false.
            if ((this.selectionModesEnabled & mode) != mode) return false;
            return true;
        }

        /// <summary>
        /// Gets or sets whether keypress triggers are enabled.
        /// </summary>
        /// <value>
        /// True if keypress triggers are enabled; otherwise, false.  The default is true.
        /// </value>
        [Category("Behavior")]
        [Description("Whether keypress triggers are enabled.")]
        [DefaultValue(true)]
        public bool KeyPressTriggersEnabled {
            get {
                return this.keyPressTriggersEnabled;
            }
            set {
                this.keyPressTriggersEnabled = value;
            }
        }

        /// <summary>
        /// Gets or sets the font used to draw text in the line number margin.
        /// </summary>
        /// <value>
        /// A <see cref="Font"/> used to draw text in the line number margin.
        /// </value>
        [Category("Appearance")]
        [Description("The font used to draw text in the line number margin.")]
        public Font LineNumberMarginFont {
            get {
                return this.lineNumberMarginFont;
            }
            set {
                if (this.lineNumberMarginFont == value) return;
                this.lineNumberMarginFont = value;
                ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
            }
        }

        /// <summary>
        /// Resets the LineNumberMarginFont property to its default value.
        /// </summary>
        public void ResetLineNumberMarginFont() {
            this.LineNumberMarginFont = new Font("Courier New", 10);
        }
		
        /// <summary>
        /// Indicates whether the LineNumberMarginFont property should be serialized.
        /// </summary>
        /// <returns>
        /// True if the LineNumberMarginFont property should be serialized; otherwise, false.
        /// </returns>
        public bool ShouldSerializeLineNumberMarginFont() {
            // Uses the same Courier New 10 default as ResetLineNumberMarginFont.
            using (Font defaultFont = new Font("Courier New", 10))
                return !this.LineNumberMarginFont.Equals(defaultFont);
        }

        /// <summary>
        /// Gets or sets whether to show the line number margin.
        /// </summary>
        /// <value>
        /// True to show the line number margin; otherwise, false.  The default is false.
        /// </value>
        [Category("Appearance")]
        [Description("Whether to show the line number margin.")]
        [DefaultValue(false)]
        public bool LineNumberMarginVisible {
            get {
                return this.lineNumberMarginVisible;
            }
            set {
                if (this.lineNumberMarginVisible == value) return;
                this.lineNumberMarginVisible = value;
                ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
            }
        }

        /// <summary>
        /// Gets or sets the width of the line number margin.
        /// </summary>
        /// <value>
        /// The width of the line number margin.  The default is 42.
        /// </value>
        [Category("Appearance")]
        [Description("The width of the line number margin.")]
        [DefaultValue(42)]
        public int LineNumberMarginWidth {
            get {
                return this.lineNumberMarginWidth;
            }
            set {
                if (this.lineNumberMarginWidth == value) return;
                this.lineNumberMarginWidth = value;
                ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
            }
        }

        /// <summary>
        /// Gets the macro recorder that is used to store all recorded macro commands.
        /// </summary>
        /// <value>
        /// The macro recorder that is used to store all recorded macro commands.
        /// </value>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public MacroRecording MacroRecording {
            get {
                return this.macroRecording;
            }
        }

        /// <summary>
        /// Gets or sets the minimum height of a display line.
        /// </summary>
        /// <value>
        /// The minimum height of a display line.  The default is 17.
        /// </value>
        [Category("Appearance")]
        [Description("The minimum height of a display line.")]
        [DefaultValue(17)]
        public int MinimumDisplayLineHeight {
            get {
                return this.minimumDisplayLineHeight;
            }
            set {
                if (this.minimumDisplayLineHeight == value) return;
                this.minimumDisplayLineHeight = value;
                // Line height feeds into font metrics, so the font-dependent state is rebuilt
                // instead of only repainting.
                this.InvalidateFonts();
            }
        }

        /// <summary>
        /// Gets or sets whether to move the caret to the next line when pressing the
        /// right-arrow key at the end of a line.
        /// </summary>
        /// <value>
        /// True to move the caret to the next line when pressing the right-arrow key
        /// at the end of a line; otherwise, false.  The default is true.
        /// </value>
        [Category("Behavior")]
        [Description("Whether to move the caret to the next line when pressing the right-arrow key at the end of a line.")]
        [DefaultValue(true)]
        public bool MoveCaretToNextLineAtLineEnd {
            get {
                return this.moveCaretToNextLineAtLineEnd;
            }
            set {
                this.moveCaretToNextLineAtLineEnd = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to move the caret to the previous line when pressing the
        /// left-arrow key at the start of a line.
        /// </summary>
        /// <value>
        /// True to move the caret to the previous line when pressing the left-arrow key
        /// at the start of a line; otherwise, false.  The default is true.
        /// </value>
        [Category("Behavior")]
        [Description("Whether to move the caret to the previous line when pressing the left-arrow key at the start of a line.")]
        [DefaultValue(true)]
        public bool MoveCaretToPreviousLineAtLineStart {
            get {
                return this.moveCaretToPreviousLineAtLineStart;
            }
            set {
                this.moveCaretToPreviousLineAtLineStart = value;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Raises the <see cref="AutoReplacePerformed"/> event.
        /// </summary>
        /// <param name="e">A <see cref="AutoReplaceEventArgs"/> the describes the auto replacement.</param>
        protected internal virtual void OnAutoReplacePerformed(AutoReplaceEventArgs e) {
            // The event is raised only when at least one handler is attached.
            if (this.AutoReplacePerformed != null)
                this.AutoReplacePerformed(this, e);
        }

        /// <summary>
        /// Raises the <see cref="AutoReplacePerforming"/> event.
        /// </summary>
        /// <param name="e">A <see cref="AutoReplaceEventArgs"/> the describes the auto replacement.</param>
        protected internal virtual void OnAutoReplacePerforming(AutoReplaceEventArgs e) {
            if (this.AutoReplacePerforming != null)
                this.AutoReplacePerforming(this, e);
        }

        /// <summary>
        /// Raises the <see cref="CodeSnippetActivating"/> event.
        /// </summary>
        /// <param name="e">A <see cref="CodeSnippetEventArgs"/> that describes the code snippet.</param>
        protected internal virtual void OnCodeSnippetActivating(CodeSnippetEventArgs e) {
            if (this.CodeSnippetActivating != null)
                this.CodeSnippetActivating(this, e);
        }

        /// <summary>
        /// Raises the <see cref="CodeSnippetDeactivated"/> event.
        /// </summary>
        /// <param name="e">A <see cref="CodeSnippetEventArgs"/> that describes the code snippet.</param>
        protected internal virtual void OnCodeSnippetDeactivated(CodeSnippetEventArgs e) {
            if (this.CodeSnippetDeactivated != null)
                this.CodeSnippetDeactivated(this, e);
        }

        /// <summary>
        /// Raises the <see cref="CodeSnippetFieldActivated"/> event.
        /// </summary>
        /// <param name="e">A <see cref="CodeSnippetFieldEventArgs"/> that describes the code snippet field.</param>
        protected internal virtual void OnCodeSnippetFieldActivated(CodeSnippetFieldEventArgs e) {
            if (this.CodeSnippetFieldActivated != null)
                this.CodeSnippetFieldActivated(this, e);
        }

        /// <summary>
        /// Raises the <see cref="CodeSnippetFieldDeactivating"/> event.
        /// </summary>
        /// <param name="e">A <see cref="CodeSnippetFieldEventArgs"/> that describes the code snippet field.</param>
        protected internal virtual void OnCodeSnippetFieldDeactivating(CodeSnippetFieldEventArgs e) {
            if (this.CodeSnippetFieldDeactivating != null)
                this.CodeSnippetFieldDeactivating(this, e);
        }

        /// <summary>
        /// Raises the <see cref="CodeSnippetFieldModified"/> event.
        /// </summary>
        /// <param name="e">A <see cref="CodeSnippetFieldEventArgs"/> that describes the code snippet field.</param>
        protected internal virtual void OnCodeSnippetFieldModified(CodeSnippetFieldEventArgs e) {
            if (this.CodeSnippetFieldModified != null)
                this.CodeSnippetFieldModified(this, e);
        }

        /// <summary>
        /// Raises the <see cref="ContextMenuRequested"/> event.
        /// </summary>
        /// <param name="e">A <see cref="ContextMenuRequestEventArgs"/> that describes the context menu request.</param>
        protected virtual void OnContextMenuRequested(ContextMenuRequestEventArgs e) {
            if (this.ContextMenuRequested != null)
                this.ContextMenuRequested(this, e);
        }

        /// <summary>
        /// Raises the <see cref="CutCopyDrag"/> event.
        /// </summary>
        /// <param name="e">An <see cref="CutCopyDragEventArgs"/> that describes the cut, copy or drag operation.</param>
        protected internal virtual void OnCutCopyDrag(CutCopyDragEventArgs e) {
            if (this.CutCopyDrag != null)
                this.CutCopyDrag(this, e);
        }

        /// <summary>
        /// Raises the <see cref="DocumentAutomaticOutliningComplete"/> event.
        /// </summary>
        /// <param name="e">A <see cref="DocumentModificationEventArgs"/> that describes the automatic outlining process.</param>
        protected virtual void OnDocumentAutomaticOutliningComplete(DocumentModificationEventArgs e) {
            if (this.DocumentAutomaticOutliningComplete != null)
                this.DocumentAutomaticOutliningComplete(this, e);
        }

        /// <summary>
        /// Raises the <see cref="DocumentChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="System.EventArgs"/> that contains the event data.</param>
        protected virtual void OnDocumentChanged(EventArgs e) {
            if (this.DocumentChanged != null)
                this.DocumentChanged(this, e);
        }

        /// <summary>
        /// Raises the <see cref="DocumentIndicatorAdded"/> event.
        /// </summary>
        /// <param name="e">An <see cref="IndicatorEventArgs"/> that contains the event data.</param>
        protected virtual void OnDocumentIndicatorAdded(IndicatorEventArgs e) {
            if (this.DocumentIndicatorAdded != null)
                this.DocumentIndicatorAdded(this, e);
        }

        /// <summary>
        /// Raises the <see cref="DocumentIndicatorRemoved"/> event.
        /// </summary>
        /// <param name="e">An <see cref="IndicatorEventArgs"/> that contains the event data.</param>
        protected virtual void OnDocumentIndicatorRemoved(IndicatorEventArgs e) {
            if (this.DocumentIndicatorRemoved != null)
                this.DocumentIndicatorRemoved(this, e);
        }

        /// <summary>
        /// Raises the <see cref="DocumentIndicatorResized"/> event.
        /// </summary>
        /// <param name="e">An <see cref="IndicatorEventArgs"/> that contains the event data.</param>
        protected virtual void OnDocumentIndicatorResized(IndicatorEventArgs e) {
			if (this.DocumentIndicatorResized != null)
				this.DocumentIndicatorResized(this, e);
		}

        #endregion
	}

	#endregion
}
