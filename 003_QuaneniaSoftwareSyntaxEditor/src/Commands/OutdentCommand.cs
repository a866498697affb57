/*
 * Removes one level of indentation in one of three ways, tried in order. A block selection over
 * several lines deletes whitespace just left of the block's left column on each line and reselects
 * the shifted block. A single-line selection, when the command comes from typing, deletes a tab or
 * spaces around the caret. Any other selection strips leading whitespace, up to one tab stop, from
 * each selected document line. Both multi-line paths run inside one undo group with parsing and
 * selection events suspended.
 */
using QuaneniaSoftware.Drawing;
using System;
using System.Windows.Forms;
using System.Xml;
using Range = QuaneniaSoftware.Drawing.Range;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
	/// <summary>
	/// Provides the ability to outdent the selected lines.
	/// </summary>
	public class OutdentCommand : EditCommand
	{

		// Fields
		private bool isFromKeyTyping = false;

		/// <summary>
		/// Initializes a new instance of the <c>OutdentCommand</c> class.
		/// </summary>
		public OutdentCommand()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <c>OutdentCommand</c> class.
		/// </summary>
		/// <param name="isFromKeyTyping">A value indicating whether the outdent is occurring from a key typing event.</param>
		public OutdentCommand(bool isFromKeyTyping)
			: base()
		{
			// When true, a single-line selection takes the typing path instead of the whole-line
			// strip.
			this.isFromKeyTyping = isFromKeyTyping;
		}

		/// <summary>
		/// Executes the associated commands.
		/// </summary>
		public override void Execute(EditCommandContext context)
		{
			context.View.Focus();

			#region Outdent Current Block Selection

			if ((context.Selection.Mode == SelectionModes.Block) && (context.Selection.EditPositionRange.Lines > 1)) {

				// Gets one column range per display line of the block, starting at the first
				// selected line; a null result ends the command unchanged.
				Range[] verticalCharacterRanges = context.Selection.GetBlockSelectionRanges(null, true, false, 1);
				if (verticalCharacterRanges == null)
					return;

				// Loop through the lines to see what we will outdent from
				int firstDisplayLineIndex = context.Selection.FirstEditPosition.Line;
				// Holds, per line, how many characters to delete before the left column; this pass
				// only measures, so a line that blocks the outdent returns before anything is
				// edited.
				int[] outdentOffsetCount = new int[verticalCharacterRanges.Length];
				for (int index = 0; index < verticalCharacterRanges.Length; index++) {
					DisplayLineLayout displayLineLayout = context.View.DisplayLines.GetLayout(firstDisplayLineIndex + index);
					if (verticalCharacterRanges[index].Max == Int16.MaxValue) {
						verticalCharacterRanges[index].Max = displayLineLayout.Count;
					}
					// Only lines whose left column lies inside the text and whose display line
					// starts a document line are measured; wrapped continuations and short lines
					// keep a count of zero.
					if ((verticalCharacterRanges[index].Min < displayLineLayout.Count) && (displayLineLayout.StartOffset == context.Document.Lines[context.View.DisplayLines.GetDocumentLineIndex(firstDisplayLineIndex + index)].StartOffset)) {
						int previousOffset = displayLineLayout[verticalCharacterRanges[index].Min].Offset;
						if (previousOffset > 0) {
							char previousChar = context.Document[previousOffset - 1];
							switch (previousChar) {
								case '\t':
									if (context.Document.IsTextRangeReadOnly(new TextRange(previousOffset - 1)))
										return;
									outdentOffsetCount[index] = 1;
									break;
								case ' ':
									// Spaces are removed back to the previous tab stop: with tab
									// size 4, column 6 gives 6 % 4 = 2 spaces, and column 8 gives
									// 0, which becomes a full 4.
									int characterCount = context.View.GetCharacterColumn(new EditPosition(firstDisplayLineIndex + index, verticalCharacterRanges[index].Min)) % context.Document.TabSize;
									if (characterCount == 0)
										characterCount = context.Document.TabSize;
									while ((previousOffset > 0) && (context.Document[--previousOffset] == ' ') && (characterCount-- > 0))
										outdentOffsetCount[index]++;
									// Too few spaces before the column, or read-only text, cancels
									// the outdent for every line.
									if (characterCount > 0)
										return;
									if (context.Document.IsTextRangeReadOnly(new TextRange(previousOffset, previousOffset + outdentOffsetCount[index])))
										return;
									break;
								default:
									// Non-whitespace before the column prevents the outdent
									return;
							}
						}
					}
				}

				// Modify text
				try {
					context.Selection.SuspendEvents();
					context.Document.SuspendParsing();
					context.Document.UndoRedo.StartGroup(DocumentModificationType.Outdent);

					// Lines are edited from last to first, so each deletion only shifts text after
					// the lines still to be edited.
					for (int index = verticalCharacterRanges.Length - 1; index >= 0; index--) {
						if (outdentOffsetCount[index] > 0) {
							context.Selection.StartEditPosition = new EditPosition(firstDisplayLineIndex + index, Math.Max(0, verticalCharacterRanges[index].Min - outdentOffsetCount[index]));
							context.Document.DeleteText(DocumentModificationType.Outdent, context.Selection.StartOffset, outdentOffsetCount[index], DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
						}
					}

					// Restore selection
					context.Selection.SelectRange(new EditPositionRange(firstDisplayLineIndex, Math.Max(0, verticalCharacterRanges[0].Min - outdentOffsetCount[0]), firstDisplayLineIndex + verticalCharacterRanges.Length - 1, Math.Max(0, verticalCharacterRanges[verticalCharacterRanges.Length - 1].Max - outdentOffsetCount[verticalCharacterRanges.Length - 1])), SelectionModes.Block, false);
				}
				finally {
					// Undo group, parsing and selection events are restored in reverse order of
					// suspension, even when an edit throws.
					context.Document.UndoRedo.EndGroup();
					context.Document.ResumeParsing();
					context.Selection.ResumeEvents();
				}

				return;
			}
			#endregion

			#region Handle Typing Outdent Of One Character

			if (this.isFromKeyTyping) {
				// Outdent one space
				if (context.Selection.EditPositionRange.Lines == 1) {
					int startOffset = context.Selection.EndOffset;
					int endOffset = startOffset;
					if (startOffset == 0)
						return;

					// First check behind the caret
					int tempOffset = startOffset;
					// Behind the caret a tab goes alone; a space goes with further spaces until
					// the column reaches a tab stop, so with tab size 4 and the caret at column 7
					// after spaces, three go and the caret ends on column 4.
					switch (context.Document[tempOffset - 1]) {
						case '\t':
							startOffset--;
							break;

						case ' ':
							startOffset--;

							for (int i = context.View.GetCharacterColumn(startOffset) % context.Document.TabSize; i > 0; i--) {
								tempOffset--;
								if ((tempOffset == 0) || (context.Document[tempOffset - 1] != ' '))
									break;
								startOffset--;
							}

							break;

						default:
							break;
					}

					// Next check in-front of the caret
					if (startOffset == endOffset) {
						tempOffset = startOffset;
						switch (context.Document[tempOffset]) {
							case '\t':
								endOffset++;
								break;

							case ' ':
								endOffset++;
								for (int i = Math.Max(0, context.Document.TabSize - 1); i > 0; i--) {
									tempOffset++;
									if ((tempOffset == context.Document.Length) || (context.Document[tempOffset] != ' '))
										break;
									endOffset++;
								}
								break;

							default:
								break;
						}
					}

					// Delete selection
					if (startOffset < endOffset)
						context.Document.DeleteText(DocumentModificationType.Outdent, startOffset, endOffset - startOffset, DocumentModificationOptions.CheckReadOnly, new WeakReference(context.View));
					return;
				}
			}
			#endregion

			#region Mult-line Selection

			try {
				context.Selection.SuspendEvents();
				context.Document.SuspendParsing();
				context.Document.UndoRedo.StartGroup(DocumentModificationType.Outdent, context.Selection.TextRange);

				int firstLine = context.Selection.FirstDocumentPosition.Line;
				int firstChar = context.Selection.FirstDocumentPosition.Character;
				int lastLine = context.Selection.LastDocumentPosition.Line;
				int lastChar = context.Selection.LastDocumentPosition.Character;
				bool complete = true;
				// A selection ending at column 0 of a later line leaves that line out; complete
				// records this so the end is restored on the following line.
				if (firstLine < lastLine)
					if (context.Selection.LastDocumentPosition.Character == 0) {
						complete = false;
						lastLine--;
					}

				int startOffset = context.Document.Lines[firstLine].StartOffset;
				int endOffset = context.Document.Lines[lastLine].EndOffset;
				string substring = context.Document.GetSubstring(startOffset, endOffset - startOffset);

				string[] textLines = substring.Split('\n');
				int tabSize = context.Document.TabSize;

				for (int index = 0; index < textLines.Length; index++) {
					string textLine = textLines[index];
					bool indenting = false;
					int charIndex = 0;

					// Counting stops at a tab (counted), at tab size spaces, or at any other
					// character (not counted); with tab size 4, two spaces before x lose 2, six
					// lose 4, and a space then a tab lose both.
					foreach (char itemChar in textLine) {
						switch (itemChar) {
							case '\t':
								charIndex++;
								indenting = true;
								break;

							case ' ':
								if (++charIndex == tabSize)
									indenting = true;
								break;

							default:
								indenting = true;
								break;
						}

						if (indenting)
							break;
					}

					// Delete at offset
					if (charIndex > 0) {
						// Line starts are looked up fresh each time, since earlier deletions shift
						// the text that follows.
						context.Document.DeleteText(DocumentModificationType.Outdent, context.Document.Lines.GetLineStartOffset(firstLine + index), charIndex, DocumentModificationOptions.CheckReadOnly);
					}

					// Adjust selection position due to deletions
					if (index == 0)
						firstChar = Math.Max(0, firstChar - charIndex);
					if (index == textLines.Length - 1)
						lastChar = Math.Max(0, lastChar - charIndex);
				}
				context.Selection.SelectRange(new TextRange(context.Document.PositionToOffset(new DocumentPosition(firstLine, firstChar)), context.Document.PositionToOffset(new DocumentPosition(lastLine + (complete ? 0 : 1), lastChar))));
			}
			finally {
				context.Document.UndoRedo.EndGroup();
				context.Document.ResumeParsing();
				context.Selection.ResumeEvents();
			}

			#endregion
		}


		/// <summary>
		/// Reads the properties of the command from an XML stream.
		/// </summary>
		public override void ReadFromXml(XmlReader reader)
		{
			// A missing attribute reads as false, since Convert.ToBoolean returns false for a null
			// string.
			this.isFromKeyTyping = Convert.ToBoolean(reader.GetAttribute("IsFromKeyTyping"));
		}

		/// <summary>
		/// Writes the properties of the object to an XML text stream.
		/// </summary>
		public override void WriteToXml(XmlWriter writer)
		{
			writer.WriteAttributeString("IsFromKeyTyping", this.isFromKeyTyping.ToString());
		}
	}
}
