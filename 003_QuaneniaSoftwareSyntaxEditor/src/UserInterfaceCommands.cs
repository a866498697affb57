using System;

namespace QuaneniaSoftware.SyntaxEditor {

	[Flags]
	public enum UserInterfaceCommands {
		None = 0,
		ForceSelectionChangedEvent = 0x1,
		InvalidateAll = 0x2,
		InvalidateArrange = 0x4,
		InvalidateCharacterWidths = 0x8,
		InvalidateDisplayLines = 0x10,
		InvalidateIndicatorMargin = 0x20,
		InvalidatePaint = 0x40,
		ResumePainting = 0x80,
		ResumeSelectionEvents = 0x100,
		SuspendPainting = 0x200,
		SuspendSelectionEvents = 0x400,
	}

}
