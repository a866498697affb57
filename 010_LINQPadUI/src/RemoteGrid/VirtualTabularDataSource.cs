/*
 * Holds two concrete row sources. The tabular source keeps one lazily filled row per server item,
 * tracks edited rows in a set that drives IsDirty, and rebuilds the whole row list after sort,
 * refresh and delete. The detail source shows one record as one row per field. It keeps a backup
 * of editable values for discard. It pulls fresh values from the server through a single,
 * version-checked requery loop on the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.ComponentModel;
using PropertyChangedEventHandler = System.ComponentModel.PropertyChangedEventHandler;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Threading;

using LINQPad.ExecutionModel;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid
{
	class VirtualTabularDataSource : VirtualDataSource
	{
		private PropertyDescriptorCollection _staticProps;
		public readonly TypedCollectionProxy<VirtualTabularRow> TypedItems;
	
		public int DataVersion { get; private set; }

		private HashSet<VirtualTabularRow> _modifiedRows = new HashSet<VirtualTabularRow>();
		
		public IReadOnlySet<VirtualTabularRow> ModifiedRows => _modifiedRows;

		internal PropertyDescriptorCollection GetItemProperties (int index) => _staticProps;
	
		public VirtualTabularDataSource (GridServerEventArgs args)
			: base (args)
		{
			// Rows are built on demand for an index with the third argument false, unlike
			// AddNewItem.
			Items.NewItemFactory = i => new VirtualTabularRow (this, i, false);
			TypedItems = new TypedCollectionProxy<VirtualTabularRow>(Items);

			CreateRows (Metadata.InitialItemCount);

			// Descriptors are named "Value0", "Value1" and so on, with descriptor i bound to field
			// i.
			_staticProps = new PropertyDescriptorCollection(Metadata.Fields.Select((f, i) => new VirtualPropertyValueDescriptor(PropertyValuePrefix + i, InferValueType(f), i)).ToArray());
		}

		public override ValueDecorator GetValueByItemAndField (int itemIndex, int fieldInddex)
		{
			return Items[itemIndex].GetValueDecorator (fieldInddex);
		}
		
		public override ValueDecorator GetValueByRowAndColumn (int rowIndex, int columnIndex)
		{
			return Items[rowIndex].GetValueDecorator (columnIndex);
		}
		
		
		/// <summary>
		/// Replaces the inner list with rowCount null slots while change events are suspended.
		/// Existing row objects are dropped, and the modified set and the interactive-edit flag are
		/// cleared along with them. Callers announce the Reset themselves afterwards.
		/// </summary>
		private void CreateRows (int rowCount)
		{
			_modifiedRows.Clear ();

			using (SuspendChangeEvents())
			{
				ControlEditedInteractively = false;

				var listItems = new List<VirtualTabularRow>(new VirtualTabularRow[rowCount]);
				Items.InnerProxy = listItems;
			}
		}
	
		public async Task<string> SortBSync (int fieldIndex)
		{
			Sorting = true;
			
			// A server failure becomes the base exception message; the rows are rebuilt with the
			// same count even when sorting failed.
			var error = await GridServer.Run (g => g.Sort (fieldIndex)).OnAnyError (ex => ex?.GetBaseException()?.Message);

			CreateRows (Count);
			Sorting = false;
			FireCollectionChanged ();

			return error;
		}

		public override System.Threading.Tasks.Task InvalidateAllBSync()
		{
			Refreshing = true;			
			CreateRows (Count);
			Refreshing = false;
			FireCollectionChanged ();

			return Task.CompletedTask;
		}


		public override bool CanAddNewItem => true;
		
		
		public override VirtualRowBase AddNewItem()
		{
			// The new row takes the next index, Items.Count.
			var newRow = new VirtualTabularRow(this, Items.Count, true);
			TypedItems.Add(newRow);
			FireCollectionChanged();
			return newRow;
		}

		public override bool IsDirty => _modifiedRows.Count > 0 || ControlEditedInteractively;

		/// <summary>
		/// Notifies when the set holds exactly one row after the add, as with the first edited row.
		/// </summary>
		internal void AddDirty (VirtualTabularRow row)
		{
			_modifiedRows.Add (row);
			if (_modifiedRows.Count == 1) NotifyIsDirtyChanged();
		}
		
		internal void RemoveDirty (VirtualTabularRow row)
		{
			_modifiedRows.Remove (row);
			if (_modifiedRows.Count == 0) NotifyIsDirtyChanged();
		}

		/// <summary>
		/// Iterates over a copy so the set can change while rows save. The &amp;= lets every row
		/// attempt its save after an earlier failure. Returns true right away when nothing is
		/// dirty.
		/// </summary>
		public async Task<bool> SaveChangesBSync()
		{
			if (!IsDirty)
				return true;
			
			var succeeded = true;
			
			foreach (var row in _modifiedRows.ToArray())
				succeeded &= await row.SaveEditsAsync();

			return succeeded;
		}

		public override void DiscardChanges()
		{
			if (!IsDirty)
				return;

			// If discarding edits changed the row count, the grid gets a Reset.
			var count = TypedItems.Count;
			foreach (var row in _modifiedRows.ToArray())
				row.DiscardEdits();

			if (count != TypedItems.Count)
				FireCollectionChanged();	
		}

		/// <summary>
		/// Returns the server's error message, or null on success. When the call throws, rows are
		/// rebuilt from the server's current item count so the grid matches the server.
		/// </summary>
		public async Task<string> DeleteRowBSync (int[] itemIndexes)
		{
			try
			{				
				var errorMessage = await GridServer.Eval (s => s.DeleteRows (itemIndexes));
				
				if (errorMessage != null)
					return errorMessage;
			}
			catch (Exception ex)
			{
				CreateRows (await GridServer.Eval (s => s.GetItemCount()));
				FireCollectionChanged ();
				return ex.GetBaseException().Message;
			}

			// Indexes are resolved to row objects before any removal, so removing one row cannot
			// shift which row a later index points to.
			var items = itemIndexes.Select(i => TypedItems[i]).ToArray();

			foreach (var item in items)
			{
				item.DiscardEdits();
				TypedItems.Remove(item);
			}

			CreateRows (await GridServer.Eval (s => s.GetItemCount()));			

			return null;
		}

		public override void ItemUpdatedOnServer(int itemIndex)
		{
			TypedItems[itemIndex].NotifyItemUpdatedOnServer ();
		}
	}

	class VirtualDetailDataSource : VirtualDataSource
	{
		public readonly TypedCollectionProxy<VirtualDetailRow> TypedItems;

		public override bool IsDirty => _hasChanges || ControlEditedInteractively;

		internal void SetHasChanges ()
		{
			if (_hasChanges)
				return;

			_hasChanges = true;
			NotifyIsDirtyChanged();
		}
		
		
		private object[] _backup;
		private bool _hasChanges;	
		
		private int _dataVersion;
		private bool _requerying;
		private TaskCompletionSource _requeryComplete;
		
		private readonly object _uiThreadLocker = new ();

		public VirtualDetailDataSource (GridServerEventArgs args)
			: base (args)
		{
			// The serialized detail record yields one value per field; field i becomes row i with
			// its header text, then the editable values are backed up.
			TypedItems = new TypedCollectionProxy<VirtualDetailRow>(Items);

			var fields = RecordSerializer.Deserialize(args.DetailRow, LocalRemoteValue.Wrap);
			var i = 0;
			
			foreach (var f in Metadata.Fields)
				TypedItems.Add(new VirtualDetailRow(this, f, fields[i], i++, f.HeaderText));

			Backup();
		}


		/// <summary>
		/// Each field is its own row, so the field index selects the row and property 0 holds its
		/// value.
		/// </summary>
		public override ValueDecorator GetValueByItemAndField (int itemIndex, int fieldIndex) => Items[fieldIndex].GetValueDecorator (0);
		

		public override ValueDecorator GetValueByRowAndColumn (int rowIndex, int columnIndex) => Items[rowIndex].GetValueDecorator (0);
		
		
		public async Task<string> SaveChangesBSync()
		{
			if (!IsDirty)
				return null;

			// Read-only fields are sent as default values, and item 0 is saved. On success the
			// backup is refreshed, the dirty flag cleared and a requery awaited before null is
			// returned.
			var valuesToSerialize = TypedItems.Select(r => r.DataField.IsReadOnly ? default : r.ValueWrapper).ToArray();
			var itemData = RecordSerializer.Serialize(valuesToSerialize);

			var errorMessage = await GridServer.Eval(g => g.SaveChanges (itemData, 0, false))
			                                   .OnErrorSelect(_ => true, ex => ex.GetBaseException().Message);
			
			if (errorMessage == null)
			{
				Backup ();
				_hasChanges = false;
				NotifyIsDirtyChanged();
				
				await Requery();
				return null;
			}

			return errorMessage;
		}
		
		public override void DiscardChanges()
		{
			if (!IsDirty)
				return;
			
			Restore();
		}

		private void Backup()
		{
			_backup = new object[Metadata.Fields.Length];
			
			for (var i = 0; i < Metadata.Fields.Length; i++)
				if (!Metadata.Fields[i].IsReadOnly)
					_backup[i] = TypedItems[i].ValueWrapper.Value;
		}
		
		/// <summary>
		/// _hasChanges is cleared after the loop because each SetValue call flags changes again.
		/// </summary>
		private void Restore()
		{
			for (var i = 0; i < Metadata.Fields.Length; i++)
				if (!Metadata.Fields[i].IsReadOnly)
					TypedItems[i].SetValue (i, _backup[i], true, false);

			_hasChanges = false;
			NotifyIsDirtyChanged();
		}

		public override System.Threading.Tasks.Task InvalidateAllBSync() => Requery();
		
		/// <summary>
		/// Server updates are ignored while the record is dirty so local edits are not overwritten;
		/// otherwise the version bump makes a running requery start over.
		/// </summary>
		public override void ItemUpdatedOnServer(int itemIndex)
		{
			lock (_uiThreadLocker)
			{
				if (IsDirty)
					return;

				_dataVersion++;

				Requery ();
			}
		}

		/// <summary>
		/// At most one requery runs at a time; concurrent callers get the same task. The loop reads
		/// the version, fetches record 0 and retries if the version moved. For example, it reads 4,
		/// an update raises it to 5, and the loop fetches again with 5. Values are applied only
		/// when the fetch succeeded and nothing is dirty, and the version is checked again before
		/// the task completes.
		/// </summary>
		private Task Requery()
		{
			lock (_uiThreadLocker)
			{
				if (_requerying)
					return _requeryComplete.Task;
			
				_requeryComplete = new ();
				_requerying = true;
			}
			
			Application.Current.Dispatcher.BeginInvoke(new Func<Task>(async () =>
			{
				while (true)
				{
					int version;
					
					lock (_uiThreadLocker)
					{
						version = _dataVersion;
					}

					var raw = await GridServer.Eval(g => g.GetRecord(0)).OnAnyError();

					lock (_uiThreadLocker)
					{
						if (_dataVersion != version)
							continue;
					}

					if (raw != null && !IsDirty)
					{
						var detailData = RecordSerializer.Deserialize(raw, LocalRemoteValue.Wrap, out _);

						for (var i = 0; i < detailData.Length; i++)
							TypedItems[i].SetCachedValue(i, detailData[i]);
					}

					lock (_uiThreadLocker)
					{
						if (_dataVersion != version)
							continue;
						
						_requeryComplete.SetResult();
						_requerying = false;
					}
					
					break;
				}
			}));

			return _requeryComplete.Task;
		}
	}
}
