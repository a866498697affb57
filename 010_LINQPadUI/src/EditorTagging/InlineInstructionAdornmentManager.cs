/*
 * Shows the UI of each inline instruction tag as an adornment on a layer drawn before the caret
 * layer, and keeps that UI's horizontal position and maximum width in step with layout and
 * resizing. The constructor subscribes to the view's TextAreaLayout and SizeChanged events, and
 * both events lead to UpdateAdornmentBounds. OnClosed detaches those handlers and removes every
 * adornment. AddAdornment creates the tag's UI once, reuses it on later adds, and sets it above
 * the tagged line. The removal callback clears the UI's parent so the same instance can be hosted
 * again.
 */
using System.Windows;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using QuaneniaSoftware.Text.Utility;
using System;
using System.Windows.Controls;

namespace LINQPad.UI.EditorTagging
{
    /// <summary>
    /// Adds visuals to the editor window that represent inline instructions.
    /// </summary>
    internal class InlineInstructionAdornmentManager : IntraLineAdornmentManagerBase<IEditorView, InlineInstructionTag>
    {
        /// <summary>
        /// The layer definition.
        /// </summary>
        private static AdornmentLayerDefinition layerDefinition = new AdornmentLayerDefinition("InlineInstructionAdornmentManager", new Ordering[] { new Ordering(AdornmentLayerDefinitions.Caret.Key, OrderPlacement.Before) });

        /// <summary>
        /// Occurs as soon as the <see cref="QuaneniaSoftware.Windows.Controls.SyntaxEditor.ITextView" /> is closing.
        /// </summary>
        protected override void OnClosed()
        {
            // Detaches the handlers added in the constructor, so a closed view no longer causes
            // bound updates.
            this.View.TextAreaLayout -= this.OnViewTextAreaLayout;
            this.View.VisualElement.SizeChanged -= OnViewSizeChanged;
            
            this.AdornmentLayer.RemoveAllAdornments(AdornmentChangeReason.ViewClosed);
            base.OnClosed();
        }

        public InlineInstructionAdornmentManager(IEditorView view)
            : base(view, layerDefinition)
        {
            this.View.TextAreaLayout += this.OnViewTextAreaLayout;
			this.View.VisualElement.SizeChanged += OnViewSizeChanged;
        }

		void OnViewSizeChanged(object sender, SizeChangedEventArgs e) => UpdateAdornmentBounds();

		void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e) => UpdateAdornmentBounds();
		void UpdateAdornmentBounds()
		{
			// With no adornments there is nothing to reposition, so the viewport transform is
			// skipped.
			if (AdornmentLayer.Adornments.Count == 0) return;
			
			// Set horizontal offset
			var viewportBounds = View.TransformToTextArea(View.TextAreaViewportBounds);
			foreach (var adornment in this.AdornmentLayer.Adornments)
			{
				if (adornment is null) continue;
				
				// X is anchored to the line's first non-whitespace character, so the panel lines
				// up with the code's indentation rather than with the tag's offset.
				var characterBounds = adornment.ViewLine.GetCharacterBounds(adornment.ViewLine.FirstNonWhitespaceOffset);

				// Only X is recomputed here; Y keeps the value that AddAdornment set.
				adornment.Location = new Point(View.ScrollState.HorizontalAmount + characterBounds.X, adornment.Location.Y);

				// Width is the room right of the indent less 5, clamped to 600..1000; viewport 900
				// and X 100 give 795, viewport 500 gives 600, viewport 1500 gives 1000.
				if (adornment.VisualElement is FrameworkElement fe)
					fe.MaxWidth = Math.Min(1000, Math.Max(600, viewportBounds.Width - characterBounds.X - 5 /*scrollbar*/));
			}
		}
		
        /// <summary>
        /// Raised when an adornment must be added for the specified tag range.
        /// </summary>
        /// <param name="viewLine">The <see cref="ITextViewLine" /> of the adornment.</param>
        /// <param name="tagRange">The tag range to add an adornment for.</param>
        protected override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<InlineInstructionTag> tagRange)
        {
	        var viewportBounds = View.TransformToTextArea(View.TextAreaViewportBounds);
	        var characterBounds = viewLine.GetCharacterBounds(tagRange.SnapshotRange.StartOffset);

	        // The UI is created once per tag and reused whenever the adornment is added again;
	        // TagRange is refreshed on each add because the snapshot range differs.
	        if (tagRange.Tag.UI is null)
		        tagRange.Tag.UI = new InlineInstructionUI(this, tagRange);
	        tagRange.Tag.UI.TagRange = tagRange;

	        // X is a placeholder that UpdateAdornmentBounds replaces; Y sits above the line by the
	        // UI height (at least one line height) plus 4, e.g. top 200 and height 60 give 136,
	        // while an unmeasured UI with 16 px lines gives 180.
	        var location = new Point(0, characterBounds.Top - Math.Max(tagRange.Tag.UI.ActualHeight, View.DefaultLineHeight) - 4);
			
            this.AdornmentLayer.AddAdornment(AdornmentChangeReason.TextStructureChanged, tagRange.Tag.UI, location, tagRange.Tag, viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.Default, OnAdornmentRemoved);

			// FocusTag sets FocusPending when the UI did not exist yet; focus is applied here
			// once, and the flag is cleared so later re-adds don't take focus.
			if (tagRange.Tag.FocusPending)
			{
				tagRange.Tag.UI.FocusInstruction();
				tagRange.Tag.FocusPending = false;
			}
        }

        /// <summary>
        /// Calls SetParent(null) on a removed tag's UI so that AddAdornment can host the same
        /// reused instance again.
        /// </summary>
        void OnAdornmentRemoved(IAdornment adornment)
        {
            if (adornment.Tag is InlineInstructionTag uiErrorMessage && uiErrorMessage.UI is not null)
                uiErrorMessage.UI.SetParent(null);
        }
    }
}
