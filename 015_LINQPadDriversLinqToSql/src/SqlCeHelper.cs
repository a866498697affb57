/*
 * Reaches SQL Server Compact through its own ADO.NET provider, which is installed with SQL CE (it has
 * no package) and so is loaded by name when first needed.
 */
using System;
using System.Data.Common;
using System.Reflection;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.LinqToSql;

static class SqlCeHelper
{
	static DbProviderFactory _factory;

	/// <summary>System.Data.SqlServerCe's provider factory; throws when SQL CE isn't installed.</summary>
	public static DbProviderFactory SqlCEProviderFactory => _factory ??= LoadFactory ();

	static DbProviderFactory LoadFactory ()
	{
		var assembly = DataContextDriver.LoadAssemblySafely ("System.Data.SqlServerCe.dll")
			?? throw new NotSupportedException ("SQL Server Compact (System.Data.SqlServerCe) is not installed.");
		var type = assembly.GetType ("System.Data.SqlServerCe.SqlCeProviderFactory", true);
		return (DbProviderFactory)type.GetField ("Instance", BindingFlags.Public | BindingFlags.Static).GetValue (null);
	}
}
