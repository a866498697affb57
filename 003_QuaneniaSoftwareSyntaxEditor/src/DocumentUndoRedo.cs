using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using QuaneniaSoftware.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor
{
	#region UndoableModification

	[Serializable]
	internal class UndoableModification: IUndoableModification
	{

		// Fields
		private TextRange[] changes;
		private int length;
		private string name;
		private string previewText;
		private bool retainSelection;
		private int startOffset;
		private string text;
		private DocumentModificationType type;

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the UndoableModification class.
		/// </summary>
		/// <param name="modification">A <see cref="DocumentModification"/> that represents the base for the undoable modification.</param>
		/// <param name="changes">A list of changes.</param>
		internal UndoableModification(DocumentModification modification, TextRange[] changes)
		{
			this.changes = changes;

			this.length = modification.InsertedText.Length;
			// Keeps up to 21 characters so that Name can tell an overlong preview (more than 20)
			// and append an ellipsis; e.g. 30 inserted characters keep 21, shown as 20 plus "...".
			this.previewText = (this.length > 20 ? modification.InsertedText.Substring(0, 21) : modification.InsertedText);
			this.retainSelection = modification.HasFlag(DocumentModificationFlags.RetainSelection);
			this.startOffset = modification.StartOffset;
			this.text = modification.DeletedText;
			this.type = modification.Type;
		}

		/// <summary>
		/// Initializes a new instance of the UndoableModification class.
		/// </summary>
		/// <param name="document">The parent <see cref="Document"/>.</param>
		/// <param name="modification">The <see cref="UndoableModification"/> to reverse.</param>
		internal UndoableModification(Document document, UndoableModification modification)
		{
			// The changes array is shared with the source modification, not copied.
			changes = modification.changes;
			this.length = modification.length;
			name = modification.name;
			previewText = modification.previewText;
			retainSelection = modification.retainSelection;
			startOffset = modification.startOffset;
			text = modification.text;
			type = modification.type;
			
			// Choose a smaller preview text
			if (previewText != null)
				previewText = null;
			else
				previewText = (text != null && text.Length > 20 ? text.Substring(0, 21) : text);
			
			// Swap the length and text
			int length = this.length;
			// The reverse stores the deleted text's length and reads the currently inserted span
			// back from the document, so this must run before the reverse edit is applied.
			this.length = text.Length;
			text = document.GetSubstring(startOffset, length, LineTerminator.Newline);
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets the changes.
		/// </summary>
		internal TextRange[] Changes
		{
			get { return changes; }
		}
		#endregion
		
		#region CreateDocumentModification Method
		
		/// <summary>
		/// Creates a <see cref="DocumentModification"/> reverse-equivalent of this <see cref="UndoableModification"/>.
		/// </summary>
		/// <returns>A <see cref="DocumentModification"/> instance.</returns>
		internal DocumentModification CreateDocumentModification(Document document, bool isUndo)
		{
			// The Undo or Redo flag stops this modification from being recorded again as a new
			// undoable edit when the document reports the change.
			DocumentModificationFlags flags = (isUndo ? DocumentModificationFlags.Undo : DocumentModificationFlags.Redo);
			if (retainSelection)
				flags |= DocumentModificationFlags.RetainSelection;

			// The current text in the stored span becomes the deleted text and the saved text
			// becomes the inserted text, which reverses the edit.
			return new DocumentModification(
				document,
				type,
				startOffset,
				document.GetSubstring(startOffset, length, LineTerminator.Newline),
				text,
				flags);
		}
		#endregion

		#region Merge Method

		/// <summary>
		/// Merges the modification and associated list of changes with the existing undoable modification.
		/// </summary>
		/// <param name="modification">A <see cref="DocumentModification"/> that represents the base for the undoable modification.</param>
		/// <param name="changes">A list of changes.</param>
		/// <returns>A value indicating whether the modifications were merged.</returns>
		internal bool Merge(DocumentModification modification, TextRange[] changes, Document document)
		{
			// Merges only typing that inserts without deleting and that starts exactly where this
			// modification's inserted span ends; e.g. start 10, length 3 merges a keystroke at
			// offset 13.
			if ((type == DocumentModificationType.Typing) && (modification.Type == DocumentModificationType.Typing) && (modification.DeletedText.Length == 0) && (startOffset + length == modification.StartOffset))
			{
				// A single typed character that the document does not allow to be merged
				//   always starts a new undo modification
				if ((modification.DeletedText == "") && (modification.InsertedText != null) && (modification.InsertedText.Length == 1))
					if (!document.CanMergeTypingIntoUndoBuffer(modification.InsertedText[0]))
						return false;


				// Appends the new ranges after the existing ones so that undo removes every range
				// marked by the merged keystrokes.
				if (changes != null)
				{
					TextRange[] originalChanges = this.changes;
					this.changes = new TextRange[this.changes.Length + changes.Length];
					Array.Copy(originalChanges, 0, this.changes, 0, originalChanges.Length);
					Array.Copy(changes, 0, this.changes, originalChanges.Length, changes.Length);
				}

				length += modification.InsertedText.Length;
				// Grows the preview only until it exceeds 20 characters, capping it at 21 so Name
				// still shows the ellipsis.
				if (previewText.Length <= 20)
				{
					// Add some more preview characters
					string newPreview = (modification.InsertedText.Length > 20 ? modification.InsertedText.Substring(0, 21) : modification.InsertedText);
					previewText = (((previewText.Length + newPreview.Length) > 20) ? (previewText + newPreview).Substring(0, 21) : previewText + newPreview);
				}

				return true;
			}
			else
				return false;
		}
		#endregion

		#region IUndoableModification Members

		/// <summary>
		/// Gets the name of the undoable modification.
		/// </summary>
		public string Name
		{
			get
			{
				if (!string.IsNullOrEmpty(name)) return name;
				if (type == DocumentModificationType.Typing) 
				{
					// Newlines become spaces so the name stays on one line in menus and lists.
					string preview = (previewText != null ? previewText : text).Replace('\n', ' ');
					if (preview.Length > 20)
						preview = preview.Substring(0, 20) + "...";
					return DocumentModification.GetName(type) + " \"" + preview + "\"";
				}
				else
					return DocumentModification.GetName(type);
			}
			set { name = value; }
		}

		/// <summary>
		/// Gets the type of the undoable modification.
		/// </summary>
		public DocumentModificationType Type
		{
			get { return type; }
		}
		#endregion

	}
	#endregion

	#region UndoableModificationGroup

	[Serializable]
	internal class UndoableModificationGroup: DisposableObject, ISerializable, IUndoableModification
	{
		#region Fields
		private string name;
		private TextRange selectionRange = TextRange.Deleted;
		private UndoableModificationStack stack;
		private DocumentModificationType type;
		#endregion
		
		#region Constructor

		/// <summary>
		/// Initializes a new instance of the UndoableModificationGroup class.
		/// </summary>
		/// <param name="type">The type of the <see cref="UndoableModificationGroup"/> to create.</param>
		internal UndoableModificationGroup(DocumentModificationType type)
		{
			this.type = type;
			this.stack = new UndoableModificationStack();
			// A group must never trim its own children, so its stack has no practical limit.
			this.stack.Capacity = Int32.MaxValue;
		}

		/// <summary>
		/// Initializes a new instance of the UndoableModificationGroup class.
		/// </summary>
		/// <param name="info">The SerializationInfo to populate with data.</param>
		/// <param name="context">The destination for this serialization.</param>
		protected UndoableModificationGroup(SerializationInfo info, StreamingContext context)
		{

			this.name = info.GetString("name");
			this.selectionRange = (TextRange)info.GetValue("selectionRange", typeof(TextRange));
			this.stack = (UndoableModificationStack)info.GetValue("stack", typeof(UndoableModificationStack));
			this.type = (DocumentModificationType)info.GetValue("type", typeof(DocumentModificationType));
		}
		#endregion
		
		#region CloneForOtherStack Method
		
		/// <summary>
		/// Clones the current <see cref="UndoableModificationGroup"/> and makes necessary replacements if the clone needs to be placed on the other stack.
		/// </summary>
		/// <param name="document">The parent <see cref="Document"/>.</param>
		/// <param name="isUndo"><see langword="true"/> if the clone needs to placed as an undo modification; otherwise, <see langword="false"/>.</param>
		/// <returns>A <see cref="UndoableModificationGroup"/> instance.</returns>
		internal UndoableModificationGroup CloneForOtherStack(Document document, bool isUndo)
		{
			UndoableModificationGroup clone = new UndoableModificationGroup(this.type);
			clone.selectionRange = selectionRange;
			// Children are replayed in reverse order, the last edit first, which is the order an
			// undo of a sequence needs.
			clone.stack.CopyAndReverseFrom(this.stack);
			for (int i = 0; i < clone.stack.Count; i++)
			{
				if (clone.stack[i] is UndoableModification)
				{
					UndoableModification modification = (UndoableModification)clone.stack[i];
					// The reverse entry is built from the document before the edit is performed,
					// because its constructor reads the text that the edit will replace.
					clone.stack[i] = new UndoableModification(document, modification);
					TextRange selectionRange = TextRange.Deleted;
					// Only on undo, and only for the last child replayed, is the group's saved
					// selection restored; every other step passes Deleted.
					if ((isUndo) && (i == clone.stack.Count - 1))
						selectionRange = clone.selectionRange;
					document.PerformUndoRedoModification(modification, isUndo, selectionRange);
				}
				else if (clone.stack[i] is UndoableModificationGroup)
					clone.stack[i] = ((UndoableModificationGroup)clone.stack[i]).CloneForOtherStack(document, isUndo);
			}
			return clone;
		}
		#endregion
		
		#region Properties

		/// <summary>
		/// Gets or sets the <see cref="TextRange"/> of the selection.
		/// </summary>
		internal TextRange SelectionRange
		{
			get { return selectionRange; }
			set { selectionRange = value; }
		}

		/// <summary>
		/// Gets the undoable modification stack.
		/// </summary>
		internal UndoableModificationStack Stack
		{
			get { return stack; }
		}
		#endregion
		
		#region Dispose Method
		
		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="DisposableObject"/> object and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if ((disposing) && (stack != null))
			{
				stack.Clear();
				stack = null;
			}

			base.Dispose(disposing);
		}
		#endregion

		#region ISerializable Members
		
		/// <summary>
		/// Gets the <see cref="SerializationInfo"/> with the data needed to serialize the target object.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> to populate with data.</param>
		/// <param name="context">The destination for this serialization.</param>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("name", this.name);
			info.AddValue("selectionRange", this.selectionRange);
			info.AddValue("stack", this.stack);
			info.AddValue("type", this.type);
		}
		#endregion

		#region IUndoableModification Members

		/// <summary>
		/// Gets or sets the name of the undoable modification.
		/// </summary>
		public string Name
		{
			get
			{
				if ((!string.IsNullOrEmpty(name))) return name;
				return DocumentModification.GetName(type);
			}
			set { name = value; }
		}

		/// <summary>
		/// Gets the type of the undoable modification.
		/// </summary>
		public DocumentModificationType Type
		{
			get { return type; }
		}
		#endregion

	}
	#endregion

	#region UndoableModificationStack
	
	/// <summary>
	/// Represents a stack of <see cref="IUndoableModification"/> objects.
	/// </summary>
	[Serializable]
	public class UndoableModificationStack: DisposableObject, ISerializable, ICollection
	{

		// Fields
		private int capacity = 100;
		/// <summary>
		/// Index of the save point in the list, or -1 when there is none; it must be moved or
		/// cleared whenever items are removed.
		/// </summary>
		private int savePointIndex = -1;
		private ArrayList stack;

		#region Events

		/// <summary>
		/// Occurs when the capacity changes.
		/// </summary>
		public event EventHandler CapacityChanged;
		#endregion
		
		#region Constructor
		
		/// <summary>
		/// Initializes a new instance of the UndoableModificationStack class.
		/// </summary>
		internal UndoableModificationStack()
		{
			stack = new ArrayList();
		}

		/// <summary>
		/// Initializes a new instance of the UndoableModificationStack class.
		/// </summary>
		/// <param name="info">The SerializationInfo to populate with data.</param>
		/// <param name="context">The destination for this serialization.</param>
		protected UndoableModificationStack(SerializationInfo info, StreamingContext context)
		{
			stack = new ArrayList((object[])info.GetValue("stack", typeof(object[])));
			this.capacity = info.GetInt32("capacity");
			this.savePointIndex = info.GetInt32("savePointIndex");
		}
		#endregion
		
		#region Clear Method

		/// <summary>
		/// Clears the stack.
		/// </summary>
		internal void Clear()
		{
			this.stack.Clear();
			savePointIndex = -1;
		}
		#endregion
		
		#region CopyAndReverseFrom Method
		
		/// <summary>
		/// Copies the specified stack into this one in reverse order.
		/// </summary>
		/// <param name="otherStack">Another <see cref="UndoableModificationStack"/> instance to copy from.</param>
		internal void CopyAndReverseFrom(UndoableModificationStack otherStack)
		{
			Clear();
			// Index 0 is the bottom of the stack, so the reversal makes the other stack's bottom
			// item the new top.
			object[] items = otherStack.stack.ToArray();
			Array.Reverse(items);
			stack.AddRange(items);
		}
		#endregion
		
		#region Properties

		/// <summary>
		/// Gets a value indicating whether the stack contains a save point.
		/// </summary>
		internal bool ContainsSavePoint
		{
			get { return (savePointIndex != -1); }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the top of the stack is the save point.
		/// </summary>
		internal bool IsAtSavePoint
		{
			get { return (savePointIndex != -1) && (savePointIndex == stack.Count - 1); }
			// Setting true marks the current top item; setting false removes any save point.
			set { savePointIndex = (value ? stack.Count - 1 : -1); }
		}

		/// <summary>
		/// Returns an <see cref="IUndoableModification"/> from the top of the stack without removing it.
		/// </summary>
		/// <returns>An <see cref="IUndoableModification"/> instance.</returns>
		public IUndoableModification Peek()
		{
			if (stack.Count == 0)
				return null;

			return (IUndoableModification)stack[stack.Count - 1];
		}
		#endregion

		#region Pop Method
		
		/// <summary>
		/// Removes and returns an <see cref="IUndoableModification"/> at the top of the stack.
		/// </summary>
		/// <returns>An <see cref="IUndoableModification"/> instance.</returns>
		internal IUndoableModification Pop()
		{
			if (stack.Count == 0)
				return null;

			// Popping the save-point item means the stack no longer holds it.
			if (this.IsAtSavePoint)
				this.savePointIndex = -1;

			IUndoableModification result = (IUndoableModification)stack[stack.Count - 1];
			stack.RemoveAt(stack.Count - 1);
			return result;
		}
		#endregion
		#region Push Method
		
		/// <summary>
		/// Inserts an <see cref="IUndoableModification"/> object at the top of the stack.
		/// </summary>
		/// <param name="modification">An <see cref="IUndoableModification"/> instance.</param>
		/// <returns>A value indicating whether capacity is exceeded and the bottom of the stack trimmed.</returns>
		internal bool Push(IUndoableModification modification)
		{
			stack.Add(modification);
			return this.ShrinkStackToCapacity();
		}
		#endregion
		
		#region ShrinkStackToCapacity Method
		
		/// <summary>
		/// Shrinks the stack based on the current capacity.
		/// </summary>
		/// <returns>A value indicating whether the capacity was exceeded and the stack was shrunk.</returns>
		private bool ShrinkStackToCapacity()
		{
			// A negative capacity means no limit.
			if ((capacity >= 0) && (stack.Count > capacity))
			{
				int trimCount = stack.Count - capacity;
				// Trimming removes items from the bottom, so the save point shifts down by the
				// trim count; if it falls off, it becomes -1. E.g. index 5 with 3 trimmed becomes
				// 2, while index 1 becomes -1.
				savePointIndex = System.Math.Max(-1, savePointIndex - trimCount);
				
				stack.RemoveRange(0, trimCount);
				
				return true;
			}
			else
				return false;
		}
		#endregion

		#region Indexer

		/// <summary>
		/// Gets or sets an item at the specified index.
		/// </summary>
		internal IUndoableModification this[int index]
		{
			get { return (IUndoableModification)stack[index]; }
			set { stack[index] = value; }
		}
		#endregion
		
		#region Capacity Property
		
		/// <summary>
		/// Gets or sets the capacity of the stack.
		/// </summary>
		public int Capacity
		{
			get { return capacity; }
			set
			{
				if (capacity != value)
				{
					capacity = value;
					// Lowering the capacity trims the stack immediately, before listeners are told
					// of the change.
					this.ShrinkStackToCapacity();
					
					this.OnCapacityChanged(EventArgs.Empty);
				}
			}
		}
		#endregion
		
		#region CopyTo Method (ICollection)
		
		/// <summary>
		/// Copies the entire <see cref="ICollection"/> object to a compatible one-dimensional <see cref="Array"/>, starting at the specified index of the target array.
		/// </summary>
		/// <param name="array">The one-dimensional <see cref="Array"/> that is the destination of the elements copied from <see cref="ICollection"/>. The <see cref="Array"/> must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
		public void CopyTo(Array array, int arrayIndex)
		{
			stack.CopyTo(array, arrayIndex);
		}
		#endregion
		
		#region Count Property (ICollection)
		
		/// <summary>
		/// Gets the number of items in the stack.
		/// </summary>
		public int Count
		{
			get { return stack.Count; }
		}
		#endregion
		
		#region Dispose Method
		
		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="DisposableObject"/> object and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.stack != null)
				{
					this.stack.Clear();
					this.stack = null;
				}
				
				this.savePointIndex = -1;
			}

			base.Dispose(disposing);
		}
		#endregion
		
		#region GetEnumerator Method (IEnumerable)

		/// <summary>
		/// Returns an enumerator that can iterate through a collection.
		/// </summary>
		/// <returns>An <see cref="IEnumerator"/> that can be used to iterate through the collection</returns>
		public IEnumerator GetEnumerator()
		{
			return this.stack.GetEnumerator();
		}
		#endregion
		
		#region GetName Method
		
		/// <summary>
		/// Returns the name of the undoable modification at the specified index.
		/// </summary>
		/// <param name="index">A zero-based index.</param>
		/// <returns>The name of the undoable modification.</returns>
		public string GetName(int index)
		{
			// Index 0 is the bottom (oldest) item, not the top.
			if ((index < 0) || (index >= this.stack.Count))
				throw new IndexOutOfRangeException("The specified undoable stack modification index is out of range.");

			return ((IUndoableModification)this.stack[index]).Name;
		}
		#endregion
		
		#region IsSynchronized Property (ICollection)
		
		/// <summary>
		/// Gets a value indicating whether access to the <see cref="ICollection"/> object is synchronized (thread safe).
		/// </summary>
		/// <returns>A value of <see langword="true"/> if access to the <see cref="ICollection"/> object is synchronized (thread safe); otherwise, <see langword="false"/>.</returns>
		public bool IsSynchronized
		{
			get { return false; }
		}
		#endregion
		
		#region OnCapacityChanged Method
		
		/// <summary>
		/// Raises the CapacityChanged event.
		/// </summary>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		protected virtual void OnCapacityChanged(EventArgs e)
		{
			if (this.CapacityChanged != null)
				this.CapacityChanged(this, e);
		}
		#endregion
		
		#region SyncRoot Property (ICollection)
		
		/// <summary>
		/// Gets an object that can be used to synchronize access to the <see cref="ICollection"/> object.
		/// </summary>
		/// <returns>An object that can be used to synchronize access to the <see cref="ICollection"/> object.</returns>
		public object SyncRoot
		{
			get { return this; }
		}
		#endregion

		#region ISerializable Members
		
		/// <summary>
		/// Gets the <see cref="SerializationInfo"/> with the data needed to serialize the target object.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> to populate with data.</param>
		/// <param name="context">The destination for this serialization.</param>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("stack", this.stack.ToArray());
			info.AddValue("capacity", this.capacity);
			info.AddValue("savePointIndex", this.savePointIndex);
		}
		#endregion
	}
	#endregion
	
	#region UndoRedo

	/// <summary>
	/// Represents a container of undoable and redoable modifications.
	/// </summary>
	[Serializable]
	public class UndoRedo: DisposableObject, ISerializable
	{

		#region Fields

		private Document document;
		private Stack groups;
		private UndoableModificationStack undoStack;
		private int undoStackCapacity;
		private UndoableModificationStack redoStack;
		private SavePointType savePointType = SavePointType.Original;
		private TextRangeLayer savedChangesLayer;
		private object tag;
		private TextRangeLayer unsavedChangesLayer;

		#endregion
		
		#region Constructor
		
		/// <summary>
		/// Initializes a new instance of the UndoRedo class.
		/// </summary>
		/// <param name="document">The <see cref="Document"/> that will undo and redo modifications.</param>
		internal UndoRedo(Document document)
		{
			this.document = document;
			undoStack = new UndoableModificationStack();
			redoStack = new UndoableModificationStack();
			undoStackCapacity = undoStack.Capacity;

			redoStack.CapacityChanged += new EventHandler(redoStack_CapacityChanged);
			undoStack.CapacityChanged += new EventHandler(undoStack_CapacityChanged);

			this.unsavedChangesLayer = new TextRangeLayer("Unsaved Changes");
			this.savedChangesLayer = new TextRangeLayer("Saved Changes");
		}

		/// <summary>
		/// Initializes a new instance of the UndoRedo class.
		/// </summary>
		/// <param name="info">The SerializationInfo to populate with data.</param>
		/// <param name="context">The destination for this serialization.</param>
		protected UndoRedo(SerializationInfo info, StreamingContext context)
		{
			object[] items = (object[])info.GetValue("groups", typeof(object[]));
			if (items != null)
			{
				Array.Reverse(items);
				this.groups = new Stack(items);
			}
			this.undoStack = (UndoableModificationStack)info.GetValue("undoStack", typeof(UndoableModificationStack));
			this.undoStackCapacity = info.GetInt32("undoStackCapacity");
			this.redoStack = (UndoableModificationStack)info.GetValue("redoStack", typeof(UndoableModificationStack));
			this.savedChangesLayer = (TextRangeLayer)info.GetValue("savedChangesLayer", typeof(TextRangeLayer));
			this.savePointType = (SavePointType)info.GetValue("savePointType", typeof(SavePointType));
			this.unsavedChangesLayer = (TextRangeLayer)info.GetValue("unsavedChangesLayer", typeof(TextRangeLayer));

			this.redoStack.CapacityChanged += new EventHandler(redoStack_CapacityChanged);
			this.undoStack.CapacityChanged += new EventHandler(undoStack_CapacityChanged);
		}
		#endregion

		#region Deserialize Method

		/// <summary>
		/// Deserializes an <see cref="UndoRedo"/> instance from the specified stream.
		/// </summary>
		/// <param name="doc">The <see cref="Document"/> to use.</param>
		/// <returns>A new <see cref="UndoRedo"/> instance.</returns>
		internal static UndoRedo Deserialize(Document doc, Stream stream)
		{
			UndoRedo undoRedo = (UndoRedo)new LINQPad.FastSerializer(typeof(UndoRedo).Module).DeserializeValue(new BinaryReader(stream), null);
			undoRedo.document = doc;
			return undoRedo;
		}
		#endregion

		#region Event Handlers
		
		#region redoStack_CapacityChanged
		
		/// <summary>
		/// Called when the capacity of the redo stack changes.
		/// </summary>
		/// <param name="sender">The object where the event handler is attached.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void redoStack_CapacityChanged(object sender, EventArgs e)
		{
			// Once trimming drops the saved entry from the redo stack, that save point can no
			// longer be reached.
			if ((this.savePointType == SavePointType.RedoModification) && (!this.redoStack.ContainsSavePoint))
				this.savePointType = SavePointType.None;
		}
		#endregion

		#region undoStack_CapacityChanged

		/// <summary>
		/// Called when the capacity of the undo stack changes.
		/// </summary>
		/// <param name="sender">The object where the event handler is attached.</param>
		/// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
		private void undoStack_CapacityChanged(object sender, EventArgs e)
		{
			// Only a reduction can drop the oldest entries, after which undo cannot get back to
			// the original state.
			if ((this.savePointType == SavePointType.Original) && (this.undoStack.Capacity < this.undoStackCapacity))
				this.savePointType = SavePointType.None;

			this.undoStackCapacity = this.undoStack.Capacity;
		}
		#endregion
		#endregion
		
		#region AddModification Method
		
		/// <summary>
		/// Adds the specified modification.
		/// </summary>
		/// <param name="modification">The modification to add.</param>
		private void AddModification(DocumentModification modification)
		{
			TextRange[] changes = null;

			// Marking enabled
			if (this.document.LineModificationMarkingEnabled)
				changes = unsavedChangesLayer.Merge(new TextRange(modification.StartOffset, modification.InsertionEndOffset));

			// Configure modification
			UndoableModification undoableModification = new UndoableModification(modification, changes);

			// Add to appropriate stack
			if (groups != null)
				((UndoableModificationGroup)groups.Peek()).Stack.Push(undoableModification);
			else
			{
				// The enable states change when undo was empty or redo is about to be cleared.
				bool enabledStatesChanged = ((undoStack.Count == 0) || (redoStack.Count > 0));
				UndoRedoStateChangeType changeType = UndoRedoStateChangeType.Add;
				// Check for merge
				if (undoStack.Count > 0)
				{
					// Never merges into the saved entry, so that undoing back to the save point
					// still restores the saved text.
					if (!undoStack.IsAtSavePoint)
						if (undoStack.Peek() is UndoableModification)
						{
							UndoableModification previousModification = (UndoableModification)undoStack.Peek();
							if (previousModification.Merge(modification, changes, this.document))
							{
								// The merged entry is popped and then pushed again below, so the
								// capacity check and event run as for a new entry.
								undoStack.Pop();
								undoableModification = previousModification;
								changeType = UndoRedoStateChangeType.AddMerge;

							}
						}
				}

				// Once trimming drops entries, the original state can no longer be reached by
				// undo.
				if (undoStack.Push(undoableModification))
					if (savePointType == SavePointType.Original)
						savePointType = SavePointType.None;
				redoStack.Clear();
				if (savePointType == SavePointType.RedoModification)
					savePointType = SavePointType.None;

				this.document.OnUndoRedoStateChanged(new UndoRedoStateChangedEventArgs(this.document, undoableModification, changeType, enabledStatesChanged));
			}

		}
		#endregion

		#region ApplyUndoRedoChanges Method
		
		/// <summary>
		/// Applies the undo/redo changes.
		/// </summary>
		/// <param name="isUndo">A value indicating whether the modification was undone.</param>
		/// <param name="changes">The changes that occurred during the modification.</param>
		internal void ApplyUndoRedoChanges(bool isUndo, TextRange[] changes)
		{
			if (isUndo)
			{
				foreach (TextRange change in changes)
				{
					this.unsavedChangesLayer.Remove(change);
					this.savedChangesLayer.Remove(change);
				}
			}
			else
			{
				foreach (TextRange change in changes)
					if ((this.savePointType == SavePointType.RedoModification) || (this.undoStack.IsAtSavePoint))
						this.savedChangesLayer.Merge(change);
					else
						this.unsavedChangesLayer.Merge(change);
			}
		}
		#endregion

		#region ClearInternal Method
		
		/// <summary>
		/// Clears the internal stacks.
		/// </summary>
		/// <param name="originalModificationAvailable">A value indicating whether an original modification is available.</param>
		internal void ClearInternal(bool originalModificationAvailable)
		{
			bool enabledStatesChanged = ((undoStack.Count > 0) || (redoStack.Count > 0));

			// The original save point is kept only when the current text counts as the original,
			// as after a programmatic replacement.
			this.savePointType = (originalModificationAvailable ? SavePointType.Original : SavePointType.None);
			undoStack.Clear();
			redoStack.Clear();

			this.document.OnUndoRedoStateChanged(new UndoRedoStateChangedEventArgs(this.document, null, UndoRedoStateChangeType.Clear, enabledStatesChanged));
		}
		#endregion
		
		#region GetChangeTypeForTextRange Method
		
		/// <summary>
		/// Returns the <see cref="UndoableModificationChangeType"/> for the specified <see cref="TextRange"/>.
		/// </summary>
		/// <param name="textRange">The text range.</param>
		/// <returns>An <see cref="UndoableModificationChangeType"/> value.</returns>
		internal UndoableModificationChangeType GetChangeTypeForTextRange(TextRange textRange)
		{
			if (this.document.LineModificationMarkingEnabled)
			{
				// Is a change not yet saved?  Must check before any save points
				if (unsavedChangesLayer.OverlapsWith(textRange))
					return UndoableModificationChangeType.UnsavedChanges;

				// Is a change already saved?  Check after unsaved changes because the text range may
				// overlap a saved change as well as an unsaved change at the same time
				if (savedChangesLayer.OverlapsWith(textRange))
					return UndoableModificationChangeType.SavedChanges;
			}

			// No changes
			return UndoableModificationChangeType.None;
		}
		#endregion

		#region MarkAsSavePoint Method
		
		/// <summary>
		/// Marks the appropriate modification to track the document's save state.
		/// </summary>
		internal void MarkAsSavePoint()
		{
			if (this.undoStack.Count > 0)
			{
				this.savePointType = SavePointType.UndoModification;
				this.undoStack.IsAtSavePoint = true;
				// Only one stack may hold the save point at a time.
				this.redoStack.IsAtSavePoint = false;				
			}
			else
			{
				this.savePointType = SavePointType.Original;
				this.undoStack.IsAtSavePoint = false;
				this.redoStack.IsAtSavePoint = false;
			}

			// Merge and discard "unsaved" changes
			if (this.document.LineModificationMarkingEnabled)
			{
				// Moves all unsaved ranges into the saved layer before clearing it, so lines
				// edited before the save stay marked as saved.
				for (int i = this.unsavedChangesLayer.Count - 1; i >= 0; i--)
					this.savedChangesLayer.Merge(this.unsavedChangesLayer[i]);

				this.unsavedChangesLayer.ClearInternal();
			}
		}
		#endregion

		#region NotifyDocumentTextChangedPreUIUpdate Method
		
		/// <summary>
		/// Notifies the UndoRedo instance that the document's text has changed just before the UI has been updated.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		internal void NotifyDocumentTextChangedPreUIUpdate(DocumentModificationEventArgs e)
		{
			// Marking enabled
			if (this.document.LineModificationMarkingEnabled)
			{
				this.unsavedChangesLayer.NotifyDocumentTextChanged(e);
				this.savedChangesLayer.NotifyDocumentTextChanged(e);
			}

			// Add as undoable modification
			if ((!e.Modification.HasFlag(DocumentModificationFlags.Undo)) && (!e.Modification.HasFlag(DocumentModificationFlags.Redo)) && (!e.Modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement)))
				AddModification(e.Modification);
		}
		#endregion

		#region NotifyDocumentTextChangedPostUIUpdate Method
		
		/// <summary>
		/// Notifies the UndoRedo instance that the document's text has changed just after the UI has been updated.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		internal void NotifyDocumentTextChangedPostUIUpdate(DocumentModificationEventArgs e)
		{
			if (e.Modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement))
				// Always set to false
				this.document.Modified = false;
			else if ((!e.Modification.HasFlag(DocumentModificationFlags.Redo)))
			{
				if (e.Modification.HasFlag(DocumentModificationFlags.Undo))
				{
					// If at the original modification and undosStack is empty, set not modified
					if ((this.savePointType == SavePointType.Original) && (this.undoStack.Count == 0))
						this.document.Modified = false;
					else
						// If saved on a specific undo modification, check if at the right position
						this.document.Modified = ((this.savePointType != SavePointType.UndoModification) || (!this.undoStack.IsAtSavePoint));
				}
				else
					// If any other modification, the document is modified
					this.document.Modified = true;
			}
		}
		#endregion

		#region NotifyDocumentTextChanging Method
		
		/// <summary>
		/// Notifies the UndoRedo instance that the document's text is changing.
		/// </summary>
		/// <param name="e">A <see cref="DocumentModificationEventArgs"/> that contains the event data.</param>
		internal void NotifyDocumentTextChanging(DocumentModificationEventArgs e)
		{
			if (e.Modification.HasFlag(DocumentModificationFlags.ProgrammaticTextReplacement))
			{
				// Clear
				this.ClearInternal(true);
			}

			// Marking enabled
			if (this.document.LineModificationMarkingEnabled)
			{
				this.unsavedChangesLayer.NotifyDocumentTextChanging(e);
				this.savedChangesLayer.NotifyDocumentTextChanging(e);
			}
		}
		#endregion
		
		#region NotifyLineModificationMarkingEnabledChanged Method

		/// <summary>
		/// Notifies the UndoRedo instance that the LineModificationMarkingEnabled property has changed on the document.
		/// </summary>
		internal void NotifyLineModificationMarkingEnabledChanged()
		{
			// Turning marking on clears the history, since earlier edits have no recorded ranges
			// to remove on undo.
			if (this.document.LineModificationMarkingEnabled)
				this.ClearInternal(true);
			else
			{
				this.unsavedChangesLayer.ClearInternal();
				this.savedChangesLayer.ClearInternal();
			}
		}
		#endregion

		#region PrintUndoStack Method
		
		/// <summary>
		/// Prints the undo stack to the trace listeners.
		/// </summary>
		internal void PrintUndoStack()
		{
			for (int i = this.undoStack.Count - 1; i >= 0; i--)
			{
				Trace.Write(string.Format("Undo {0}: Name=\"{1}\"", i, this.undoStack[i].Name));

				if (this.undoStack[i] is UndoableModification)
				{
					TextRange[] changes = ((UndoableModification)this.undoStack[i]).Changes;
					if ((changes != null) && (changes.Length > 0))
					{
						Trace.Write(" Changes=");
						foreach (TextRange change in changes)
							Trace.Write(change);
					}
				}
				Trace.WriteLine("");
			}

			Trace.WriteLine("SavePointType: " + this.savePointType.ToString());
		}
		#endregion

		#region UpdateSavePointForUndoStackChange Method
		
		/// <summary>
		/// Updates the save points due to an undo stack change.
		/// </summary>
		private void UpdateSavePointForUndoStackChange()
		{
			switch (this.savePointType)
			{
				case SavePointType.Original:
					// Always can remove the save point if at the top of the undo stack
					this.savePointType = SavePointType.None;
					break;
				case SavePointType.UndoModification:
					// Remove the save point if no longer in the undo stack
					if (!this.undoStack.ContainsSavePoint)
						this.savePointType = SavePointType.None;
					break;
			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets a value indicating whether a redo can be performed.
		/// </summary>
		public bool CanRedo
		{
			get { return redoStack.Count > 0; }
		}

		/// <summary>
		/// Gets a value indicating whether an undo can be performed.
		/// </summary>
		public bool CanUndo
		{
			get { return undoStack.Count > 0; }
		}

		/// <summary>
		/// Gets the redo stack.
		/// </summary>
		public UndoableModificationStack RedoStack
		{
			get { return this.redoStack; }
		}

		/// <summary>
		/// Gets or sets a user-defined object that stores data about the undo redo instance.
		/// </summary>
		public object Tag
		{
			get { return this.tag; }
			set { this.tag = value; }
		}

		/// <summary>
		/// Gets the undo stack.
		/// </summary>
		public UndoableModificationStack UndoStack
		{
			get { return this.undoStack; }
		}
		#endregion

		#region Clear Method
		
		/// <summary>
		/// Clears the undo and redo stacks.
		/// </summary>
		public void Clear()
		{
			this.ClearInternal(false);
		}
		#endregion
		
		#region Dispose Method
		
		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="DisposableObject"/> object and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Errors while detaching handlers are ignored so that the rest of disposal still
				// runs.
				try
				{
					if (this.redoStack != null)
						this.redoStack.CapacityChanged -= new EventHandler(redoStack_CapacityChanged);
					if (this.undoStack != null)
						this.undoStack.CapacityChanged -= new EventHandler(undoStack_CapacityChanged);
				}
				catch
				{
				}

				this.document = null;
				
				if (this.groups != null)
				{
					this.groups.Clear();
					this.groups = null;
				}

				if (this.undoStack != null)
				{
					this.undoStack.Clear();
					this.undoStack = null;
				}
				if (this.redoStack != null)
				{
					this.redoStack.Clear();
					this.redoStack = null;
				}
			}
			
			base.Dispose(disposing);
		}
		#endregion

		#region EndGroup Method

		/// <summary>
		/// Completes a group.
		/// </summary>
		public void EndGroup()
		{
			// No group to end
			if (this.groups == null)
				return;

			UndoableModificationGroup group = (UndoableModificationGroup)this.groups.Pop();
			// Only ending the outermost group commits anything; inner groups already sit inside
			// their parent.
			if (this.groups.Count == 0)
			{
				this.groups = null;
				bool enabledStatesChanged = false;

				// If valid undo modification was added, save it to the undo stack
				if (group.Stack.Count > 0)
				{
					enabledStatesChanged = ((undoStack.Count == 0) || (redoStack.Count > 0));
					// A group holding a single entry is unwrapped so the stack keeps just that
					// entry and its own name.
					if (group.Stack.Count == 1)
					{
						if (this.undoStack.Push(group.Stack[0]))
							this.UpdateSavePointForUndoStackChange();
					}
					else if (this.undoStack.Push(group))
						this.UpdateSavePointForUndoStackChange();
					this.redoStack.Clear();
					if (savePointType == SavePointType.RedoModification)
						savePointType = SavePointType.None;
				}

				// Call event
				this.document.OnUndoRedoStateChanged(new UndoRedoStateChangedEventArgs(this.document, group, UndoRedoStateChangeType.TopLevelGroupEnded, enabledStatesChanged));
			}
		}
		#endregion
		#region Redo Method
		
		/// <summary>
		/// Performs a redo.
		/// </summary>
		public void Redo()
		{
			if (this.redoStack.Count == 0)
				return;

			// Enable states change when undo was empty or redo is about to become empty.
			bool enabledStatesChanged = ((undoStack.Count == 0) || (redoStack.Count == 1));
			bool wasAtSavePoint = this.redoStack.IsAtSavePoint;

			IUndoableModification modification = this.redoStack.Pop();
			IUndoableModification newModification = null;
			bool endProgrammaticCompilationUnitUpdateManagement = false;

			try
			{
				// Suspend selection events
				this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.SuspendSelectionEvents));

				// Special-case handling for Replace All to reparse the entire document at the end
				if (modification.Name == "Replace all")
				{
					endProgrammaticCompilationUnitUpdateManagement = this.document.InReplaceAll = true;
					this.document.SuspendParsing();
				}

				// Perform the redo
				if (modification is UndoableModification)
				{
					// Built before the redo is performed, since it reads the text that the redo
					// will replace.
					newModification = new UndoableModification(document, (UndoableModification)modification);
					this.document.PerformUndoRedoModification((UndoableModification)modification, false, TextRange.Deleted);
				}
				else
				{
					if (modification is UndoableModificationGroup)
						newModification = ((UndoableModificationGroup)modification).CloneForOtherStack(document, false);
				}

				// Add to undo stack
				if (this.undoStack.Push(newModification))
					this.UpdateSavePointForUndoStackChange();

				// The save point moves back to the undo stack along with the entry that carried
				// it.
				if (wasAtSavePoint)
				{
					this.savePointType = SavePointType.UndoModification;
					this.undoStack.IsAtSavePoint = true;
				}

				this.document.Modified = !wasAtSavePoint;
			}
			finally
			{
				// Resume selection events
				this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.ResumeSelectionEvents));

				// Reset in finally so a failed redo still resumes selection events and parsing.
				this.document.InReplaceAll = false;
				if (endProgrammaticCompilationUnitUpdateManagement)
					this.document.ResumeParsing();
			}

			// Raise state changed
			this.document.OnUndoRedoStateChanged(new UndoRedoStateChangedEventArgs(this.document, modification, UndoRedoStateChangeType.Redo, enabledStatesChanged));
		}
		#endregion
		#region StartGroup Method
		
		/// <summary>
		/// Begins a group.
		/// </summary>
		/// <param name="groupModificationType">A <see cref="DocumentModificationType"/> value indicating the type of group represented.</param>
		public void StartGroup(DocumentModificationType groupModificationType)
		{
			this.StartGroup(groupModificationType, TextRange.Deleted);
		}

		/// <summary>
		/// Begins a group.
		/// </summary>
		/// <param name="groupModificationType">A <see cref="DocumentModificationType"/> value indicating the type of group represented.</param>
		/// <param name="selectionRange">The range that represents the selection before the modification.</param>
		public void StartGroup(DocumentModificationType groupModificationType, TextRange selectionRange)
		{
			UndoableModificationGroup currentGroup = new UndoableModificationGroup(groupModificationType);
			currentGroup.SelectionRange = selectionRange;

			// A nested group is added to its parent's stack and also pushed on the open-group
			// stack, so later edits land in the innermost group.
			if (this.groups != null)
				((UndoableModificationGroup)this.groups.Peek()).Stack.Push(currentGroup);
			else
				this.groups = new Stack();

			this.groups.Push(currentGroup);
		}
		#endregion
		#region Undo Method
		
		/// <summary>
		/// Performs an undo.
		/// </summary>
		public void Undo()
		{
			if (this.undoStack.Count == 0)
				return;

			// Enable states change when undo is about to become empty or redo was empty.
			bool enabledStatesChanged = ((undoStack.Count == 1) || (redoStack.Count == 0));
			bool wasAtSavePoint = this.undoStack.IsAtSavePoint;

			IUndoableModification modification = undoStack.Pop();
			IUndoableModification newModification = null;
			bool endProgrammaticCompilationUnitUpdateManagement = false;

			try
			{
				// Suspend selection events
				this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.SuspendSelectionEvents));

				// Special-case handling for Replace All to reparse the entire document at the end
				if (modification.Name == "Replace all")
				{
					endProgrammaticCompilationUnitUpdateManagement = this.document.InReplaceAll = true;
					this.document.SuspendParsing();
				}

				// Perform the undo
				if (modification is UndoableModification)
				{
					newModification = new UndoableModification(document, (UndoableModification)modification);
					this.document.PerformUndoRedoModification((UndoableModification)modification, true, TextRange.Deleted);
				}
				else
				{
					if (modification is UndoableModificationGroup)
						newModification = ((UndoableModificationGroup)modification).CloneForOtherStack(document, true);
				}

				// Add to redo stack
				redoStack.Push(newModification);

				// The save point moves to the redo stack, so redoing this entry brings the
				// document back to the saved state.
				if (wasAtSavePoint)
				{
					this.savePointType = SavePointType.RedoModification;
					this.redoStack.IsAtSavePoint = true;
				}
			}
			finally
			{
				// Resume selection events
				this.document.OnUserInterfaceCommand(new UserInterfaceCommandEventArgs(UserInterfaceCommands.ResumeSelectionEvents));

				this.document.InReplaceAll = false;
				if (endProgrammaticCompilationUnitUpdateManagement)
					this.document.ResumeParsing();
			}

			// Raise state changed
			this.document.OnUndoRedoStateChanged(new UndoRedoStateChangedEventArgs(this.document, modification, UndoRedoStateChangeType.Undo, enabledStatesChanged));
		}
		#endregion

		#region Internal Save Point Types Enum
		
		/// <summary>
		/// Indicates the document save point type.
		/// </summary>
		[Serializable]
		internal enum SavePointType
		{
			None = 0,
			Original = 1,
			UndoModification = 2,
			RedoModification = 3,
		}
		#endregion

		#region ISerializable Members
		
		/// <summary>
		/// Gets the <see cref="SerializationInfo"/> with the data needed to serialize the target object.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> to populate with data.</param>
		/// <param name="context">The destination for this serialization.</param>
		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// An empty Stack is saved as null, which tells the reader there is no open group.
			info.AddValue("groups", (this.groups == null ? null : this.groups.ToArray()));
			info.AddValue("undoStack", this.undoStack);
			info.AddValue("undoStackCapacity", this.undoStackCapacity);
			info.AddValue("redoStack", this.redoStack);
			info.AddValue("savedChangesLayer", this.savedChangesLayer);
			info.AddValue("savePointType", this.savePointType);
			info.AddValue("unsavedChangesLayer", this.unsavedChangesLayer);
		}
		#endregion

	}
	#endregion
	
	#region UndoRedoStateChangedEventArgs
	
	/// <summary>
	/// Provides information about a change to the undo/redo state.
	/// </summary>
	public class UndoRedoStateChangedEventArgs: EventArgs
	{
		private UndoRedoStateChangeType changeType;
		private Document document;
		private bool enabledStatesChanged;
		private IUndoableModification modification;

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the UndoRedoStateChangedEventArgs class.
		/// </summary>
		/// <param name="document">The <see cref="Document"/> that was modified.</param>
		/// <param name="modification">The new undo or redo modification.</param>
		/// <param name="changeType">An <see cref="UndoRedoStateChangeType"/> value indicating how the modification affected the undo/redo state.</param>
		/// <param name="enabledStatesChanged">A value indicating whether the undo or redo enabled states have changed.</param>
		public UndoRedoStateChangedEventArgs(Document document, IUndoableModification modification, UndoRedoStateChangeType changeType, bool enabledStatesChanged)
		{
			this.document = document;
			this.modification = modification;
			this.changeType = changeType;
			this.enabledStatesChanged = enabledStatesChanged;
		}
		#endregion
		
		#region Properties

		/// <summary>
		/// Gets an <see cref="UndoRedoStateChangeType"/> value indicating how the modification affected the undo/redo state.
		/// </summary>
		public UndoRedoStateChangeType ChangeType
		{
			get { return changeType; }
		}

		/// <summary>
		/// Gets the <see cref="Document"/> that was modified.
		/// </summary>
		public Document Document
		{
			get { return this.document; }
		}

		/// <summary>
		/// Gets a value indicating whether the undo or redo enabled states have changed.
		/// </summary>
		public bool EnabledStatesChanged
		{
			get { return enabledStatesChanged; }
		}

		/// <summary>
		/// Gets the new undo or redo modification.
		/// </summary>
		public IUndoableModification Modification
		{
			get { return modification; }
		}
		#endregion
	}
	#endregion
}
