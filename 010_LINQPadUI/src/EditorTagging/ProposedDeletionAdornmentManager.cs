/*
 * Paints a solid band over each line that carries a ProposedDeletionTag, in a dedicated adornment
 * layer ordered before the editor's text background layer. For each tagged range, AddAdornment
 * rounds the supplied bounds and registers OnDrawHighlightAdornment as the draw callback. That
 * callback fills a very wide rectangle with the theme's deleted-lines brush. OnClosed clears every
 * adornment in the layer before the base class shuts down.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using QuaneniaSoftware.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Text.Utility;
using QuaneniaSoftware.Windows.Controls;
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI.EditorTagging
{
	internal class ProposedDeletionAdornmentManager : DecorationAdornmentManagerBase<ITextView, ProposedDeletionTag>
	{
		public ProposedDeletionAdornmentManager(ITextView view) : base(view, layerDefinition, false)
		{
			// The manager is switched on as soon as it is built, with no separate activation step.
			this.IsActive = true;
		}

		#region OnDrawHighlightAdornment

		private void OnDrawHighlightAdornment(TextViewDrawContext context, IAdornment adornment)
		{
			ITextView view = base.View;
			Rect textAreaBounds = context.TextAreaBounds;

			// X is shifted left by the horizontal scroll amount so the band follows scrolled text,
			// and the width of 10000 carries it past the right edge of any normal text area.
			Rect bounds = new Rect(textAreaBounds.X + adornment.Location.X - view.ScrollState.HorizontalAmount,
								   textAreaBounds.Y + adornment.Location.Y,
								   10000,
								   adornment.Size.Height);

			// Make sure we're in range, and that the tag is not null
			if (!context.ClipBounds.IntersectsWith(bounds))
			{
				return;
			}

			// The band is filled only when the adornment's tag really is a ProposedDeletionTag;
			// any other tag is silently not drawn.
			var tag = adornment.Tag as ProposedDeletionTag;
			if (tag != null)
				context.FillRectangle(bounds, ThemerX.LinesDeletedBrush);
		}
		#endregion

		#region AddAdornment

		protected override void AddAdornment(AdornmentChangeReason reason,
		ITextViewLine viewLine, TagSnapshotRange<ProposedDeletionTag> tagRange,
		TextBounds bounds)
		{
			// Both null checks throw before anything reaches the adornment layer.
			if (viewLine == null)
				throw new ArgumentNullException(nameof(viewLine));
			if (tagRange == null)
				throw new ArgumentNullException(nameof(tagRange));

			// Each edge is rounded away from zero, so 12.5 becomes 13 and 12.4 becomes 12, giving
			// whole-unit bounds.
			Rect bounds3 = new Rect(Math.Round(bounds.Left, MidpointRounding.AwayFromZero),
			Math.Round(bounds.Top, MidpointRounding.AwayFromZero),
			Math.Round(bounds.Width, MidpointRounding.AwayFromZero),
			Math.Round(bounds.Height, MidpointRounding.AwayFromZero));

			// The tag and its snapshot range go in with ExpandBothEdges tracking, and the callback
			// above does all the painting.
			base.AdornmentLayer.AddAdornment(reason, new DrawAdornmentCallback(this.OnDrawHighlightAdornment),
				bounds3,
				tagRange.Tag, viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.ExpandBothEdges, null);
		}
		#endregion


		#region OnClosed

		protected override void OnClosed()
		{
			base.AdornmentLayer.RemoveAllAdornments(AdornmentChangeReason.Removed);
			// Call base class
			base.OnClosed();
		}
		#endregion


		#region Member Variables

		/// <summary>
		/// One static layer definition is shared by every instance.
		/// </summary>
		private static AdornmentLayerDefinition layerDefinition =
			new AdornmentLayerDefinition("DeletedLinesAdornment",
				new Ordering[] { new Ordering(AdornmentLayerDefinitions.TextBackground.Key, OrderPlacement.Before) });
		#endregion
	}
}
