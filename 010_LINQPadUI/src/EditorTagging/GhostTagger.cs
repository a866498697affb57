/*
 * Holds ghost tags for the view's document. On every view size change it recomputes each tag's
 * margins and raises tags-changed for the tags whose bottom margin moved, with the range
 * translated to the current snapshot. Closing unhooks the handler.
 */
using System;
using System.Windows;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;

namespace LINQPad.UI.EditorTagging;

public class GhostTagger : CollectionTagger<IIntraLineSpacerTag>
{
    public IEditorView View { get; private set; }

    public GhostTagger(IEditorView view)
        : base("GhostTagger", null, view?.SyntaxEditor.Document, true)
    {
        // The base constructor has already run by this point, receiving a null document through
        // view?.
        if (view == null) throw new ArgumentNullException("view");

        View = view;

        View.VisualElement.SizeChanged += OnViewSizeChanged;
    }

    void OnViewSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        foreach (var tag in this)
        {
            // Every stored tag must be a GhostTag; any other IIntraLineSpacerTag would throw
            // InvalidCastException here.
            var ghostTag = ((GhostTag)tag.Tag);

            var old = ghostTag.BottomMargin;
            ghostTag.UpdateBottomMargin(View);

            if (old != ghostTag.BottomMargin)
                RaiseTagsChanged(new(tag.VersionRange.Translate(View.CurrentSnapshot)));
        }
    }

    protected override void OnClosed()
    {
        // Unhook handlers
        if (View != null)
        {
            View.VisualElement.SizeChanged -= OnViewSizeChanged;
            View = null!;
        }

        base.OnClosed();
    }

    /// <summary>
    /// Exposes the protected OnTagsChanged so code outside the tagger can trigger a re-layout.
    /// </summary>
    public void RaiseTagsChanged(TagsChangedEventArgs e) => OnTagsChanged(e);
}
