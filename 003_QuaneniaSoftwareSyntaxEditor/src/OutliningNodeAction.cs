using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum OutliningNodeAction {
		NoChange,
		Start,
		End,
	}

}
