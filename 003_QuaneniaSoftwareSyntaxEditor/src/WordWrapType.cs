using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum WordWrapType {
		None,
		Word,
		Character,
		Window,
		ContentWidth,
		ColumnResize,
	}

}
