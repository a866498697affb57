using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using QuaneniaSoftware.Drawing;
using Range = QuaneniaSoftware.Drawing.Range;
using QuaneniaSoftware.Win32;
using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.WinUICore.Commands;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.Products;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents an advanced syntax-highlighting text editor.
	/// </summary>
	[Designer("QuaneniaSoftware.SyntaxEditor.Design.SyntaxEditorDesigner, QuaneniaSoftware.SyntaxEditor.WinForms.Design")]
	[ToolboxBitmap(typeof(SyntaxEditor))]
	[ToolboxItem(true)]
	public partial class SyntaxEditor : UIControl, ICommandTarget, IWeakEventListener
	{
		private bool						acceptsTab = true;
		private bool						allowDrag = true;
		private bool						attachedToParentFormDeactivate = false;
		private bool						autoReplaceTriggersEnabled = true;
		private bool						bracketHighlightingInclusive;
		private bool						bracketHighlightingVisible;
		private byte						characterWidth = 12;
		private ColumnGuideCollection		columnGuides; 
		private bool						contentDividersVisible;
		private CommandLinkCollection		commandLinks = new CommandLinkCollection();
		private bool						currentLineHighlightingVisible;
		private Cursor						cursor;
		private bool						cutCopyBlankLineWhenNoSelection = true;
		private bool						cutCopyDragWithHtml = false;
		private bool						cutCopyDragWithRtf = true;
		private bool						defaultContextMenuEnabled = true;
		private bool						disposing = false;
		private bool						dragDropTextReselectEnabled = true;
		private ICommandTarget				forwardCommandsTo = null;
		private bool						hideSelection = false;
		private bool						indentationGuidesVisible = true;
		private IndentType					indentType = IndentType.Smart;
		private bool						indicatorMarginVisible = true;
		private int							indicatorMarginWidth = 18;
		private int							lineNumberMarginWidth = 42;
		private bool						keyPressTriggersEnabled = true;
		private string						lastDocumentGuid = null;
		private Font						lineNumberMarginFont;
		private bool						lineNumberMarginVisible;
		private int							minimumDisplayLineHeight = 17;
		private bool						moveCaretToNextLineAtLineEnd = true;
		private bool						moveCaretToPreviousLineAtLineStart = true;
		private Form						parentForm = null;
		private bool						scrollPastDocumentEnd;
		private ScrollBarType				scrollBarType = ScrollBarType.ForcedBoth;
		private bool						scrollToCaretOnSelectAll = true;
		private bool						selectionCollapsesOnCopy;
		private bool						selectionCollapsesToAnchor;
		private int							selectionMarginWidth = 14;
		private SelectionModes				selectionModesEnabled = SelectionModes.ContinuousStream | SelectionModes.Block;
		private bool						selectionMovesOnRightClick = true;
		private object						syncRoot = new Object();
		private bool						systemCaretCreated;
		private bool						unicodeEnabled = true;
		private bool						useDisabledRenderingForReadOnlyMode = false;
		private Font						userMarginFont;
		private bool						userMarginVisible;
		private int							userMarginWidth = 75;
		private bool						variableWidthFont;
		/// <summary>
		/// Format string: {0} is the current line and {1} the total line count; the b tags make
		/// those numbers bold in the hint.
		/// </summary>
		private string						verticalScrollBarHintDefaultText = "Line <b>{0}</b> of <b>{1}</b>";
		private bool						verticalScrollBarHintEnabled;
		private bool						virtualSpaceAtDocumentEndEnabled;
		private bool						virtualSpaceAtLineEndEnabled;
		private char						whitespaceHardLineEndCharacter = '¶';
		private char						whitespaceSoftLineEndCharacter = '¶';
		private bool						whitespaceLineEndsVisible;
		private bool						whitespaceSpacesVisible;
		private bool						whitespaceTabsVisible;
		/// <summary>
		/// A value of -1 means no fixed wrap column is set.
		/// </summary>
		private int							wordWrapColumnIndex = -1;
		private WordWrapType				wordWrap;
		private bool						wordWrapGlyphVisible = false;

		// Splitter specific
		private float						hSplitPercentage;
		private int							hSplitPosition;
		/// <summary>
		/// A split view cannot be made smaller than three scroll bar heights.
		/// </summary>
		private int							minimumEditorViewExtent = SystemInformation.HorizontalScrollBarHeight * 3;
		private SyntaxEditorSplitType		splitType = SyntaxEditorSplitType.FourWay;
		/// <summary>
		/// The splitter is a third of a scroll bar width wide, and the split button is half a
		/// scroll bar width wide.
		/// </summary>
		private int							splitterWidth = SystemInformation.VerticalScrollBarWidth / 3;
		public int							SplitButtonWidth = SystemInformation.VerticalScrollBarWidth / 2;
		private bool						splitterResizeHorizontal;
		private Point						splitterResizeMouseDownLocation;
		private int							splitterResizeOffset;
		private Range						splitterResizeOffsetRange;
		private bool						splitterResizeVertical;
		private bool						splitterResizing;
		private float						vSplitPercentage;
		private int							vSplitPosition;

		/// <summary>
		/// The left and right display line collections are each shared by the upper and lower views
		/// on that side, so any change to one must update the scroll bars of both views.
		/// </summary>
		private DisplayLineCollection		displayLinesLeft;
		private DisplayLineCollection		displayLinesRight;

		// Splits
		private EditorView					editorViewLowerRight;
		private EditorView					editorViewUpperRight;
		private EditorView					editorViewLowerLeft;
		private EditorView					editorViewUpperLeft;
		private EditorView					selectedView;

		/// <summary>
		/// This holds ISyntaxEditorEditModeHandler instances in activation order, with the most
		/// recent last; the handlers may remove themselves while they are being notified.
		/// </summary>
		private ArrayList					editModeHandlers = new ArrayList();
		private EditPositionRange			dragEditPositionRange;
		private EditorView					dragView;
		private bool						dropAllowed = false;
		private EditPosition				dropEditPosition;
		private EditorView					dropView;
		private Cursor						incrementalSearchBackwardCursor;
		private Cursor						incrementalSearchForwardCursor;
		private Bitmap						panVerticalImage;
        private Cursor                      reverseArrowCursor;

		private AutoReplaceEntryCollection	autoReplace;
		private Caret						caret;
		private Document					document;
		private bool						globalRendererInstalled;
		private HighlightingStyleResolver	highlightingStyleResolver;
		private IntelliPrompt				intelliPrompt;
		private MacroRecording				macroRecording;
		private PrintSettings				printSettings;
		private ISyntaxEditorRenderer		renderer;
		private SyntaxEditorRenderingCache	renderingCache;
		private EditorViewButtonCommandCollection
											scrollBarBottomButtons;
		private EditorViewButtonCommandCollection
											scrollBarLeftButtons;
		private EditorViewButtonCommandCollection
											scrollBarRightButtons;
		private EditorViewButtonCommandCollection
											scrollBarTopButtons;
		private UniversalTimer				universalTimer;

        private QuaneniaSoftware.WinUICore.ScrollBar editorView1HorizontalScrollBar;
        private QuaneniaSoftware.WinUICore.ScrollBar editorView1VerticalScrollBar;
        private QuaneniaSoftware.WinUICore.ScrollBar editorView2HorizontalScrollBar;
        private QuaneniaSoftware.WinUICore.ScrollBar editorView2VerticalScrollBar;
        private QuaneniaSoftware.WinUICore.ScrollBar editorView3HorizontalScrollBar;
        private QuaneniaSoftware.WinUICore.ScrollBar editorView3VerticalScrollBar;
        private QuaneniaSoftware.WinUICore.ScrollBar editorView4HorizontalScrollBar;
        private QuaneniaSoftware.WinUICore.ScrollBar editorView4VerticalScrollBar;

		/// <summary>
		/// Marks an undo/redo group that has been opened but not yet closed.
		/// </summary>
		internal bool						UndoRedoGroupPending = false;

		private QuaneniaLicenseToken			licenseToken;

		/// <summary>
		/// Whether the dark theme is enabled.
		/// </summary>
		public static bool IsDarkThemeEnabled = false;

		/// <summary>
		/// Initializes the <see cref="SyntaxEditor"/> class.
		/// </summary>
		static SyntaxEditor()
		{
			// The static constructor registers design-time support once for the type, before any
			// instance is created.
			FallbackControlDesignerProvider.Register(typeof(SyntaxEditor));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxEditor"/> class.
		/// </summary>
		public SyntaxEditor() : base()
		{
			// Set internal styles
			SetStyle(ControlStyles.Selectable | ControlStyles.Opaque, true);

			// Create the rendering cache
			this.renderingCache = new SyntaxEditorRenderingCache(this);

			// Initialize command links
			this.ResetCommandLinks();

			// Initialize the editor fonts
			this.ResetFont();
			this.ResetLineNumberMarginFont();
			this.ResetUserMarginFont();

			// Initialize the document
			this.SetDocument(new Document());

			// Auto-replacement collection
			this.autoReplace = new AutoReplaceEntryCollection();

			// Create editor object instances
			this.caret = new Caret(this);
			this.columnGuides = new ColumnGuideCollection(this);
			this.intelliPrompt = new IntelliPrompt(this);
			this.macroRecording = new MacroRecording(this);
			this.printSettings = new PrintSettings(this);

			// Create the button command collections for each scroll bar type
			this.scrollBarBottomButtons = new EditorViewButtonCommandCollection(this, Sides.Bottom);
			this.scrollBarLeftButtons = new EditorViewButtonCommandCollection(this, Sides.Left);
			this.scrollBarRightButtons = new EditorViewButtonCommandCollection(this, Sides.Right);
			this.scrollBarTopButtons = new EditorViewButtonCommandCollection(this, Sides.Top);

			// Create universal timer
			this.CreateUniversalTimer();

			// Initialize editor views 
			this.ResetViews();
		}

		bool IWeakEventListener.ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
		{
			// Renderer changes come through a weak event, so the global renderer manager never
			// keeps this control alive. Returning false tells the manager that the event was not
			// handled here.
			if (managerType == typeof(UIRendererManager.RendererData))
			{
				this.renderer_PropertyChanged(sender, e);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Handles the <see cref="M:Document.AutomaticOutliningComplete"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		private void document_AutomaticOutliningComplete(object sender, DocumentModificationEventArgs e)
		{
			if (base.IsDisposed) 
				return;

			// Skip non-textual operations
			if (e.DirtyTextRange == TextRange.Deleted) 
				return;

			// ObjectDisposedException is swallowed because the control can be disposed between the
			// IsDisposed check and the marshal to the UI thread; a late outlining notification is
			// then dropped.
			try
			{
				// Check if an invoke is required
				if (base.InvokeRequired)
					SemanticParserService.InvokeOnMainThread(this, new DocumentModificationEventHandler(this.document_AutomaticOutliningCompleteCore), new object[] { sender, e }, false);
				else
					this.document_AutomaticOutliningCompleteCore(sender, e);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Handles the <see cref="M:Document.AutomaticOutliningComplete"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		private void document_AutomaticOutliningCompleteCore(object sender, DocumentModificationEventArgs e)
		{
			if (base.IsDisposed)
				return;

			// Invalidate DisplayLines with the same text range as the document change
			if (this.displayLinesLeft != null)
			{
				// The count is taken before invalidation so a change in display line count can be
				// detected; only then are the scroll bar maximums recalculated, for both the upper
				// and lower views sharing this collection.
				int delta = this.displayLinesLeft.Count;
				this.displayLinesLeft.InvalidateTextRange(e.DirtyTextRange);
				if (delta != this.displayLinesLeft.Count)
				{
					if (this.editorViewUpperLeft != null) this.editorViewUpperLeft.UpdateScrollBarMaxes(false, true);
					if (this.editorViewLowerLeft != null) this.editorViewLowerLeft.UpdateScrollBarMaxes(false, true);
				}
			}
			if (this.displayLinesRight != null)
			{
				int delta = this.displayLinesRight.Count;
				this.displayLinesRight.InvalidateTextRange(e.DirtyTextRange);
				if (delta != this.displayLinesRight.Count)
				{
					if (this.editorViewUpperRight != null) this.editorViewUpperRight.UpdateScrollBarMaxes(false, true);
					if (this.editorViewLowerRight != null) this.editorViewLowerRight.UpdateScrollBarMaxes(false, true);
				}
			}

			// Fire an event
			this.OnDocumentAutomaticOutliningComplete(e);

			// Request UI painting due to possible display lines change
			base.Invalidate();
		}

		/// <summary>
		/// Handles the <see cref="M:Document.IndicatorAdded"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="IndicatorEventArgs"/> that contains the event data.</param>
		private void document_IndicatorAdded(object sender, IndicatorEventArgs e)
		{
			// Look for font change from the indicator
			if ((e.Indicator.HasFontChange) && (e.Indicator is SpanIndicator))
			{
				// Invalidate changed text range via the rendering cache
				this.renderingCache.RemeasureRange(((SpanIndicator)e.Indicator).TextRange);

				// Notify display lines of indicator add/removal, which causes display lines to be removed
				if (this.displayLinesLeft != null)
					this.displayLinesLeft.NotifySpanIndicatorAddedRemoved((SpanIndicator)e.Indicator);
				if (this.displayLinesRight != null)
					this.displayLinesRight.NotifySpanIndicatorAddedRemoved((SpanIndicator)e.Indicator);
			}

			// Don't raise an event publically for CodeSnippetIndicators as they are internally managed
			if (e.Indicator is CodeSnippetIndicator) return;

			// Raise public event
			this.OnDocumentIndicatorAdded(e);
		}
		
		/// <summary>
		/// Handles the <see cref="M:Document.IndicatorRemoved"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="IndicatorEventArgs"/> that contains the event data.</param>
		private void document_IndicatorRemoved(object sender, IndicatorEventArgs e)
		{
			// Look for font change from the indicator
			if ((e.Indicator.HasFontChange) && (e.Indicator is SpanIndicator))
			{
				// Invalidate changed text range via the rendering cache
				this.renderingCache.RemeasureRange(((SpanIndicator)e.Indicator).TextRange);

				// Notify display lines of indicator add/removal, which causes display lines to be removed
				if (this.displayLinesLeft != null)
					this.displayLinesLeft.NotifySpanIndicatorAddedRemoved((SpanIndicator)e.Indicator);
				if (this.displayLinesRight != null)
					this.displayLinesRight.NotifySpanIndicatorAddedRemoved((SpanIndicator)e.Indicator);
			}

			// Don't raise an event publically for CodeSnippetIndicators as they are internally managed
			if (e.Indicator is CodeSnippetIndicator) return;

			// Raise public event
			this.OnDocumentIndicatorRemoved(e);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.IndicatorResized"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="IndicatorEventArgs"/> that contains the event data.</param>
		private void document_IndicatorResized(object sender, IndicatorEventArgs e)
		{
			// Don't raise an event publically for CodeSnippetIndicators as they are internally managed
			if (e.Indicator is CodeSnippetIndicator) return;

			// Raise public event
			this.OnDocumentIndicatorResized(e);
		}
		
		/// <summary>
		/// Handles the <see cref="M:Document.ModifiedChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void document_ModifiedChanged(object sender, EventArgs e)
		{
			// Notify extenders
			this.OnDocumentModifiedChanged(e);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.MultilineChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void document_MultilineChanged(object sender, EventArgs e)
		{
			// Refresh everything
			this.InvalidateAll(false, false);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.OutliningModeChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void document_OutliningModeChanged(object sender, EventArgs e)
		{
			// Invalidate display lines and request painting
			this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateDisplayLines | UserInterfaceCommands.InvalidatePaint);
		}
		
		/// <summary>
		/// Handles the <see cref="M:Document.OutliningNodeExpandedChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="OutliningEventArgs"/> that contains the event data.</param>
		private void document_OutliningNodeExpandedChanged(object sender, OutliningNodeEventArgs e)
		{
			if (base.IsDisposed)
				return;

			try
			{
				// The visible region is refreshed only when no ancestor is collapsed, because a
				// node inside a collapsed ancestor has no visible effect when it is expanded or
				// collapsed.
				if (!e.OutliningNode.HasCollapsedAncestors)
				{
					// Check if an invoke is required
					if (base.InvokeRequired)
						SemanticParserService.InvokeOnMainThread(this, new RefreshOutliningDelegate(this.RefreshOutlining), new object[] { new TextRange(e.OutliningNode.StartOffset, e.OutliningNode.EndOffset) }, false);
					else
						this.RefreshOutlining(new TextRange(e.OutliningNode.StartOffset, e.OutliningNode.EndOffset));
				}

				// Notify extenders
				this.OnDocumentOutliningNodeExpandedChanged(e);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Handles the <see cref="M:Document.PreTextChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		private void document_PreTextChanged(object sender, DocumentModificationEventArgs e)
		{
			// Notify the rendering cache of text changes
			this.renderingCache.NotifyDocumentTextChanged(e);

			// Notify all display lines of text changes
			if (this.displayLinesLeft != null)
				this.displayLinesLeft.NotifyDocumentTextChanged(e);
			if (this.displayLinesRight != null)
				this.displayLinesRight.NotifyDocumentTextChanged(e);
			
			// Check if the amount of line number characters is different
			if (this.lineNumberMarginVisible)
				if ((this.document.AutoLineNumberingBase + this.document.Lines.Count - 1).ToString().Length != (this.document.AutoLineNumberingBase + (this.document.Lines.Count - 1 - e.Modification.LinesDelta)).ToString().Length)
					this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateArrange | UserInterfaceCommands.InvalidatePaint);
					
			// Notify views of text changes
			foreach (EditorView view in this.Views)
			{
				// Every view's scroll range and selection offsets must follow the edit before
				// painting, or the selection could point past the end of the document.
				view.UpdateScrollBarMaxes(true, true);
				view.Selection.NotifyDocumentTextChanged(e);
			}

			// Handle the SmartTag
			if (this.intelliPrompt.SmartTag.ClearOnDocumentModification)
				this.intelliPrompt.SmartTag.Clear();
		}

		/// <summary>
		/// Handles the <see cref="M:Document.PreTextChanging"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		private void document_PreTextChanging(object sender, DocumentModificationEventArgs e)
		{
			// Raise public event
			this.OnDocumentPreTextChanging(e);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.SemanticParseDataChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void document_SemanticParseDataChanged(object sender, EventArgs e)
		{
			// Semantic parse data can be set from a background parser, so the public event is
			// always raised on the UI thread.
			if (base.IsDisposed) return;

			try
			{
				// Check if an invoke is required
				if (this.InvokeRequired)
					SemanticParserService.InvokeOnMainThread(this, new RaiseDocumentSemanticParseDataChangedEventDelegate(this.RaiseDocumentSemanticParseDataChangedEvent), new object[] { e }, false);
				else
					this.RaiseDocumentSemanticParseDataChangedEvent(e);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Handles the <see cref="M:Document.SyntaxLanguageChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="SyntaxLanguageEventArgs"/> that contains the event data.</param>
		private void document_SyntaxLanguageChanged(object sender, SyntaxLanguageEventArgs e)
		{
			// Clear cached style resolvers
			this.renderingCache.DisposeFonts(true);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.SyntaxLanguageLoaded"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="SyntaxLanguageEventArgs"/> that contains the event data.</param>
		private void document_SyntaxLanguageLoaded(object sender, SyntaxLanguageEventArgs e)
		{
			// Call the changed method
			this.document_SyntaxLanguageChanged(sender, e);

			// Raise public event
			this.OnDocumentSyntaxLanguageLoaded(e);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.SyntaxLanguageLoading"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="SyntaxLanguageEventArgs"/> that contains the event data.</param>
		private void document_SyntaxLanguageLoading(object sender, SyntaxLanguageEventArgs e)
		{
			// Raise public event
			this.OnDocumentSyntaxLanguageLoading(e);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.TextChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		private void document_TextChanged(object sender, DocumentModificationEventArgs e)
		{
			// Raise public event
			this.OnDocumentTextChanged(e);
			// The standard Control.TextChanged is raised as well, so that generic data-binding and
			// host code can see document edits.
			this.OnTextChanged(EventArgs.Empty);
			
			// Notify views of text changes
			foreach (EditorView view in this.Views)
				view.NotifyDocumentTextChanged(e);
			
			// Make sure the affected start node is not collapsed
			OutliningNode node = this.document.Outlining.RootNode.FindNodeRecursive(e.Modification.StartOffset);
			if (node != null)
			{
				// Walks from the node containing the edit start up to the root, expanding any
				// collapsed ancestor so the edited text never stays hidden inside a collapsed
				// region.
				while (!node.IsRoot)
				{
					// If an affected outlining node start is collapsed, expand it globally
					if (!node.Expanded)
					{
						// Can't expand outlining via a simple delete
						if ((node.StartOffset != e.Modification.StartOffset) || (e.Modification.HasFlag(DocumentModificationFlags.TextReplacement)))
							node.Expanded = true;
					}

					// Move to the parent
					node = node.ParentNode;
				}
			}

			// Look for UI updating
			if (this.document.Language.UserInterfaceUpdateDelay > 0)
				this.StartUniversalTimer(5, this.document.Language.UserInterfaceUpdateDelay);
			else
				this.ProcessUniversalTimerUserInterfaceUpdateTick(this);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.TextChanging"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		private void document_TextChanging(object sender, DocumentModificationEventArgs e)
		{
			// Notify the rendering cache of text changes
			if (this.displayLinesLeft != null)
				this.displayLinesLeft.NotifyDocumentTextChanging(e);
			if (this.displayLinesRight != null)
				this.displayLinesRight.NotifyDocumentTextChanging(e);

			// Allow edit mode handlers to undo their state if necessary first
			for (int index = this.editModeHandlers.Count - 1; index >= 0; index--)
			{
				// Ensure index is in bounds, as EditModeDone() removes the item from the collection
				if (index < this.editModeHandlers.Count)
					((ISyntaxEditorEditModeHandler)this.editModeHandlers[index]).OnTextChanging(e);
			}

			// Raise public event
			this.OnDocumentTextChanging(e);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.UndoRedoStateChanged"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="UndoRedoStateChangedEventArgs"/> that contains the event data.</param>
		private void document_UndoRedoStateChanged(object sender, UndoRedoStateChangedEventArgs e)
		{
			// Raise public event
			this.OnDocumentUndoRedoStateChanged(e);
		}

		/// <summary>
		/// Handles the <see cref="M:Document.UserInterfaceCommand"/> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="UserInterfaceCommandEventArgs"/> that contains the event data.</param>
		private void document_UserInterfaceCommand(object sender, UserInterfaceCommandEventArgs e)
		{
			// Document commands may come from background threads; the IsDisposed check and the
			// exception handler cover disposal racing with that cross-thread call.
			if (base.IsDisposed) return;

			try
			{
				// Check if an invoke is required
				if (base.InvokeRequired)
					SemanticParserService.InvokeOnMainThread(this, new UserInterfaceCommandDelegate(this.ExecuteUserInterfaceCommand), new object[] { e.Commands }, (e.Commands == UserInterfaceCommands.InvalidatePaint));
				else
					this.ExecuteUserInterfaceCommand(e.Commands);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Handles the <see cref="E:Form.Deactivate"/> event of the parent form.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void parentForm_Deactivate(object sender, EventArgs e)
		{
			if (this.parentForm != null)
			{
				// Deactivate also fires when focus moves to another window of the same form; the
				// handlers are notified only when the parent form is no longer the active form.
				if (Form.ActiveForm != this.parentForm)
				{
					// Search backwards through all of the edit mode handlers and initiate parent form deactivation procedure if required
					for (int index = this.editModeHandlers.Count - 1; index >= 0; index--)
					{
						// Ensure index is in bounds, as method call can cause removal
						if ((index < this.editModeHandlers.Count) && (((ISyntaxEditorEditModeHandler)this.editModeHandlers[index]).RequiresParentFormDeactivateNotification))
							((ISyntaxEditorEditModeHandler)this.editModeHandlers[index]).ParentFormDeactivate();
					}
				}
			}
		}

		/// <summary>
		/// Handles the <see cref="E:PropertyChanged"/> event of the renderer.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="System.EventArgs"/> that contains the event data.</param>
		private void renderer_PropertyChanged(object sender, System.EventArgs e)
		{
			// Setting the resolver to null forces highlighting styles to be resolved again from
			// the new renderer. Render data is excluded from this invalidation because it is the
			// only part the renderer change does not affect.
			this.highlightingStyleResolver = null;
			this.Invalidate(InvalidationLevels.Content, InvalidationTypes.All ^ InvalidationTypes.RenderData);
		}

		/// <summary>
		/// Handles the UniversalTimer's Tick event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void universalTimer_Tick(object sender, EventArgs e)
		{
			this.ProcessUniversalTimerTick();
		}
		
		//=============================================================
		// Public Methods
		//=============================================================

		/// <summary>
		/// Inflates the rectangle given the caret popup exclusion zone in editor view-relative coordinates.
		/// </summary>
		/// <param name="r">The <see cref="Rectangle"/> in the caret's editor view-relative coordinates.</param>
		/// <remarks>This method is useful if other controls need to appear near the caret position but want to inflate the exclusion zone so they don't overlap.</remarks>
		public virtual Rectangle InflateCaretPopupExclusionZone(Rectangle r)
		{
			// Don't inflate at all by default
			return r;
		}

		//=============================================================
		// Public Events
		//=============================================================

		/// <summary>
		/// Executes after an auto-replace is performed.
		/// </summary>
		[Category("Action"), Description("Occurs after an auto-replace is performed.")]
		public event AutoReplaceEventHandler AutoReplacePerformed;

		/// <summary>
		/// Executes before an auto-replace is performed.
		/// </summary>
		[Category("Action"), Description("Occurs before an auto-replace is performed.")]
		public event AutoReplaceEventHandler AutoReplacePerforming;

		/// <summary>
		/// Executes before a code snippet is activated.
		/// </summary>
		[Category("Action"), Description("Occurs before a code snippet is activated.")]
		public event CodeSnippetEventHandler CodeSnippetActivating;
	
		/// <summary>
		/// Executes after a code snippet is deactivated.
		/// </summary>
		[Category("Action"), Description("Occurs after a code snippet is deactivated.")]
		public event CodeSnippetEventHandler CodeSnippetDeactivated;
	
		/// <summary>
		/// Executes after a code snippet field is activated.
		/// </summary>
		[Category("Action"), Description("Occurs after a code snippet field is activated.")]
		public event CodeSnippetFieldEventHandler CodeSnippetFieldActivated;

		/// <summary>
		/// Executes before a code snippet field is deactivated.
		/// </summary>
		[Category("Action"), Description("Occurs before a code snippet field is deactivated.")]
		public event CodeSnippetFieldEventHandler CodeSnippetFieldDeactivating;
			
		/// <summary>
		/// Executes after a code snippet field is modified.
		/// </summary>
		[Category("Action"), Description("Occurs after a code snippet field is modified.")]
		public event CodeSnippetFieldEventHandler CodeSnippetFieldModified;
		
		/// <summary>
		/// Executes when a context menu should be displayed.
		/// </summary>
		[Category("Action"), Description("Occurs when a context menu should be displayed.")]
		public event ContextMenuRequestEventHandler ContextMenuRequested;

		/// <summary>
		/// Executes before text is cut or copied to the clipboard, and also before a drag occurs.
		/// </summary>
		[Category("Action"), Description("Occurs before text is cut or copied to the clipboard, and also before a drag occurs.")]
		public event CutCopyDragEventHandler CutCopyDrag;

		/// <summary>
		/// Executes after automatic outlining is performed on the current document.
		/// </summary>
		[Category("Action"), Description("Occurs after automatic outlining is performed on the current document.")]
		public event DocumentModificationEventHandler DocumentAutomaticOutliningComplete;

		/// <summary>
		/// Executes when the value of the Document property is changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the value of the Document property is changed.")]
		public event EventHandler DocumentChanged;

		/// <summary>
		/// Executes when an indicator is added to the current document.
		/// </summary>
		[Category("Action"), Description("Occurs when an indicator is added to the current document.")]
		public event IndicatorEventHandler DocumentIndicatorAdded;

		/// <summary>
		/// Executes when an indicator is removed from the current document.
		/// </summary>
		[Category("Action"), Description("Occurs when an indicator is removed from the current document.")]
		public event IndicatorEventHandler DocumentIndicatorRemoved;

		/// <summary>
		/// Executes when an indicator is resized.
		/// </summary>
		[Category("Action"), Description("Occurs when an indicator is resized.")]
		public event IndicatorEventHandler DocumentIndicatorResized;

		/// <summary>
		/// Executes after the current document's Modified property value has changed.
		/// </summary>
		[Category("Action"), Description("Occurs after the current document's Modified property value has changed.")]
		public event EventHandler DocumentModifiedChanged;

		/// <summary>
		/// Executes after an outlining node's expanded state is changed.
		/// </summary>
		[Category("Action"), Description("Occurs after an outlining node's expanded state is changed.")]
		public event OutliningNodeEventHandler DocumentOutliningNodeExpandedChanged;

		/// <summary>
		/// Executes before the current document's text is changed, allowing for the change to be cancelled.
		/// </summary>
		[Category("Action"), Description("Occurs before the current document's text is changed, allowing for the change to be cancelled.")]
		public event DocumentModificationEventHandler DocumentPreTextChanging;

		/// <summary>
		/// Executes after the current document's SemanticParseData property value has changed.
		/// </summary>
		[Category("Action"), Description("Occurs after the current document's SemanticParseData property value has changed.")]
		public event EventHandler DocumentSemanticParseDataChanged;

		/// <summary>
		/// Executes after a SyntaxLanguage is finished loading in the current document.
		/// </summary>
		[Category("Action"), Description("Occurs after a SyntaxLanguage is finished loading in the current document.")]
		public event SyntaxLanguageEventHandler DocumentSyntaxLanguageLoaded;

		/// <summary>
		/// Executes before a SyntaxLanguage is about to load in the current document.
		/// </summary>
		[Category("Action"), Description("Occurs before a SyntaxLanguage is about to load in the current document.")]
		public event SyntaxLanguageEventHandler DocumentSyntaxLanguageLoading;
		
		/// <summary>
		/// Executes after the current document's text is changed.
		/// </summary>
		[Category("Action"), Description("Occurs after the current document's text is changed.")]
		public event DocumentModificationEventHandler DocumentTextChanged;
			
		/// <summary>
		/// Executes before the current document's text is changed.
		/// </summary>
		[Category("Action"), Description("Occurs before the current document's text is changed.")]
		public event DocumentModificationEventHandler DocumentTextChanging;

		/// <summary>
		/// Executes after the undo or redo stack of the current document is changed so that application user interface enabled states, such as toolbar buttons, can be updated.
		/// </summary>
		[Category("Action"), Description("Occurs after the undo or redo stack of the current document is changed so that application user interface enabled states, such as toolbar buttons, can be updated.")]
		public event UndoRedoStateChangedEventHandler DocumentUndoRedoStateChanged;

		/// <summary>
		/// Executes when the <see cref="EditorViewButtonLink"/> is clicked.
		/// </summary>
		[Category("Action"), Description("Occurs when the EditorViewButtonLink is clicked.")]
		public event EditorViewButtonLinkEventHandler ViewButtonLinkClicked;

		/// <summary>
		/// Executes when an incremental search event occurs.
		/// </summary>
		[Category("Action"), Description("Occurs when an incremental search event occurs.")]
		public event IncrementalSearchEventHandler IncrementalSearch;

		/// <summary>
		/// Executes after an <c>IntelliPrompt</c> member list item is closed.
		/// </summary>
		[Category("Action"), Description("Occurs after the IntelliPrompt member list item is closed.")]
		public event CancelEventHandler IntelliPromptMemberListClosed;

		/// <summary>
		/// Executes when an <c>IntelliPrompt</c> member list item is closing, allowing it to be cancelled.
		/// </summary>
		[Category("Action"), Description("Occurs when the IntelliPrompt member list item is closing, allowing it to be cancelled.")]
		public event CancelEventHandler IntelliPromptMemberListClosing;

		/// <summary>
		/// Executes when a description tip is about to be displayed for the selected <c>IntelliPrompt</c> member list item, but the item has no description set.
		/// </summary>
		[Category("Action"), Description("Occurs when a description tip is about to be displayed for the selected IntelliPrompt member list item, but the item has no description set.")]
		public event EventHandler IntelliPromptMemberListItemDescriptionRequested;

		/// <summary>
		/// Executes after an <c>IntelliPrompt</c> member list item is selected.
		/// </summary>
		[Category("Action"), Description("Occurs after an IntelliPrompt member list item is selected.")]
		public event EventHandler IntelliPromptMemberListSelectedItemChanged;

		/// <summary>
		/// Executes after the parameter index of the <c>IntelliPrompt</c> parameter info is changed while the parameter info is visible.
		/// </summary>
		[Category("Action"), Description("Occurs after the parameter index of the IntelliPrompt parameter info is changed while the parameter info is visible.")]
		public event EventHandler IntelliPromptParameterInfoParameterIndexChanged;

		/// <summary>
		/// Executes after the selected index of the <c>IntelliPrompt</c> parameter info is changed while the parameter info is visible.
		/// </summary>
		[Category("Action"), Description("Occurs after the selected index of the IntelliPrompt parameter info is changed while the parameter info is visible.")]
		public event EventHandler IntelliPromptParameterInfoSelectedIndexChanged;

		/// <summary>
		/// Executes when the currently active smart tag is clicked.
		/// </summary>
		[Category("Action"), Description("Occurs when the currently active smart tag is clicked.")]
		public event EventHandler IntelliPromptSmartTagClicked;

		/// <summary>
		/// Executes when an <c>IntelliPrompt</c> popup requests an <c>Image</c> to display natively in a tooltip.
		/// </summary>
		[Category("Action"), Description("Occurs when an IntelliPrompt popup requests an <c>Image</c> to display in a tooltip.")]
		public event IntelliPromptTipImageRequestedEventHandler IntelliPromptTipImageRequested;

		/// <summary>
		/// Executes when a link on an <c>IntelliPrompt</c> popup tooltip is clicked.
		/// </summary>
		[Category("Action"), Description("Occurs when a link on an IntelliPrompt popup tooltip is clicked.")]
		public event IntelliPromptTipLinkClickEventHandler IntelliPromptTipLinkClick;

		/// <summary>
		/// Executes after a key is typed.
		/// </summary>
		[Category("Action"), Description("Occurs after a key is typed.")]
		public event KeyTypedEventHandler KeyTyped;

		/// <summary>
		/// Executes before a key is typed.
		/// </summary>
		[Category("Action"), Description("Occurs before a key is typed.")]
		public event KeyTypingEventHandler KeyTyping;

		/// <summary>
		/// Executes when the macro recording state changes.
		/// </summary>
		[Category("Action"), Description("Occurs when the macro recording state changes.")]
		public event EventHandler MacroRecordingStateChanged;

		/// <summary>
		/// Executes when the value of the OverwriteMode property is changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the value of the OverwriteMode property is changed.")]
		public event EventHandler OverwriteModeChanged;
		
		/// <summary>
		/// Executes when a paste or drag/drop operation occurs over the control, allowing for customization of the text to be inserted.
		/// </summary>
		[Category("Action"), Description("Occurs when a paste or drag/drop operation occurs over the control, allowing for customization of the text to be inserted.")]
		public event PasteDragDropEventHandler PasteDragDrop;

		/// <summary>
		/// Executes when the selected view is changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the selected view is changed.")]
		public event EventHandler SelectedViewChanged;

		/// <summary>
		/// Executes after the selection has changed.
		/// </summary>
		[Category("Action"), Description("Occurs after the selection has changed.")]
		public event SelectionEventHandler SelectionChanged;

		/// <summary>
		/// Executes when smart indent should be performed.
		/// </summary>
		[Category("Action"), Description("Occurs when smart indent should be performed.")]
		public event SmartIndentEventHandler SmartIndent;

		/// <summary>
		/// Executes when the mouse is moved over an <see cref="IToken"/>.
		/// </summary>
		[Category("Action"), Description("Occurs when the mouse is moved over an IToken.")]
		public event EditorViewMouseEventHandler TokenMouseEnter;
		
		/// <summary>
		/// Executes when the mouse is moved out of an <see cref="IToken"/>.
		/// </summary>
		[Category("Action"), Description("Occurs when the mouse is moved out of an IToken.")]
		public event EditorViewMouseEventHandler TokenMouseLeave;

		/// <summary>
		/// Executes after a trigger is activated.
		/// </summary>
		[Category("Action"), Description("Occurs after a trigger is activated.")]
		public event TriggerEventHandler TriggerActivated;

		/// <summary>
		/// Executes after a delay following the raising of the <c>DocumentTextChanged</c> and <c>DocumentSemanticParseDataChanged</c> events, allowing for updating of user interface controls external to SyntaxEditor.
		/// </summary>
		[Category("Action"), Description("Occurs after a delay following the raising of the DocumentTextChanged and DocumentSemanticParseDataChanged events, allowing for updating of user interface controls external to SyntaxEditor.")]
		public event EventHandler UserInterfaceUpdate;

		/// <summary>
		/// Executes when a user margin display line needs painting.
		/// </summary>
		[Category("Action"), Description("Occurs when a user margin display line needs painting.")]
		public event UserMarginPaintEventHandler UserMarginPaint;
		
		/// <summary>
		/// Executes when an <see cref="EditorView"/> is about to update its BracketHighlighting tokens.
		/// </summary>
		[Category("Action"), Description("Occurs when an EditorView is about to update its BracketHighlighting tokens.")]
		public event EditorViewBracketHighlightingEventHandler ViewBracketHighlightingUpdate;
		
		/// <summary>
		/// Executes when an <see cref="EditorView"/> is scrolled horizontally.
		/// </summary>
		[Category("Action"), Description("Occurs when an EditorView is scrolled horizontally.")]
		public event EditorViewEventHandler ViewHorizontalScroll;
		
		/// <summary>
		/// Executes when a mouse button is pressed over an <see cref="EditorView"/>.
		/// </summary>
		[Category("Action"), Description("Occurs when a mouse button is pressed over an EditorView.")]
		public event EditorViewMouseEventHandler ViewMouseDown;

		/// <summary>
		/// Executes when the mouse is hovered over an <see cref="EditorView"/>.
		/// </summary>
		[Category("Action"), Description("Occurs when the mouse is hovered over an EditorView.")]
		public event EditorViewMouseEventHandler ViewMouseHover;

		/// <summary>
		/// Executes when a view split is added.
		/// </summary>
		[Category("Action"), Description("Occurs when a view split is added.")]
		public event SyntaxEditorSplitEventHandler ViewSplitAdded;

		/// <summary>
		/// Executes when a view split is moved.
		/// </summary>
		[Category("Action"), Description("Occurs when a view split is moved.")]
		public event SyntaxEditorSplitEventHandler ViewSplitMoved;

		/// <summary>
		/// Executes when a view split is removed.
		/// </summary>
		[Category("Action"), Description("Occurs when a view split is removed.")]
		public event SyntaxEditorSplitEventHandler ViewSplitRemoved;

		/// <summary>
		/// Executes when an <see cref="EditorView"/> is scrolled vertically.
		/// </summary>
		[Category("Action"), Description("Occurs when an EditorView is scrolled vertically.")]
		public event EditorViewEventHandler ViewVerticalScroll;
		
		/// <summary>
		/// Executes when the <see cref="WordWrap"/> property is changed.
		/// </summary>
		[Category("Action"), Description("Occurs when the WordWrap property is changed.")]
		public event EventHandler WordWrapChanged;
	}
}
