/*
 * Prepares the TextBox that edits a text grid cell. It binds the box to the column's value path
 * through an editing converter, applies theme colours, and flags interactive edits on the row's
 * data source. It also intercepts keys so that navigation keys at the edge of the text commit the
 * edit and pass the key on to the grid.
 */
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;

namespace LINQPad.UI.RemoteGrid;

static class TextBoxCellEditor
{
	public static void Configure(TextBox txt, TextColumnEx column, DataGridCell cell, VirtualRowBase row)
	{
		var bindingTemplate = (Binding)column.Binding;

		// The binding reuses the column's path but uses an editing converter. It shows null as the
		// text "null" instead of the column's NullValueText.
		txt.SetBinding(TextBox.TextProperty,
			new Binding(bindingTemplate.Path.Path)
			{
				Converter = new GridValueConverter(column.GridClient, isEditing: true),
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
				TargetNullValue = "null"
			});

		txt.BindToTheme(Control.BackgroundProperty, "WindowBrush");
		txt.BindToTheme(Control.ForegroundProperty, "WindowTextBrush");

		txt.AcceptsReturn = true;
		txt.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

		// ControlEditedInteractively is true while the user types and is cleared when the box
		// loses focus.
		TextBoxInteractiveChangeListener.Attach(txt, () => row.SourceUntyped.ControlEditedInteractively = true);
		txt.LostFocus += (sender, args) => row.SourceUntyped.ControlEditedInteractively = false;

		txt.PreviewKeyDown += (sender, args) =>
		{
			var key = LINQPad.KeyboardManager.Modifiers;
			var noMods = key == ModifierKeys.None;
			var shift = key == ModifierKeys.Shift;
			var whole = txt.SelectionLength == txt.Text.Length;

			var lf = txt.Text.IndexOf('\n');

			// In multi-line text with no selection, Up on the first line moves the caret to the
			// start instead of leaving. Down on the last line moves it to the end.
			if (lf > 0 && txt.SelectionLength == 0 && noMods)
			{
				if (args.Key == Key.Up && txt.SelectionStart > 0 && txt.SelectionStart < lf)
				{
					args.Handled = true;
					txt.SelectionStart = 0;
					return;
				}
				else if (args.Key == Key.Down && txt.SelectionStart < txt.Text.Length && txt.SelectionStart > txt.Text.LastIndexOf('\n'))
				{
					args.Handled = true;
					txt.SelectionStart = txt.Text.Length;
					return;
				}
			}

			// Return leaves the editor only for single-line text or when text is selected.
			// Otherwise AcceptsReturn inserts a newline.
			var forwardNewline = noMods && args.Key == Key.Return && txt.AcceptsReturn && (lf < 0 || txt.SelectionLength > 0);

			var moveHome = noMods && args.Key is Key.Prior or Key.Home or Key.Left or Key.Up
				|| KeyboardExtensions.Matches(EditorCommands.MoveToDocumentStart.InputGestures, args);

			var moveEnd = noMods && args.Key is Key.Next or Key.End or Key.Right or Key.Down
				|| KeyboardExtensions.Matches(EditorCommands.MoveToDocumentEnd.InputGestures, args);

			var leaveEditor = forwardNewline
				|| whole && noMods && args.Key is Key.Prior or Key.Next or Key.Up or Key.Down
				|| whole && shift && args.Key is Key.Up or Key.Down;

			// Keys pointing out of the text (at the start, at the end, or with all text selected)
			// commit the edit before the grid receives the key. If the commit fails, the key stays
			// in the box.
			if (leaveEditor ||
					moveHome && txt.SelectionStart == 0 && txt.SelectionLength == 0 ||
					moveEnd && txt.SelectionStart == txt.Text.Length && txt.SelectionLength == 0)
			{
				// Key leads out of the editor - transfer to grid
				if (column.GridClient.Grid.CommitEdit())
					column.GridClient.Grid.ForwardKeyDown(args);
			}
			else if (args.Key == Key.F2 && noMods && whole)
			{
				// F2 with all text selected collapses the selection, leaving the caret at
				// SelectionStart.
				args.Handled = true;
				txt.SelectionLength = 0;
			}
		};
	}
}
