using System.Windows.Forms;

namespace LINQPad.UI.ExplorerGridInternal
{
	/// <summary>
	/// A text cell of the explorer grid that edits in a MultilineEditor. In a column set to wrap, the editor is
	/// multiline and takes Shift+Enter as a new line; MaxInputLength limits the text typed.
	/// </summary>
	class MultilineCell : DataGridViewTextBoxCell
	{
		public override Type EditType => typeof (MultilineEditor);

		public override void InitializeEditingControl (int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
		{
			base.InitializeEditingControl (rowIndex, initialFormattedValue, dataGridViewCellStyle);

			if (DataGridView?.EditingControl is MultilineEditor editor)
			{
				editor.Multiline = editor.AcceptsReturn = dataGridViewCellStyle.WrapMode == DataGridViewTriState.True;
				editor.MaxLength = MaxInputLength;
				editor.Text = initialFormattedValue as string ?? "";
				editor.ClearUndo ();
			}
		}
	}
}
