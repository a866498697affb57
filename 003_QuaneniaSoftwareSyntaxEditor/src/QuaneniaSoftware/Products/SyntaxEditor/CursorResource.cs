using System;

namespace QuaneniaSoftware.Products.SyntaxEditor {

	/// <summary>
	/// The cursors embedded in the assembly.
	/// </summary>
	public enum CursorResource {
		IncrementalSearchBackward,
		IncrementalSearchForward,
	}

}
