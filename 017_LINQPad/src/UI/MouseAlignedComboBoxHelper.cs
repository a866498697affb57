/*
 * Keeps one State record per ComboBox in a weak table, holding the wired delegates, the located
 * popup and the popup's original placement. Attaching subscribes to the combo's mouse, key and
 * dropdown events: a mouse press marks the next opening as mouse-driven, while F4 or Alt+Down
 * marks it as keyboard-driven. When the popup opens after a mouse press, alignment waits until any
 * held button is released. The popup then switches to mouse-point placement, with offsets that put
 * the selected item under the cursor. Closing the dropdown or removing the helper restores the
 * placement and stops waiting for input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LINQPad.UI;

/// <summary>
/// Same purpose as StickyComboBoxHelper, but this only uses the mouse position rather than the saved
/// selected mouse position. If your ComboBox is wide enough relative to the popup, mouse alignment can
/// look nicer.
/// </summary>
static class MouseAlignedComboBoxHelper
{
    /// <summary>
    /// Weak keys let a ComboBox be collected even if Remove is never called; each combo has exactly
    /// one State.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ComboBox, State> _states = new();

    sealed class State
    {
        public Popup? Popup;
        public bool OpenedByMouse;
        public bool WaitingForMouseUp;

        /// <summary>
        /// The delegates are kept so the same instances can be unsubscribed later.
        /// </summary>
        public EventHandler?                PopupOpenedHandler;
        public ProcessInputEventHandler?    PostProcessInputHandler;
        public MouseButtonEventHandler?     PreviewMouseDownHandler;
        public KeyEventHandler?             KeyDownHandler;
        public EventHandler?                DropDownOpenedHandler;
        public EventHandler?                DropDownClosedHandler;
        public RoutedEventHandler?          UnloadedHandler;

        /// <summary>
        /// Saved before the first override; PlacementOverridden tells whether they hold anything to
        /// restore.
        /// </summary>
        public PlacementMode?              OriginalPlacement;
        public UIElement?           OriginalPlacementTarget;
        public double               OriginalHorizontalOffset;
        public double               OriginalVerticalOffset;
        public bool                 PlacementOverridden;
    }

    /// <summary>
    /// Makes a WPF ComboBox position its dropdown list per <see cref="ComboBox.SelectedItem"/> vertically while
    /// keeping the currently selected item at the current mouse position horizontally (like the Windows 11 Start search box).
    /// Refactored to use ConditionalWeakTable for state and ProcessInput to wait for mouse release.
    /// </summary>
    public static ComboBox AlignPopupWithCursor (this ComboBox combo)
    {
        if (combo is null) return null;

        // Attaching twice is a no-op, so handlers are never added twice.
        if (_states.TryGetValue (combo, out var existing))
            return combo;

        var state = new State();
        _states.Add (combo, state);

        // 1) Track whether opened by mouse or keyboard
        state.PreviewMouseDownHandler = (s, e) => state.OpenedByMouse = true;
        
        // Only F4 and Alt+Down count as a keyboard opening; other keys leave the flag as the last
        // mouse press set it.
        state.KeyDownHandler = (s, e) =>
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F4 || (key == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt))
                state.OpenedByMouse = false;
        };

        // 2) When the dropdown opens, reset popup offsets
        state.DropDownOpenedHandler = (s, e) =>
        {
            // Looked up again here because the template may not have been applied when the helper
            // was attached.
            EnsurePopup (combo, state);

            if (state.Popup is null) return;

            state.Popup.HorizontalOffset = 0;
            state.Popup.VerticalOffset = 0;
        };

        // Resets the flag so the next opening needs a fresh mouse press, drops any pending wait
        // for a release, then restores the placement.
        state.DropDownClosedHandler = (s, e) =>
        {
            state.OpenedByMouse = false;

            if (state.WaitingForMouseUp)
            {
                InputManager.Current.PostProcessInput -= state.PostProcessInputHandler;
                state.WaitingForMouseUp = false;
            }

            // Restore popup placement settings so the ComboBox is left in its original state.
            RestorePopupPlacement (state);
        };

        // 4) Cleanup on unloaded
        state.UnloadedHandler = (s, e) => Remove (combo);

        combo.PreviewMouseDown += state.PreviewMouseDownHandler;
        combo.PreviewKeyDown   += state.KeyDownHandler;
        combo.DropDownOpened   += state.DropDownOpenedHandler;
        combo.DropDownClosed   += state.DropDownClosedHandler;
        // Because Unloaded calls Remove, a combo that is unloaded and loaded again must be
        // attached again.
        combo.Unloaded         += state.UnloadedHandler;

        EnsurePopup (combo, state);
        return combo;
    }

    /// <summary>Removes the helper and detaches event handlers.</summary>
    public static void Remove (ComboBox combo)
    {
        if (combo is null) return;
        if (!_states.TryGetValue (combo, out var state)) return;

        combo.PreviewMouseDown -= state.PreviewMouseDownHandler;
        combo.PreviewKeyDown -=  state.KeyDownHandler;
        combo.DropDownOpened -=  state.DropDownOpenedHandler;
        combo.DropDownClosed -=  state.DropDownClosedHandler;
        combo.Unloaded -=        state.UnloadedHandler;

        if (state.Popup is not null && state.PopupOpenedHandler is not null)
            state.Popup.Opened -= state.PopupOpenedHandler;

        // Unsubscribed only while a wait is pending, since that is the only time the handler is
        // attached.
        if (state.WaitingForMouseUp && state.PostProcessInputHandler is not null)
            InputManager.Current.PostProcessInput -= state.PostProcessInputHandler;

        // Restore popup placement settings if we overrode them.
        RestorePopupPlacement (state);

        // With the entry gone, a later AlignPopupWithCursor call builds a fresh State.
        _states.Remove (combo);
    }

    /// <summary>
    /// Does nothing unless AlignPopupToMouse changed the placement. Any exception from setting
    /// popup properties is swallowed. The finally block always clears the saved values and the
    /// flag, so the next alignment captures the placement current at that time.
    /// </summary>
    static void RestorePopupPlacement (State state)
    {
        if (state?.Popup is null || !state.PlacementOverridden)
            return;

        try
        {
            state.Popup.Placement = state.OriginalPlacement ?? PlacementMode.Bottom;
            state.Popup.PlacementTarget = state.OriginalPlacementTarget;
            state.Popup.HorizontalOffset = state.OriginalHorizontalOffset;
            state.Popup.VerticalOffset = state.OriginalVerticalOffset;
        }
        catch
        {
        }
        finally
        {
            state.PlacementOverridden = false;
            state.OriginalPlacement = null;
            state.OriginalPlacementTarget = null;
            state.OriginalHorizontalOffset = 0;
            state.OriginalVerticalOffset = 0;
        }
    }

    /// <summary>
    /// Prefers the template's PART_Popup and falls back to the first Popup in a depth-first visual
    /// search; it may find none before the template is applied. When the popup changes, the Opened
    /// handler moves from the old popup to the new one. That handler is created once and reused, so
    /// it stays detachable.
    /// </summary>
    static void EnsurePopup (ComboBox combo, State state)
    {
        // Try to locate PART_Popup from the template first ...
        var popup = combo.Template?.FindName ("PART_Popup", combo) as Popup;
        // ... then fallback to searching the visual tree
        popup ??= FindVisualChild<Popup> (combo);

        if (state.Popup == popup) return;

        if (state.Popup is not null && state.PopupOpenedHandler is not null)
            state.Popup.Opened -= state.PopupOpenedHandler;

        state.Popup = popup;

        if (state.Popup is not null)
        {
            state.PopupOpenedHandler ??= (sender, e) => Popup_Opened (combo, state);
            state.Popup.Opened += state.PopupOpenedHandler;
        }
    }

    static void Popup_Opened (ComboBox combo, State state)
    {
        // Keyboard openings keep the normal placement.
        if (state.Popup?.Child is not FrameworkElement) return;
        if (!state.OpenedByMouse) return;

        var container = combo.ItemContainerGenerator.ContainerFromItem (combo.SelectedItem) as ComboBoxItem;
        // There is no container when nothing is selected or its container has not been generated,
        // and then nothing is aligned.
        if (container is null)
            return;

        // Scrolls the selected item into view first, so its position inside the popup is
        // meaningful for alignment.
        container.BringIntoView();

        // A button still held from the opening click defers alignment until it is released,
        // watched through the application-wide input stream. Otherwise alignment is queued at
        // Loaded priority, behind pending layout work.
        if (Mouse.LeftButton is MouseButtonState.Pressed || Mouse.RightButton is MouseButtonState.Pressed || Mouse.MiddleButton is MouseButtonState.Pressed)
        {
            state.WaitingForMouseUp = true;

            // Created once per State so the same instance can be removed.
            state.PostProcessInputHandler ??= (s, e) => WaitForMouseUpThenAlign (combo, state, e);
            InputManager.Current.PostProcessInput += state.PostProcessInputHandler;
        }
        else
        {
            // No mouse button pressed — schedule alignment.
            combo.Dispatcher.BeginInvoke (DispatcherPriority.Loaded, new Action (() =>
            {
                AlignPopupToMouse (combo, state);
            }));
        }
    }

    /// <summary>
    /// While subscribed, this runs for every input event in the application, so it unsubscribes as
    /// soon as it is stale.
    /// </summary>
    static void WaitForMouseUpThenAlign (ComboBox combo, State state, ProcessInputEventArgs e)
    {
        // if the popup is no longer open or we're no longer waiting, unsubscribe
        if (!state.WaitingForMouseUp || !combo.IsDropDownOpen)
        {
            InputManager.Current.PostProcessInput -= state.PostProcessInputHandler;
            state.WaitingForMouseUp = false;
            return;
        }

        // A release of any mouse button ends the wait, not only the button that was held.
        if (e.StagingItem.Input is MouseButtonEventArgs { ButtonState: MouseButtonState.Released })
        {
            InputManager.Current.PostProcessInput -= state.PostProcessInputHandler;
            state.WaitingForMouseUp = false;

            combo.Dispatcher.BeginInvoke (DispatcherPriority.Loaded, new Action (() =>
            {
                // The list may have closed between the release and this callback.
                if (!combo.IsDropDownOpen)
                    return;

                AlignPopupToMouse (combo, state);
            }));
        }
    }

    static void AlignPopupToMouse (ComboBox combo, State state)
    {
        try
        {
            if (state.Popup?.Child is not FrameworkElement popupChild)
                return;

            var container = combo.ItemContainerGenerator.ContainerFromItem (combo.SelectedItem) as ComboBoxItem;
            // A zero height means the item has not been laid out, so its centre cannot be
            // measured.
            if (container is null || container.ActualHeight <= 0)
                return;

            popupChild.UpdateLayout();

            // Save original popup placement so we can restore it later.
            if (!state.PlacementOverridden)
            {
                // Saved only on the first override, so later alignments do not record
                // already-aligned values as the originals.
                state.OriginalPlacement = state.Popup.Placement;
                state.OriginalPlacementTarget = state.Popup.PlacementTarget;
                state.OriginalHorizontalOffset = state.Popup.HorizontalOffset;
                state.OriginalVerticalOffset = state.Popup.VerticalOffset;
                state.PlacementOverridden = true;
            }

            // Mouse position relative to popup child element
            var mouse = Mouse.GetPosition (popupChild);

            // Selected container position relative to popup child element
            var containerPos = container.TranslatePoint (new Point (0, container.ActualHeight / 2), popupChild);

            // Set popup placement to the floating cursor and apply offsets so the selected item aligns with cursor
            state.Popup.PlacementTarget = null;
            // Mouse-point placement puts the popup's origin at the cursor. Subtracting the
            // cursor's X within the content and the selected item's centre Y shifts the content so
            // that point lands under the cursor. For example, a cursor at x=40 and an item centre
            // at y=60 give offsets of -40 and -60.
            state.Popup.Placement = PlacementMode.MousePoint;
            state.Popup.HorizontalOffset = -mouse.X;
            state.Popup.VerticalOffset  = -containerPos.Y;
        }
        catch
        {
            // ignore positioning errors
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first descendant of type T, or null; a null
    /// parent yields null.
    /// </summary>
    static T? FindVisualChild<T> (DependencyObject parent) where T : DependencyObject
    {
        if (parent is null) return null;
        int count = VisualTreeHelper.GetChildrenCount (parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild (parent, i);
            if (child is T t) return t;
            var result = FindVisualChild<T> (child);
            if (result is not null) return result;
        }
        return null;
    }
}
