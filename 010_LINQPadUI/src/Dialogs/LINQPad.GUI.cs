/*
 * Provides the WPF building blocks of an options dialog. One is a themed list header whose border
 * and background follow selection, hover and focus. Another is a dock panel that pairs an edit
 * control with a "Reset" link. The remaining helpers are extension methods that store search
 * descriptions in an element's Tag. Each reset subclass gives the base class a delegate that tests
 * for the default value and one that restores it, then hooks its control's change event to
 * UpdateResetLink, so the link shows only while the value differs from its default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneniaSoftware.Windows.Controls.Editors;

namespace LINQPad.UI.Dialogs {
	internal class OptionsHeader : ListBoxItem {
		Border _border;
        /// <summary>
        /// Built once by the ControlTemplate property as a Border wrapping a ContentPresenter, then
        /// shared by every instance.
        /// </summary>
        static ControlTemplate _controlTemplate;

		static OptionsHeader() {
            // Points the default style key at ListBoxItem, so themes apply the ListBoxItem style
            // to this type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(OptionsHeader), new FrameworkPropertyMetadata(typeof(ListBoxItem)));
		}

		public OptionsHeader() {
			Template = ControlTemplate;
            FocusVisualStyle = null;
        }

		public override void OnApplyTemplate() {
			// The Border is the template's root, so it is visual child 0; until this runs _border
			// is null and OnPropertyChanged does no styling.
			_border = (Border) GetVisualChild(0);
			_border.Padding = new Thickness(8, 5, 8, 5);
			_border.BorderThickness = new Thickness(1);
			_border.CornerRadius = new CornerRadius(ThemerX.UseMacStyling ? 6 : 3);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
			// The null check skips property changes raised before the template is applied.
			if ((e.Property == IsSelectedProperty || e.Property == IsMouseOverProperty || e.Property == IsFocusedProperty) && _border != null) {
				// Selection outranks hover, so a selected item under the mouse keeps the selected
				// brush; the border below likewise prefers focus over hover.
				if (IsSelected || IsMouseOver)
					_border.BindToTheme(Border.BackgroundProperty, IsSelected ? nameof(ThemerX.ListItemBackgroundSelectedBrush) : nameof(ThemerX.ListItemBackgroundHoverBrush));
				else
					_border.Background = Brushes.Transparent;

				if (IsFocused || IsMouseOver)
					_border.BindToTheme(Border.BorderBrushProperty, IsFocused ? "SettingsListItemBorderBrush" : "ListItemBorderHoverBrush");
				else
					_border.BorderBrush = Brushes.Transparent;

				// In high contrast the text colour also flips, because a custom background alone
				// may leave the text unreadable.
				if (ThemerX.HighContrast)
					Foreground = IsSelected ? ThemerX.ListItemForegroundSelectedBrush : ThemerX.ListItemForegroundBrush;
			}

			base.OnPropertyChanged(e);
		}

		static ControlTemplate ControlTemplate => _controlTemplate ?? (_controlTemplate = new ControlTemplate(typeof(OptionsHeader)) { VisualTree = new FrameworkElementFactory(typeof(Border)).AddChild(new FrameworkElementFactory(typeof(ContentPresenter))) });
	}
}

namespace LINQPad.UI.Dialogs {
	internal abstract class ControlWithReset : DockPanel {
        public readonly Control	   EditControl;
		public readonly WpfLinkLabel ResetLink;
		/// <summary>
		/// Returns true while the control holds its default; the link is visible only when this is
		/// false and reset is allowed.
		/// </summary>
		Func<bool> _hasDefaultValue;
		bool _noAllowReset;

		/// <summary>
		/// Returns this for chaining. Nothing clears the flag, so once called the link stays
		/// hidden.
		/// </summary>
		public ControlWithReset WithNoReset() {
			_noAllowReset = true;
			UpdateResetLink();
			return this;
		}

		protected void UpdateResetLink() {
			ResetLink.SetVisible(!_noAllowReset && !_hasDefaultValue());
		}

		public ControlWithReset(Control editControl, Func<bool> hasDefaultValue, Action resetDefaultValue) {
			_hasDefaultValue = hasDefaultValue;

			LastChildFill = false;

			editControl.VerticalAlignment = VerticalAlignment.Center;
            editControl.HorizontalAlignment = HorizontalAlignment.Left;

            // The link docks right and the edit control left, with LastChildFill off. The edit
            // control stays the last child, which AddHelp relies on.
            Children.Add(ResetLink = new WpfLinkLabel { Text = "Reset", IsTabStop = false}.SetDock(Dock.Right).SetMargin(8, null, null, null));
			Children.Add(EditControl = editControl.SetDock(Dock.Left));

			ResetLink.FontWeight = FontWeights.Bold;
			ResetLink.VerticalAlignment = VerticalAlignment.Center;
            // The link does not refresh itself after a reset; the subclass's change handler must
            // do so.
            ResetLink.Click += (_, _) => resetDefaultValue();
			// Sets the initial visibility from the control's starting value, before any subclass
			// wires its events.
			UpdateResetLink();
		}
	}
}

namespace LINQPad.UI.Dialogs {
	internal class CheckBoxWithReset : ControlWithReset {
		public CheckBox CheckBox => (CheckBox) EditControl;

		public new CheckBoxWithReset WithNoReset() => (CheckBoxWithReset) base.WithNoReset();

		/// <summary>
		/// IsChecked is nullable, so an indeterminate (null) box never equals the default and shows
		/// the link.
		/// </summary>
		public CheckBoxWithReset(CheckBox checkBox, bool defaultValue) : base(checkBox, () => checkBox.IsChecked == defaultValue, () => checkBox.IsChecked = defaultValue) {
			CheckBox.Checked   += delegate { UpdateResetLink(); };
			CheckBox.Unchecked += delegate { UpdateResetLink(); };
		}
	}
}

namespace LINQPad.UI.Dialogs {
	internal class Int32EditBoxWithReset : ControlWithReset {
		public Int32EditBox EditBox => (Int32EditBox) EditControl;

        public Int32EditBoxWithReset(Int32EditBox editBox, int? defaultValue) : base(editBox, () => editBox.Value == defaultValue, () => editBox.Value = defaultValue) {
			editBox.ValueChanged += delegate { UpdateResetLink(); };
		}
	}

	internal class TextBoxWithReset : ControlWithReset {
        public TextBox EditBox => (TextBox) EditControl;

        public TextBoxWithReset(TextBox editBox, string defaultValue) : base(editBox, () => editBox.Text == defaultValue, () => editBox.Text = defaultValue) {
			editBox.TextChanged += delegate { UpdateResetLink(); };
		}
	}
}

namespace LINQPad.UI.Dialogs {
    internal record ElementDescription(
		string      Description,
		string      AdditionalSearchTag = null
	);

    internal record SettingsElementDescription(
        string      Category,
        string      Description,
        string      AdditionalSearchTag = null
    );

    internal static class OptionsExtensions {
		internal static T AddHelp<T>(this T control, Action onHelp) where T: ControlWithReset {
            // Inserting at Count - 1 places Help between Reset and the edit control. Earlier
            // right-docked children sit further right, so Help appears just left of Reset.
            control.Children.Insert(control.Children.Count - 1, new WpfLinkLabel(onHelp) { Text = "Help", VerticalAlignment = VerticalAlignment.Center }.SetDock(Dock.Right).SetMargin(8, null, null, null));
			return control;
        }

		internal static CheckBoxWithReset AutoDescription(this CheckBoxWithReset element, string additionalSearchTag = null) {
			element.CheckBox.SetDescription(ProbeContent(element.CheckBox.Content), additionalSearchTag);
			return element;
		}

		internal static Label AutoDescription(this Label element, string additionalSearchTag = null) {
            element.SetDescription(ProbeContent(element.Content), additionalSearchTag);
			return element;
		}

        internal static RadioButton AutoDescription(this RadioButton element) {
            element.SetDescription(ProbeContent(element.Content));
			return element;
		}

		/// <summary>
		/// Only string content and a TextBlock's Text are read; any other content gives a null
		/// description.
		/// </summary>
		static string ProbeContent(object x) => x switch {
            string s         => s,
            TextBlock {Text: var t} => t,
            _ => null
        };

		internal static T SetDescription<T>(this T element, string description = null, string additionalSearchTag = null) where T : FrameworkElement {
            // Replaces whatever Tag the element held before.
            element.Tag = new ElementDescription(description, additionalSearchTag);
			return element;
        }
    }
}
