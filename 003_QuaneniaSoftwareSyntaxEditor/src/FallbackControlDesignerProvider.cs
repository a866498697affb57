using System;
using System.ComponentModel;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// Gives a control type the standard control designer when no designer of its own is available at design time.
	/// </summary>
	internal static class FallbackControlDesignerProvider {

		public static void Register(Type controlType) {
			if (TypeDescriptor.GetAttributes(controlType)[typeof(DesignerAttribute)] == null)
				TypeDescriptor.AddAttributes(controlType, new DesignerAttribute("System.Windows.Forms.Design.ControlDesigner, System.Design"));
		}

	}

}
