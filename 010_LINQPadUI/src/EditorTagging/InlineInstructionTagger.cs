/*
 * Holds the spacer tags that reserve room in the view's document for inline instruction prompts.
 * On each resize of the view, every tag's UI recomputes its top margin, and when it reports a
 * change, TagsChanged is raised for that tag's range in the current snapshot. RaiseTagsChanged
 * lets other code trigger the same event. OnClosed detaches the resize handler.
 */
using System;

using System.Windows;
using QuaneniaSoftware.Text.Languages.CSharp.Implementation;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;

namespace LINQPad.UI.EditorTagging;
// Maintains tags that identify the location of inline instruction tooltips
public class InlineInstructionTagger : CollectionTagger<IIntraLineSpacerTag>
{
	public IEditorView View { get; private set; }
		
	public InlineInstructionTagger(IEditorView view)
		: base("InlineInstructionTagger", null, view?.SyntaxEditor.Document, true)
	{
		if (view == null) throw new ArgumentNullException(nameof(view));
			
		View = view;
		View.VisualElement.SizeChanged += OnViewSizeChanged;
	}

	void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
	{
		foreach (var tagVersionRange in this)
		{
			// Each tag here is cast to InlineInstructionTag and its UI is used, so every tag added
			// must be one with a UI set.
			var tag = (InlineInstructionTag)tagVersionRange.Tag;
			if (tag.UI.UpdateTopMargin() is false) continue;
			
			RaiseTagsChanged(new(tagVersionRange.VersionRange.Translate(View.CurrentSnapshot)));
		}
	}

	protected override void OnClosed()
	{
		if (View != null)
		{
			View.VisualElement.SizeChanged -= OnViewSizeChanged;
			View = null;
		}

		base.OnClosed();
	}

	public void RaiseTagsChanged(TagsChangedEventArgs e) => OnTagsChanged(e);
}
