using System;
using System.Windows.Forms;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// The data of a cut, copy or drag of text: the data object that is put on the clipboard or dragged.
	/// </summary>
	public class CutCopyDragEventArgs : EventArgs {

		private CutCopyDragSource source;
		private IDataObject dataObject;

		public CutCopyDragEventArgs(CutCopyDragSource source, IDataObject dataObject) {
			this.source = source;
			this.dataObject = dataObject;
		}

		public CutCopyDragSource Source {
			get { return this.source; }
		}

		public IDataObject DataObject {
			get { return this.dataObject; }
			set { this.dataObject = value; }
		}

	}

	/// <summary>
	/// The data of a context menu request.
	/// </summary>
	public class ContextMenuRequestEventArgs : EventArgs {

		public ContextMenuRequestEventArgs() {}

		public bool Cancel { get; set; }

	}

	/// <summary>
	/// The data of an incremental search step: the text searched for and whether it was found.
	/// </summary>
	public class IncrementalSearchEventArgs : EventArgs {

		private string findText;
		private bool searchUp;
		private bool found;

		public IncrementalSearchEventArgs(string findText, bool searchUp, bool found) {
			this.findText = findText;
			this.searchUp = searchUp;
			this.found = found;
		}

		public string FindText {
			get { return this.findText; }
		}

		public bool SearchUp {
			get { return this.searchUp; }
		}

		public bool Found {
			get { return this.found; }
		}

	}

}
