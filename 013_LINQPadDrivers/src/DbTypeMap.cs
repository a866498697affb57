using System;
using System.Collections.Generic;
using System.Linq;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers
{
	/// <summary>Case-insensitive map from a database type's name to corresponding DbTypeInfo</summary>
	class DbTypeMap
	{
		readonly Dictionary<string, DbTypeInfo> ByName;

		public DbTypeMap(DbTypeInfo[] elements)
		{
			// ToDictionary throws if two elements share a name differing only in case, so names
			// must be unique ignoring case.
			this.ByName = elements.ToDictionary(e => e.Name, e => e, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>Look up a type given its name</summary>
		/// <returns>Found type, or null if not found</returns>
		public virtual DbTypeInfo GetDbTypeInfo(string dbTypeName, IConnectionInfo cxInfo)
		{
			// A null dbTypeName makes TryGetValue throw rather than return null; cxInfo is unused
			// here but available to overrides.
			return ByName.TryGetValue(dbTypeName, out DbTypeInfo result) ? result : null;
		}
	}
}
