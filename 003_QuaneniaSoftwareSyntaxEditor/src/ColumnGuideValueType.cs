using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum ColumnGuideValueType {
		Column,
		CharacterColumns,
	}

}
