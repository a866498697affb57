using System;
using System.Globalization;
using System.Resources;

namespace QuaneniaSoftware.Products.SyntaxEditor {

	/// <summary>
	/// The string table of the assembly (the embedded resource QuaneniaSoftware.Products.SyntaxEditor.SR.resources).
	/// </summary>
	public static class SR {

		private static ResourceManager resourceManager;

		private static ResourceManager ResourceManager {
			get {
				if (resourceManager == null)
					resourceManager = new ResourceManager("QuaneniaSoftware.Products.SyntaxEditor.SR", typeof(SR).Assembly);
				return resourceManager;
			}
		}

		/// <summary>
		/// Returns the string with the name; the name itself when the table has no such string.
		/// </summary>
		public static string GetString(string name) {
			string value = ResourceManager.GetString(name, CultureInfo.CurrentUICulture);
			return value ?? name;
		}

		public static string GetString(string name, params object[] args) {
			return String.Format(CultureInfo.CurrentCulture, GetString(name), args);
		}

	}

}
