/*
 * Wraps an explorer grid in a docked user control and, for editable or detail grids, adds a flat
 * toolbar docked at the top. A detail grid that cannot be edited gets a toolbar holding only a
 * label with its data source's type name. Otherwise the toolbar starts with only the Edit button
 * showing; EditData then switches the grid to edit mode, reveals the row and insert buttons, and
 * widens narrow columns. The panel sets itself as the grid's GridPanel and passes itself to
 * StartEditSession. IsDirty, ShowMessage and UpdateAddDelete toggle toolbar items, and FixZOrder
 * restores their left-to-right order each time.
 */
#nullable enable
using System;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Linq;
using static System.Math;

namespace LINQPad.UI.ExplorerGridInternal
{
	internal class ExplorerGridPanel : UserControl
	{
		public readonly ExplorerGrid Grid;
		
		/// <summary>
		/// For a host that is not a GuiAppHost the null-conditional yields null, and the comparison
		/// is then false, so editing stays off.
		/// </summary>
		public static bool EnableEditing => (AppHost.Instance as GuiAppHost)?.Edition >= AppEdition.Premium;
		
		Panel? _toolPanel;
		/// <summary>
		/// These are assigned only in the editable branch of CreateToolPanel, so they stay null for
		/// read-only detail grids and grids without a toolbar. UpdateAddDelete, IsDirty and
		/// ShowMessage check for that.
		/// </summary>
		ClearButton _messageLabel = null!, _dirtyLabel = null!, _editButton = null!, _addButton = null!, _deleteButton = null!, _saveButton = null!, _discardButton = null!, _insertSpecialButton = null!;
		bool _isEditing, _dirty;
		
		public ExplorerGridPanel(ExplorerGrid grid)
		{
			Grid = grid;
			Grid.GridPanel = this;
			Dock = Grid.Dock = DockStyle.Fill;
			Controls.Add (Grid);
			// The toolbar is added after the grid, so it sits behind it in z-order and is docked
			// first, taking the top strip before the grid fills what remains.
			if (grid.IsEditable || grid.IsDetail)
				Controls.Add (CreateToolPanel());
		}
		
		public void UpdateAddDelete()
		{
			if (_addButton == null) return;
			
			// Adding is allowed only when there is no current cell or it lies above the new row.
			// With NewRowIndex 5, a cursor on row 5 disables the button.
			_addButton.Enabled = Grid.AllowUserToAddRows && (Grid.CurrentCell == null || Grid.CurrentCell.RowIndex < Grid.NewRowIndex);
			_deleteButton.Enabled = !Grid.ReadOnly && Grid.CurrentCell != null && Grid.CurrentCell.RowIndex < Grid.NewRowIndex && !Grid.IsInNewRow;
		}

		Control CreateToolPanel()
		{
			var f = FontManager.DefaultFont;
			var bf = FontManager.BoldFont;
			// With a 16-pixel font the toolbar is 24 pixels high and each button gets 8 pixels of
			// padding.
			var pad = f.Height / 2;
			
			_toolPanel = new Panel { Height = f.Height * 3 / 2, Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 0) };
			if (Themer.IsForcedDark)
				_toolPanel.BackColor = Color.FromArgb(110, 110, 110);
			
			if (Grid.IsDetail && !Grid.IsEditable)
			{
				// The label is disabled so it draws as plain text in DisabledForeColor and cannot
				// be clicked.
				var lbl = new ClearButton { Font = f, DisabledForeColor = Themer.WindowText, Dock = DockStyle.Left, Enabled = false, Text = TypeUtil.FormatTypeName(Grid.CustomDataSource!.GetType())};
				lbl.SizeWidthToText (pad);
				_toolPanel.Controls.Add (lbl);
			}
			else
			{
				_editButton = new ClearButton { Text = "Edit Data (Ctrl+F2)", Font = f, Dock = DockStyle.Left };
				_saveButton = new ClearButton { Text = "Save", Font = f, Dock = DockStyle.Left };
				_discardButton = new ClearButton { Text = "Discard", Font = f, Dock = DockStyle.Left };
				_addButton = new ClearButton { Text = "Add Row (Ctrl+End)", Font = f, Dock = DockStyle.Left };
				_deleteButton = new ClearButton { Text = "Delete Row(s)", Font = f, Dock = DockStyle.Left };
				_insertSpecialButton = new ClearButton { Text = "Insert Special", Font = f, Dock = DockStyle.Right };

				if (!EnableEditing)
				{
					_editButton.Text = "Edit Data (Premium edition only)";
					_editButton.Enabled = false;
				}

				_messageLabel = new ClearButton { Font = bf, DisabledForeColor = Themer.IsDark ? Color.LightBlue : Color.DarkBlue, Dock = DockStyle.Left, Enabled = false };
				_dirtyLabel = new ClearButton { Font = bf, DisabledForeColor = Themer.IsDark ? Color.FromArgb(255, 108, 108) : Color.FromArgb(200, 0, 0), Dock = DockStyle.Left, Enabled = false, Text = "Row Has Unsaved Changes:" };
				
				// With validation off, these buttons still respond while the current cell holds a
				// value that fails validation; Save and Add still validate first.
				_editButton.CausesValidation = _discardButton.CausesValidation = _deleteButton.CausesValidation = _insertSpecialButton.CausesValidation = false;

				_editButton.SizeWidthToText(pad);
				_addButton.SizeWidthToText(pad);
				_dirtyLabel.SizeWidthToText (pad);
				_deleteButton.SizeWidthToText(pad);
				_saveButton.SizeWidthToText(pad);
				_discardButton.SizeWidthToText(pad);
				_insertSpecialButton.SizeWidthToText(pad);

				_editButton.Click += (_, _) => EditData();
				_saveButton.Click += (a, b) =>
				{
					if (Grid.CurrentRow != null)
					{
						// The row is saved only after the pending editor value commits into the
						// cell.
						if (Grid.CommitEdit (DataGridViewDataErrorContexts.Commit))
							Grid.SaveChanges (Grid.CurrentRow.Index);						
					}
				};
				_discardButton.Click += (a, b) => 
				{
					Grid.CancelEdit();
					Grid.CancelEdit();
				};
				_addButton.Click += (a, b) => 
				{
					Grid.AddRow();
				};
				_deleteButton.Click += (a, b) =>
				{
					Grid.DeleteSelectedRows();
				};				

				var insertMenu = new ContextMenuStrip();
				Disposed += (a, b) => insertMenu.Dispose();
				// Writes the grid's NullValue into the open editor, marks it changed and flags the
				// cell dirty. The casts rely on an open editor, which the Insert Special handler
				// checks before enabling this item.
				var nullMenuItem = insertMenu.Items.Add("Insert Null (Ctrl+0)", null, (a, b) =>
				{
					((IDataGridViewEditingControl)Grid.EditingControl!).EditingControlFormattedValue = Grid.DefaultCellStyle.NullValue;
					((IDataGridViewEditingControl)Grid.EditingControl!).EditingControlValueChanged = true;
					((IDataGridViewEditingControl)Grid.EditingControl!).PrepareEditingControlForEdit(true);
					Grid.NotifyCurrentCellDirty(true);
				});
				var newLineMenuItem = insertMenu.Items.Add("Insert New Line (Shift+Enter)", null, (a, b) =>
				{
					((MultilineEditor)Grid.EditingControl!).InsertNewLine();
				});
				var guidMenuItem = insertMenu.Items.Add("Insert Random GUID (Alt+G)", null, (a, b) =>
				{
					Grid.InsertGuid();
				});
				
				_insertSpecialButton.Click += (a, b) => 
				{
					// Null is offered only for strings, XContainer types and Nullable<T>. For
					// example, an int? cell enables the item, while an int cell disables it.
					nullMenuItem.Enabled = Grid.IsCurrentCellInEditMode && Grid.EditingControl != null && Grid.CurrentCell.ValueType != null &&
						((Grid.CurrentCell.ValueType == typeof(string) || typeof(XContainer).IsAssignableFrom(Grid.CurrentCell.ValueType))
						|| (Grid.CurrentCell.ValueType.IsGenericType && Grid.CurrentCell.ValueType.GetGenericTypeDefinition() == typeof(Nullable<>)));
					// Wrap mode True is set on multiline columns by EditData, so this item only
					// applies once editing has started.
					newLineMenuItem.Enabled = Grid.IsCurrentCellInEditMode && Grid.EditingControl != null && Grid.EditingControl is MultilineEditor && Grid.CurrentCell.OwningColumn.DefaultCellStyle.WrapMode == DataGridViewTriState.True;
					guidMenuItem.Enabled = Grid.CanInsertGuid;
					insertMenu.Show (_insertSpecialButton.PointToScreen(new Point(0, _insertSpecialButton.Height)));
				};

				_toolPanel.Controls.Add(_messageLabel);
				_toolPanel.Controls.Add(_discardButton);
				_toolPanel.Controls.Add(_saveButton);
				_toolPanel.Controls.Add(_dirtyLabel);
				_toolPanel.Controls.Add(_deleteButton);
				_toolPanel.Controls.Add(_addButton);
				_toolPanel.Controls.Add(_editButton);
				_toolPanel.Controls.Add(_insertSpecialButton);
				
				// Only the Edit button is shown at first; the other items appear through EditData,
				// IsDirty and ShowMessage.
				foreach (Control x in _toolPanel.Controls)
				{
					if (x != _editButton) x.Hide();
					if (Themer.IsDark && x is ClearButton) x.ForeColor = Color.White;
				}
				
				// A one-time hint, highlighted in yellow and reverted by a timer after 3000 ms.
				// The flag is set so that later toolbars skip the hint.
				if (EnableEditing && !UserOptionsLive.Instance.ExplorerEditButtonSeen)
				{
					ShowMessage("<< click to enter Edit mode");
					var bc = _messageLabel.BackColor;
					_messageLabel.BackColor = Color.Yellow;
					WinFormsServices.RunOnWinFormsTimer(() => { if (!_messageLabel.IsDisposed) _messageLabel.BackColor = bc; }, 3000, 1);
					UserOptionsLive.Instance.ExplorerEditButtonSeen = true;
				}
			}
			
			return _toolPanel;
		}

		/// <summary>
		/// Returns false when editing is unavailable, there is no toolbar, or the grid refuses the
		/// session. A second call while already editing just returns true.
		/// </summary>
		public bool EditData()
		{
			if (!EnableEditing || _toolPanel == null) return false;
			if (_isEditing) return true;
			
			ShowMessage (null);
			if (!Grid.StartEditSession (this))
				return false;

			_isEditing = true;
			_deleteButton.Visible = true;
			// Detail grids get neither Add nor Delete, and they also get no new row.
			_addButton.Visible = _deleteButton.Visible = !Grid.IsDetail;
			_insertSpecialButton.Visible = true;
			_editButton.Visible = false;
			
			FixZOrder();
			
			foreach (var c in Grid.Columns.OfType<MultilineColumn>())
				c.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
			
			Grid.ReadOnly = false;
			Grid.AllowUserToAddRows = !Grid.IsDetail;

			// widen narrow columns a bit
			if (!Grid.IsDetail)
			{
				// With a 15-pixel font, editable columns under 150 pixels and any column under 60
				// pixels are widened. A read-only 40-pixel column becomes max(55, 45) = 55. An
				// editable int column at 30 pixels becomes (10 + 1) × 15 / 2 = 82.
				var origWidth = Grid.Columns.Cast<DataGridViewColumn>().Sum(c => c.Width);
				foreach (DataGridViewColumn c in Grid.Columns)
					if ((!c.ReadOnly && c.Width < Grid.Font.Height * 10) || c.Width < Grid.Font.Height * 4)
					{
						if (c.ReadOnly)
							// readonly
							c.Width = Max(c.Width + Grid.Font.Height, Grid.Font.Height * 3);
						else if (c.ValueType == typeof(string))
							// editable text
							c.Width = Max(c.Width + Grid.Font.Height, Grid.Font.Height * 4);
						else
							// editable other types
							c.Width = Max(c.Width, (GetMinColWidthForEditing(c.ValueType) + 1) * Grid.Font.Height / 2);
					}
					
				// For example, with client width 1000, original total 900, a 500-pixel last column
				// and a new total of 980, the last column becomes max(400, 500 − 80) = 420.
				if (origWidth < Grid.ClientSize.Width + 10 && Grid.Columns[Grid.ColumnCount - 1].Width > Grid.ClientSize.Width * 2 / 5)
				{
					// the last column was wider than all the rest of the columns, so we opened up the other columns
					var w = Grid.Columns.Cast<DataGridViewColumn>().Sum(c => c.Width);
					Grid.Columns[Grid.ColumnCount - 1].Width = Max(Grid.ClientSize.Width * 2 / 5, Grid.Columns[Grid.ColumnCount - 1].Width - w + origWidth);
				}
				
				// Every column except the last is capped at two fifths of the visible width.
				foreach (DataGridViewColumn c in Grid.Columns)
					if (c.Index < Grid.Columns.Count - 1 && c.Width > Grid.ClientSize.Width * 2 / 5)
						c.Width = Grid.ClientSize.Width * 2 / 5;
			}
			
			// see if we can move the cursor to the first editable column
			if (Grid.CurrentCell != null)
			{
				Grid.BeginEdit (false);
				
				if (Grid.CurrentCell.ColumnIndex == 0 && Grid.CurrentCell.ReadOnly)
				{
					// The target is the first column that is not read-only, falling back to column
					// 0. Setting CurrentCell can throw InvalidOperationException; the cursor then
					// stays put.
					int colIndex = Grid.Columns.GetFirstColumn(DataGridViewElementStates.None, DataGridViewElementStates.ReadOnly)?.Index ?? 0;
					try { Grid.CurrentCell = Grid[colIndex, Grid.CurrentCell.RowIndex]; }
					catch (InvalidOperationException) { }
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Returns an approximate character count, which EditData turns into pixels at half a font
		/// height per character. For DateTime it is the length of a sample date formatted in the
		/// current culture.
		/// </summary>
		int GetMinColWidthForEditing (Type? t)
		{
			if (t == null) return 0;
			var isNullable = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
			if (isNullable) t = t.GetGenericArguments()[0];
			
			if (t == typeof(bool)) return 1;
			if (t == typeof(char)) return isNullable ? 4 : 1;
			if (t == typeof(byte)) return isNullable ? 4 : 3;
			if (t == typeof(sbyte)) return 4;
			if (t == typeof(short) || t == typeof(ushort)) return 6;
			if (t == typeof(int) || t == typeof(uint)) return 10;
			if (t == typeof(long) || t == typeof(ulong)) return 12;
			if (t == typeof(float)) return 10;
			if (t == typeof(double) || t == typeof(decimal)) return 12;
			if (t == typeof(DateTime)) return new DateTime(2000, 10, 10, 23, 23, 23).ToString().Length;
			
			return 0;
		}
		
		/// <summary>
		/// Controls brought to the front later are docked later, so left-docked items read Edit,
		/// Add, Delete, dirty label, Save, Discard, message. Insert Special docks right and is
		/// unaffected.
		/// </summary>
		void FixZOrder()
		{
			SuspendLayout();
			_editButton.BringToFront();
			_addButton.BringToFront();
			_deleteButton.BringToFront();
			_dirtyLabel.BringToFront();
			_saveButton.BringToFront();
			_discardButton.BringToFront();
			_messageLabel.BringToFront();
			ResumeLayout();
		}
		
		public bool IsDirty
		{
			get
			{
				return _dirty;
			}
			set
			{
				// The setter does nothing without a Save button or when the value does not change.
				if (_saveButton == null || _dirty == value) return;
				_dirty = value;
				
				_dirtyLabel.Visible = _dirty;
				_saveButton.Visible = _discardButton.Visible = _dirty;
				FixZOrder();
			}
		}
		
		/// <summary>
		/// A null or empty message hides the label. Update forces an immediate repaint, so the text
		/// shows even if the UI thread stays busy afterwards.
		/// </summary>
		public void ShowMessage (string? msg)
		{
			if (_messageLabel == null) return;

			_messageLabel.Text = msg ?? "";
			_messageLabel.Visible = !string.IsNullOrEmpty(msg);
			if (_messageLabel.Visible)
			{
				FixZOrder();
				_messageLabel.SizeWidthToText(_messageLabel.Font.Height);
			}
			
			PerformLayout();
			Update();
			_messageLabel.Update();
		}
	}
}
