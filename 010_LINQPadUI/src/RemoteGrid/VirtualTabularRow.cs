/*
 * Holds one row of a remotely hosted table. Its cell values are fetched from the grid server as
 * one task per row, cached, edited locally, then saved or reverted. GetValueDecorator starts the
 * fetch on first read and blocks only within the source's shared WaitTimeRemaining budget.
 * Otherwise it returns a placeholder and raises a full property change once the values arrive. The
 * first edit snapshots the writable columns and registers the row with the source as dirty, and
 * SaveEditsAsync or DiscardEdits clears that state. Server-side updates reset the cache on a WPF
 * timer unless the row holds local edits.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;

using LINQPad.ExecutionModel;
using LINQPad.RemoteGrid;


namespace LINQPad.UI.RemoteGrid
{
	internal class VirtualTabularRow : VirtualRowBase
	{
		// We only take a backup for a row when the first edit is made to said row.
		object[] _backup;
	
		/// <summary>
		/// Null means not fetched yet. Reset and a successful save set it back to null to force a
		/// refetch, and edits overwrite entries of its result array in place.
		/// </summary>
		Task<ValueDecorator[]> _cachedValues;
		string _rowSaveError;
		
		public readonly VirtualTabularDataSource Source;
		
		object _uiThreadLocker;
		bool _uiThreadUpdatePending;
		
		public DataField[] DataFields => Source.Metadata.Fields;
		
		public ValueMarkup? RowMarkup { get; private set; }
		public bool IsNewRow { get; private set; }
		
		/// <summary>
		/// Incremented by Reset so that a fetch or wait started earlier drops its result instead of
		/// overwriting newer state.
		/// </summary>
		int _dataVersion;
		
		bool IsDirty
		{
			get { return _backup != null || IsNewRow; }
		}

		public Visibility RowSaveErrorVisibility
		{
			get { return string.IsNullOrEmpty(RowSaveError) ? Visibility.Collapsed : Visibility.Visible; }
		}

		public string RowSaveError
		{
			get
			{
				return _rowSaveError;
			}
			set
			{
				if (_rowSaveError == value)
					return;
				
				_rowSaveError = value;
				
				NotifyPropertyChanged(nameof(RowSaveError));
				NotifyPropertyChanged(nameof(RowSaveErrorVisibility));
				NotifyPropertyChanged(nameof(GridRowState));
			}
		}

		public GridRowState GridRowState
		{
			get
			{
				// An error outranks edits, so a row whose save failed shows Error even though it
				// is still dirty.
				if (RowSaveError != null)
					return GridRowState.Error;
				if (IsDirty || IsNewRow)
					return GridRowState.Edited;

				return GridRowState.Normal;
			}
		}

		public VirtualTabularRow(VirtualTabularDataSource source, int rowIndex, bool isNew = false)
			: base(rowIndex)
		{
			Source = source;
			
			IsNewRow = isNew;
			
			// A new row has no server values to back up, so it counts as dirty from the moment it
			// is constructed.
			if (IsNewRow)
			{
				Source.AddDirty(this);
				NotifyPropertyChanged(nameof(GridRowState));
			}
		}

		public override VirtualDataSource SourceUntyped => Source;

		void Reset()
		{
			_cachedValues  = null;
			_backup = null;
			_rowSaveError = null;
			_dataVersion++;
			
			IsNewRow = false;
		}
		
		void Backup(bool notifyStateChanged)
		{
			// Read-only columns stay null in the snapshot, because DiscardEdits restores only
			// writable columns.
			_backup = new object[DataFields.Length];;
			for (int i = 0; i < DataFields.Length; i++)
				if (!DataFields[i].IsReadOnly)
					_backup[i] = GetValueDecorator(i).Value;
			
			if (notifyStateChanged)
				NotifyPropertyChanged(nameof(GridRowState));
		}
		
		public override PropertyDescriptorCollection GetProperties() => Source.GetItemProperties(RowIndex);

			// called from PropertyDescriptor.GetValue
		#pragma warning disable CS1998
		public override ValueDecorator GetValueDecorator(int propertyIndex) => GetValueWrapperCore(propertyIndex);
		#pragma warning restore CS1998
		
		public override int ItemIndex => RowIndex;

		public override bool HasMarkup(int propertyIndex)
		{
			if (RowMarkup != null)
				return true;
				
			ValueDecorator wrapper = GetValueWrapperCore(propertyIndex);
			return wrapper.Markup != null;
		}

        #pragma warning disable CS1998
		ValueDecorator GetValueWrapperCore(int propertyIndex)
		{
			// While the source sorts or refreshes, a placeholder glyph is returned without
			// touching the cache or starting a fetch.
			if (Source.Sorting)
				return new ValueDecorator("↑↓", null) { IsAsync = true };
			if (Source.Refreshing)
				return new ValueDecorator("⭮", null) { IsAsync = true };
			
			// Captured before fetching so that FetchValues can tell whether Reset ran while it was
			// awaiting.
			int ourVersion = _dataVersion;
			
			Task<ValueDecorator[]> cachedValues = _cachedValues;
            if (cachedValues is null)
            {
                _cachedValues = FetchValues();
                cachedValues = _cachedValues;

                if (cachedValues != null && !cachedValues.IsCompleted)
                {
                    if (Log.DisableTimeouts)
						cachedValues.WaitEx();

                    var sw = System.Diagnostics.Stopwatch.StartNew();

					// Each blocking wait draws on one budget held by the source. For example, 200
					// ms remaining and a wait of 150 ms leaves 50 ms, and at 0 later rows stop
					// blocking.
					bool completed = cachedValues.Wait(TimeSpan.FromMilliseconds(Source.WaitTimeRemaining));

					Source.WaitTimeRemaining = Math.Max(0, Source.WaitTimeRemaining - sw.ElapsedMilliseconds);

					// When the timed wait expires, WaitForValues keeps listening in the background
					// and this call returns the clock placeholder.
					if (!completed)
                    	WaitForValues(ourVersion);
                }
            }


            if (cachedValues == null)
				return new ValueDecorator("waiting...", null) { IsAsync = true };
			if (!cachedValues.IsCompleted)
				return new ValueDecorator("🕓", null) { IsAsync = true };
			
			// propertyIndex is the column position, in the same order as DataFields.
			return cachedValues.GetResult()[propertyIndex];
			
			async Task<ValueDecorator[]> FetchValues()
			{
				// A new row starts with an empty array of one entry per column, and nothing is
				// requested from the server.
				if (IsNewRow)
				{
					return new ValueDecorator[this.DataFields.Length];
				}
				
				// If the source's DataVersion changes or Reset runs during the await, the result
				// is dropped as null rather than cached as current.
				int dsVersion = Source.DataVersion;
				
				var recordTask = Source.GridServer.Eval(g => g.GetRecord(RowIndex));
				// Errors surface as a null record, and the original exception is then read from
				// recordTask below.
				var recordData = await recordTask.OnAnyError(null).CAF();

				if (Source.DataVersion != dsVersion)
					return null;
				
				if (ourVersion != _dataVersion)
					return null;
				
				if (recordData == null)
				{
					var ex = recordTask.Exception?.InnerException?.WithoutWrappers();
					
					// Timeouts, lost connections and disposal are expected and shown only in the
					// cells. Any other error is also reported through ProcessWpfException.
					if (!(ex is TimeoutException || ex is NoDomainException || ex is ObjectDisposedException))
						UIProgram.ProcessWpfException(new Exception("VirtualRow FetchValues Exception", recordTask.Exception.InnerException));
						
					// For example, a message "Bad key\n  at ..." becomes "(Error - Bad key)".
					var error = ex is TimeoutException ? "(timeout)" :
								ex is NoDomainException ? "(disconnected)" :
								ex is ObjectDisposedException ? "(ended)" : "(Error - " + ex.Message.Split("\n").First().Trim() + ")";
					
					// Every column gets the same error text with pink markup, so the failure shows
					// across the whole row.
					return DataFields.Select(a => new ValueDecorator(error, new ValueMarkup(System.Drawing.Color.Pink))).ToArray();
				}
				
				ValueDecorator[] values = RecordSerializer.Deserialize(recordData, LocalRemoteValue.Wrap, out ValueMarkup? rowValues);
				// Row-level markup is stored separately, and while it is set HasMarkup reports
				// true for every column.
				RowMarkup = rowValues;
				
				return values;
			}
			
			// Raises a full property change only if values arrived, no Reset occurred, and the
			// cache still holds this same task. Bindings then re-read real values in place of the
			// placeholder.
			async void WaitForValues(int ourVersion)
			{
				var values = await cachedValues.OnAnyError(null);
	
				if (values != null && ourVersion == _dataVersion)
					if (cachedValues == _cachedValues)
						NotifyPropertyChanged(null);
			}
		}
        #pragma warning restore CS1998
		
		public override void SetValue(int propertyIndex, object value, bool notifyPropChanged, bool notifyStateChanged)
		{
			// Ignores edits to read-only columns, to rows that were never fetched, and to rows
			// whose fetch faulted.
			if ( ! (DataFields[propertyIndex].IsReadOnly == false && _cachedValues != null) || _cachedValues.IsFaulted)
				return;

			if (value is ValueDecorator newValue)
				value = newValue.Value;

			var values = _cachedValues.GetResult();
			var existingValue = values[propertyIndex];
			// Writing an equal value does nothing, so re-committing an unchanged cell does not
			// mark the row dirty.
			if (Equals(existingValue.Value, value))
				return;

			// Only the first edit takes a snapshot and registers the row as dirty. Later edits
			// keep that snapshot, so DiscardEdits returns to the values as fetched.
			if (_backup == null)
			{
				Backup(notifyStateChanged);
				Source.AddDirty(this);
			}
			
			// The edit replaces the entry in the cached array itself and keeps the cell's markup.
			// Nothing reaches the server until SaveEditsAsync runs.
			values[propertyIndex] = new ValueDecorator(value, existingValue.Markup);

			if (notifyPropChanged)
				NotifyPropertyChanged("Value" + propertyIndex);
		}

		/// <summary>
		/// Unlike SetValue, this skips the read-only and equality checks and takes no backup, so
		/// the row's dirty state is unchanged while the cell still raises its change event.
		/// </summary>
		public override void SetCachedValue(int propertyIndex, object value)
		{
			if (_cachedValues == null || _cachedValues.IsFaulted)
				return;

			if (value is ValueDecorator newValue)
				value = newValue.Value;

			var values = _cachedValues.GetResult();
			var existingValue = values[propertyIndex];
			
			values[propertyIndex] = new ValueDecorator(value, existingValue.Markup);
			NotifyPropertyChanged("Value" + propertyIndex);
		}
		
		public async Task<bool> SaveEditsAsync()
		{
			// A row whose values have not loaded successfully has nothing to save, so it reports
			// success.
			if (_cachedValues.IsCompletedSuccessfully == false)
				return true;
			
			var values = _cachedValues.Result;

			// Sends the whole row, not only the changed cells, together with RowIndex and
			// IsNewRow. A failure yields its message, and null means the save succeeded.
			var saveError = await Source.GridServer
				.Eval(g => g.SaveChanges(RecordSerializer.Serialize(values, null), this.RowIndex, this.IsNewRow))
				.OnErrorSelect(ex => true, ex => ex.Message)
				.CAF();
				
			if (saveError == null)
			{
				// Acknolwedge all the changes we've made
				_backup = null;
				IsNewRow = false;
				_rowSaveError = null;
				_cachedValues = null; // Mark row as not-dirty. (It *is* dirty, but we still want to pick up any recent updates from the server.)
				Source.RemoveDirty(this);
				NotifyPropertyChanged(null); // reset all
				return true;
			}
			
			// On failure the edits and backup are kept so they can be saved again or discarded.
			// Setting RowSaveError switches GridRowState to Error.
			RowSaveError = "Error saving row: " + saveError;
			return false;
		}

		public void DiscardEdits()
		{
			// A new row has no server copy to return to, so discarding it removes it from the
			// source's items altogether.
			if (IsNewRow)
			{
				Source.RemoveDirty(this);
				Source.Items.Remove(this);
			}
			else if (_backup != null && _cachedValues != null && _cachedValues.IsCompletedSuccessfully)
			{
				// Revert everything
				for (int valueIndex = 0 ; valueIndex < DataFields.Length ; valueIndex++)
					if (DataFields[valueIndex].IsReadOnly == false)
						_cachedValues.Result[valueIndex] = new ValueDecorator(_backup[valueIndex], _cachedValues.Result[valueIndex].Markup);

				_backup = null;
				_rowSaveError = null;
				Source.RemoveDirty(this);
				NotifyPropertyChanged(null);
			}
		}
		
	    internal void NotifyItemUpdatedOnServer()
        {
            if (_uiThreadLocker == null)
                _uiThreadLocker = new object();

            // If we've made a change, ignore it!  (Eg, could be from ourselves...)
            if (IsDirty)
                return;

            // The pending flag, guarded by the lock, folds repeated notifications into one
            // scheduled callback until that callback runs.
            lock (_uiThreadLocker)
            {
                if (_uiThreadUpdatePending)
                    return;

                _uiThreadUpdatePending = true;
            }

            UIProgram.RunOnWpfTimer(() =>
            {
                lock (_uiThreadLocker)
                {
                    _uiThreadUpdatePending = false;
                }
                
                // Check for edits made in the interim!
                // Otherwise we'd mark these edits as committed (and perhaps in error).
                if (IsDirty)
                    return;
                
                // Drops the cache and bumps _dataVersion, so the next read fetches fresh values
                // from the server and any older fetch discards its result.
                Reset();
                
                NotifyPropertyChanged(null); // reset all
            }, 10, 1);
        }
	}
}
