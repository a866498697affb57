using System;
using System.Windows.Forms;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {
	/// <summary>
	/// Represents an abstract base class for a trigger.
	/// </summary>
	public abstract class Trigger : LogicalTreeNodeBase, IKeyedLogicalTreeNode {

		private bool allowInReadOnlyMode;
		private string key;

		/// <summary>
		/// Initializes a new instance of the <see cref="Trigger"/> class.
		/// </summary>
		protected Trigger(string key, bool allowInReadOnlyMode) {
			// Key and read-only flag are fixed at construction; neither has a setter.
			this.key = key;
			this.allowInReadOnlyMode = allowInReadOnlyMode;
		}

		/// <summary>
		/// Gets a value indicating whether it should be run when the document is read-only.
		/// </summary>
		/// <value>If <see langword="true"/>, the trigger should be run when the document is read-only; otherwise, <see langword="false"/>.</value>
		/// <remarks><i>Read-only</i> mode is defined as either the document or caret being read-only.</remarks>
		public bool AllowInReadOnlyMode {
			get { return this.allowInReadOnlyMode; }
		}
		
		/// <summary>
		/// Gets the key of this object.
		/// </summary>
		/// <value>The key of this object.</value>
		public string Key {
			get { 
				return this.key; 
			}
		}

	}

	/// <summary>
	/// Represents a shareable collection of <see cref="Trigger"/> items.
	/// </summary>
	public class TriggerCollection : KeyedLogicalTreeNodeCollection {

		/// <summary>
		/// Initializes a new instance of the <see cref="TriggerCollection"/> class.
		/// </summary>
		public TriggerCollection() : this(null) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="TriggerCollection"/> class.
		/// </summary>
		/// <param name="owner">The owner of this collection.</param>
		public TriggerCollection(ILogicalTreeNode owner) : base(owner) {}

		/// <summary>
		/// Adds an item to the collection.
		/// </summary>
		/// <param name="item">The <see cref="Trigger"/> instance to add.</param>
		/// <returns>The index at which the <see cref="Trigger"/> has been added.</returns>
		/// <exception cref="ArgumentException">item has already been added to the collection.</exception>
		public int Add(Trigger item) {
			return base.AddCore(item);
		}

		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		public void Clear() {
			base.ClearCore();
		}

		/// <summary>
		/// Removes the specified <see cref="Trigger"/> from the collection.
		/// </summary>
		/// <param name="item">The <see cref="Trigger"/> to remove from the collection.</param>
		public void Remove(Trigger item) {
			base.RemoveCore(item);
		}

		/// <summary>
		/// Gets a <see cref="Trigger"/> instance from this collection that has a matching <see cref="IKeyedLogicalTreeNode.Key"/>.
		/// </summary>
		public Trigger this[string key] { 
			get {
				// Returns null instead of throwing when no trigger has this key.
				int index = this.IndexOf(key);
				if (index != -1)
					return this[index]; 
				return null;
			}
		}

		/// <summary>
		/// Gets the <see cref="Trigger"/> at the specified index in the collection.
		/// </summary>
		public Trigger this[int index] { 
			get {
				return (Trigger)InnerList[index]; 
			}
		}
	}

	/// <summary>
	/// Represents event arguments for a <see cref="Trigger"/> event.
	/// </summary>
	public class TriggerEventArgs : EventArgs {
		private Trigger trigger;

		/// <summary>
		/// Initializes a new instance of the TriggerEventArgs class.
		/// </summary>
		public TriggerEventArgs(Trigger trigger) : base() {
			this.trigger = trigger;
		}

		/// <summary>
		/// Returns a <see cref="String"/> that represents the current <see cref="TriggerEventArgs"/>.
		/// </summary>
		/// <returns>
		/// A <see cref="String"/> that represents the current <see cref="TriggerEventArgs"/>.
		/// </returns>
		public override string ToString() {
			return "TriggerEventArgs{" + String.Format("Trigger={0}", this.trigger) + "}";
		}

		/// <summary>
		/// Gets the <see cref="Trigger"/>.
		/// </summary>
		public Trigger Trigger {
			get {
				return this.trigger;
			}
		}

	}
}
