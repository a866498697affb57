/*
 * Shows ghost-text tips as intra-line spacer tags in a syntax editor. TipTagger holds the tags
 * over the editor's document, and TipAdornmentManager draws a TextBlock for each TipTag whose text
 * is bound to the tag's Text. Tips are aligned with their line's indentation whenever the view
 * lays out or resizes. Each tip fades in after a second, is marked Seen, then fades out, and stops
 * early if its adornment is removed.
 */
namespace LINQPad.UI.EditorTagging {
	using QuaneniaSoftware.Text;
	using QuaneniaSoftware.Text.Tagging;
	using QuaneniaSoftware.Text.Tagging.Implementation;
	using QuaneniaSoftware.Text.Utility;
	using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
	using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
	using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// The spacer reserves a tiny top margin and one default line height below the line, which is
	/// the room the tip text occupies.
	/// </summary>
	class TipTag(IEditorView view) : DependencyObject, IIntraLineSpacerTag {
		public object Key { get; set; } = "Tip";

		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register(nameof(Text), typeof(string), typeof(TipTag));
		/// <summary>
		/// Being a dependency property lets the TextBlock binding in AddAdornment follow later
		/// changes to Text.
		/// </summary>
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public double TopMargin => .1;
		public double BottomMargin => view.DefaultLineHeight;
		/// <summary>
		/// Set only after a full fade-in with no removal.
		/// </summary>
		public bool Seen;

		/// <summary>
		/// Set by AddAdornment to the TextBlock that shows this tag.
		/// </summary>
		internal TextBlock UI;
	}

	public class TipTagger : CollectionTagger<IIntraLineSpacerTag> {
		public IEditorView View { get; private set; }

		public TipTagger(IEditorView view) : base("TipTagger", null, view?.SyntaxEditor.Document, true)
			=> View = view ?? throw new ArgumentNullException(nameof(view));
	}

	class TipAdornmentManager : IntraLineAdornmentManagerBase<IEditorView, TipTag> {
		static AdornmentLayerDefinition layerDefinition = new("TipAdornmentManager",
			new Ordering(AdornmentLayerDefinitions.Caret.Key, OrderPlacement.Before));

		public TipAdornmentManager(IEditorView view) : base(view, layerDefinition) {
			view.TextAreaLayout += OnViewTextAreaLayout;
			view.VisualElement.SizeChanged += OnViewSizeChanged;
		}

		private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
			=> UpdateAdornmentBounds();

		private void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
			=> UpdateAdornmentBounds();

		private void UpdateAdornmentBounds() {
			if (AdornmentLayer.Adornments.Count == 0) return;

			var viewportBounds = View.TransformToTextArea(View.TextAreaViewportBounds);

			foreach (var adornment in AdornmentLayer.Adornments)
				if (adornment is not null) {
					// The tip is aligned with the line's first non-whitespace character, and its Y
					// is kept; an indent at X 40 scrolled by 100 gives X 140.
					var bound = adornment.ViewLine.GetCharacterBounds(adornment.ViewLine.FirstNonWhitespaceOffset);
					var left = bound.X;

					adornment.Location = new Point(View.ScrollState.HorizontalAmount + left, adornment.Location.Y);
				}
		}

		protected override async void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<TipTag> tagRange) {
			var viewportBounds = View.TransformToTextArea(View.TextAreaViewportBounds);
			var charBounds = viewLine.GetCharacterBounds(tagRange.SnapshotRange.StartOffset);

			// X starts at 0 and is corrected by UpdateAdornmentBounds on the next layout.
			Point location = new(0, charBounds.Top);

			var txt = new TextBlock { Opacity = 0 }
				.BindToTheme(TextBlock.ForegroundProperty, "GhostTextBrush")
				.AddBinding(TextBlock.TextProperty, TipTag.TextProperty.Name, tagRange.Tag)
				.SetMargin(3);

			tagRange.Tag.UI = txt;
			bool removed = false;

			AdornmentLayer.AddAdornment(
				AdornmentChangeReason.TextChanged,
				txt,
				location,
				tagRange.Tag, viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.DoNotTrackOrDelete, _ => removed = true);

			await Task.Delay(1000);

			// Four steps of .2 at 100 ms raise opacity from 0 to 0.8.
			for (int i = 0; i < 4; i++) {
				// removed belongs to this adornment only, so only its own removal stops this fade.
				if (removed)
					return;
				txt.Opacity += .2;
				await Task.Delay(100);
			}

			tagRange.Tag.Seen = true;

			await Task.Delay(2000);

			// Four steps of .15 take opacity from 0.8 to about 0.2, after which it is set to 0.
			for (int i = 0; i < 4; i++) {
				if (removed)
					return;

				txt.Opacity -= .15;
				await Task.Delay(100);
			}

			if (removed)
				return;

			txt.Opacity = 0;
		}

		/// <summary>
		/// Handlers are detached before clearing adornments so no layout event repositions them
		/// during teardown.
		/// </summary>
		protected override void OnClosed() {
			View.TextAreaLayout -= OnViewTextAreaLayout;
			View.VisualElement.SizeChanged -= OnViewSizeChanged;

			AdornmentLayer.RemoveAllAdornments(AdornmentChangeReason.ViewUnloading);

			base.OnClosed();
		}
	}
}
