using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaneniaSoftware.Products.SyntaxEditor {

	/// <summary>
	/// Provides information about the assembly.
	/// </summary>
	public sealed class AssemblyInfo : QuaneniaSoftware.Products.AssemblyInfo {

		private static AssemblyInfo instance;
		
		#region Constructor
		
		/// <summary>
		/// Prevents a default instance of the <see cref="AssemblyInfo"/> class from being created.
		/// </summary>
		private AssemblyInfo() : base() {}
		
		#endregion
		
		#region Public Methods
		
		/// <summary>
		/// Gets the specified cursor.
		/// </summary>
		public Cursor GetCursor(CursorResource cursor) {
			return this.GetCursor(cursor.ToString() + ".cur");
		}

		/// <summary>
		/// Gets the specified icon.
		/// </summary>
		public Icon GetIcon(IconResource icon) {
			return this.GetIcon(icon.ToString() + ".ico");
		}

		/// <summary>
		/// Gets the specified icon as an image with a transparency layer.
		/// </summary>
		/// <remarks>Use this only when an icon with a transparency layer is required.</remarks>
		public Image GetIconAsImage(IconResource icon) {
			return this.GetImage(icon.ToString() + ".ico");
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the instance of the class.
		/// </summary>
		public static AssemblyInfo Instance {
			get {
				if (instance == null) instance = new AssemblyInfo();
				return instance;
			}
		}

		/// <summary>
		/// Gets the type of license assigned to this assembly.
		/// </summary>
		public override AssemblyLicenseType LicenseType {
			get { return AssemblyLicenseType.DotNetSourceCodeLibrary; }
		}

		/// <summary>
		/// Gets the targeted platform for this product.
		/// </summary>
		public override AssemblyPlatform Platform {
			get { return AssemblyPlatform.DotNet; }
		}

		/// <summary>
		/// Gets the product's claimed Product ID.
		/// </summary>
		public sealed override String ProductCode {
			get { return "SED"; }
		}

		/// <summary>
		/// Gets the product's claimed Product ID.
		/// </summary>
		public sealed override Int32 ProductId {
			get { return 2; }
		}

		#endregion

	}

}
