using QuaneniaSoftware.WinUICore;
using System;
using System.Drawing;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Provides hit-test information for a <see cref="SyntaxEditor"/>.
	/// </summary>
	public class SyntaxEditorHitTestResult : PointHitTestResult {

		/// <summary>
		/// -1 means no line was resolved, which is the case when the target is outside the margins
		/// and text area, or when there is no view. DocumentLine relies on this value.
		/// </summary>
		private Int32 absoluteDisplayLineIndex = -1;
		/// <summary>
		/// Empty marks "no position". DisplayLine, DisplayLineIndex, the bounds properties and
		/// EditPositionIsCollapsedNode all return their "not found" value when it is empty.
		/// </summary>
		private EditPosition editPosition = EditPosition.Empty;
		/// <summary>
		/// The offset and token index stay -1 unless the target is the text area and a document
		/// offset is found.
		/// </summary>
		private Int32 offset = -1;
		private SyntaxEditorHitTestTarget target;
		private Int32 tokenIndex = -1;
		private EditorView view;

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxEditorHitTestResult"/> class.
		/// </summary>
		/// <param name="target">The <see cref="SyntaxEditorHitTestTarget"/> of the hit-test.</param>
		/// <param name="point">The point that was tested.</param>
		internal SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget target, Point point) : this(target, null, null, point) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="SyntaxEditorHitTestResult"/> class.
		/// </summary>
		/// <param name="target">The <see cref="SyntaxEditorHitTestTarget"/> of the hit-test.</param>
		/// <param name="view">The <see cref="QuaneniaSoftware.SyntaxEditor.EditorView"/> representing a set of display lines, that is being hit-tested.</param>
		/// <param name="element">The <see cref="IUIElement"/> hit by the hit-test.</param>
		/// <param name="point">The point that was tested.</param>
		internal SyntaxEditorHitTestResult(SyntaxEditorHitTestTarget target, EditorView view, IUIElement element, Point point) : base(element, point) {

			// The original target is kept first, because a selection-margin hit may be refined
			// further down.
			this.target = target;
			this.view = view;
			// Line, position, offset and token are resolved only when there is a view and the
			// target lies in a margin or the text area. Other targets keep the default -1 and
			// Empty values.
			if ((view != null) && 
				((target == SyntaxEditorHitTestTarget.LineNumberMargin) ||
				(target == SyntaxEditorHitTestTarget.SelectionMargin) ||
				(target == SyntaxEditorHitTestTarget.TextArea) ||
				(target == SyntaxEditorHitTestTarget.UserMargin) ||
				(target == SyntaxEditorHitTestTarget.IndicatorMargin) ||
				(target == SyntaxEditorHitTestTarget.UserMargin))) {

				// Initialize absolute display line index
				this.absoluteDisplayLineIndex = view.GetDisplayLineIndexFromYLocation(point.Y, LocationToPositionAlgorithm.Absolute);

				// Initialize edit position
				this.editPosition = view.LocationToPosition(point, LocationToPositionAlgorithm.Block);

				// The narrower outlining-box target needs the edit position line, so this check
				// has to run after LocationToPosition.
				if (target == SyntaxEditorHitTestTarget.SelectionMargin) {
					// Any hit type other than None counts, so every part of the indicator box
					// reports the outlining target.
					if (view.HitTestForOutliningNodeIndicatorBox(editPosition.Line, point.X) != DisplayLineOutliningState.None)
						this.target = SyntaxEditorHitTestTarget.SelectionMarginOutliningNodeIndicatorBox;
				}
				else if (target == SyntaxEditorHitTestTarget.TextArea) {
					// Only text-area hits get an offset. Absolute mode can return -1, and that
					// value then stands for "no offset".
					this.offset = view.LocationToOffset(point, LocationToPositionAlgorithm.Absolute);
					// Without this check, -1 would be passed to the token lookup; with it,
					// TokenIndex stays -1.
					if (offset != -1)
						this.tokenIndex = view.SyntaxEditor.Document.Tokens.IndexOf(offset);
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the <see cref="QuaneniaSoftware.SyntaxEditor.DisplayLine"/>.
		/// </summary>
		/// <value>A <see cref="QuaneniaSoftware.SyntaxEditor.DisplayLine"/>, or <b>null</b> if not found.</value>
		public DisplayLine DisplayLine {
			get {
				// The edit position line is used as an index into the view's display lines, so it
				// is an index relative to the view.
				if ((view != null) && (this.editPosition.IsEmpty == false))
					return view.DisplayLines[this.editPosition.Line];

				return null;
			}
		}

		/// <summary>
		/// Gets a value indicating the index of the <see cref="QuaneniaSoftware.SyntaxEditor.DisplayLine"/>.
		/// </summary>
		/// <value>The index, or -1 if not found.</value>
		public int DisplayLineIndex {
			get {
				// This returns the same index DisplayLine uses, so the two properties always agree
				// on "not found".
				if ((view != null) && (this.editPosition.IsEmpty == false))
					return this.editPosition.Line;

				return -1;
			}
		}

		/// <summary>
		/// Gets the bounds of the <see cref="DisplayLine"/>'s indicator margin.
		/// </summary>
		/// <value>The bounds of the <see cref="DisplayLine"/>'s indicator margin.</value>
		public Rectangle DisplayLineIndicatorMarginBounds {
			get {
				// A hidden indicator margin yields Empty rather than an intersection with stale
				// bounds.
				if ((this.editPosition.IsEmpty == false) && (view.SyntaxEditor.IndicatorMarginVisible == true))
					return Rectangle.Intersect(view.GetDisplayLineBounds(this.editPosition.Line), (this.view.IndicatorMarginBounds));

				return Rectangle.Empty;
			}
		}

		/// <summary>
		/// Gets the bounds of the <see cref="DisplayLine"/>'s line number margin.
		/// </summary>
		/// <value>The bounds of the <see cref="DisplayLine"/>'s line number margin.</value>
		public Rectangle DisplayLineLineNumberMarginBounds {
			get {
				if ((this.editPosition.IsEmpty == false) && (view.SyntaxEditor.LineNumberMarginVisible == true))
					return Rectangle.Intersect(view.GetDisplayLineBounds(this.editPosition.Line), (this.view.LineNumberMarginBounds));

				return Rectangle.Empty;
			}
		}

		/// <summary>
		/// Gets the bounds of the <see cref="DisplayLine"/>'s selection margin.
		/// </summary>
		/// <value>The bounds of the <see cref="DisplayLine"/>'s selection margin.</value>
		public Rectangle DisplayLineSelectionMarginBounds {
			get {
				// Unlike the other margins, this one has no visibility check.
				if (this.editPosition.IsEmpty == false)
					return Rectangle.Intersect(view.GetDisplayLineBounds(this.editPosition.Line), (this.view.SelectionMarginBounds));

				return Rectangle.Empty;
			}
		}

		/// <summary>
		/// Gets the bounds of the <see cref="DisplayLine"/>'s text area.
		/// </summary>
		/// <value>The bounds of the <see cref="DisplayLine"/>'s text area.</value>
		public Rectangle DisplayLineTextAreaBounds {
			get {
				if (this.editPosition.IsEmpty == false)
					return Rectangle.Intersect(view.GetDisplayLineBounds(this.editPosition.Line), (this.view.TextAreaBounds));

				return Rectangle.Empty;
			}
		}

		/// <summary>
		/// Gets the bounds of the <see cref="DisplayLine"/>'s user margin.
		/// </summary>
		/// <value>The bounds of the <see cref="DisplayLine"/>'s user margin.</value>
		public Rectangle DisplayLineUserMarginBounds {
			get {
				if ((this.editPosition.IsEmpty == false) && (view.SyntaxEditor.UserMarginVisible == true))
					return Rectangle.Intersect(view.GetDisplayLineBounds(this.editPosition.Line), (this.view.UserMarginBounds));

				return Rectangle.Empty;
			}
		}

		/// <summary>
		/// Gets a value indicating the <see cref="QuaneniaSoftware.SyntaxEditor.DocumentLine"/> containing the result <see cref="DisplayLine"/>.
		/// </summary>
		/// <value>A <see cref="QuaneniaSoftware.SyntaxEditor.DocumentLine"/>, or <b>null</b> if not found.</value>
		public DocumentLine DocumentLine {
			get {
				// Virtual display lines are excluded because they map to no document line.
				if ((this.absoluteDisplayLineIndex >= 0) && (this.view.DisplayLines.IsVirtualLine(this.absoluteDisplayLineIndex) == false)) {
					Int32 documentLineIndex = view.DisplayLines.GetDocumentLineIndex(this.absoluteDisplayLineIndex);
					// The mapping can still return -1, and in that case the result is null instead
					// of an index error.
					if (documentLineIndex != -1)
						return view.SyntaxEditor.Document.Lines[documentLineIndex];
				}

				return null;
			}
		}

		/// <summary>
		/// Gets a value indicating the <see cref="QuaneniaSoftware.SyntaxEditor.EditPosition"/>.
		/// </summary>
		/// <value>An <see cref="QuaneniaSoftware.SyntaxEditor.EditPosition"/> representing the nearest position where text can be edited.</value>
		public EditPosition EditPosition {
			get { return this.editPosition; }
		}

		/// <summary>
		/// Gets whether the <see cref="QuaneniaSoftware.SyntaxEditor.EditPosition"/> may be a collapsible outlining node.
		/// </summary>
		/// <value>Whether the <see cref="QuaneniaSoftware.SyntaxEditor.EditPosition"/> may be a collapsible outlining node.</value>
		/// <remarks>The value only indicates that outlining is enabled and that the cell has a character count greater than one.  The display line layout does not indicate if the cell contains the end of an outlining node.</remarks>
		public bool EditPositionIsCollapsedNode {
			get {
				// When outlining is disabled, no cell is treated as a collapsed node, whatever its
				// character count.
				if ((this.editPosition.IsEmpty == true) || (view.SyntaxEditor.Document.Outlining.Mode == OutliningMode.Disabled))
					return false;

				// A cell covering more than one character is taken as a possible collapsed node.
				// For example, a cell with a count of 5 returns true, and ordinary text has a
				// count of 1.
				return (view.DisplayLines.GetLayout(this.editPosition.Line)[this.editPosition.Character].CharacterCount > 1);
			}
		}

		/// <summary>
		/// Gets a value indicating the offset in the <see cref="Document"/>.
		/// </summary>
		/// <value>The offset, or -1 if not found.</value>
		public int Offset {
			get { return this.offset; }
		}

		/// <summary>
		/// Gets a value indicating the <see cref="SyntaxEditorHitTestTarget"/> of the hit-test.
		/// </summary>
		/// <value>A <see cref="SyntaxEditorHitTestTarget"/> indicating the feature hit by the hit-test.</value>
		public SyntaxEditorHitTestTarget Target {
			get { return this.target; }
		}

		/// <summary>
		/// Gets a value indicating the <see cref="IToken"/>.
		/// </summary>
		/// <value>An <see cref="IToken"/>, or <b>null</b> if not found.</value>
		public IToken Token {
			get {
				// The token is fetched from the document each time, so the result reflects the
				// current token collection rather than a copy made at hit time.
				if (tokenIndex != -1)
					return view.SyntaxEditor.Document.Tokens[tokenIndex];

				return null;
			}
		}

		/// <summary>
		/// Gets a value indicating the index in <see cref="QuaneniaSoftware.SyntaxEditor.TokenCollection"/>.
		/// </summary>
		/// <value>The index, or -1 if not found.</value>
		public int TokenIndex {
			get { return this.tokenIndex; }
		}

		/// <summary>
		/// Gets a value indicating the <see cref="EditorView"/> representing a set of display lines.
		/// </summary>
		/// <value>The <see cref="EditorView"/> representing a set of display lines that is being hit-tested.</value>
		public EditorView View {
			get { return this.view; }
		}
	}
}
