using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum CutCopyDragSource {
		Copy,
		Cut,
		Drag,
	}

}
