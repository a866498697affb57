using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using QuaneniaSoftware.Drawing;
using QuaneniaSoftware.WinUICore;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Represents a collection of <see cref="EditorViewButtonCommand"/> items.
	/// </summary>
	[TypeConverter(typeof(EditorViewButtonCommandCollectionConverter))]
	public class EditorViewButtonCommandCollection : System.Collections.CollectionBase, IDisposable {

		// Fields
		private Sides location;
		/// <summary>
		/// Each insert adds a link to every view of this editor, and each remove or clear deletes
		/// links from them. Dispose sets this to null, so the list must not change after Dispose.
		/// </summary>
		private SyntaxEditor syntaxEditor;

		/// <summary>
		/// Initializes a new instance of the <see cref="EditorViewButtonCommandCollection"/> class.
		/// </summary>
		/// <param name="syntaxEditor">A <see cref="SyntaxEditor"/> the collection is associated with.</param>
		/// <param name="location">A <see cref="Sides"/> member indicating the location where the associated links should be rendered.</param>
		internal EditorViewButtonCommandCollection(SyntaxEditor syntaxEditor, Sides location) {
			this.syntaxEditor = syntaxEditor;
			// Stamped on every link this collection creates. Clear removes links by this side, not
			// by command.
			this.location = location;
		}

		/// <summary>
		/// Occurs when a command invalidates.
		/// </summary>
		/// <param name="sender">The event sender.</param>
		/// <param name="e">A <see cref="EditorViewButtonLinkEventArgs"/> that contains the event data.</param>
		private void command_Invalidate(object sender, EditorViewButtonLinkEventArgs e) {
			// One command has a separate link in each view, so every view is searched. Only the
			// bounds of matching links are invalidated, not the whole editor.
			foreach (EditorView view in this.syntaxEditor.Views) {
				for (int index = view.Children.Count - 1; index >= 0; index--) {
					object child = view.Children[index];
					if ((child is EditorViewButtonLink) && (((EditorViewButtonLink)child).Command == e.Command))
						view.InvalidateCore(((EditorViewButtonLink)child).Bounds);
				}
			}
		}

		/// <summary>
		/// Adds a <see cref="EditorViewButtonCommand"/> to the end of the collection.
		/// </summary>
		/// <param name="item">The <see cref="EditorViewButtonCommand"/> to be added to the end of the collection.</param>
		/// <returns>The index at which the value has been added.</returns>
		public int Add(EditorViewButtonCommand item) {
			// Goes through List so that CollectionBase validation and OnInsertComplete run. Null
			// is rejected with ArgumentNullException. The same command can be added twice, which
			// gives two links per view and two Invalidate subscriptions.
			return this.List.Add(item);
		}

		/// <summary>
		/// Determines whether a specified <see cref="EditorViewButtonCommand"/> is in the collection.
		/// </summary>
		/// <param name="item">A <see cref="EditorViewButtonCommand"/> to locate in the collection.</param>
		/// <returns>true if <i>value</i> is found in the collection; otherwise false.</returns>
		public bool Contains(EditorViewButtonCommand item) {
			return this.List.Contains(item);
		}

		/// <summary>
		/// Determines whether a specified <i>name</i> exists in the collection.
		/// </summary>
		/// <param name="name">The name to search for.</param>
		/// <returns>true if <i>value</i> is found in the collection; otherwise false.</returns>
		public bool Contains(string name) {
			return (this.IndexOf(name) != -1);
		}

		/// <summary>
		/// Disposes of all the items in the collection.
		/// </summary>
		public void Dispose() {
			// Clears the commands, which detaches their Invalidate handlers and removes their links
			// from the views, then drops the editor reference.
			if (this.syntaxEditor != null)
				this.Clear();
			this.syntaxEditor = null;
		}

		/// <summary>
		/// Returns the zero-based index of the first occurrence of a <see cref="EditorViewButtonCommand"/> in the collection.
		/// </summary>
		/// <param name="item">The <see cref="EditorViewButtonCommand"/> to locate in the collection.</param>
		/// <returns>The zero-based index of the first occurrence of <i>item</i>, if found; otherwise, -1.</returns>
		public int IndexOf(EditorViewButtonCommand item) {
			return this.List.IndexOf(item);
		}

		/// <summary>
		/// Returns the zero-based index of the first occurrence of an item with a specified name in the collection.
		/// </summary>
		/// <param name="name">The name of the item to locate in the collection.</param>
		/// <returns>The zero-based index of the first occurrence of <i>item</i>, if found; otherwise, -1.</returns>
		public int IndexOf(string name) {
			// Uses ordinal, case-sensitive string equality and returns the first match. A null
			// name matches a command whose Name is null.
			for (int i = 0; i < this.InnerList.Count; i++) {
				if (this[i].Name == name)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Inserts a <see cref="EditorViewButtonCommand"/> into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which <i>item</i> should be inserted.</param>
		/// <param name="item">The value to insert.</param>
		public void Insert(int index, EditorViewButtonCommand item) {
			this.List.Insert(index, item);
		}
		
		/// <summary>
		/// Performs additional custom processes before clearing the contents of the <see cref="EditorViewButtonCommandCollection"/> instance.
		/// </summary>
		protected override void OnClear() {
			// Runs while the items can still be enumerated, so this is where their handlers are
			// detached. By OnClearComplete the list is already empty.
			foreach (object item in this)
				((EditorViewButtonCommand)item).Invalidate -= new EditorViewButtonLinkEventHandler(this.command_Invalidate);
		}

		/// <summary>
		/// Performs additional custom processes after clearing the contents of the <see cref="EditorViewButtonCommandCollection"/> instance.
		/// </summary>
		protected override void OnClearComplete() {
			// Matches links by location because the cleared commands are no longer available.
			// Walking backward keeps each removal from shifting the indices still to be visited.
			foreach (EditorView view in this.syntaxEditor.Views) {
				for (int index = view.Children.Count - 1; index >= 0; index--) {
					object child = view.Children[index];
					if ((child is EditorViewButtonLink) && (((EditorViewButtonLink)child).Location == this.location))
						view.Children.Remove(child);
				}
			}
			this.syntaxEditor.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
		}

		/// <summary>
		/// Performs additional custom processes after inserting an element into the <see cref="EditorViewButtonCommandCollection"/> instance.
		/// </summary>
		/// <param name="index">The zero-based index at which to insert <i>value</i>.</param>
		/// <param name="value">The new value of the element at <i>index</i>.</param>
		protected override void OnInsertComplete(int index, object value) {
			((EditorViewButtonCommand)value).Invalidate += new EditorViewButtonLinkEventHandler(this.command_Invalidate);
			// Each view gets its own EditorViewButtonLink for the command. This method does not
			// give a link to views added after it runs.
			foreach (EditorView view in this.syntaxEditor.Views)
				view.Children.Add(new EditorViewButtonLink((EditorViewButtonCommand)value, this.location));
			this.syntaxEditor.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
		}

		/// <summary>
		/// Performs additional custom processes after removing an element from the <see cref="EditorViewButtonCommandCollection"/> instance.
		/// </summary>
		/// <param name="index">The zero-based index at which <i>value</i> can be found.</param>
		/// <param name="value">The value of the element to remove from <i>index</i>.</param>
		protected override void OnRemoveComplete(int index, object value) {
			((EditorViewButtonCommand)value).Invalidate -= new EditorViewButtonLinkEventHandler(this.command_Invalidate);
			// Removes one link bound to this command in each view, matched by reference, so a
			// duplicate entry still in the list keeps its link. Walking backward keeps indices valid
			// while removing.
			foreach (EditorView view in this.syntaxEditor.Views) {
				for (int i = view.Children.Count - 1; i >= 0; i--) {
					object child = view.Children[i];
					if ((child is EditorViewButtonLink) && (((EditorViewButtonLink)child).Command == value)) {
						view.Children.Remove(child);
						break;
					}
				}
			}
			this.syntaxEditor.ExecuteUserInterfaceCommand(UserInterfaceCommands.InvalidateAll);
		}

		/// <summary>
		/// Removes the first occurrence of a <see cref="EditorViewButtonCommand"/> from the collection.
		/// </summary>
		/// <param name="item">The <see cref="EditorViewButtonCommand"/> to remove from the collection.</param>
		public void Remove(EditorViewButtonCommand item) {
			// CollectionBase throws ArgumentException if the command is not in the collection.
			// When the command is present, OnRemoveComplete cleans up its links.
			this.List.Remove(item);
		}

		/// <summary>
		/// Gets the <see cref="EditorViewButtonCommand"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to get.</param>
		public EditorViewButtonCommand this[int index] {
			get {
				// An index outside 0..Count-1 throws ArgumentOutOfRangeException from the
				// underlying list.
				return (EditorViewButtonCommand)this.List[index];
			}
		}

		/// <summary>
		/// Gets the <see cref="EditorViewButtonCommand"/> with a specified <i>name</i>.
		/// </summary>
		public EditorViewButtonCommand this[string name] {
			get {
				int index = this.IndexOf(name);
				if (index != -1)
					return this[index];
				// Returns null instead of throwing when no command has that name.
				return null;
			}
		}
	}

    /// <summary>
    /// Provides a type converter to convert <see cref="EditorViewButtonCommandCollection"/> objects.
    /// </summary>
    internal class EditorViewButtonCommandCollectionConverter : TypeConverter {

        /// <summary>
        /// Gets a value indicating whether this converter can convert an object to the given destination type using the context.
        /// </summary>
        /// <param name="context">An <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        /// <param name="destType">A <see cref="Type"/> that represents the type you wish to convert to.</param>
        /// <returns><c>true</c> if this converter can perform the conversion; otherwise, <c>false</c>.</returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType) {
            if (destType == typeof(string))
                return true;
            return base.CanConvertTo(context, destType);
        }

        /// <summary>
        /// Converts the given value object to the specified type, using the specified context and culture information.
        /// </summary>
        /// <param name="context">An <see cref="ITypeDescriptorContext"/> that provides a format context.</param>
        /// <param name="culture">A <see cref="System.Globalization.CultureInfo"/>. If a null reference (Nothing in Visual Basic) is passed, the current culture is assumed.</param>
        /// <param name="value">The <see cref="EditorViewButtonCommandCollection"/> to convert.</param>
        /// <param name="destType">The <see cref="Type"/> to convert the <i>value</i> parameter to.</param>
        /// <returns>An object that represents the converted value.</returns>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType) {
            if ((destType == typeof(string)) && (value is EditorViewButtonCommandCollection)) {
                EditorViewButtonCommandCollection collection = (EditorViewButtonCommandCollection)value;
                // Design-time summary that shows only the count. For example, three commands give
                // "(3 buttons)".
                if (collection.Count == 0)
                    return "(no buttons)";
                else if (collection.Count == 1)
                    return "(1 button)";
                else
                    return "(" + collection.Count.ToString() + " buttons)";
            }
            return base.ConvertTo(context, culture, value, destType);
        }
    }
}
