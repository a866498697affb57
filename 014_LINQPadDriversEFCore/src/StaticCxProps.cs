/*
 * Reads and writes EF Core connection settings stored as elements of the connection's DriverData
 * XML, with fallbacks for older saved connections. EFStaticProps wraps a connection in a new view
 * on each call.
 */
using LINQPad.Drivers.EFCore;
using LINQPad.Extensibility.DataContext;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LINQPad.Drivers.EFCore;

internal class EFStaticCxProps
{
	private readonly IConnectionInfo _cxInfo;

	public EFStaticCxProps(IConnectionInfo cxInfo) => _cxInfo = cxInfo;

	public XElement DriverData => _cxInfo.DriverData;

	public bool UseDbContextOptions
	{
		// A legacy DbContextOptions element also counts as true. The setter writes the new element
		// and removes the legacy one, so the legacy element can no longer force true.
		get => ((bool?)DriverData.Element("UseDbContextOptions")).GetValueOrDefault() || ((bool?)DriverData.Element("DbContextOptions")).GetValueOrDefault();
		set
		{
			DriverData.SetElementValue("UseDbContextOptions", value);
			DriverData.Elements("DbContextOptions").Remove();
		}
	}

	public string DatabaseLibrary
	{ get => (string)DriverData.Element("DatabaseLibrary"); set => DriverData.SetElementValue("DatabaseLibrary", value); }

	public string EFProvider
	{ get => (string)DriverData.Element("EFProvider"); set => DriverData.SetElementValue("EFProvider", value); }


	/// <summary>
	/// With no EFProvider set but DatabaseLibrary "SQLite", this returns
	/// Microsoft.EntityFrameworkCore.SQLite.
	/// </summary>
	public string GetNormalizedProviderName()
	{
		// Compatibility with v4:
		if (!string.IsNullOrEmpty(this.EFProvider) || string.IsNullOrEmpty(DatabaseLibrary))
			return this.EFProvider;

		if (DatabaseLibrary == "SQLServer")
			return "Microsoft.EntityFrameworkCore.SqlServer";

		if (DatabaseLibrary == "SQLite")
			return "Microsoft.EntityFrameworkCore.SQLite";

		return this.EFProvider;
	}
}

internal static class EFStaticCxPropExtensions
{
	public static EFStaticCxProps EFStaticProps(this IConnectionInfo cxInfo) => new EFStaticCxProps(cxInfo);
}
