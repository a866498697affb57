/*
 * Wraps a remote grid server and its metadata as a bindable row source. Create picks the detail or
 * the tabular subclass from Metadata.IsDetail. Both keep their rows in one shared sparse
 * collection. The base class owns the dirty flag plumbing, in which subclasses define IsDirty and
 * call NotifyIsDirtyChanged when it flips. It also owns a wait-time value that decays back to a
 * short default after idle periods.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.ComponentModel;
using PropertyChangedEventHandler = System.ComponentModel.PropertyChangedEventHandler;
using PropertyChangedEventArgs = System.ComponentModel.PropertyChangedEventArgs;
using System.ComponentModel.Design;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows.Threading;

using LINQPad.ExecutionModel;
using LINQPad.RemoteGrid;

namespace LINQPad.UI.RemoteGrid
{
	abstract class VirtualDataSource : INotifyPropertyChanged
	{
		public const string PropertyValuePrefix = "Value";

		public static VirtualDataSource Create (GridServerEventArgs args)
		{
			if (args.Metadata.IsDetail)
				return new VirtualDetailDataSource (args);

			return new VirtualTabularDataSource (args);
		}

		/// <summary>
		/// Exposes a Reset notification so a full rebuild of the rows can be announced as a single
		/// event.
		/// </summary>
		private class VirtualRowCollection : SparseCollection<VirtualRowBase>
		{
			internal void FireCollectionChanged () => OnCollectionChanged (new (NotifyCollectionChangedAction.Reset));
			
			public VirtualRowCollection() : base (new List<VirtualRowBase>())
			{
			}
		}
		
		public SparseCollection<VirtualRowBase> Items => _items;
		public int Count => Items.Count;
		
		public IDisposable SuspendChangeEvents() => _items.SuspendChangeEvents();

		public abstract ValueDecorator GetValueByItemAndField(int itemIndex, int fieldIndex);
		
		public abstract ValueDecorator GetValueByRowAndColumn (int rowIndex, int columnIndex);

		private readonly VirtualRowCollection _items = new ();
		public readonly Proxy<IGridServer> GridServer;
		public readonly GridMetadata Metadata;
		
		public bool ControlEditedInteractively
		{
			get => _controlEditedInteractively;
			// Captures IsDirty before and after the change so listeners hear only a real flip of
			// the combined state; if rows are already modified, toggling this flag raises nothing.
			set
			{
				if (_controlEditedInteractively == value)
					return;
				
				var wasDirty = IsDirty;

				_controlEditedInteractively = value;
				
				if (IsDirty != wasDirty)
					NotifyIsDirtyChanged();
			}
		}
		private bool _controlEditedInteractively;


		public bool Sorting;
		public bool Refreshing;
		
		public VirtualDataSource (GridServerEventArgs args)
		{
			GridServer = args.GridServer;
			Metadata = args.Metadata;
		}
		
		// Defaults to false to opt in
		public virtual bool CanAddNewItem => false;
		
		public virtual VirtualRowBase AddNewItem() => null;
		
		internal void NotifyIsDirtyChanged() => _weakPropertyChanged.Target?.Invoke(this, new (nameof(IsDirty)));
		
		public abstract bool IsDirty { get; }
		
		public virtual void DiscardChanges()
		{
		}
		
		/// <summary>
		/// Sets the wait time to three times the default (300) before announcing the Reset.
		/// </summary>
		public void FireCollectionChanged()
		{
			ResetWaitTimeRemaining(3);
			_items.FireCollectionChanged();
		}

		public abstract void ItemUpdatedOnServer(int itemIndex);

		public static Type InferValueType(DataField fld) => fld.SerializableValueType;
		
		public abstract System.Threading.Tasks.Task InvalidateAllBSync();

		/// <summary>
		/// Handlers are kept in a WeakDelegate; NotifyIsDirtyChanged invokes its Target only when
		/// it is non-null.
		/// </summary>
		private WeakDelegate<PropertyChangedEventHandler> _weakPropertyChanged = new ();
		
		public event PropertyChangedEventHandler PropertyChanged
		{
			add => _weakPropertyChanged.Add(value);
			remove => _weakPropertyChanged.Remove(value);
		}


		protected const int InitialWaitTime = 100;
		private double _waitTimeRemaining = 300;
		private Stopwatch _lastWaitQuery = Stopwatch.StartNew();
		

		/// <summary>
		/// The stopwatch restarts only on a reset, so after more than 3000 ms since the last reset
		/// the next read drops the value to InitialWaitTime (100).
		/// </summary>
		public double WaitTimeRemaining
		{
			// Reset to fast after XX seconds of idle time
			get
			{
				if (_lastWaitQuery.ElapsedMilliseconds > 3000)
				{
					_lastWaitQuery.Restart ();
					_waitTimeRemaining = InitialWaitTime;
				}

				return _waitTimeRemaining;
			}
			set => _waitTimeRemaining = value;
		}

		public void ResetWaitTimeRemaining (int multiplier = 1)
		{
			_lastWaitQuery.Restart ();
			_waitTimeRemaining = InitialWaitTime * multiplier;
		}
	}
}
