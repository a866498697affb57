// Stands in for the vendor library's QuaneniaSoftware.WinUICore types of the same names (written from their callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.WinUICore {

	[Flags]
	public enum UIElementDrawState {
		None = 0x00,
		MouseOver = 0x01,
		PrimaryMouseOver = 0x02,
		Pressed = 0x04,
		Selected = 0x08,
		Hot = 0x10,
		Disabled = 0x20,
	}

	public enum Visibility {
		Visible,
		Collapsed,
	}

	[Flags]
	public enum InvalidationTypes {
		None = 0x00,
		Arrange = 0x01,
		AffectsSize = 0x02,
		AffectsDisplay = 0x04,
		RenderData = 0x08,
		All = Arrange | AffectsSize | AffectsDisplay | RenderData,
		Everything = All,
	}

	[Flags]
	public enum InvalidationLevels {
		Simple = 0x00,
		Rendering = 0x01,
		Content = 0x02,
		All = Rendering | Content,
	}

}
