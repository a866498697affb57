/*
 * Exposes the editor's caret, character width, bracket highlighting and content-divider settings,
 * a snippet icon list, and the default keyboard-to-command bindings. Both boolean setters return
 * early when the value is unchanged; otherwise bracket highlighting is pushed to every view and
 * content dividers trigger a full invalidate. ResetCommandLinks empties the shared command link
 * collection and refills it with the built-in bindings, in which some commands appear under more
 * than one key. The snippet image list is rebuilt on each read, and CreateChildren supplies an
 * EditorViewCollection owned by this editor.
 */
namespace QuaneniaSoftware.SyntaxEditor
{
	#region Namespaces

	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;

	using QuaneniaSoftware.ComponentModel;
	using QuaneniaSoftware.Products.SyntaxEditor;
	using QuaneniaSoftware.SyntaxEditor.Commands;
	using QuaneniaSoftware.WinUICore;
	using QuaneniaSoftware.WinUICore.Commands;

	using Keys = System.Windows.Forms.Keys;
	using InputModifierKeys = QuaneniaSoftware.WinUICore.Input.ModifierKeys;

	#endregion
		
	public partial class SyntaxEditor : UIControl, ICommandTarget, IWeakEventListener
	{

		/// <summary>
		/// Gets or sets a value indicating whether to highlight brackets.
		/// </summary>
		/// <value>
		/// <c>true</c> to highlight brackets; otherwise, <c>false</c>.
		/// </value>
		[DefaultValue(false), Category("Appearance"), Description("Whether to highlight brackets.")]
		public bool BracketHighlightingVisible
		{
			get
			{
				return this.bracketHighlightingVisible;
			}
			set
			{
				// Returning early on an unchanged value avoids recomputing or clearing highlights
				// in every view for a no-op assignment.
				if (this.bracketHighlightingVisible == value)
					return;
				// The field is stored before the loop because the loop tests the field, not value,
				// to decide between updating and clearing.
				this.bracketHighlightingVisible = value;
				
				// Each view has its own BracketHighlighting, so turning the feature on recomputes
				// highlights from that view's own selection. Two views with carets at different
				// brackets therefore end up with different highlights, and turning it off clears
				// all of them.
				foreach (EditorView view in this.Views)
				{
					if (this.bracketHighlightingVisible)
						view.BracketHighlighting.UpdateHighlightsFromSelection();
					else
						view.BracketHighlighting.ClearHighlights();
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether to capture the mouse when the left button is pressed while the mouse is over the control.
		/// </summary>
		/// <value>
		/// <c>true</c> to capture the mouse when the left button is pressed while the mouse is over the control; otherwise, <c>false</c>.
		/// </value>
		protected override bool CaptureMouseWhenPressed
		{
			get
			{
				// The override is constant, so the mouse-capture behaviour it controls is always
				// enabled for this control and cannot be turned off per instance.
				return true;
			}
		}

		/// <summary>
		/// Gets the caret for the editor.
		/// </summary>
		/// <value>The caret for the editor.</value>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Behavior"), Description("The caret used in the editor.")]
		public Caret Caret
		{
			get
			{
				// There is no setter, so the same Caret instance is kept for the editor's
				// lifetime; the Content serialization setting makes the designer write the caret's
				// own properties instead of assigning a new caret.
				return this.caret;
			}
		}

		/// <summary>
		/// Returns a value indicating whether the <see cref="Caret" /> property should be serialized.
		/// </summary>
		/// <returns><c>true</c> if the <see cref="Caret" /> property should be serialized; otherwise, <c>false</c>.</returns>
		/// <remarks>This method is used when a page or window designer serializes the control instance into source code.</remarks>
		public virtual bool ShouldSerializeCaret()
		{
			// A fresh Caret built for this editor acts as the default to compare against, so
			// serialization happens only when Caret.Equals finds a difference. A new temporary
			// caret is created on every call.
			return (!this.Caret.Equals(new Caret(this)));
		}

		/// <summary>
		/// Gets the character width.
		/// </summary>
		/// <value>The character width.</value>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public byte CharacterWidth
		{
			get
			{
				// Being a byte, the width is limited to 0 through 255; it is read-only and hidden
				// from both the designer and the property grid.
				return this.characterWidth;
			}
		}

		/// <summary>
		/// Gets an <see cref="ImageList" /> that contains standard code snippet icons.
		/// </summary>
		/// <value>An <see cref="ImageList" /> that contains standard code snippet icons.</value>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public static ImageList CodeSnippetImageList
		{
			get
			{
				// Each read builds and returns a separate ImageList, so two reads give two
				// independent lists rather than a shared one.
				ImageList list = new ImageList();
				// Images are stored at 16-bit colour depth, set before any image is added.
				list.ColorDepth = ColorDepth.Depth16Bit;
				Icon icon = AssemblyInfo.Instance.GetIcon(IconResource.Folder);
				// The folder icon goes in first and the code snippet icon second, giving them
				// indices 0 and 1; anything that refers to these images by index depends on this
				// order.
				list.Images.Add(icon);
				// The icon object is disposed as soon as it is added, and the same local variable
				// is then reused for the second icon.
				icon.Dispose();
				icon = AssemblyInfo.Instance.GetIcon(IconResource.CodeSnippet);
				list.Images.Add(icon);
				icon.Dispose();
				return list;
			}
		}

		/// <summary>
		/// Gets the <see cref="CommandLinkCollection" />.
		/// </summary>
		/// <value>A <see cref="CommandLinkCollection" />.</value>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public CommandLinkCollection CommandLinks
		{
			get
			{
				// The live collection is returned with no setter, so bindings are changed by
				// editing this collection, for example through ResetCommandLinks.
				return this.commandLinks;
			}
		}

		/// <summary>
		/// Removes all <see cref="CommandLink" /> instances from the <see cref="CommandLinks" /> collection and populates the collection with default instances.
		/// </summary>
		public virtual void ResetCommandLinks()
		{
			// Clearing first makes the defaults replace the current set, so calling the method
			// twice leaves one copy of each binding, while any bindings added earlier are lost.
			this.commandLinks.Clear();
			// Each link gets its own new command instance. Copy (Ctrl+C, Ctrl+Insert), cut
			// (Ctrl+X, Shift+Delete), paste (Ctrl+V, Shift+Insert) and redo (Ctrl+Y, Ctrl+Shift+Z)
			// are each bound twice. One key can map to different commands by modifier: Return
			// opens a line above with Ctrl and below with Ctrl+Shift, U lowers case with Ctrl and
			// raises it with Ctrl+Shift, and T transposes characters, words or lines with Ctrl,
			// Ctrl+Shift or Ctrl+Alt+Shift. Alt+Shift with the arrow keys selects blocks, while
			// Shift alone selects normally.
			this.commandLinks.AddRange(new CommandLink[]
				{
					new CommandLink(new InsertLineBreakCommand(), new KeyBinding(InputModifierKeys.None | InputModifierKeys.Shift, Keys.Return)),
					new CommandLink(new OpenLineAboveCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Return)),
					new CommandLink(new OpenLineBelowCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.Return)),
					new CommandLink(new DeleteCommand(), new KeyBinding(InputModifierKeys.None, Keys.Delete)),
					new CommandLink(new DeleteLineCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.L)),
					new CommandLink(new DeleteToNextWordCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Delete)),
					new CommandLink(new BackspaceCommand(), new KeyBinding(InputModifierKeys.None | InputModifierKeys.Shift, Keys.Back)),
					new CommandLink(new BackspaceToPreviousWordCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Back)),
					new CommandLink(new CopyToClipboardCommand(), new KeyBinding(InputModifierKeys.Control, Keys.C)),
					new CommandLink(new CopyToClipboardCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Insert)),
					new CommandLink(new CutLineToClipboardCommand(), new KeyBinding(InputModifierKeys.Control, Keys.L)),
					new CommandLink(new CutToClipboardCommand(), new KeyBinding(InputModifierKeys.Control, Keys.X)),
					new CommandLink(new CutToClipboardCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.Delete)),
					new CommandLink(new PasteFromClipboardCommand(), new KeyBinding(InputModifierKeys.Control, Keys.V)),
					new CommandLink(new PasteFromClipboardCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.Insert)),
					new CommandLink(new UndoCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Z)),
					new CommandLink(new RedoCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Y)),
					new CommandLink(new RedoCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.Z)),
					new CommandLink(new MoveDownCommand(), new KeyBinding(InputModifierKeys.None, Keys.Down)),
					new CommandLink(new MoveUpCommand(), new KeyBinding(InputModifierKeys.None, Keys.Up)),
					new CommandLink(new MoveLeftCommand(), new KeyBinding(InputModifierKeys.None, Keys.Left)),
					new CommandLink(new MoveRightCommand(), new KeyBinding(InputModifierKeys.None, Keys.Right)),
					new CommandLink(new MoveToPreviousWordCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Left)),
					new CommandLink(new MoveToNextWordCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Right)),
					new CommandLink(new MoveToLineStartCommand(), new KeyBinding(InputModifierKeys.None, Keys.Home)),
					new CommandLink(new MoveToLineEndCommand(), new KeyBinding(InputModifierKeys.None, Keys.End)),
					new CommandLink(new MoveToDocumentStartCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Home)),
					new CommandLink(new MoveToDocumentEndCommand(), new KeyBinding(InputModifierKeys.Control, Keys.End)),
					new CommandLink(new MovePageUpCommand(), new KeyBinding(InputModifierKeys.None, Keys.PageUp)),
					new CommandLink(new MovePageDownCommand(), new KeyBinding(InputModifierKeys.None, Keys.PageDown)),
					new CommandLink(new MoveToVisibleTopCommand(), new KeyBinding(InputModifierKeys.Control, Keys.PageUp)),
					new CommandLink(new MoveToVisibleBottomCommand(), new KeyBinding(InputModifierKeys.Control, Keys.PageDown)),
					new CommandLink(new MoveToMatchingBracketCommand(), new KeyBinding(InputModifierKeys.Control, Keys.OemCloseBrackets)),
					new CommandLink(new ScrollDownCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Down)),
					new CommandLink(new ScrollUpCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Up)),
					new CommandLink(new IndentCommand(true), new KeyBinding(InputModifierKeys.None, Keys.Tab)),
					new CommandLink(new OutdentCommand(true), new KeyBinding(InputModifierKeys.Shift, Keys.Tab)),
					new CommandLink(new SelectDownCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.Down)),
					new CommandLink(new SelectUpCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.Up)),
					new CommandLink(new SelectLeftCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.Left)),
					new CommandLink(new SelectRightCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.Right)),
					new CommandLink(new SelectToPreviousWordCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.Left)),
					new CommandLink(new SelectToNextWordCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.Right)),
					new CommandLink(new SelectToLineStartCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.Home)),
					new CommandLink(new SelectToLineEndCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.End)),
					new CommandLink(new SelectToDocumentStartCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.Home)),
					new CommandLink(new SelectToDocumentEndCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.End)),
					new CommandLink(new SelectPageUpCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.PageUp)),
					new CommandLink(new SelectPageDownCommand(), new KeyBinding(InputModifierKeys.Shift, Keys.PageDown)),
					new CommandLink(new SelectToVisibleTopCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.PageUp)),
					new CommandLink(new SelectToVisibleBottomCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.PageDown)),
					new CommandLink(new SelectAllCommand(), new KeyBinding(InputModifierKeys.Control, Keys.A)),
					new CommandLink(new SelectWordCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.W)),
					new CommandLink(new SelectToMatchingBracketCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.OemCloseBrackets)),
					new CommandLink(new SelectBlockDownCommand(), new KeyBinding(InputModifierKeys.AltShift, Keys.Down)),
					new CommandLink(new SelectBlockUpCommand(), new KeyBinding(InputModifierKeys.AltShift, Keys.Up)),
					new CommandLink(new SelectBlockLeftCommand(), new KeyBinding(InputModifierKeys.AltShift, Keys.Left)),
					new CommandLink(new SelectBlockRightCommand(), new KeyBinding(InputModifierKeys.AltShift, Keys.Right)),
					new CommandLink(new SelectBlockToPreviousWordCommand(), new KeyBinding(InputModifierKeys.ControlAltShift, Keys.Left)),
					new CommandLink(new SelectBlockToNextWordCommand(), new KeyBinding(InputModifierKeys.ControlAltShift, Keys.Right)),
					new CommandLink(new IntelliPromptCompleteWordCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Space)), 
					new CommandLink(new ShowIntelliPromptParameterInfoCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.Space)),
					new CommandLink(new ChangeCharacterCasingCommand(CharacterCasing.Upper), new KeyBinding(InputModifierKeys.ControlShift, Keys.U)),
					new CommandLink(new ChangeCharacterCasingCommand(CharacterCasing.Lower), new KeyBinding(InputModifierKeys.Control, Keys.U)),
					new CommandLink(new CodeBlockSelectionContractCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Subtract)),
					new CommandLink(new CodeBlockSelectionExpandCommand(), new KeyBinding(InputModifierKeys.Control, Keys.Add)),
					new CommandLink(new CollapseSelectionCommand(), new KeyBinding(InputModifierKeys.None, Keys.Escape)),
					new CommandLink(new IncrementalSearchCommand(), new KeyBinding(InputModifierKeys.Control, Keys.I)),
					new CommandLink(new ReverseIncrementalSearchCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.I)),
					new CommandLink(new ToggleOverwriteModeCommand(), new KeyBinding(InputModifierKeys.None, Keys.Insert)),
					new CommandLink(new TransposeCharactersCommand(), new KeyBinding(InputModifierKeys.Control, Keys.T)),
					new CommandLink(new TransposeWordsCommand(), new KeyBinding(InputModifierKeys.ControlShift, Keys.T)),
					new CommandLink(new TransposeLinesCommand(), new KeyBinding(InputModifierKeys.ControlAltShift, Keys.T)),
				});
		}
		
		/// <summary>
		/// Gets a value indicating whether to show content dividers.
		/// </summary>
		/// <value>
		/// <c>true</c> to show content dividers; otherwise, <c>false</c>.
		/// </value>
		[DefaultValue(false), Category("Appearance"), Description("Whether to show content dividers.")]
		public bool ContentDividersVisible
		{
			get
			{
				return this.contentDividersVisible;
			}
			set
			{
				// An unchanged value returns before the invalidate, so repeated assignments of the
				// same value do not force a repaint.
				if (this.contentDividersVisible == value)
					return;
				// The field is assigned before the invalidate is requested, so the repaint sees
				// the new divider setting.
				this.contentDividersVisible = value;
				
				// Just invalidate everything
				this.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
			}
		}

		/// <summary>
		/// Returns a new instance of the <see cref="LogicalTreeNodeCollection" />.
		/// </summary>
		/// <returns>A new instance of the <see cref="LogicalTreeNodeCollection" />.</returns>
		protected override System.Collections.IList CreateChildren()
		{
			// The children collection is an EditorViewCollection constructed with this editor as
			// its argument, and it is returned through the base IList type.
			return new EditorViewCollection(this);
		}
	}
}
