/*
 * Caret-movement and scrolling commands for the editor view, each a stateless EditCommand. Each
 * Execute reads the selection's active end and the view's display lines, then moves the selection
 * or changes the view's FirstVisibleDisplayLineIndex or FirstVisibleX. Positions on real lines are
 * written as document offsets, and positions on virtual display lines are written as
 * line-and-character EditPositions. The VirtualSpaceAtLineEndEnabled and
 * VirtualSpaceAtDocumentEndEnabled settings choose the form and decide whether virtual lines may
 * be entered. Moves onto another line ask the selection for a hanging offset or character index
 * for that line.
 */
using System;

namespace QuaneniaSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Moves to the end of the active display line: the document length on the last line, the
    /// line's EndOffset on other real lines, and character 0 on a virtual line.
    /// </summary>
    public class MoveToLineEndCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            if (context.View.DisplayLines.IsVirtualLine(activePosition.Line) == false)
            {
                // The last display line uses Document.Length rather than that line's EndOffset, so
                // the caret lands at the very end of the text.
                if (activePosition.Line == (context.View.DisplayLines.Count - 1))
                    context.Selection.StartOffset = context.Document.Length;
                else
                {
                    DisplayLine displayLine = context.View.DisplayLines[activePosition.Line];
                    context.Selection.StartOffset = displayLine.EndOffset;
                }
            }
            else
                context.Selection.StartEditPosition = new EditPosition(activePosition.Line, 0);
        }
    }

    /// <summary>
    /// Jumps to the first non-whitespace character of the active line by reading the layout entry
    /// at FirstNonWhitespaceIndex; on a virtual line it goes to character 0 instead.
    /// </summary>
    public class MoveToLineStartAfterIndentationCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            DisplayLineLayout layout = context.View.DisplayLines.GetLayout(activePosition.Line);
            if (context.View.DisplayLines.IsVirtualLine(activePosition.Line) == false)
                context.Selection.StartOffset = layout[layout.FirstNonWhitespaceIndex].Offset;
            else
                context.Selection.StartEditPosition = new EditPosition(activePosition.Line, 0);
        }
    }

    /// <summary>
    /// Toggles between the indentation point and the line start. For example, with four leading
    /// spaces a caret at character 10 goes to 4, and running it again at 4 goes to the layout's
    /// StartOffset.
    /// </summary>
    public class MoveToLineStartCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            DisplayLineLayout layout = context.View.DisplayLines.GetLayout(activePosition.Line);
            if (context.View.DisplayLines.IsVirtualLine(activePosition.Line))
                context.Selection.StartEditPosition = new EditPosition(activePosition.Line, 0);
            else
            {
                // When FirstNonWhitespaceIndex is not below layout.Count there is no layout entry
                // to read, so the line start is used instead.
                if ((activePosition.Character != layout.FirstNonWhitespaceIndex) && (layout.FirstNonWhitespaceIndex < layout.Count))
                    context.Selection.StartOffset = layout[layout.FirstNonWhitespaceIndex].Offset;
                else
                    context.Selection.StartOffset = layout.StartOffset;
            }
        }
    }

    /// <summary>
    /// Moves the caret to the bracket paired with the one at or just before the caret. When the
    /// view's bracket highlighting recognizes the token, its MatchingBracketToken is used;
    /// otherwise, if highlighting is not inclusive, a text stream is scanned for the partner.
    /// </summary>
    public class MoveToMatchingBracketCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            BracketHighlighting bracketHighlighting = context.View.BracketHighlighting;
            TokenCollection tokens = context.Document.Tokens;
            int activeCharacterOffset = context.View.Selection.EndOffset;
            // tokenOffset holds a token index returned by tokens.IndexOf, not a character offset;
            // it is stepped up and down below to switch between neighbouring tokens.
            int tokenOffset = tokens.IndexOf(activeCharacterOffset);
            IToken bracketToken = tokens[tokenOffset];
            bool isOffsetAdjusted = false;

            // Determine if the highlighted bracket token is before the caret
            if ((bracketHighlighting.IsHighlightedBracket(bracketToken) == false) && (activeCharacterOffset > 0) && (tokens.TokenContains(tokenOffset, activeCharacterOffset - 1) == false))
            {
                // The caret's own token is not highlighted and the character before the caret lies
                // in another token, so the preceding token is tried; isOffsetAdjusted records the
                // step so the fallback can undo it.
                bracketToken = tokens[--tokenOffset];
                isOffsetAdjusted = true;
            }

            if (bracketHighlighting.IsHighlightedBracket(bracketToken))
            {
                if (bracketHighlighting.MatchingBracketToken != null)
                {
                    // From an opening bracket the caret goes past the matching token, using its
                    // end offset found by looking its index up again; from a closing bracket it
                    // goes to the start of the matching token.
                    if (bracketToken.IsPairedStart)
                    {
                        tokenOffset = tokens.IndexOf(bracketHighlighting.MatchingBracketToken.StartOffset);
                        context.Selection.StartOffset = tokens.GetTokenEndOffset(tokenOffset);
                    }
                    else
                        context.Selection.StartOffset = bracketHighlighting.MatchingBracketToken.StartOffset;
                }
            }
            else
            {
                // Fallback when no highlighted bracket was found, taken only with
                // BracketHighlightingInclusive off. It first tries the caret's own token as a
                // closing bracket matched backward; failing that, and only after a step back, it
                // tries the preceding token as an opening bracket matched forward.
                if ((context.SyntaxEditor.BracketHighlightingInclusive == false) && (bracketHighlighting.IsHighlightedBracket(bracketToken) == false))
                {
                    // Restores the caret's own token after the earlier step back.
                    if (isOffsetAdjusted)
                        bracketToken = tokens[++tokenOffset];

                    if (bracketToken.IsPairedEnd)
                    {
                        // The stream starts at the caret and GoToPreviousMatchingToken moves it to
                        // the partner, whose start becomes the new caret; with no partner the
                        // selection is left unchanged.
                        TextStream textStream = context.Document.GetTextStream(activeCharacterOffset);
                        if (textStream.GoToPreviousMatchingToken(bracketToken))
                            context.Selection.StartOffset = textStream.Token.StartOffset;
                    }
                    else if (isOffsetAdjusted)
                    {
                        // Steps back again to the token before the caret for the opening-bracket
                        // test.
                        bracketToken = tokens[--tokenOffset];
                        if (bracketToken.IsPairedStart)
                        {
                            // Starting the stream one character before the caret places it in the
                            // preceding token; on a match the caret goes to the end offset of the
                            // partner token.
                            TextStream textStream = context.Document.GetTextStream(activeCharacterOffset - 1);
                            if (textStream.GoToNextMatchingToken(bracketToken))
                                context.Selection.StartOffset = tokens.GetTokenEndOffset(textStream.TokenIndex);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Moves to the indentation point of the line below the active end. A virtual next line is
    /// entered only when virtual space at document end is enabled, landing at character 0;
    /// otherwise nothing happens.
    /// </summary>
    public class MoveToNextLineStartAfterIndentationCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int line = context.Selection.EndEditPosition.Line + 1;
            if ((context.View.DisplayLines.IsVirtualLine(line) == false) || (context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled))
            {
                DisplayLineLayout layout = context.View.DisplayLines.GetLayout(line);
                if (context.View.DisplayLines.IsVirtualLine(line) == false)
                    context.Selection.StartOffset = layout[layout.FirstNonWhitespaceIndex].Offset;
                else
                    context.Selection.StartEditPosition = new EditPosition(line, 0);
            }
        }
    }

    /// <summary>
    /// Moves one word right, or one column right in virtual space.
    /// </summary>
    public class MoveToNextWordCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            if (context.View.DisplayLines.IsVirtualLine(activePosition.Line))
            {
                // The column advances only while it is at most 32767, so the highest reachable
                // character index is 32768; with virtual space at line end off, nothing moves.
                if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) && (activePosition.Character <= 32767))
                    context.Selection.StartEditPosition = new EditPosition(activePosition.Line, activePosition.Character + 1);
            }
            else
            {
                int charSize = context.View.GetCharacterCountAtOffset(context.Selection.EndOffset);
                // A character spanning several units at the caret, as GetCharacterCountAtOffset
                // reports, is stepped over whole; otherwise the view's next word start is used.
                if (charSize > 1)
                    context.Selection.StartOffset = context.Selection.EndOffset + charSize;
                else
                    context.Selection.StartOffset = context.View.FindNextWordStart();
            }
        }
    }

    public class MoveToPreviousLineStartAfterIndentationCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int line = context.Selection.EndEditPosition.Line - 1;
            if (line >= 0)
            {
                DisplayLineLayout layout = context.View.DisplayLines.GetLayout(line);
                if (context.View.DisplayLines.IsVirtualLine(line) == false)
                    context.Selection.StartOffset = layout[layout.FirstNonWhitespaceIndex].Offset;
                else
                    context.Selection.StartEditPosition = new EditPosition(line, 0);
            }
        }
    }

    /// <summary>
    /// Moves one word left, or one column left on a virtual line, stopping at column 0.
    /// </summary>
    public class MoveToPreviousWordCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            EditPosition activePosition = context.Selection.EndEditPosition;
            if (context.View.DisplayLines.IsVirtualLine(activePosition.Line))
            {
                if (activePosition.Character > 0)
                  context.Selection.StartEditPosition = new EditPosition(activePosition.Line, activePosition.Character - 1);
            }
            else
            {
                // The character ending at the caret is measured at EndOffset - 1, clamped to 0 at
                // the document start. For example, EndOffset 5 and a two-unit character moves to
                // 3; the subtraction is clamped again.
                int charSize = context.View.GetCharacterCountAtOffset(Math.Max(0, context.Selection.EndOffset - 1));
                if (charSize > 1)
                    context.Selection.StartOffset = Math.Max(0, context.Selection.EndOffset - charSize);
                else
                    context.Selection.StartOffset = context.View.FindPreviousWordStart();
            }
        }
    }

    /// <summary>
    /// Targets the last visible line: first visible index plus visible count minus one, e.g. 10 +
    /// 20 - 1 = 29. It is clamped to the last display line unless virtual space at document end is
    /// enabled.
    /// </summary>
    public class MoveToVisibleBottomCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int line = context.View.FirstVisibleDisplayLineIndex + context.View.VisibleDisplayLineCount - 1;
            if (context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled == false)
                line = Math.Min(context.View.DisplayLines.Count - 1, line);

            // Nothing moves when the active end is already on the target line.
            if (context.Selection.EndEditPosition.Line != line)
            {
                // Line-and-character form at the hanging character index in virtual space or on a
                // virtual line; otherwise a zero-length range at the hanging offset.
                if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.View.DisplayLines.IsVirtualLine(line)))
                    context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(line, context.Selection.FindHangingCharacterIndexForLine(line))));
                else
                    context.Selection.BasicSelectRange(new TextRange(context.Selection.FindHangingOffsetForLine(line)));
            }
        }
    }

    /// <summary>
    /// Targets the middle visible line, e.g. first 10 with 20 visible gives 10 + 10 - 1 = 19.
    /// </summary>
    public class MoveToVisibleMiddleCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            // Math.Max keeps a one-line view, where 1 / 2 - 1 = -1, from going above the first
            // visible line.
            int line = Math.Max(context.View.FirstVisibleDisplayLineIndex, context.View.FirstVisibleDisplayLineIndex + (context.View.VisibleDisplayLineCount / 2) - 1);
            if (context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled == false)
                line = Math.Min(context.View.DisplayLines.Count - 1, line);

            if (context.Selection.EndEditPosition.Line != line)
            {
                if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.View.DisplayLines.IsVirtualLine(line)))
                    context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(line, context.Selection.FindHangingCharacterIndexForLine(line))));
                else
                    context.Selection.BasicSelectRange(new TextRange(context.Selection.FindHangingOffsetForLine(line)));
            }
        }
    }

    /// <summary>
    /// Moves the active end to the first visible line at its hanging column, unless it is already
    /// there.
    /// </summary>
    public class MoveToVisibleTopCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            if (context.Selection.EndEditPosition.Line != context.View.FirstVisibleDisplayLineIndex)
            {
                if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.View.DisplayLines.IsVirtualLine(context.View.FirstVisibleDisplayLineIndex)))
                    context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(context.View.FirstVisibleDisplayLineIndex, context.Selection.FindHangingCharacterIndexForLine(context.View.FirstVisibleDisplayLineIndex))));
                else
                    context.Selection.BasicSelectRange(new TextRange(context.Selection.FindHangingOffsetForLine(context.View.FirstVisibleDisplayLineIndex)));
            }
        }
    }

    public class MoveUpCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            // Calculate up
            int line = Math.Max(0, context.Selection.FirstEditPosition.Line - 1);

            // Check for virtual selection
            bool isVirtual = context.View.DisplayLines.IsVirtualLine(line);
            // A virtual line above is entered only when virtual space at document end is enabled.
            if ((!isVirtual) || (context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled))
            {
                // Virtual lines and virtual space at line end use a line-and-character position in
                // ContinuousStream mode.
                if (isVirtual || context.SyntaxEditor.VirtualSpaceAtLineEndEnabled)
                    context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(line, context.Selection.FindHangingCharacterIndexForLine(line))), SelectionModes.ContinuousStream);
                else
                {
                    // Calculate hanging offset...
                    int selectionOffset = context.Selection.FindHangingOffsetForLine(line);
                    DisplayLine displayLine = context.View.DisplayLines[line];
                    // A hanging offset at or past the line's end, plus one for a hard line break,
                    // is pulled back one so it stays on this line. For example, EndOffset 40 with
                    // a hard break gives a limit of 41, and 41 becomes 40.
                    if (selectionOffset >= (displayLine.EndOffset + (displayLine.HasHardLineBreak ? 1 : 0)))
                        selectionOffset = Math.Max(0, selectionOffset - 1);

                    // Select the range
                    context.Selection.BasicSelectRange(new TextRange(selectionOffset));
                }
            }
        }
    }

    /// <summary>
    /// Scrolls one line down. If the active end is now above the first visible line, it is moved to
    /// that line at its hanging column.
    /// </summary>
    public class ScrollDownCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            ++context.View.FirstVisibleDisplayLineIndex;
            if (context.Selection.EndEditPosition.Line < context.View.FirstVisibleDisplayLineIndex)
            {
                int line = context.View.FirstVisibleDisplayLineIndex;

                if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.View.DisplayLines.IsVirtualLine(line)))
                    context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(line, context.Selection.FindHangingCharacterIndexForLine(line))));
                else
                    context.Selection.BasicSelectRange(new TextRange(context.Selection.FindHangingOffsetForLine(line)));
            }
        }
    }

    /// <summary>
    /// Shifts FirstVisibleX left by one CharacterWidth; no bound is checked here.
    /// </summary>
    public class ScrollLeftCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            context.View.FirstVisibleX -= context.SyntaxEditor.CharacterWidth;
        }
    }

    public class ScrollLineToVisibleBottomCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            context.View.FirstVisibleDisplayLineIndex = Math.Max(0, context.Selection.EndEditPosition.Line - (context.View.VisibleDisplayLineCount - 1));
        }
    }

    public class ScrollLineToVisibleMiddleCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            context.View.FirstVisibleDisplayLineIndex = Math.Max(0, context.Selection.EndEditPosition.Line - (context.View.VisibleDisplayLineCount / 2));
        }
    }

    public class ScrollLineToVisibleTopCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            context.View.FirstVisibleDisplayLineIndex = context.Selection.EndEditPosition.Line;
        }
    }

    /// <summary>
    /// Scrolls a page minus one line, so the old bottom line becomes the top; e.g. first 10 with 20
    /// visible gives 29.
    /// </summary>
    public class ScrollPageDownCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            int first = Math.Max(0, context.View.FirstVisibleDisplayLineIndex + (context.View.VisibleDisplayLineCount - 1));
            int last = int.MaxValue;

            // If that line is virtual and virtual space at document end is off, the top is capped
            // at Count - VisibleDisplayLineCount, which puts the last line at the bottom.
            // Otherwise the int.MaxValue bound leaves it uncapped.
            if ((context.SyntaxEditor.VirtualSpaceAtDocumentEndEnabled == false) && (context.View.DisplayLines.IsVirtualLine(first)))
                last = Math.Max(0, context.View.DisplayLines.Count - context.View.VisibleDisplayLineCount);

            context.View.FirstVisibleDisplayLineIndex = Math.Min(last, first);
        }
    }

    public class ScrollPageUpCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            // Scrolls up a page minus one line. For example, first 29 with 20 visible gives 10,
            // and smaller values clamp to 0.
            context.View.FirstVisibleDisplayLineIndex = Math.Max(0, context.View.FirstVisibleDisplayLineIndex - (context.View.VisibleDisplayLineCount - 1));
        }
    }

    public class ScrollRightCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            context.View.FirstVisibleX += context.SyntaxEditor.CharacterWidth;
        }
    }

    public class ScrollToDocumentEndCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            // Puts the last display line at the bottom, e.g. 100 lines and 20 visible gives 80;
            // documents shorter than the view clamp to 0.
            context.View.FirstVisibleDisplayLineIndex = Math.Max(0, context.View.DisplayLines.Count - context.View.VisibleDisplayLineCount);
        }
    }

    public class ScrollToDocumentStartCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            context.View.FirstVisibleDisplayLineIndex = 0;
        }
    }

    /// <summary>
    /// Scrolls one line up. If the active end now lies at or below first + count, it moves to the
    /// bottom visible line at its hanging column.
    /// </summary>
    public class ScrollUpCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            --context.View.FirstVisibleDisplayLineIndex;
            if (context.Selection.EndEditPosition.Line >= (context.View.FirstVisibleDisplayLineIndex + context.View.VisibleDisplayLineCount))
            {
                int line = Math.Max(0, context.View.FirstVisibleDisplayLineIndex + (context.View.VisibleDisplayLineCount - 1));

                if ((context.SyntaxEditor.VirtualSpaceAtLineEndEnabled) || (context.View.DisplayLines.IsVirtualLine(line)))
                    context.Selection.BasicSelectRange(new EditPositionRange(new EditPosition(line, context.Selection.FindHangingCharacterIndexForLine(line))));
                else
                    context.Selection.BasicSelectRange(new TextRange(context.Selection.FindHangingOffsetForLine(line)));
            }
        }
    }
}
