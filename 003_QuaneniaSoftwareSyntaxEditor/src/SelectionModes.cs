using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum SelectionModes {
		None,
		ContinuousStream,
		Block,
	}

}
