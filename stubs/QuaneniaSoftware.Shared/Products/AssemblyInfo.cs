// Stands in for the vendor library's QuaneniaSoftware.Products.AssemblyInfo base class (written from its callers in the syntax-editor control).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuaneniaSoftware.Products {

	/// <summary>
	/// Provides information about a product assembly and loads the icons and cursors embedded in it.
	/// </summary>
	public abstract class AssemblyInfo {

		protected AssemblyInfo() {}

		public abstract AssemblyLicenseType LicenseType { get; }

		public abstract AssemblyPlatform Platform { get; }

		public abstract string ProductCode { get; }

		public abstract int ProductId { get; }

		/// <summary>
		/// Opens the embedded resource of the derived class's assembly whose name ends with <paramref name="name"/>.
		/// </summary>
		protected Stream GetResourceStream(string name) {
			System.Reflection.Assembly assembly = this.GetType().Assembly;
			foreach (string resourceName in assembly.GetManifestResourceNames()) {
				if (resourceName.EndsWith("." + name, StringComparison.OrdinalIgnoreCase) || String.Equals(resourceName, name, StringComparison.OrdinalIgnoreCase))
					return assembly.GetManifestResourceStream(resourceName);
			}
			throw new ArgumentException("The resource '" + name + "' was not found in " + assembly.GetName().Name + ".");
		}

		public Cursor GetCursor(string name) {
			using (Stream stream = this.GetResourceStream(name))
				return new Cursor(stream);
		}

		public Icon GetIcon(string name) {
			using (Stream stream = this.GetResourceStream(name))
				return new Icon(stream);
		}

		public Image GetImage(string name) {
			using (Icon icon = this.GetIcon(name))
				return icon.ToBitmap();
		}

	}

	/// <summary>
	/// A token of a granted licence; released when the licensed component is disposed.
	/// </summary>
	public class QuaneniaLicenseToken : IDisposable {

		private bool isDisposed;

		public bool IsDisposed {
			get { return this.isDisposed; }
		}

		public void Dispose() {
			this.isDisposed = true;
		}

	}

}

namespace QuaneniaSoftware.Products.Shared {

	/// <summary>
	/// The cursors of the shared library.
	/// </summary>
	public enum CursorResource {
		ReverseArrow,
	}

	/// <summary>
	/// Provides information about the shared library assembly.
	/// </summary>
	public sealed class AssemblyInfo : QuaneniaSoftware.Products.AssemblyInfo {

		private static AssemblyInfo instance;

		private AssemblyInfo() {}

		public static AssemblyInfo Instance {
			get {
				if (instance == null)
					instance = new AssemblyInfo();
				return instance;
			}
		}

		public Cursor GetCursor(CursorResource cursor) {
			return this.GetCursor(cursor.ToString() + ".cur");
		}

		public override AssemblyLicenseType LicenseType {
			get { return AssemblyLicenseType.DotNetSourceCodeLibrary; }
		}

		public override AssemblyPlatform Platform {
			get { return AssemblyPlatform.DotNet; }
		}

		public override string ProductCode {
			get { return "SHR"; }
		}

		public override int ProductId {
			get { return 0; }
		}

	}

}
