using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static LINQPad.UIProgram;

namespace LINQPad.UI.AI.Assistant
{
    class CustomTextBox : TextBox
    {
        Brush _originalSelectionBrush;
        SolidColorBrush _focusedBackgroundBrush;
        SolidColorBrush _backgroundColor;

        public CustomTextBox()
        {
            _originalSelectionBrush = SelectionBrush;

            ApplyTheme();
            RunOnWpfTimer(() => Style = (Style)FindResource(typeof(TextBox)), 1);
        }

        public void ApplyTheme()
        {
            _backgroundColor = new SolidColorBrush(
                Themer.IsDark
                    ? Color.FromRgb(32, 32, 32)
                    : SystemColors.WindowColor);

            _focusedBackgroundBrush = new SolidColorBrush(
                Themer.IsDark
                    ? Color.FromRgb(32, 32, 64)
                    : Color.FromRgb(0xF1, 0xF7, 0xFF));

            Background = IsFocused ? _focusedBackgroundBrush : _backgroundColor;
            SelectionBrush = Themer.IsDark ? new SolidColorBrush(Color.FromRgb(50, 110, 160)) : _originalSelectionBrush;

            Style = (Style)FindResource(typeof(TextBox)); // Apply our custom style
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            Background = _focusedBackgroundBrush;
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            Background = _backgroundColor;
            base.OnLostFocus(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (AcceptsTab && e.Key is Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                e.Handled = true;
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            }
            else if (e.Key is Key.Tab && Keyboard.Modifiers is ModifierKeys.Control or (ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                MainForm.Instance.CycleQueries(Keyboard.Modifiers == ModifierKeys.Control);
            }

            base.OnKeyDown(e);
        }
    }
}
