// Stands in for the vendor library's logical-tree types of QuaneniaSoftware.ComponentModel (written from their callers in the syntax-editor control).
using System;
using System.Collections;

namespace QuaneniaSoftware.ComponentModel {

	/// <summary>
	/// A node of a logical tree: a parent and a list of children.
	/// </summary>
	public interface ILogicalTreeNode {
		IList Children { get; }
		ILogicalTreeNode Parent { get; set; }
	}

	/// <summary>
	/// A logical tree node that is found in a collection by a string key.
	/// </summary>
	public interface IKeyedLogicalTreeNode : ILogicalTreeNode {
		string Key { get; }
	}

	/// <summary>
	/// A listener of events that are delivered through a weak reference.
	/// </summary>
	public interface IWeakEventListener {
		bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e);
	}

	/// <summary>
	/// A base class for logical tree nodes.
	/// </summary>
	public abstract class LogicalTreeNodeBase : ILogicalTreeNode {

		private IList children;
		private ILogicalTreeNode parent;

		IList ILogicalTreeNode.Children {
			get {
				if (this.children == null)
					this.children = this.CreateChildren();
				return this.children;
			}
		}

		protected virtual IList CreateChildren() {
			return new LogicalTreeNodeCollection(this);
		}

		public ILogicalTreeNode Parent {
			get { return this.parent; }
			set {
				if (this.parent == value)
					return;
				this.parent = value;
				this.OnParentChanged();
			}
		}

		/// <summary>
		/// Called when the <see cref="Parent"/> property has changed.
		/// </summary>
		protected virtual void OnParentChanged() {}

		/// <summary>
		/// Releases the node; it is taken out of its parent's children.
		/// </summary>
		public virtual void Dispose() {
			if ((this.parent != null) && (this.parent.Children != null) && this.parent.Children.Contains(this))
				this.parent.Children.Remove(this);
			if (this.Disposed != null)
				this.Disposed(this, EventArgs.Empty);
		}

		public event EventHandler Disposed;

	}

	/// <summary>
	/// A collection of logical tree nodes that sets the parent of the nodes it holds.
	/// </summary>
	public class LogicalTreeNodeCollection : CollectionBase {

		private ILogicalTreeNode owner;
		private bool autoAssignParent = true;

		public LogicalTreeNodeCollection(ILogicalTreeNode owner) {
			this.owner = owner;
		}

		protected bool AutoAssignParent {
			get { return this.autoAssignParent; }
			set { this.autoAssignParent = value; }
		}

		protected ILogicalTreeNode OwnerCore {
			get { return this.owner; }
		}

		protected virtual int AddCore(object item) {
			return this.List.Add(item);
		}

		protected virtual void ClearCore() {
			this.List.Clear();
		}

		protected virtual void InsertCore(int index, object item) {
			this.List.Insert(index, item);
		}

		protected virtual void RemoveCore(object item) {
			this.List.Remove(item);
		}

		protected virtual void RemoveAtCore(int index) {
			this.List.RemoveAt(index);
		}

		protected virtual void SetCore(int index, object item) {
			this.List[index] = item;
		}

		public bool Contains(object item) {
			return this.InnerList.Contains(item);
		}

		public int IndexOf(object item) {
			return this.InnerList.IndexOf(item);
		}

		public ILogicalTreeNode this[int index] {
			get { return (ILogicalTreeNode)this.InnerList[index]; }
		}

		private void SetParent(object item, ILogicalTreeNode parent) {
			ILogicalTreeNode node = item as ILogicalTreeNode;
			if ((this.autoAssignParent) && (this.owner != null) && (node != null))
				node.Parent = parent;
		}

		protected override void OnInsertComplete(int index, object value) {
			this.SetParent(value, this.owner);
			base.OnInsertComplete(index, value);
		}

		protected override void OnRemoveComplete(int index, object value) {
			this.SetParent(value, null);
			base.OnRemoveComplete(index, value);
		}

		protected override void OnSetComplete(int index, object oldValue, object newValue) {
			this.SetParent(oldValue, null);
			this.SetParent(newValue, this.owner);
			base.OnSetComplete(index, oldValue, newValue);
		}

		protected override void OnClear() {
			foreach (object item in this.InnerList)
				this.SetParent(item, null);
			base.OnClear();
		}

	}

	/// <summary>
	/// A collection of keyed logical tree nodes, searchable by key.
	/// </summary>
	public class KeyedLogicalTreeNodeCollection : LogicalTreeNodeCollection {

		public KeyedLogicalTreeNodeCollection(ILogicalTreeNode owner) : base(owner) {}

		public virtual bool AllowDuplicateKeys {
			get { return false; }
		}

		public virtual bool AllowEmptyKeys {
			get { return false; }
		}

		public bool Contains(string key) {
			return this.IndexOf(key) != -1;
		}

		/// <summary>
		/// Gets the node with the key, or null.
		/// </summary>
		public IKeyedLogicalTreeNode this[string key] {
			get {
				int index = this.IndexOf(key);
				return (index == -1 ? null : (IKeyedLogicalTreeNode)this.InnerList[index]);
			}
		}

		public int IndexOf(string key) {
			for (int index = 0; index < this.InnerList.Count; index++) {
				IKeyedLogicalTreeNode node = this.InnerList[index] as IKeyedLogicalTreeNode;
				if ((node != null) && (node.Key == key))
					return index;
			}
			return -1;
		}

		protected override void OnValidate(object value) {
			base.OnValidate(value);
			IKeyedLogicalTreeNode node = value as IKeyedLogicalTreeNode;
			if (node == null)
				return;
			if ((!this.AllowEmptyKeys) && String.IsNullOrEmpty(node.Key))
				throw new ArgumentException("An item with an empty key cannot be added to the collection.");
		}

		protected override void OnInsert(int index, object value) {
			IKeyedLogicalTreeNode node = value as IKeyedLogicalTreeNode;
			if ((node != null) && (!this.AllowDuplicateKeys) && (!String.IsNullOrEmpty(node.Key)) && (this.IndexOf(node.Key) != -1))
				throw new ArgumentException("An item with the key '" + node.Key + "' is already in the collection.");
			base.OnInsert(index, value);
		}

	}

}
