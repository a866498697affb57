// Stands in for the vendor library's QuaneniaSoftware.Products types of the same names (written from their callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.Products {

	public enum AssemblyLicenseType {
		DotNetSourceCodeLibrary,
	}

	public enum AssemblyPlatform {
		DotNet,
	}

}
