#region Imports

using QuaneniaSoftware.Products.SyntaxEditor;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;
using QuaneniaSoftware.WinUICore;
using QuaneniaSoftware.WinUICore.Commands;
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;

#endregion

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents a multiline syntax editor.
	/// </summary>
	public partial class SyntaxEditor : UIControl, ICommandTarget, IWeakEventListener {

		#region Static Members

		/// <summary>
		/// Gets an ImageList containing all the images used for reflection members.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public static ImageList ReflectionImageList {
			// Each get builds a new ImageList, so the caller owns the result and is responsible
			// for disposing it. The order of the adds defines the image indexes, so inserting or
			// reordering an entry shifts every index that follows it.
			get {
				
				// Create image list
				ImageList imageList = new ImageList();

				// Fill image list
				Icon icon;

				// Each icon is disposed right after it is added to the list, so the list does not
				// depend on the icon instance staying alive.
				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateConstant);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalConstant);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedConstant);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicConstant);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateEvent);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalEvent);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedEvent);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicEvent);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateField);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalField);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedField);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicField);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateProperty);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalProperty);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedProperty);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicProperty);
				imageList.Images.Add(icon);
				icon.Dispose();

				// Operator has a single image with no access variants, so it takes only one index
				// between the public property image and the assembly image.
				icon = AssemblyInfo.Instance.GetIcon(IconResource.Operator);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.Assembly);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.Namespace);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateClass);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalClass);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedClass);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicClass);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateStructure);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalStructure);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedStructure);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicStructure);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateInterface);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalInterface);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedInterface);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicInterface);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateEnumeration);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalEnumeration);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedEnumeration);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicEnumeration);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateDelegate);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalDelegate);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedDelegate);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicDelegate);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.XmlTag);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.XmlAttribute);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.XmlComment);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.XmlDeclaration);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.XmlProcessingInstruction);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.XmlCDataSection);
				imageList.Images.Add(icon);
				icon.Dispose();

				// Warning, enumeration item, keyword, code snippet, folder and generic argument
				// each take a single index after the XML images.
				icon = AssemblyInfo.Instance.GetIcon(IconResource.Warning);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.EnumerationItem);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.Keyword);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.CodeSnippet);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.Folder);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.GenericArgument);
				imageList.Images.Add(icon);
				icon.Dispose();

				// Standard modules add only internal and public images, so there are two entries
				// here rather than four.
				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalStandardModule);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicStandardModule);
				imageList.Images.Add(icon);
				icon.Dispose();

				// Extension methods go at the end of the list, so adding them here does not move
				// any of the earlier indexes.
				icon = AssemblyInfo.Instance.GetIcon(IconResource.PrivateExtensionMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.InternalExtensionMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.ProtectedExtensionMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				icon = AssemblyInfo.Instance.GetIcon(IconResource.PublicExtensionMethod);
				imageList.Images.Add(icon);
				icon.Dispose();

				// Return image list
				return imageList;
				
			}
		}



		#endregion

		#region Members

		/// <summary>
		/// Refreshes the outlining that is attached to the document.
		/// </summary>
		public void RefreshOutlining() {
			
			// Invalidate
			this.RefreshOutlining(new TextRange(0, document.Length));
			
		}
		

		/// <summary>
		/// Refreshes the outlining that is attached to the document.
		/// </summary>
		/// <param name="textRange">A TextRange that specifies the range of text to refresh.</param>
		public void RefreshOutlining(TextRange textRange) {
			
			// Always invalidate outlining
			if (displayLinesLeft != null)
				displayLinesLeft.InvalidateTextRange(textRange);
			// Both the left and the right display line sets are invalidated when present, because
			// a split view may show either set and both must reflect the new outlining state
			// before the views are updated.
			if (displayLinesRight != null)
				displayLinesRight.InvalidateTextRange(textRange);
			
			// Loop through each editor view
			foreach (EditorView view in this.Views) {
				
				// Update maxes (which will force first visible display line to update)
				view.UpdateScrollBarMaxes(true, true);
				
				// Make sure that the first visible display line actually exists (in case someone
				//  has expanded all top-level outlining)
				if (view.FirstVisibleDisplayLineIndex >= view.DisplayLines.Count)
					view.ScrollToCaret();

				// Get the outlining node that the selection is in
				OutliningNode node = document.Outlining.RootNode.FindNodeRecursive(view.Selection.EndOffset);
				// The end offset is hidden by the outermost collapsed node around it, which may be
				// an ancestor of the deepest node found
				while ((node != null) && (node.HasCollapsedAncestors))
					node = node.ParentNode;
				// A collapsed node that holds the selection end would leave the caret inside
				// hidden text, so the selection is collapsed at the start of that node (setting
				// StartOffset moves both ends there). A node that is expanded, or that does not
				// contain the end offset, leaves the selection as it is.
				if ((node != null) && (!node.Expanded) && (node.Contains(view.Selection.EndOffset)))
					view.Selection.StartOffset = node.StartOffset;
				
				// Update caret position
				view.UpdateCaretPosition();
				
			}
			
			// Invalidate
			this.Invalidate();
			
		}
		

		#endregion

		#region Renderer Properties

		/// <summary>
		/// Gets or sets the control-specific <see cref="ISyntaxEditorRenderer"/> used to render the control.
		/// </summary>
		[Category("Appearance"), Description("The control-specific ISyntaxEditorRenderer used to render the control.")]
		[DefaultValue(null)]
		public ISyntaxEditorRenderer Renderer {
			get { return this.renderer; }
			set {
				
				// Check for no change
				if (this.renderer == value)
					return;
				
				// The handler is detached from the outgoing renderer before the field is replaced,
				// so the old renderer no longer raises property changes into this control.
				// Detaching after assignment would leave the old subscription in place.
				if (this.renderer != null)
					this.renderer.PropertyChanged -= new EventHandler(this.renderer_PropertyChanged);

				// Store renderer
				this.renderer = value;
				
				// If user disabled properly-featured themes, refresh its enabled state
				if (this.renderer != null)
					this.ConfigureGlobalRenderer(false);

				// The handler is attached only after the global renderer configuration has run,
				// and only for a non-null renderer. A null value leaves no subscription.
				if (this.renderer != null)
					this.renderer.PropertyChanged += new EventHandler(this.renderer_PropertyChanged);
				
				// Refresh child renderers
				ISyntaxEditorRenderer newRenderer = this.RendererResolved;

				// Each scrollbar receives the resolved renderer rather than the local field. When
				// the local renderer is set to null, the scrollbars therefore switch to the global
				// renderer instead of receiving null. The cast requires the resolved renderer to
				// also implement IScrollBarRenderer.
				if (this.editorView1HorizontalScrollBar != null)
					this.editorView1HorizontalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);
				
				if (this.editorView2HorizontalScrollBar != null)
					this.editorView2HorizontalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);
				
				if (this.editorView3HorizontalScrollBar != null)
					this.editorView3HorizontalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);

				if (this.editorView4HorizontalScrollBar != null)
					this.editorView4HorizontalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);
				
				if (this.editorView1VerticalScrollBar != null)
					this.editorView1VerticalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);
				
				if (this.editorView2VerticalScrollBar != null)
					this.editorView2VerticalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);
				
				if (this.editorView3VerticalScrollBar != null)
					this.editorView3VerticalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);

				if (this.editorView4VerticalScrollBar != null)
					this.editorView4VerticalScrollBar.Renderer = ((IScrollBarRenderer)newRenderer);
				
				// Invalidate
				this.Invalidate(InvalidationLevels.All, InvalidationTypes.Everything);
				
			}
		}


		/// <summary>
		/// Gets the resolved global or local <see cref="ISyntaxEditorRenderer"/> instance.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ISyntaxEditorRenderer RendererResolved {
			get { 
				
				// Check for local renderer
				if (this.renderer != null)
					return this.renderer;
				
				// Resolve global renderer
				lock (this) {
					
					// If not installed, do so
					if (!globalRendererInstalled)
						this.ConfigureGlobalRenderer(true);
					
					// Return global renderer
					return (ISyntaxEditorRenderer)UIRendererManager.GetRendererData(typeof(ISyntaxEditorRenderer)).Renderer;
					
				}
				
			}
		}

		#endregion

		#region ScrollBarBottomButtons Property

		/// <summary>
		/// Gets the collection of <see cref="EditorViewButtonCommand"/> objects whose links will appear below the vertical scrollbar in each EditorView.
		/// </summary>
		[Category("Appearance"), Description("The collection of EditorViewButtonCommand objects whose links will appear below the vertical scrollbar in each EditorView.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public EditorViewButtonCommandCollection ScrollBarBottomButtons {
			get { return this.scrollBarBottomButtons; }
		}
		

		/// <summary>
		/// Determines whether the <see cref="ScrollBarBottomButtons"/> property should be serialized.
		/// </summary>
		/// <returns>true if the property should be serialized; otherwise, false.</returns>
		public virtual bool ShouldSerializeScrollBarBottomButtons() {
			// An empty collection is not written by the designer. Content serialization writes the
			// items of the collection rather than replacing the collection itself.
			return (this.ScrollBarBottomButtons.Count > 0);
		}

		#endregion

		#region ScrollBarLeftButtons Property

		/// <summary>
		/// Gets the collection of <see cref="EditorViewButtonCommand"/> objects whose links will appear left of the horizontal scrollbar in each EditorView.
		/// </summary>
		[Category("Appearance"), Description("The collection of EditorViewButtonCommand objects whose links will appear left of the horizontal scrollbar in each EditorView.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public EditorViewButtonCommandCollection ScrollBarLeftButtons {
			get { return this.scrollBarLeftButtons; }
		}
		

		/// <summary>
		/// Determines whether the <see cref="ScrollBarLeftButtons"/> property should be serialized.
		/// </summary>
		/// <returns>true if the property should be serialized; otherwise, false.</returns>
		public virtual bool ShouldSerializeScrollBarLeftButtons() {
			return (this.ScrollBarLeftButtons.Count > 0);
		}

		#endregion

		#region ScrollBarRightButtons Property

		/// <summary>
		/// Gets the collection of <see cref="EditorViewButtonCommand"/> objects whose links will appear right of the horizontal scrollbar in each EditorView.
		/// </summary>
		[Category("Appearance"), Description("The collection of EditorViewButtonCommand objects whose links will appear right of the horizontal scrollbar in each EditorView.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public EditorViewButtonCommandCollection ScrollBarRightButtons {
			get { return this.scrollBarRightButtons; }
		}
		

		/// <summary>
		/// Determines whether the <see cref="ScrollBarRightButtons"/> property should be serialized.
		/// </summary>
		/// <returns>true if the property should be serialized; otherwise, false.</returns>
		public virtual bool ShouldSerializeScrollBarRightButtons() {
			return (this.ScrollBarRightButtons.Count > 0);
		}

		#endregion

		#region ScrollBarTopButtons Property

		/// <summary>
		/// Gets the collection of <see cref="EditorViewButtonCommand"/> objects whose links will appear above the vertical scrollbar in each EditorView.
		/// </summary>
		[Category("Appearance"), Description("The collection of EditorViewButtonCommand objects whose links will appear above the vertical scrollbar in each EditorView.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public EditorViewButtonCommandCollection ScrollBarTopButtons {
			get { return this.scrollBarTopButtons; }
		}
		

		/// <summary>
		/// Determines whether the <see cref="ScrollBarTopButtons"/> property should be serialized.
		/// </summary>
		/// <returns>true if the property should be serialized; otherwise, false.</returns>
		public virtual bool ShouldSerializeScrollBarTopButtons() {
			return (this.ScrollBarTopButtons.Count > 0);
		}

		#endregion

		#region ScrollBarType Property

		/// <summary>
		/// Gets or sets the type of scrollbars to display.
		/// </summary>
		[Category("Appearance"), Description("The type of scrollbars to display.")]
		[DefaultValue(ScrollBarType.ForcedBoth)]
		public ScrollBarType ScrollBarType {
			get { return this.scrollBarType; }
			set {
				
				// Check for no change
				if (this.scrollBarType == value)
					return;

				// Store setting
				this.scrollBarType = value;
				
				// Refresh
				this.InvalidateAll(false, false);
				
			}
		}

		#endregion

		#region ScrollToCaretOnSelectAll Property

		/// <summary>
		/// Gets or sets whether to scroll to the caret when selecting all text in a view.
		/// </summary>
		[Category("Behavior"), Description("Whether to scroll to the caret when selecting all text in a view.")]
		[DefaultValue(true)]
		public bool ScrollToCaretOnSelectAll {
			get { return this.scrollToCaretOnSelectAll; }
			set { this.scrollToCaretOnSelectAll = value; }
		}

		#endregion

		#region ScrollPastDocumentEnd Property

		/// <summary>
		/// Gets or sets whether scrolling past the end of the document is enabled.
		/// </summary>
		[Category("Behavior"), Description("Whether scrolling past the end of the document is enabled.")]
		[DefaultValue(false)]
		public bool ScrollPastDocumentEnd {
			get { return this.scrollPastDocumentEnd; }
			set {
				
				// Check for no change
				if (this.scrollPastDocumentEnd == value)
					return;

				// Store setting
				this.scrollPastDocumentEnd = value;
				
				// Refresh scroll bars because of horizontal maxes
				foreach (EditorView view in this.Views)
					view.UpdateScrollBarMaxes(false, true);

			}
		}

		#endregion

		#region SelectedView Property

		/// <summary>
		/// Gets the selected <see cref="EditorView"/>.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public EditorView SelectedView {
			get {
				
				// The first view is selected lazily when none has been chosen yet. With no views
				// at all this returns null.
				if (this.selectedView == null && this.Views.Count > 0)
					this.selectedView = this.Views[0];
				
				return this.selectedView;

			}
		}

		#endregion

		#region SelectionCollapsesOnCopy Property

		/// <summary>
		/// Gets or sets whether the selection collapses when a copy operation occurs.
		/// </summary>
		[Category("Behavior"), Description("Whether the selection collapses when a copy operation occurs.")]
		[DefaultValue(false)]
		public bool SelectionCollapsesOnCopy {
			get { return this.selectionCollapsesOnCopy; }
			set { this.selectionCollapsesOnCopy = value; }
		}

		#endregion

		#region SelectionCollapsesToAnchor Property

		/// <summary>
		/// Gets or sets whether the selection collapses to the anchor of the selection.
		/// </summary>
		[Category("Behavior"), Description("Whether the selection collapses to the anchor of the selection.")]
		[DefaultValue(false)]
		public bool SelectionCollapsesToAnchor {
			get { return this.selectionCollapsesToAnchor; }
			set { this.selectionCollapsesToAnchor = value; }
		}

		#endregion

		#region SelectionMarginWidth Property

		/// <summary>
		/// Gets or sets the width of the selection margin.
		/// </summary>
		[Category("Appearance"), Description("The width of the selection margin.")]
		[DefaultValue(14)]
		public int SelectionMarginWidth {
			get { return this.selectionMarginWidth; }
			set {
				
				// Check for no change
				if (this.selectionMarginWidth == value)
					return;

				this.selectionMarginWidth = value;
				// Margin width affects layout, so the full invalidate is used instead of a
				// repaint.
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
				
			}
		}

		#endregion

		#region SelectionModesEnabled Property

		/// <summary>
		/// Gets or sets the selection modes that are enabled.
		/// </summary>
		[Category("Behavior"), Description("The width of the selection margin.")]
		[DefaultValue(SelectionModes.ContinuousStream | SelectionModes.Block)]
		public SelectionModes SelectionModesEnabled {
			get { return this.selectionModesEnabled; }
			set {
				
				// Check for no change
				if (this.selectionModesEnabled == value)
					return;

				// Store setting
				this.selectionModesEnabled = value;
				
				// Collapse selection in views that don't support the assigned modes
				foreach (EditorView view in this.Views) {
					// An empty selection is left as it is even when its mode is now disabled. Only
					// selections that cover text and use a mode that is no longer enabled are
					// collapsed.
					if (!view.Selection.IsZeroLength && !this.IsSelectionModeEnabled(view.Selection.Mode))
						view.Selection.Collapse();
				}
				
			}
		}

		#endregion

		#region SelectionMovesOnRightClick Property

		/// <summary>
		/// Gets or sets whether the selection moves when a right-click occurs.
		/// </summary>
		[Category("Behavior"), Description("Whether the selection moves when a right-click occurs.")]
		[DefaultValue(true)]
		public bool SelectionMovesOnRightClick {
			get { return this.selectionMovesOnRightClick; }
			set { this.selectionMovesOnRightClick = value; }
		}

		#endregion

		#region ShowGoToLineForm Method

		/// <summary>
		/// Displays a Go To Line dialog box.
		/// </summary>
		/// <param name="owner">The <see cref="IWin32Window"/> that owns the dialog box.</param>
		public void ShowGoToLineForm(IWin32Window owner) {

			// Create dialog box
			using (GoToLineForm dialogBox = new GoToLineForm(this))
				// Display dialog box
				dialogBox.ShowDialog(owner);

		}

		#endregion

		#region ShowPageSetupForm Method

		/// <summary>
		/// Displays a Page Setup dialog box
		/// </summary>
		/// <param name="owner">The <see cref="IWin32Window"/> that owns the dialog box.</param>
		/// <returns>One of the <see cref="DialogResult"/> values.</returns>
		public DialogResult ShowPageSetupForm(IWin32Window owner) {
			
			// Create dialog box
			PageSetupDialog dialog = new PageSetupDialog();
			// Metric display is enabled so that margins are shown in metric units where the system
			// locale uses them.
			dialog.EnableMetric = true;
			// The dialog edits the page settings of the shared print document, so any change the
			// user accepts carries over to later printing.
			dialog.Document = this.printSettings.PrintDocument;
			
			// Show dialog box
			DialogResult result = dialog.ShowDialog(owner);
			dialog.Dispose();
			return result;

		}

		#endregion

		#region SplitType Property

		/// <summary>
		/// Gets or sets the type of splitting that is permitted (none, dual, or four-way).
		/// </summary>
		[Category("Behavior"), Description("The type of splitting that is permitted (none, dual, or four-way).")]
		[DefaultValue(SyntaxEditorSplitType.FourWay)]
		public SyntaxEditorSplitType SplitType {
			get { return this.splitType; }
			set {
				
				// Check for no change
				if (this.splitType == value)
					return;

				// Collapse split if changing to tighter setting
				switch (value) {
					// Switching to horizontal-only splitting removes an existing vertical split by
					// moving its position to zero, before the new split type is stored.
					case SyntaxEditorSplitType.DualHorizontal:
						if (this.HasVerticalSplit)
							this.VerticalSplitPosition = 0;
						break;
					// Switching to vertical-only splitting removes an existing horizontal split in
					// the same way.
					case SyntaxEditorSplitType.DualVertical:
						if (this.HasHorizontalSplit)
							this.HorizontalSplitPosition = 0;
						break;
					// With no splitting allowed, both splits are collapsed. The new value is
					// stored only after the positions are reset, so the positions are changed
					// while the old split type is still in force.
					case SyntaxEditorSplitType.None:
						if (this.HasHorizontalSplit)
							this.HorizontalSplitPosition = 0;
						if (this.HasVerticalSplit)
							this.VerticalSplitPosition = 0;
						break;
				}
				
				// Store the value
				this.splitType = value;

				// Refresh
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
				
			}
		}

		#endregion

		#region Text Property

		/// <summary>
		/// Gets or sets the current text in the control.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string Text {
			get {
				// The getter always joins lines with CR LF, whatever terminators the document uses
				// internally. Without a document it returns an empty string, and the setter does
				// nothing.
				if (this.document != null)
					return this.document.GetText(LineTerminator.CarriageReturnNewline);
				else
					return string.Empty;
			}
			set {
				if (this.document != null)
					this.document.Text = value;
			}
		}

		#endregion

		#region UnicodeEnabled Property

		/// <summary>
		/// Gets or sets whether Unicode character processing is enabled.  When false, it will increase document loading/rendering speed but should only be set to false if ASCII characters will be used in the editor (characters 0-255).
		/// </summary>
		[Category("Appearance"), Description("Whether Unicode character processing is enabled.  When false, it will increase document loading/rendering speed but should only be set to false if ASCII characters will be used in the editor (characters 0-255).")]
		[DefaultValue(true)]
		public bool UnicodeEnabled {
			get { return this.unicodeEnabled; }
			set {
				
				// Check for no change
				if (this.unicodeEnabled == value)
					return;

				// Font data depends on whether Unicode processing is enabled, so the fonts are
				// invalidated whenever this value changes.
				this.unicodeEnabled = value;
				this.InvalidateFonts();
				
			}
		}

		#endregion

		#region UseDisabledRenderingForReadOnlyMode Property

		/// <summary>
		/// Gets or sets whether to render the control using the disabled background fills when the document is in read-only mode.
		/// </summary>
		[Category("Appearance"), Description("Whether to render the control using the disabled background fills when the document is in read-only mode.")]
		[DefaultValue(false)]
		public bool UseDisabledRenderingForReadOnlyMode {
			get { return this.useDisabledRenderingForReadOnlyMode; }
			set {
				
				// Check for no change
				if (this.useDisabledRenderingForReadOnlyMode == value)
					return;

				// Store setting
				this.useDisabledRenderingForReadOnlyMode = value;

				// Refresh visual appearance
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidatePaint);
				
			}
		}

		#endregion

		#region UserMarginFont Property

		/// <summary>
		/// Gets or sets the default font used to draw text in the user margin.
		/// </summary>
		[Category("Appearance"), Description("The default font used to draw text in the user margin.")]
		public Font UserMarginFont {
			get { return this.userMarginFont; }
			set {
				
				// Check for no change
				if (this.userMarginFont == value)
					return;

				// Store setting
				this.userMarginFont = value;
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
				
			}
		}
		

		/// <summary>
		/// Resets the <see cref="UserMarginFont"/> property to its default value.
		/// </summary>
		public void ResetUserMarginFont() {
			// This value must match the default compared in ShouldSerializeUserMarginFont. If one
			// is changed without the other, the reset value would be serialized as a change.
			this.UserMarginFont = new Font("Courier New", 10);
		}


		/// <summary>
		/// Determines whether the <see cref="UserMarginFont"/> property should be serialized.
		/// </summary>
		/// <returns>true if the property should be serialized; otherwise, false.</returns>
		public bool ShouldSerializeUserMarginFont() {
			// Font.Equals compares the font attributes, so any 10 point Courier New font counts as
			// the default and is not serialized.
			using (Font defaultFont = new Font("Courier New", 10))
				return (!this.UserMarginFont.Equals(defaultFont));
		}

		#endregion

		#region UserMarginVisible Property

		/// <summary>
		/// Gets or sets whether to show the user margin.
		/// </summary>
		[Category("Appearance"), Description("Whether to show the user margin.")]
		[DefaultValue(false)]
		public bool UserMarginVisible {
			get { return this.userMarginVisible; }
			set {
				
				// Check for no change
				if (this.userMarginVisible == value)
					return;

				// Store setting
				this.userMarginVisible = value;
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
				
			}
		}

		#endregion

		#region UserMarginWidth Property

		/// <summary>
		/// Gets or sets the width of the user margin.
		/// </summary>
		[Category("Appearance"), Description("The width of the user margin.")]
		[DefaultValue(75)]
		public int UserMarginWidth {
			get { return this.userMarginWidth; }
			set {
				
				// Check for no change
				if (this.userMarginWidth == value)
					return;

				// Store setting
				this.userMarginWidth = value;
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
				
			}
		}

		#endregion

		#region VariableWidthFont Property

		/// <summary>
		/// Gets whether the font used for rendering is a variable-width font.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool VariableWidthFont {
			get { return this.variableWidthFont; }
		}

		#endregion

		#region VerticalScrollBarHintDefaultText Property

		/// <summary>
		/// Gets or sets the default text to display as a vertical scrollbar hint.
		/// </summary>
		[Category("Behavior"), Description("The default text to display as a vertical scrollbar hint.")]
		[DefaultValue("Line <b>{0}</b> of <b>{1}</b>")]
		public string VerticalScrollBarHintDefaultText {
			get { return this.verticalScrollBarHintDefaultText; }
			set { this.verticalScrollBarHintDefaultText = value; }
		}

		#endregion

		#region VerticalScrollBarHintEnabled Property

		/// <summary>
		/// Gets or sets whether to display a popup scrollbar hint when scrolling the vertical scrollbar.
		/// </summary>
		[Category("Behavior"), Description("Whether to display a popup scrollbar hint when scrolling the vertical scrollbar.")]
		[DefaultValue(false)]
		public bool VerticalScrollBarHintEnabled {
			get { return this.verticalScrollBarHintEnabled; }
			set { this.verticalScrollBarHintEnabled = value; }
		}

		#endregion

	}
}
