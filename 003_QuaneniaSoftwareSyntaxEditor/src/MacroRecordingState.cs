using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum MacroRecordingState {
		Stopped,
		Recording,
		Paused,
	}

}
