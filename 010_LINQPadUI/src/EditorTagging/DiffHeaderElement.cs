/*
 * Builds the WPF panel that sits above one changed region in the editor, with Accept and Revert
 * buttons, a "Move next" toggle, a change-number label and previous/next navigation. The
 * constructor builds the panel from the view line and the tagged range and registers itself as the
 * tag's CurrentUI. It can also stack a markdown annotation card above the bar and a deleted-text
 * element below it. Accept and Revert look up the next tag before applying the change.
 * UpdateControlsHeight rounds the annotation's height up to a multiple of half a line, stores it
 * on the tag and raises a tags-changed event for the tag's range.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using QuaneniaSoftware.Windows.Themes;
using LINQPad;
using LINQPad.UI;
using LINQPad.UI.AI;

namespace LINQPad.UI.EditorTagging;

internal class DiffHeaderElement : StackPanel
{
    public readonly IEditorView View;
    public readonly Point Location;
    public readonly DiffHeaderTag DiffHeaderTag;
    public readonly TagSnapshotRange<DiffHeaderTag> TagRange;
    public readonly DeletedTextElement DeletedTextElement;
    ToolButton btnPrevious, btnNext;
    ToggleSwitch chkMoveNext;
    TextBlock tbAcceptShortcut, tbRevertShortcut;
    StackPanel panAnnotation;
    TextBox txtAnnotation;
    MarkdownViewer mdAnnotation;
    Border panSpacer;
    
    /// <summary>
    /// Static, so one "Move next" setting is shared by every header element; the toggle switch of
    /// each instance is bound to it.
    /// </summary>
    private static bool _autoAdvanceToText = true;
    public static event PropertyChangedEventHandler StaticPropertyChanged;
    /// <summary>
    /// WPF binds to static properties through an event named StaticPropertyChanged; a null sender
    /// and a null property name tell bindings to re-read every static property.
    /// </summary>
    static void NotifyChanged () => StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(null));
    
    public static bool AutoAdvanceToText
    {
        get => _autoAdvanceToText;
        set
        {
            // Returns early on an unchanged value, so bindings are notified only on a real change.
            if (_autoAdvanceToText == value)
                return;

            _autoAdvanceToText = value;
            NotifyChanged();
        }
    }
    
    /// <summary>
    /// Handed to AddBinding on the "Move next" toggle, so the toggle's IsChecked follows and
    /// updates the static AutoAdvanceToText.
    /// </summary>
    static PropertyInfo AutoAdvanceToTextPropInfo = typeof(DiffHeaderElement).GetProperty(nameof(AutoAdvanceToText))!;
    
    /// <summary>
    /// Half the editor's default line height, for example 10 when lines are 20 high;
    /// UpdateControlsHeight rounds to multiples of this.
    /// </summary>
    double LineHeightFactor => DiffHeaderTag.View.DefaultLineHeight / 2;

    public DiffHeaderElement (ITextViewLine viewLine, TagSnapshotRange<DiffHeaderTag> tagRange)
    {
        View = (IEditorView) viewLine.View;
        TagRange = tagRange;
        DiffHeaderTag = tagRange.Tag;
        // Gives the tag a back-reference to the element now showing it.
        DiffHeaderTag.CurrentUI = this;

        // Bounds of the character at the end of the tagged range; only its Y is used, to place the
        // element.
        var right = viewLine.GetCharacterBounds (tagRange.SnapshotRange.EndOffset);
        var tag = tagRange.Tag;

        // Without a non-blank annotation, panAnnotation and panSpacer stay null and
        // UpdateControlsHeight returns at once.
        if  (!string.IsNullOrWhiteSpace (tag.Annotation))
        {
            this.AddChildren (
                panAnnotation = new StackPanel {
                    Children = {
                        new Border {
                            Margin = new Thickness (10, 0, 10, 0),
                            Padding = new Thickness (6, 4, 6, 6),
                            MaxWidth = 800,
                            CornerRadius = new CornerRadius (6)
                        }
                        .BindToTheme (BackgroundProperty, "ChangesAnnotationBrush")
                        .AddChildren (
                            new Grid {
                                Children = {
                                    (mdAnnotation = new MarkdownViewer { 
                                        PagePadding = new Thickness (0, 0, 0, 13),
                                        BorderThickness = new Thickness (0, 1, 0, 0),
                                        Markdown = tag.Annotation,
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                                    }.BindToTheme (BackgroundProperty, "ChangesAnnotationBrush")),

                                    new WpfLinkLabel (ContinueDiscussion) {
                                        Text = "Continue discussion...",
                                        VerticalAlignment = VerticalAlignment.Bottom,
                                        FontSize = ThemerX.DefaultFontSize
                                    }.RightAligned ().SetMargin (bottom: -3, right: 7)
                                }
                            }
                        )
                    }
                },
                panSpacer = new Border ()
            );

            // The rounded height must be recomputed whenever the annotation's markdown changes
            // size, for example after the width changes.
            panAnnotation.SizeChanged += (sender, args) => UpdateControlsHeight ();
        }

        if  (txtAnnotation != null)
            txtAnnotation.SetValue (ThemeProperties.CornerRadiusProperty, new CornerRadius (6));

        // X is 0 and Y is the line's character top raised by the tag's TopOffset.
        Location = new (0, right.Y - tag.TopOffset);

        // Header bar with rounded top corners and no bottom border, so it joins the content below
        // it.
        this.AddChildren (
            new Border {
                BorderThickness = new Thickness (1, 1, 1, 0),
                CornerRadius = new CornerRadius (ThemerX.UseMacStyling ? 4 : 3, ThemerX.UseMacStyling ? 4 : 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            }
            .BindToTheme (Border.BorderBrushProperty, "ChangesSummaryBorderBrush")
            .BindToTheme (BackgroundProperty, "ChangesSummaryBrush")
            .AddChildren (
                new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = {
                        chr ("Accept", WpfImages.Tick,
                             tbAcceptShortcut = WpfExtensions.ToTextBlock ("(" + DiffHeaderTag.AcceptGesture.GetDisplayString () + ")", true)
                                                .BindToTheme (TextBlock.ForegroundProperty, "BlueGrayTextBrush"))
                        .AddClickHandler (a => Accept (tag, null)),
                        chr ("Revert", WpfImages.Cancel,
                             tbRevertShortcut = WpfExtensions.ToTextBlock ("(" + DiffHeaderTag.RevertGesture.GetDisplayString () + ")", true)
                                                .BindToTheme (TextBlock.ForegroundProperty, "BlueGrayTextBrush"))
                        .SetMargin (left: 5).AddClickHandler (a => Revert (tag, null)),
                        (chkMoveNext = new ToggleSwitch {
                            Cursor = Cursors.Hand,
                            ToolTip = DiffHeaderTag.AutoMoveNextGesture.GetDisplayString () + " to toggle",
                            Content = TextBlockExtensions.UnderlineAccelerator (new TextBlock { Text = "_Move next", FontFamily = ThemerX.DefaultFontFamily, FontSize = ThemerX.DefaultFontSize })
                                .BindToTheme (TextBlock.ForegroundProperty, "ControlTextBrush")
                                .AdjustPadding ()
                                .SetMargin (left: 8)
                        }
                        .AddBinding (ToggleSwitch.IsCheckedProperty, AutoAdvanceToTextPropInfo)),
                        new TextBlock {
                            FontFamily = ThemerX.DefaultFontFamily,
                            FontSize = ThemerX.DefaultFontSize,
                            Padding = new Thickness (0, .5, 0, .5),
                        }
                        .AdjustPadding ()
                        .WithControlForeground ()
                        .VerticallyCentered ()
                        .SetMargin (left: 18, top: -1, right: 5)
                        .AddBinding (TextBlock.TextProperty, DiffHeaderTag.ChangeNumberProperty.Name, tag),
                        

                        (btnPrevious = new ToolButton (WpfImages.LeftChevron.ToImage (10), false, 2) {
                            Cursor = Cursors.Hand,
                            ToolTip = "Go to previous change (" + ChangesPanelBase.PreviousChangeGesture.GetDisplayString () + ")"
                        }
                        .AddClickHandler (a => {
                            // A null result means this is the first change; the click then does
                            // nothing.
                            var t = tag.GetPreviousTag();

                            if  (t == null)
                                return;

                            // Scrolling runs as a task, and ReportErrors surfaces any failure
                            // instead of losing it.
                            t.ScrollIntoViewBSync ().ReportErrors ();
                        })),

                        (btnNext = new ToolButton (WpfImages.RightChevron.ToImage (10), false, 2) {
                            Cursor = Cursors.Hand,
                            ToolTip = "Go to next change (" + ChangesPanelBase.NextChangeGesture.GetDisplayString () + ")"
                        }
                        .AddClickHandler (a => {
                            // A null result means this is the last change; the click then does
                            // nothing.
                            var t = tag.GetNextTag();

                            if  (t == null)
                                return;

                            t.ScrollIntoViewBSync ().ReportErrors ();
                        }))
                    }
                }
            )
        );

        // DeletedTextElement stays null when nothing was deleted, which is why UpdateTextMargin
        // calls it with ?.
        if (tag.HasDeletion)
            this.AddChildren (DeletedTextElement = new DeletedTextElement (viewLine, DiffHeaderTag));

        // Reads TagRange.Tag when the link is clicked and does nothing if no chat action is set.
        void ContinueDiscussion () => TagRange.Tag.PromptToChatAction?.Invoke();

        // Navigation and the auto-advance toggle collapse when the panel has only one change.
        foreach (var ctrl in new FrameworkElement[] { btnPrevious, btnNext, chkMoveNext })
            ctrl.AddBinding (VisibilityProperty, ChangesPanelBase.HasMultipleChangesProperty.Name, tag.ChangesPanel, by => by.WithConverter<bool> (a => a.VisibleOrCollapsed ()));

        // Sets the initial opacity, visibility and enablement before any mouse or focus event
        // arrives.
        UpdateProps ();
        // Fires both when focus enters this element and when it leaves.
        IsKeyboardFocusWithinChanged += (s, e) => tag.OnFocus();
    }

    protected override void OnPropertyChanged (DependencyPropertyChangedEventArgs e)
    {
        // Hovering changes whether the "Move next" toggle is shown and enabled, so the state is
        // refreshed on each IsMouseOver change.
        if  (e.Property == IsMouseOverProperty)
            UpdateProps();

        base.OnPropertyChanged (e);
    }

    public void UpdateTextMargin()
    {
        DeletedTextElement?.UpdateTextMargin();
    }

    public void UpdateProps ()
    {
        // Shortcut hints are fully opaque only on the current change, because the gestures act on
        // it; elsewhere they are dimmed to 0.3.
        tbAcceptShortcut.Opacity = tbRevertShortcut.Opacity = DiffHeaderTag.IsCurrent ? 1 : .3;
        // Uses Hidden rather than Collapsed, so the bar keeps its width as the toggle appears and
        // disappears.
        chkMoveNext.Visibility = ((DiffHeaderTag.IsCurrent || IsMouseOver) && DiffHeaderTag.ChangesPanel.HasMultipleChanges).VisibleOrHidden ();
        chkMoveNext.IsEnabled = DiffHeaderTag.IsCurrent || IsMouseOver;
    }

    public void Accept (DiffHeaderTag tag, BatchKey batchKey = null)
    {
        // Focus returns to the editor first, so keyboard shortcuts keep working after a button
        // click.
        View.SyntaxEditor.FocusX();

        // The next tag is fetched before Accept runs, relative to the tag as it is before the
        // change is applied; with auto-advance off, nothing scrolls.
        var nextTag = AutoAdvanceToText ? tag.GetNextTag() : null;

        tag.Accept(batchKey);

        if  (nextTag == null)
            return;

        nextTag.ScrollIntoViewBSync().ReportErrors();
    }

    public void Revert (DiffHeaderTag tag, BatchKey batchKey = null)
    {
        // Same order as Accept: focus the editor, capture the next tag, revert, then scroll to the
        // captured tag.
        View.SyntaxEditor.FocusX();

        var nextTag = AutoAdvanceToText ? tag.GetNextTag() : null;

        tag.Revert(batchKey);

        if  (nextTag == null)
            return;

        nextTag.ScrollIntoViewBSync().ReportErrors();
    }


    public void UpdateControlsHeight ()
    {
        // An ActualHeight of 0 means the annotation has not been laid out yet, so its DesiredSize
        // is not usable.
        if (panAnnotation == null || panAnnotation.ActualHeight == 0)
            return;

        // Example: line height 20 (factor 10) and annotation 37 give minHeight 57, roundedUp 60
        // and a spacer of 3.
        var minHeight = View.DefaultLineHeight + panAnnotation.DesiredSize.Height;
        var roundedUp = Math.Ceiling (minHeight / LineHeightFactor) * LineHeightFactor;

        panSpacer.Height = roundedUp - minHeight;

        // The 0.1 tolerance stops the tag height being reset, and a tags-changed event being
        // raised again, when layout only jitters.
        if (Math.Abs (DiffHeaderTag.ControlsHeight - roundedUp) < .1)
            return;

        DiffHeaderTag.ControlsHeight = roundedUp;

        // The stored range is translated to the current snapshot so the tags-changed event names
        // the text's present position after any edits.
        DiffHeaderTag.ChangesPanel.RaiseTagsChanged (new (TagRange.SnapshotRange.TranslateTo (View.CurrentSnapshot, TextRangeTrackingModes.Default)));
    }


    /// <summary>
    /// Builds a hand-cursor tool button from a 14-pixel glyph, a label and an optional shortcut
    /// text block, using the default font.
    /// </summary>
    internal static ToolButton chr (string content, ImageSource glyph, TextBlock shortcut = null)
        => new ToolButton (new StackPanel {
            Orientation = Orientation.Horizontal,
        }.AddChildren (
            WpfImages.ToImage (glyph, 14),
            new TextBlock {
                Text = content,
            }
            .WithControlForeground ()
            .SetPadding (3, .5, 0, 1).AdjustPadding ().SetMargin (top: -1, bottom: -1),
            shortcut?
            .SetPadding (.5, 0, 1, null).AdjustPadding ().SetMargin (left: 3, top: -1, bottom: -1)
        ), true, 0) { FontFamily = ThemerX.DefaultFontFamily, FontSize = ThemerX.DefaultFontSize, Cursor = Cursors.Hand }.SetPadding (3, 0, 3, 0);
}
