/*
 * Supplies a DataGridView column whose cells are edited in a multiline text box. MultilineColumn
 * uses a MultilineCell template, copies MaxInputLength to the template and to existing cells, and
 * sizes itself through ExplorerGrid when auto-sizing to displayed cells. MultilineEditor wraps an
 * inner TextBox, reports each text change to the grid as a dirty cell, and decides which
 * navigation keys stay in the text. For binary columns the inner box accepts only hex digits, '-'
 * and whitespace, whether typed or pasted. The grid must be assigned through
 * EditingControlDataGridView before text changes or keys arrive.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LINQPad.UI.ExplorerGridInternal
{
	class MultilineColumn : DataGridViewColumn
	{
		public MultilineColumn()
		{
			CellTemplate = new MultilineCell();
		}

		/// <summary>
		/// Typed view of the base template. The getter casts, so a non-MultilineCell template set
		/// through the base class would make it throw InvalidCastException.
		/// </summary>
		public new MultilineCell CellTemplate
		{
			get { return (MultilineCell) base.CellTemplate; }
			set { base.CellTemplate = value; }
		}
		
		public int MaxInputLength
		{
			get { return CellTemplate.MaxInputLength; }
			set
			{
				if (MaxInputLength == value) return;
				CellTemplate.MaxInputLength = value;

				if (DataGridView != null)
				{
					var rows = DataGridView.Rows;
					int nRows = rows.Count;

					for (int i = 0; i < nRows; i++)
					{
						// SharedRow reads cells without unsharing rows. Cells of other types in
						// this column are skipped by the pattern test.
						if (rows.SharedRow(i).Cells[Index] is MultilineCell c)
							c.MaxInputLength = value;
					}				
				}
			}
		}
		
		public override int GetPreferredWidth(DataGridViewAutoSizeColumnMode autoSizeColumnMode, bool fixedHeight)
		{
			// For displayed-cell sizing, the header and data widths are measured separately and
			// then combined with the input limit and value type. Other modes use the base width
			// unchanged.
			if (autoSizeColumnMode == DataGridViewAutoSizeColumnMode.DisplayedCells)
			{
				var headerWidth = base.GetPreferredWidth (DataGridViewAutoSizeColumnMode.ColumnHeader, fixedHeight);
				var dataWidth = base.GetPreferredWidth (DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader, fixedHeight);
				
				return ExplorerGrid.AdjustPreferredColumnWidth (headerWidth, dataWidth, MaxInputLength, ValueType);
			}
			else
				return base.GetPreferredWidth (autoSizeColumnMode, fixedHeight);
		}
	}
	
	class MultilineEditor : Control, IDataGridViewEditingControl	  
	{
		Color _normalForeColor = SystemColors.WindowText;
		MultilineTextBox _txt = new MultilineTextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, WordWrap = true, TabStop = false };
		ExplorerGrid _dataGridView;
		int rowIndex;
		/// <summary>
		/// Set on each text change. The grid reads it through EditingControlValueChanged, and
		/// PageUp/PageDown stay in the editor once it is set.
		/// </summary>
		bool _valueChanged;
		
		public MultilineEditor()
		{
			// _dataGridView is still null here; the real grid reaches the text box later through
			// EditingControlDataGridView.
			_txt.Grid = _dataGridView;
			
			// Every change, including setting Text, calls NotifyDataGridViewOfValueChange, which
			// dereferences the grid, so the grid must be assigned first.
			_txt.TextChanged += (a, b) => NotifyDataGridViewOfValueChange();

			Controls.Add(_txt);
		}
		
		public override string Text
		{
			get { return _txt.Text; }
			set
			{
				// Over-long values are cut to MaxEditableLength characters plus "..." and locked
				// read-only in gray. With a limit of 10, a 15-character value shows 13 characters.
				if (value.Length > ExplorerGrid.MaxEditableLength)
				{
					_txt.Text = value.Substring (0, ExplorerGrid.MaxEditableLength) + "...";
					_txt.ReadOnly = true;
					UpdateForeColor();
				}
				else
				{
					_txt.Text = value;
					_txt.ReadOnly = false;
				}
			}
		}
		
		void UpdateForeColor()
		{
			_txt.ForeColor = _txt.ReadOnly ? SystemColors.GrayText : _normalForeColor;
		}

		public ScrollBars ScrollBars
		{
			get { return _txt.ScrollBars; }
			set { _txt.ScrollBars = value; }
		}

		public bool Multiline
		{
			get { return _txt.Multiline; }
			set { _txt.Multiline = value; }
		}

		public bool AcceptsReturn
		{
			get { return _txt.AcceptsReturn; }
			set { _txt.AcceptsReturn = value; }
		}

		public int MaxLength
		{
			get { return _txt.MaxLength; }
			set { _txt.MaxLength = value; }
		}

		#region IDataGridViewEditingControl Members

		public DataGridView EditingControlDataGridView
		{
			get { return _dataGridView; }
			// The cast means only an ExplorerGrid can host this editor. The same grid is given to
			// the inner box for its key and paste checks.
			set { _dataGridView = _txt.Grid = (ExplorerGrid) value; }
		}

		public virtual object EditingControlFormattedValue
		{
			get { return GetEditingControlFormattedValue(DataGridViewDataErrorContexts.Formatting); }
			set { _txt.Text = (string)value; }
		}

		public virtual int EditingControlRowIndex
		{
			get { return rowIndex; }
			set { rowIndex = value; }
		}

		public virtual bool EditingControlValueChanged
		{
			get { return _valueChanged; }
			set { _valueChanged = value; }
		}

		public virtual Cursor EditingPanelCursor
		{
			get { return Cursors.Default; }
		}

		public virtual bool RepositionEditingControlOnValueChange
		{
			get { return false; }
		}

		public override Size GetPreferredSize(Size proposedSize)
		{
			return _txt.GetPreferredSize (proposedSize);
		}
		#endregion

		public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
		{
			_txt.Font = dataGridViewCellStyle.Font;
			_txt.BackColor = dataGridViewCellStyle.BackColor;
			_normalForeColor = dataGridViewCellStyle.ForeColor;
			UpdateForeColor();
		}

		public virtual object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
		{
			return _txt.Text;
		}
		
		void NotifyDataGridViewOfValueChange()
		{
			_valueChanged = true;
			_dataGridView.NotifyCurrentCellDirty(true);

			if (_txt.Multiline)
				_dataGridView.AutoAdjustRowHeight();
		}

		public virtual void PrepareEditingControlForEdit(bool selectAll)
		{
			if (selectAll)
				_txt.SelectAll();
			else
				_txt.SelectionStart = _txt.Text.Length;

			ClearUndo();
		}

		internal void ClearUndo()
		{
			_txt.ClearUndo();
		}

		/// <summary>
		/// True keeps the key in the text box. Cases that break fall back to taking only the keys
		/// the grid does not want.
		/// </summary>
		public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
		{
			switch (keyData & Keys.KeyCode)
			{
			case Keys.PageUp:
			case Keys.PageDown:
				if (_valueChanged)
					return true;
				break;
				
			case Keys.End:
			case Keys.Home:
				if (_txt.SelectionLength != _txt.Text.Length)
					return true;
				break;
				
			case Keys.Left:
				// Left leaves the editor only when nothing is selected and the caret is at the
				// leading edge: the start for left-to-right text, the end for right-to-left. For
				// example, "abc" with the caret at 0 falls through.
				if ((_txt.RightToLeft == RightToLeft.No && (_txt.SelectionLength != 0 || _txt.SelectionStart != 0)
					|| (_txt.RightToLeft == RightToLeft.Yes && (_txt.SelectionLength != 0 || _txt.SelectionStart != _txt.Text.Length)))
				)
					return true;
				break;

			case Keys.Up:
				// With all text selected, Up goes to the grid. It also falls through when the
				// selection ends before the first CRLF. For "ab\r\ncd" with the caret at 4, the
				// CRLF is at 2, so the editor keeps Up.
				if (_txt.SelectionLength == Text.Length)
					return false;

				if (_txt.Text.IndexOfOrdinal ("\r\n") < 0 || _txt.SelectionStart + _txt.SelectionLength < _txt.Text.IndexOfOrdinal ("\r\n"))
					break;

				return true;

			case Keys.Right:
				if ((_txt.RightToLeft == RightToLeft.No && (_txt.SelectionLength != 0 || _txt.SelectionStart != _txt.Text.Length)
					|| (_txt.RightToLeft == RightToLeft.Yes && (_txt.SelectionLength != 0 || _txt.SelectionStart != 0)))
				)
					return true;
				break;

			case Keys.Down:
				// Down stays in the editor while a CRLF is still found from iStart onward.
				int iStart = _txt.SelectionStart + _txt.SelectionLength;
				if (_txt.Text.IndexOfOrdinal ("\r\n", false, iStart) == -1)
					break;

				return true;

			case Keys.Delete:
				if (_txt.SelectionLength > 0 || _txt.SelectionStart < _txt.Text.Length)
					return true;
				break;
				
			case Keys.Enter: // *** See MultilineTextBox.ProcessKeyEventArgs also ***
				if ((keyData & Keys.Modifiers) == Keys.Shift && _txt.Multiline && _txt.AcceptsReturn)
					return true;
				break;

			default:
				break;
			}
			
			return !dataGridViewWantsInputKey;
		}

		protected override void OnGotFocus (EventArgs e)
		{
			_txt.Focus();
			base.OnGotFocus (e);
		}

		/// <summary>
		/// Inserts CRLF only if there is no limit or the result stays below MaxLength. With
		/// MaxLength 10 and no selection, length 7 becomes 9, but length 8 is refused.
		/// </summary>
		internal void InsertNewLine()
		{
			if (_txt.MaxLength <= 0 || _txt.TextLength + 2 - _txt.SelectionLength < MaxLength)
				_txt.SelectedText = "\r\n";
		}
		
		class MultilineTextBox : TextBox
		{
			/// <summary>
			/// Must be set before typing or pasting, since OnKeyPress, ProcessCmdKey and WndProc
			/// read the current cell or row through it.
			/// </summary>
			public ExplorerGrid Grid;

			protected override bool ProcessKeyEventArgs(ref Message m)
			{
				var keyData = ((Keys) m.WParam);

				if (keyData == Keys.Enter)
				{
					// We've undone all the default handling for the enter key
					// so we need to put it back for keyboard mode.
					//
					if (m.Msg == UnsafeNative.WM_KEYDOWN && Control.ModifierKeys == Keys.Shift && Multiline && AcceptsReturn)
					{
						// Same length rule as InsertNewLine. True is returned even when nothing is
						// inserted, so the key never reaches the grid.
						if (MaxLength <= 0 || TextLength + 2 - SelectedText.Length < MaxLength)
							SelectedText = "\r\n";
						
						return true;
					}
					
					// For keyboard mode, keydown should always return true. Otherwise the DataGridView will interpret it
					// as a commit of the edit, even though it originated here.
					
					if (m.Msg == UnsafeNative.WM_KEYDOWN && Control.ModifierKeys == Keys.None && !Multiline )
						return true;
					
					// But in non-keyboard mode, we pass it down the normal route.
					return base.ProcessKeyEventArgs(ref m);
				}

				if (keyData == Keys.Escape)
				{
					// Let the containing grid know the edit was cancelled:
					return base.ProcessKeyEventArgs(ref m);
				}
				
				if (keyData == Keys.A)
				{
					if (m.Msg == UnsafeNative.WM_KEYDOWN && Control.ModifierKeys == Keys.Control)
					{
						base.SelectAll();
						return true;
					}
				}
				
				return base.ProcessKeyEventArgs(ref m);
			}

			/// <summary>
			/// For byte[] or Binary cells, printable characters other than hex digits and '-' are
			/// dropped. Characters up to space, and whitespace, pass, so Backspace still works: 'g'
			/// is blocked, 'F' is typed.
			/// </summary>
			protected override void OnKeyPress(KeyPressEventArgs e)
			{
				var valueType = Grid.CurrentCell.ValueType;

				if (valueType == typeof(byte[]) || valueType?.FullName == "System.Data.Linq.Binary")
				{
					if (e.KeyChar > ' ' && !char.IsWhiteSpace(e.KeyChar) && e.KeyChar != '-' && !IsHexChar(e.KeyChar))
						e.Handled = true;
				}

				base.OnKeyPress (e);
			}
			
			static bool IsHexChar(char c) => c >= '0' && c <= '9' || c >= 'A' && c <= 'F' || c >= 'a' && c <= 'f';

			protected override bool ProcessCmdKey (ref Message msg, Keys keyData)
			{
				if (keyData == Keys.F2 && SelectionLength == Text.Length)
				{
					// This allows the user to press F2 to move the cursor to the end (where it should have gone anyway).
					SelectionLength = 0;
					base.SelectionStart = Text.Length;
					ScrollToCaret();
					return true;
				}

				if (keyData == Keys.Escape && !Grid.IsCurrentRowDirtyForReal)
				{
					// Select text after Escape is pressed.

					base.SelectAll();
				}
				
				return base.ProcessCmdKey (ref msg, keyData);
			}

			protected override void WndProc(ref Message m)
			{
				// For binary cells, a paste is swallowed with a message if the clipboard text
				// holds anything but whitespace, '-' or hex digits. Empty text passes the All
				// check.
				if (m.Msg == UnsafeNative.WM_PASTE)
				{
					var valueType = Grid.CurrentCell.ValueType;

					if (valueType == typeof(byte[]) || valueType?.FullName == "System.Data.Linq.Binary")
					{
						var text = Clipboard.GetText();

						if (!text.All(c => char.IsWhiteSpace(c) || c == '-' || IsHexChar(c)))
						{
							Grid.GridPanel.ShowMessage ("Only hexadecimal characters can be pasted");
							return;
						}
					}
				}
				
				base.WndProc(ref m);
			}

		}
	}
}
