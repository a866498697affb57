using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum OutliningMode {
		None,
		Automatic,
		Manual,
		Disabled,
	}

}
