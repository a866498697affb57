/*
 * Paints a background highlight behind inserted text. InsertionTag marks the ranges, and
 * InsertionAdornmentManager turns each tagged range into an adornment on its own layer. Each
 * adornment's draw callback fills it with the inserted-lines brush. AddAdornment registers
 * adornments with rounded bounds, and OnClosed empties the layer before the base class closes.
 */
using System.Windows;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Utility;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Controls.Rendering;
using QuaneniaSoftware.Text.Tagging;

namespace LINQPad.UI.EditorTagging;

// adornment for inserted text
class InsertionTag : ITag {
	public bool IsAfterDocumentEnd; 
}

class InsertionAdornmentManager : DecorationAdornmentManagerBase<ITextView, InsertionTag> {
	/// <summary>
	/// The ordering puts this layer above the text background but below highlights.
	/// </summary>
	private static AdornmentLayerDefinition layerDefinition = new ("InsertionAdornment",
		new [] {
			new Ordering (AdornmentLayerDefinitions.TextBackground.Key, OrderPlacement.After),
			new Ordering (AdornmentLayerDefinitions.Highlight.Key, OrderPlacement.Before)
		});

	public InsertionAdornmentManager (ITextView view)
		: base (view, layerDefinition, false) {
		IsActive = true;
	}

	void OnDrawHighlightAdornment (TextViewDrawContext context, IAdornment adornment) {
		if (adornment.Tag is not InsertionTag tag)
			return;
		
		// The adornment's stored range is translated to the current snapshot before its column
		// positions are tested.
		var snapshotRange = adornment.SnapshotRange!.Value.TranslateTo (context.View.CurrentSnapshot);

		// If the range starts or ends partway into a line, only the adornment's own width is
		// filled; when both ends sit at column 0, the fill is 10000 wide so whole lines are
		// painted out to the right edge. Both cases shift left by the horizontal scroll and add 1
		// to the height.
		var rectangle =
			snapshotRange.StartPosition.Character > 0
		|| snapshotRange.EndPosition.Character > 0
				? new Rect (context.TextAreaBounds.X + adornment.Location.X - View.ScrollState.HorizontalAmount, context.TextAreaBounds.Y + adornment.Location.Y, adornment.Size.Width, adornment.Size.Height + 1)
				: new Rect (context.TextAreaBounds.X + adornment.Location.X - View.ScrollState.HorizontalAmount, context.TextAreaBounds.Y + adornment.Location.Y, 10000 , adornment.Size.Height + 1);

		// Drawing is skipped when the rectangle lies outside the area being repainted.
		if (!context.ClipBounds.IntersectsWith (rectangle)) return;

		context.FillRectangle (rectangle, ThemerX.LinesInsertedBrush);
	}

	protected override void AddAdornment (AdornmentChangeReason reason, ITextViewLine viewLine, TagSnapshotRange<InsertionTag> tagRange, TextBounds bounds) {
		if (viewLine == null)
			throw new ArgumentNullException ("viewLine");
		if (tagRange == null)
			throw new ArgumentNullException ("tagRange");

		// Each bound is rounded to a whole number, with halves going away from zero, so 10.5
		// becomes 11.
		Rect bounds1 = new Rect (
			Math.Round (bounds.Left, MidpointRounding.AwayFromZero),
			Math.Round (bounds.Top, MidpointRounding.AwayFromZero),
			Math.Round (bounds.Width, MidpointRounding.AwayFromZero),
			Math.Round (bounds.Height, MidpointRounding.AwayFromZero));

		AdornmentLayer.AddAdornment (reason, this.OnDrawHighlightAdornment, bounds1,
			tagRange.Tag, viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.ElasticBoth, null);
	}

	protected override void OnClosed() {
		AdornmentLayer.RemoveAllAdornments (AdornmentChangeReason.ForceFullReset);
		base.OnClosed();
	}
}
