/*
 * Reads and writes the static driver's per-connection settings as child elements of the
 * connection's DriverData XML. Each property reads or writes the live XML, so nothing is cached in
 * the wrapper.
 */
using System.Xml.Linq;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore
{
	/// <summary>
	/// Custom properties stored per connection in the connection's driver data.
	/// </summary>
	internal class EFStaticCxProps
	{
		readonly IConnectionInfo _cxInfo;
		public XElement DriverData => _cxInfo.DriverData;

		public EFStaticCxProps(IConnectionInfo cxInfo)
		{
			_cxInfo = cxInfo;
		}

		public bool UseDbContextOptions
		{
			// A missing element converts to null and counts as false; the legacy DbContextOptions
			// element also turns the option on.
			get => (bool?)DriverData.Element("UseDbContextOptions") == true || (bool?)DriverData.Element("DbContextOptions") == true;
			// Writing stores the value under the current name and removes the legacy element, so
			// an old true value cannot override a later false.
			set { DriverData.SetElementValue("UseDbContextOptions", value); DriverData.Elements("DbContextOptions").Remove();  }
		}

		public string? DatabaseLibrary
		{
			get => (string?)DriverData.Element("DatabaseLibrary");
			set => DriverData.SetElementValue("DatabaseLibrary", value);
		}

		public string? EFProvider
		{
			get => (string?)DriverData.Element("EFProvider");
			set => DriverData.SetElementValue("EFProvider", value);
		}
		
		/// <summary>
		/// A non-empty EFProvider, or an empty DatabaseLibrary, returns EFProvider unchanged.
		/// Otherwise SQLServer and SQLite map to their EF Core provider packages, and any other
		/// library falls back to EFProvider.
		/// </summary>
		public string? GetNormalizedProviderName()
		{
			if (!string.IsNullOrEmpty(EFProvider) || string.IsNullOrEmpty(DatabaseLibrary))
				return EFProvider;

			if (DatabaseLibrary == "SQLServer")
				return "Microsoft.EntityFrameworkCore.SqlServer";
			
			if (DatabaseLibrary == "SQLite")
				return "Microsoft.EntityFrameworkCore.SQLite";

			return EFProvider;
		}
	}
}
