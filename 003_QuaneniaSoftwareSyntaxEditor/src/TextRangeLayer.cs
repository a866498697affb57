using System;
using System.Collections;
using System.Runtime.Serialization;

namespace QuaneniaSoftware.SyntaxEditor
{
/// <summary>
/// Represents a layer within a <see cref="Document"/> that contains <see cref="TextRange"/> objects stored in a sorted order.
/// </summary>
[Serializable]
internal class TextRangeLayer : TextRangeLayerBase 
{
    /// <summary>
    /// Initializes a new instance of the TextRangeLayer class from serialized data.
    /// </summary>
    /// <param name="info">The data needed to deserialize the object.</param>
    /// <param name="context">The source and destination of the serialized stream.</param>
    protected TextRangeLayer(SerializationInfo info, StreamingContext context) : base(info, context) {}

    /// <summary>
    /// Initializes a new instance of the TextRangeLayer class.
    /// </summary>
    internal TextRangeLayer (string key) : base(key) {}

    /// <summary>
    /// Merges the specified <see cref="TextRange"/> into overlapping <see cref="ITextRange" />s in the <see cref="TextRangeLayer"/>.
    /// </summary>
    /// <param name="textRange">The <see cref="TextRange"/> to merge.</param>
    /// <returns>A collection of <see cref="TextRange"/>s that represent the gaps identified in the <see cref="TextRangeLayer"/>.</returns>
    /// <remarks>
    /// If the layer already contains <see cref="ITextRange" />s overlapping the specified <see cref="TextRange"/>, those <see cref="ITextRange" />s
    /// will adjust to span the full range of the specified text range.  If the specified text range overlaps any
    /// gaps within the layer, new <see cref="ITextRange" />s will be inserted to fill those gaps.
    /// </remarks>
    internal TextRange[] Merge(ITextRange textRange) {
        
        // Collects, in ascending order, the parts of the argument not already covered by a range
        // in the layer. These are what the method returns.
        ArrayList gaps = new ArrayList();
        
        // Normalize the text range (endOffset is always greater than startOffset)
        textRange.TextRange.Normalize();
        
        // Find the starting point
        int startIndex = this.BinarySearch(textRange.TextRange.StartOffset);
        // A negative result is complemented into the index at which the start offset would be
        // inserted.
        if (startIndex < 0)
            startIndex = ~startIndex;
        
        // Iterate through our ITextRanges to determine what action this TextRange requires
        int count = this.Count;
        // Stays true only when the loop finds no range to merge with or place before. In that case
        // the argument is appended after the last range.
        bool mergeRequired = true;

        for (int index = startIndex; index < count; index++) {
            
            ITextRange currTextRange = this.GetTextRange(index);
            
            // 1. Current ITextRanges ends before our text range begins, so keep looking.  Note that we
            //    specifically check to see if the current ITextRange ends right before our text range begins
            //    so that both ITextRanges can be adjusted and merged into one.
            if (currTextRange.TextRange.EndOffset + 1 < textRange.TextRange.StartOffset)
                continue;
                
            // 2. Current ITextRange overlaps our text range completely, so there is nothing to merge
            if (currTextRange.TextRange.Contains(textRange.TextRange)) {
                // The argument is already covered, so the layer is unchanged and no gaps are
                // returned.
                mergeRequired = false;
                break;
            }
            
            // 3. Current ITextRanges begins after our text range ends (there is nothing to merge)
            if (currTextRange.TextRange.StartOffset > textRange.TextRange.EndOffset + 1) {
                        
                // The text range needs to be inserted here
                gaps.Add(textRange.TextRange);
                
                // This range starts more than one past the argument's end, so inserting before it
                // keeps the list sorted. The whole argument is one gap.
                InsertInternal(index, textRange.TextRange);
                mergeRequired = false;
                break;
            }

            // Note that any examination of ITextRanges from this point forward is guaranteed to:
            //    (a) Overlap each other
            //    (b) Overlap the text range
            
            // 4. Current ITextRange's starting point comes after our text range's starting point
            if (textRange.TextRange.StartOffset < currTextRange.TextRange.StartOffset) {

                // Insert a new intermediary ITextRanges in the list with merged configuration to the current one
                gaps.Add(new TextRange(textRange.TextRange.StartOffset, currTextRange.TextRange.StartOffset));
                
                // Adjust the current ITextRange's start offset to match the text range
                currTextRange.TextRange = new TextRange(textRange.TextRange.StartOffset, currTextRange.TextRange.EndOffset);
            }
            
            // 5. End of the text range is within the current ITextRange (there is nothing left to merge)
            if (textRange.TextRange.EndOffset <= currTextRange.TextRange.EndOffset) {
                // The current range now covers the argument's end, so nothing remains uncovered.
                mergeRequired = false;
                break;
            }

            // Note that any examination of ITextRanges from this point forward is guaranteed to be the last iteration needed
            
            // Insert a new intermediary ITextRanges in the list since there is an area in the TextRange that is not in the ITextRange
            gaps.Add(new TextRange(currTextRange.TextRange.EndOffset, textRange.TextRange.EndOffset));

            // Extend the current ITextRange to the end of the text range
            currTextRange.TextRange = new TextRange(currTextRange.TextRange.StartOffset, textRange.TextRange.EndOffset);
                    
            // Handle the case where other ITextRanges in the list fall within the new ITextRange's boundaries
            index++;
            // Absorb each following range that starts within, or one past, the extended range. The
            // current range takes that range's end, the absorbed one is removed, and count drops
            // to match.
            while (index < count) {
                
                ITextRange nextTextRange = this.GetTextRange(index);

                // If the next ITextRanges does not overlap the current ITextRange (it is ordered) exit loop
                if (nextTextRange.TextRange.StartOffset > currTextRange.TextRange.EndOffset + 1) {
                    mergeRequired = false;
                    break;
                }

                // Take the part of the last gap that the next ITextRange already covers out of the gaps
                if (gaps.Count > 0) {
                    TextRange lastGap = (TextRange)gaps[gaps.Count - 1];
                    gaps.RemoveAt(gaps.Count - 1);
                    if (nextTextRange.TextRange.StartOffset > lastGap.StartOffset)
                        gaps.Add(new TextRange(lastGap.StartOffset, Math.Min(nextTextRange.TextRange.StartOffset, lastGap.EndOffset)));
                    if (nextTextRange.TextRange.EndOffset < lastGap.EndOffset)
                        gaps.Add(new TextRange(nextTextRange.TextRange.EndOffset, lastGap.EndOffset));
                }

                // Adjust the current ITextRange to encompass the total range of all previous overlapping ITextRanges
                currTextRange.TextRange = new TextRange(currTextRange.TextRange.StartOffset, Math.Max(currTextRange.TextRange.EndOffset, nextTextRange.TextRange.EndOffset));
                
                // Remove the overlapping ITextRange from the list
                RemoveAtInternal(index);

                // Decrement count since we just removed an item from the list
                count--;
            }
            
            // The merge is complete whether the absorb loop ended at the end of the list or at a
            // separate range.
            mergeRequired = false;
            break;
        }
        
        // Handle insertion point
        if (mergeRequired) {
            gaps.Add(textRange.TextRange);

            // Append the text range at the end of the layer
            this.InsertInternal(count, textRange.TextRange);
        }
        
        // Empty when the argument was already fully covered.
        return (TextRange[])gaps.ToArray(typeof(TextRange));
    }
    
    /// <summary>
    /// Removes the specified <see cref="TextRange"/> from overlapping <see cref="ITextRange"/>s in the <see cref="TextRangeLayer"/>.
    /// </summary>
    /// <param name="textRange">The <see cref="TextRange"/> to remove.</param>
    /// <remarks>
    /// If the layer contains <see cref="ITextRange"/>s overlapping the specified <see cref="TextRange"/>, those <see cref="ITextRange"/>s
    /// will adjust to remove the specified area of the <see cref="TextRange"/>.  If the specified <see cref="TextRange"/> overlaps
    /// <see cref="ITextRange"/>s entirely, the <see cref="ITextRange"/> will be deleted.
    /// </remarks>
    internal void Remove(ITextRange textRange) {
        
        // Find the starting point
        int index = this.BinarySearch(textRange.TextRange.StartOffset);
        if (index < 0)
            index = ~index;
        
        // Iterate through our ITextRanges to determine what action this TextRange requires
        int count = this.Count;
        while (index < count) {

            ITextRange currTextRange = this.GetTextRange(index);

            // If the TextRange does not overlap the ITextRange, our work is finished
            if (!textRange.TextRange.OverlapsWith(currTextRange.TextRange))
                break;
            
            // The TextRange overlaps the ITextRange
            if (textRange.TextRange.StartOffset <= currTextRange.TextRange.StartOffset) {

                // The TextRange starts at or before the current ITextRange (on account of the condition of the if statement
                //    earlier it can be assumed that the TextRange also ends at some point during the current ITextRange

                if (textRange.TextRange.EndOffset >= currTextRange.TextRange.EndOffset) {

                    // The TextRange overlaps the current ITextRanges completely

                    // Remove the ITextRange
                    RemoveAtInternal(index);
                    // index is left unchanged because the next range has moved into this slot.
                    count--;

                }
                else {

                    // Cut the removed area off the start of the current ITextRange
                    currTextRange.TextRange = new TextRange(textRange.TextRange.EndOffset, currTextRange.TextRange.EndOffset);
                    
                    // Our work is finished
                    return;

                }                

            }
            else {

                // The TextRange starts after the current ITextRange (on account of the condition of the if statement
                //    earlier it can be assumed that the TextRange starts during the current ITextRanges)

                if (textRange.TextRange.EndOffset >= currTextRange.TextRange.EndOffset) {

                    // Cut the removed area off the end of the current ITextRange
                    currTextRange.TextRange = new TextRange(currTextRange.TextRange.StartOffset, textRange.TextRange.StartOffset);
                    
                    // Keep searching for candidates
                    index++;
                    
                }
                else {

                    // Only a portion of the current ITextRange is overlapped by the TextRange, so split it in two pieces
                    ITextRange splitITextRange = new TextRange(textRange.TextRange.EndOffset, currTextRange.TextRange.EndOffset);
                    // Split around the removed area. Removing 15 to 20 from a range of 10 to 30
                    // leaves 10 to 15 here and inserts 20 to 30 after it.
                    currTextRange.TextRange = new TextRange(currTextRange.TextRange.StartOffset, textRange.TextRange.StartOffset);

                    // Insert the second piece in the list
                    InsertInternal(index + 1, splitITextRange);
                    
                    // Our work is finished
                    return;

                }                

            }

        }
    }

    /// <summary>
    /// Gets the <see cref="ITextRange"/> object at the specified index.
    /// </summary>
    /// <param name="index">The index into the collection.</param>
    /// <returns>An <see cref="ITextRange"/> object.</returns>
    internal ITextRange this[int index] {
        get {
            return this.GetTextRange(index);
        }
    }
    
    /// <summary>
    /// Notifies the <see cref="TextRangeLayer"/> that its owning document has been modified.
    /// </summary>
    /// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
    /// <remarks>
    /// The <see cref="ITextRange"/>s at or after the modification are adjusted, and those that were deleted are removed.
    /// </remarks>
    protected internal override void NotifyDocumentTextChanged(DocumentModificationEventArgs e) {
        
        int count = this.Count;
        // An empty layer has nothing to adjust.
        if (count == 0)
            return;

        // Find the starting point
        int startIndex = this.BinarySearch(e.Modification.StartOffset);
        // A negative result is complemented into the index at which the modification's start
        // offset would be inserted.
        if (startIndex < 0)
            startIndex = ~startIndex;

        for (int index = startIndex; index < count; index++) {

            ITextRange currTextRange = this.GetTextRange(index);
            TextRange textRange = currTextRange.TextRange;

            // The adjusted copy is written back through the TextRange setter only when
            // AdjustForModification reports a change.
            if (textRange.AdjustForModification(e.Modification, false, false, false)) {
                if (textRange.IsDeleted) {
                    // Remove the deleted ITextRange from the list
                    RemoveAtInternal(index);
                    // Step back and shrink count so the range that moved into this slot is visited
                    // next.
                    index--;
                    count--;
                }
                else
                    currTextRange.TextRange = textRange;
            }
        }
    }

    /// <summary>
    /// Notifies the <see cref="TextRangeLayer"/> that its owning document is about to be modified.
    /// </summary>
    /// <param name="e">A <see cref="DocumentModificationEventArgs" /> that contains the event data.</param>
    /// <remarks>
    /// Note to inheritors: Changes to <see cref="TextRangeLayer"/>s should not be made during this event.
    /// </remarks>
    protected internal override void NotifyDocumentTextChanging(DocumentModificationEventArgs e) {
    }
}

}
