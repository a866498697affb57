using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Provides event data for the paste/drag/drop interception events.
	/// </summary>
	public class PasteDragDropEventArgs : EventArgs
	{
		private IDataObject dataObject;
		private DragEventArgs dragEventArgs;
		private PasteDragDropSource source;
		private string text;
		/// <summary>
		/// Starts as Empty. It is meaningful only when set during an internal drag/drop.
		/// </summary>
		private EditPositionRange dropSelectionRange = EditPositionRange.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="PasteDragDropEventArgs" /> class.
		/// </summary>
		/// <param name="source">The <see cref="PasteDragDropSource">object</see> that defines the operation.</param>
		/// <param name="dataObject">An <see cref="IDataObject" /> that contains the data being pasted or dropped in the editor.</param>
		/// <param name="text">The text that is the default representation of the data to be inserted.</param>
		public PasteDragDropEventArgs(PasteDragDropSource source, IDataObject dataObject, string text)
		{
			// This overload leaves DragEventArgs null, so handlers must check it before use.
			this.source = source;
			this.dataObject = dataObject;
			this.text = text;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="PasteDragDropEventArgs" /> class.
		/// </summary>
		/// <param name="source">The <see cref="PasteDragDropSource">object</see> that defines the operation.</param>
		/// <param name="dragEventArgs">A <see cref="DragEventArgs" /> that contains the data and drag event information.</param>
		/// <param name="text">The text that is the default representation of the data to be inserted.</param>
		public PasteDragDropEventArgs(PasteDragDropSource source, DragEventArgs dragEventArgs, string text)
		{
			this.source = source;
			// The data object is taken from the drag event, so DataObject and DragEventArgs.Data
			// refer to the same object.
			this.dataObject = dragEventArgs.Data;
			this.dragEventArgs = dragEventArgs;
			this.text = text;
		}

		/// <summary>
		/// Gets an <see cref="IDataObject" /> that contains the data to be pasted or dropped in the editor.
		/// </summary>
		/// <value>An <see cref="IDataObject" /> that contains the data being pasted or dropped in the editor.</value>
		public IDataObject DataObject
		{
			get { return this.dataObject; }
		}

		/// <summary>
		/// Gets a <see cref="DragEventArgs" /> value that represents drag event information.
		/// </summary>
		/// <value>A <see cref="DragEventArgs" /> that represents drag event information.</value>
		public DragEventArgs DragEventArgs
		{
			get { return this.dragEventArgs; }
		}

		/// <summary>
		/// Gets or sets the <see cref="EditPositionRange"/> of new drop selection resulting from the operation.
		/// </summary>
		/// <value>An <see cref="EditPositionRange"/> structure that represents the selection.</value>
		/// <remarks>This value is only applicable to an internal drag/drop within the source control.</remarks>
		public EditPositionRange DropSelectionRange
		{
			get { return this.dropSelectionRange; }
			set { this.dropSelectionRange = value; }
		}

		/// <summary>
		/// Gets the <see cref="PasteDragDropSource">object</see> that defines the operation.
		/// </summary>
		/// <value>An <see cref="PasteDragDropSource">object</see> that defines the operation.</value>
		public PasteDragDropSource Source
		{
			get { return this.source; }
		}

		/// <summary>
		/// Gets or sets the text that is the default representation of the data to be inserted.
		/// </summary>
		/// <value>The text that is the default representation of the data to be inserted.</value>
		public string Text
		{
			get { return this.text; }
			set { this.text = value; }
		}
	}
}
