
/*
 * Selection-extending commands. Most keep the selection's start as anchor and move its end, or
 * build a new range from StartEditPosition or StartOffset. Block commands run only when the editor
 * enables SelectionModes.Block. The others use a line-and-character form under virtual space at
 * line end, block mode, or on a virtual line, and an offset form otherwise; each form returns
 * early unless IsSelectionModeEnabled allows its mode. Moves between lines keep the caret's column
 * through the hanging offset or character index.
 */
namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Selects the whole document from 0 to Document.Length, only when ContinuousStream mode is
    /// enabled.
    /// </summary>
    public class SelectAllCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
            {
                // ScrollToCaretOnSelectionChange takes the ScrollToCaretOnSelectAll value for this
                // single SelectRange call; the finally resets it to true even when selection
                // throws.
                context.View.ScrollToCaretOnSelectionChange = context.SyntaxEditor.ScrollToCaretOnSelectAll;
                try
                {
                    context.Selection.SelectRange(0, context.Document.Length);
                }
                finally
                {
                    context.View.ScrollToCaretOnSelectionChange = true;
                }
            }
        }
    }

    /// <summary>
    /// Extends the block one line down at the hanging character index. A virtual next line is
    /// entered only with virtual space at document end.
    /// </summary>
    public class SelectBlockDownCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block))
            {
                EditPosition activePosition = context.Selection.EndEditPosition;
                if ((context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled) || (context.View.DisplayLines.IsVirtualLine(activePosition.Line + 1) == false))
                    context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(activePosition.Line + 1, context.Selection.FindHangingCharacterIndexForLine(activePosition.Line + 1))), SelectionModes.Block);
            }
        }
    }

    public class SelectBlockLeftCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block))
            {
                // Stops at character 0, since a smaller index would be negative.
                if (context.Selection.EndEditPosition.Character > 0)
                    context.Selection.SelectRange(context.Selection.StartEditPosition, new EditPosition(context.Selection.EndEditPosition.Line, context.Selection.EndEditPosition.Character - 1), SelectionModes.Block);
            }
        }
    }

    public class SelectBlockRightCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block))
            {
                // Grows only while the end column is at most 32767, so 32768 is the widest
                // reachable column.
                if (context.Selection.EndEditPosition.Character <= 32767)
                    context.Selection.SelectRange(context.Selection.StartEditPosition, new EditPosition(context.Selection.EndEditPosition.Line, context.Selection.EndEditPosition.Character + 1), SelectionModes.Block);
            }
        }
    }

    /// <summary>
    /// Block selections are set by EditPosition, so the next word start offset is turned into a
    /// display line and a character index within that line's layout.
    /// </summary>
    public class SelectBlockToNextWordCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block))
            {
                int nextWordStartOffset = context.View.FindNextWordStart();
                int line = context.View.DisplayLines.IndexOf(nextWordStartOffset);
                DisplayLineLayout layout = context.View.DisplayLines.GetLayout(line);
                context.Selection.SelectRange(context.Selection.StartEditPosition, new EditPosition(line, layout.IndexOfOffset(nextWordStartOffset)), SelectionModes.Block);
            }
        }
    }

    /// <summary>
    /// Same conversion as the next-word command, using the previous word start offset.
    /// </summary>
    public class SelectBlockToPreviousWordCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block))
            {
                int previousWordStartOffset = context.View.FindPreviousWordStart();
                int line = context.View.DisplayLines.IndexOf(previousWordStartOffset);
                DisplayLineLayout layout = context.View.DisplayLines.GetLayout(line);
                context.Selection.SelectRange(context.Selection.StartEditPosition, new EditPosition(line, layout.IndexOfOffset(previousWordStartOffset)), SelectionModes.Block);
            }
        }
    }

    public class SelectBlockUpCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.Block))
            {
                if (context.Selection.EndEditPosition.Line > 0)
                    context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(context.Selection.EndEditPosition.Line - 1, context.Selection.FindHangingCharacterIndexForLine(context.Selection.EndEditPosition.Line - 1))), SelectionModes.Block);
            }
        }
    }

    /// <summary>
    /// Extends the selection one line down. A virtual next line is reachable only with virtual
    /// space at document end.
    /// </summary>
    public class SelectDownCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            bool isVirtual = context.View.DisplayLines.IsVirtualLine(activePosition.Line + 1);
            if ((!isVirtual) || (context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled))
            {
                // The line-and-character form covers a virtual target, virtual space at line end
                // or a block selection, and needs the current mode enabled. Otherwise an offset
                // range from StartOffset needs ContinuousStream.
                if ((isVirtual) || (context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block))
                {
                    if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                        return;
                    context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(activePosition.Line + 1, context.Selection.FindHangingCharacterIndexForLine(activePosition.Line + 1))));
                }
                else
                {
                    if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                        return;
                    context.Selection.BasicSelectRange(new TextRange(context.Selection.StartOffset, context.Selection.FindHangingOffsetForLine(activePosition.Line + 1)));
                }
            }
        }
    }

    public class SelectLeftCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(activePosition.Line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                // Stops at column 0.
                if (activePosition.Character > 0)
                    context.Selection.EndEditPosition = new EditPosition(activePosition.Line, activePosition.Character - 1);
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;

                int activeCharacterOffset = context.Selection.EndOffset;
                if (activeCharacterOffset > 0)
                {
                    // At column 0 the end crosses to the previous line only when
                    // MoveCaretToPreviousLineAtLineStart is set; at offset 0 nothing moves.
                    if ((context.SyntaxEditor.MoveCaretToPreviousLineAtLineStart) || (activePosition.Character > 0))
                    {
                        int charSize = context.View.GetCharacterCountAtOffset(activeCharacterOffset - 1);
                        int previousOffset = activeCharacterOffset - charSize;
                        // Steps back over the whole character ending at the caret, and one more
                        // unit if that lands on a low surrogate, so a surrogate pair is not split.
                        if (char.IsLowSurrogate(context.Document[previousOffset]))
                            --previousOffset;
                        context.Selection.EndOffset = previousOffset;
                    }
                }
            }
        }
    }

    public class SelectPageDownCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int line = context.Selection.EndEditPosition.Line + (context.View.VisibleDisplayLineCount - 1);
            // A virtual target without virtual space at document end is clamped to the last
            // display line and the view does not scroll; otherwise the view scrolls by the same
            // amount before the selection is set.
            if ((context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled == false) && (context.View.DisplayLines.IsVirtualLine(line)))
                line = context.View.DisplayLines.Count - 1;
            else
                context.View.FirstVisibleDisplayLineIndex = context.View.FirstVisibleDisplayLineIndex + (context.View.VisibleDisplayLineCount - 1);

            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(line, context.Selection.FindHangingCharacterIndexForLine(line))));
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;
                context.Selection.BasicSelectRange(new TextRange(context.Selection.StartOffset, context.Selection.FindHangingOffsetForLine(line)));
            }
        }
    }

    public class SelectPageUpCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int line = context.Selection.EndEditPosition.Line - context.View.VisibleDisplayLineCount + 1;
            if (line < 0)
                line = 0;
            else
                context.View.FirstVisibleDisplayLineIndex = context.View.FirstVisibleDisplayLineIndex - (context.View.VisibleDisplayLineCount - 1);

            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                context.Selection.BasicSelectRange(new EditPositionRange(context.Selection.StartEditPosition, new EditPosition(line, context.Selection.FindHangingCharacterIndexForLine(line))));
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;
                context.Selection.BasicSelectRange(new TextRange(context.Selection.StartOffset, context.Selection.FindHangingOffsetForLine(line)));
            }
        }
    }

    public class SelectRightCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(activePosition.Line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                // On a virtual line with neither virtual space at line end nor block mode, nothing
                // moves. The column grows only while at most 32767.
                if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block))
                {
                    if (activePosition.Character <= 32767)
                        context.Selection.EndEditPosition = new EditPosition(activePosition.Line, activePosition.Character + 1);
                }
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;

                int activeCharacterOffset = context.Selection.EndOffset;
                if (activeCharacterOffset < context.Document.Length)
                {
                    // Unless MoveCaretToNextLineAtLineEnd is set, the end stops at the active
                    // display line's EndOffset; at Document.Length nothing moves.
                    if (context.SyntaxEditor.MoveCaretToNextLineAtLineEnd ? true : (activeCharacterOffset < context.View.DisplayLines[activePosition.Line].EndOffset))
                    {
                        int charSize = context.View.GetCharacterCountAtOffset(activeCharacterOffset);
                        int nextOffset = activeCharacterOffset + charSize;
                        // Steps over the whole character at the caret, plus one unit if the next
                        // offset is a low surrogate, keeping surrogate pairs together.
                        if (char.IsLowSurrogate(context.Document[nextOffset]))
                            ++nextOffset;
                        context.Selection.EndOffset = nextOffset;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Extends to the end of the last display line: its Length as a character index in the
    /// line-and-character form, or Document.Length in the offset form.
    /// </summary>
    public class SelectToDocumentEndCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int line = context.View.DisplayLines.Count - 1;
            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                context.Selection.EndEditPosition = new EditPosition(line, context.View.DisplayLines[line].Length);
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;
                context.Selection.EndOffset = context.Document.Length;
            }
        }
    }

    public class SelectToDocumentStartCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int line = 0;
            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                context.Selection.EndEditPosition = new EditPosition(line, 0);
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;
                context.Selection.EndOffset = 0;
            }
        }
    }

    public class SelectToLineEndCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            // EndOffset is read before the mode check but used only by the offset form.
            int endOffset = context.View.DisplayLines[activePosition.Line].EndOffset;
            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(activePosition.Line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                DisplayLineLayout layout = context.View.DisplayLines.GetLayout(activePosition.Line);
                // The line-and-character form uses layout.Count, one past the last layout entry,
                // as the end column.
                context.Selection.EndEditPosition = new EditPosition(activePosition.Line, layout.Count);
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;
                context.Selection.EndOffset = endOffset;
            }
        }
    }

    /// <summary>
    /// Extends to the first non-whitespace character of the active line, as a column in the
    /// line-and-character form or as that layout entry's Offset otherwise.
    /// </summary>
    public class SelectToLineStartAfterIndentationCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            DisplayLineLayout layout = context.View.DisplayLines.GetLayout(activePosition.Line);
            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(activePosition.Line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                context.Selection.EndEditPosition = new EditPosition(activePosition.Line, layout.FirstNonWhitespaceIndex);
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;
                context.Selection.EndOffset = layout[layout.FirstNonWhitespaceIndex].Offset;
            }
        }
    }

    /// <summary>
    /// Toggles as MoveToLineStartCommand does: to FirstNonWhitespaceIndex unless already there or
    /// that index has no layout entry, else to the line start. For example, with four leading
    /// spaces the end goes from column 10 to 4, then to 0.
    /// </summary>
    public class SelectToLineStartCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            DisplayLineLayout layout = context.View.DisplayLines.GetLayout(activePosition.Line);
            if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.Selection.Mode == SelectionModes.Block) || (context.View.DisplayLines.IsVirtualLine(activePosition.Line)))
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(context.Selection.Mode))
                    return;
                if ((activePosition.Character != layout.FirstNonWhitespaceIndex) && (layout.FirstNonWhitespaceIndex < layout.Count))
                    context.Selection.EndEditPosition = new EditPosition(activePosition.Line, layout.FirstNonWhitespaceIndex);
                else
                    context.Selection.EndEditPosition = new EditPosition(activePosition.Line, 0);
            }
            else
            {
                if (!context.SyntaxEditor.IsSelectionModeEnabled(SelectionModes.ContinuousStream))
                    return;
                if ((activePosition.Character != layout.FirstNonWhitespaceIndex) && (layout.FirstNonWhitespaceIndex < layout.Count))
                    context.Selection.EndOffset = layout[layout.FirstNonWhitespaceIndex].Offset;
                else
                    context.Selection.EndOffset = layout.StartOffset;
            }
        }
    }
}
