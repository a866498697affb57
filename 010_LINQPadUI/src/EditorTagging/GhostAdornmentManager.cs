/*
 * Draws the ghost text of each GhostTag as an intra-line adornment on a layer ordered before the
 * caret layer. AddAdornment builds one of two visuals at the tag's start character: a lone
 * ellipsis while automatic text is still empty, or a dock panel holding the first ghost line and
 * any remaining lines. The view's text-area layout and size-change events both call
 * UpdateAdornmentBounds, which keeps each adornment at the current horizontal scroll position and
 * as wide as the viewport. OnClosed unhooks those handlers and clears the layer before the base
 * close runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Utility;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using LINQPad;

namespace LINQPad.UI.EditorTagging;

class GhostAdornmentManager : IntraLineAdornmentManagerBase<IEditorView, GhostTag>
{
    static AdornmentLayerDefinition layerDefinition = new("GhostAdornmentManager",
        new Ordering(AdornmentLayerDefinitions.Caret.Key, OrderPlacement.Before));

    public GhostAdornmentManager(IEditorView view) : base(view, layerDefinition)
    {
        // Hook the transform event for automatically updating the location for the margin
        view.TextAreaLayout += OnViewTextAreaLayout;
        view.VisualElement.SizeChanged += OnViewSizeChanged;
    }

    void OnViewSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateAdornmentBounds();

    void OnViewTextAreaLayout(object? sender, TextViewTextAreaLayoutEventArgs e) => UpdateAdornmentBounds();

    void UpdateAdornmentBounds()
    {
        // Update the bounds when the view is scrolled
        if (AdornmentLayer.Adornments.Count == 0) return;
        
        var viewportBounds = View.TransformToTextArea(View.TextAreaViewportBounds);
        foreach (var adornment in AdornmentLayer.Adornments)
        {
            if (adornment == null) continue;
            // Only X follows the horizontal scroll, so the full-width panel stays at the visible
            // left edge; Y keeps the line placement set when the adornment was added.
            adornment.Location = new(View.ScrollState.HorizontalAmount, adornment.Location.Y);
            if (adornment.VisualElement is FrameworkElement fe)
                fe.Width = viewportBounds.Width;
        }
    }

    protected override void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<GhostTag> tagRange)
    {
        var ghostText = tagRange.Tag.GhostText;

        // An empty Text shows "working..." in italics (see NewSplinter), unless it is also Auto,
        // which takes the ellipsis branch below.
        var text = ghostText.Text == "" ? "working..." : ghostText.GetFullText();
        text = ChangesPanelBase.ConvertTabsToSpace(text);

        // The text is split at the first newline only. For example, "abc  \nd\ne" gives firstLine
        // "abc" and secondLine "d\ne". TrimEnd also drops a trailing '\r'.
        var nlIndex = text.IndexOf('\n');
        var firstLine = nlIndex == -1 ? text : text[..nlIndex].TrimEnd();
        var secondLine = nlIndex == -1 ? null : text[(nlIndex + 1)..];

        // Fake offsets push the ghost text one character to the right or one line down.
        var xOffset = ghostText.IsFakeXOffset ? View.DefaultCharacterWidth : 0;
        var yOffset = ghostText.IsFakeYOffset ? View.DefaultLineHeight : 0;

        var viewportBounds = View.TransformToTextArea(View.TextAreaViewportBounds);

        // The adornment starts at the scroll offset, spans the viewport, and is as tall as the
        // tag's RequiredHeight.
        var adornment = new Rect(View.ScrollState.HorizontalAmount, 0, viewportBounds.Width,
            tagRange.Tag.RequiredHeight);

        var bounds = viewLine.GetCharacterBounds(tagRange.SnapshotRange.StartOffset);
        adornment.Y = bounds.Top + yOffset;

        // Post text that starts with a non-space character sets the ellipsis at the left of the
        // adornment. For example, a PostText of ")" gives position 0, while a null or " x"
        // PostText gives bounds.Left + 1. Only the ellipsis branch uses position.
        var isScrolled = !string.IsNullOrWhiteSpace(tagRange.Tag.GhostText.PostText) &&
                         !char.IsWhiteSpace(tagRange.Tag.GhostText.PostText![0]);

        var position = isScrolled ? 0 : bounds.Left + 1;

        // Writing...
        if (ghostText.Text == "" && ghostText.Auto)
        {
            // The adornment's X is the scroll offset, so the ellipsis reaches the caret column
            // through its left margin.
            var textBlock = new TextBlock
                {
                    Text = "…",
                    Foreground = ThemerX.GhostTextBrush
                }
                .SetMargin(left : position + xOffset, top : 1);
            
            AdornmentLayer.AddAdornment(AdornmentChangeReason.Other, textBlock, adornment.Location,
                tagRange.Tag, viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.Default, OnAdornmentRemoved);

            return;
        }


        // Post text goes on the first line only when the ghost text is a single line; otherwise it
        // follows the last line in visual2.
        var visual = NewSplinter(firstLine, secondLine == null, tagRange.Tag)
            .SetMargin(top: 1);

        var visual2 = secondLine == null ? null : NewSplinter(secondLine, true, tagRange.Tag, isRest: true);

        // Characters the user has already typed shift the first line left, so the ghost text lines
        // up over them. For example, a prefix of 3 with a character width of 8 moves it 24 pixels.
        // The border's editor-coloured background then paints over those characters.
        var completedLength = ghostText.MemberCompletion?.TypedPrefixLength ?? 0;

        var panel =
            new DockPanel
                {
                    Height = adornment.Height
                }
                .AddChildren(
                    new Border
                        {
                            Height = View.DefaultLineHeight,
                            Background = View.SyntaxEditor.Background,
                            Child = visual
                        }
                        .SetDock(Dock.Top)
                        .SetMargin(left: bounds.Left + 1 - completedLength * View.DefaultCharacterWidth + xOffset,
                            top: 0),
                    visual2);

        var al = AdornmentLayer;
        al.AddAdornment(AdornmentChangeReason.Other, panel, adornment.Location, tagRange.Tag,
            viewLine, tagRange.SnapshotRange, TextRangeTrackingModes.Default, OnAdornmentRemoved);
    }

    void OnAdornmentRemoved(IAdornment adornment)
    {
    }

    /// <summary>
    /// Builds one line of ghost text, with the tag's post text appended as a Run in the normal
    /// window text brush.
    /// </summary>
    TextBlock NewSplinter(string text, bool addPostText, GhostTag tag, bool isRest = false)
    {
        return new TextBlock
            {
                Text = text,
                Foreground = ThemerX.GhostTextBrush,
                VerticalAlignment = VerticalAlignment.Top,
                LineHeight = View.DefaultLineHeight,
                FontStyle = tag.GhostText.Text == "" ? FontStyles.Italic : FontStyles.Normal
            }.AddChildren(addPostText
                ? new Run(tag.GhostText.PostText ?? "") { Foreground = ThemerX.WindowTextBrush }
                : null);
    }

    protected override void OnClosed()
    {
        // These unsubscriptions mirror the constructor's, so the closed manager stops responding
        // to view events.
        View.TextAreaLayout -= OnViewTextAreaLayout;
        View.VisualElement.SizeChanged -= OnViewSizeChanged;

        AdornmentLayer.RemoveAllAdornments(AdornmentChangeReason.ManagerClosed);

        base.OnClosed();
    }
}
