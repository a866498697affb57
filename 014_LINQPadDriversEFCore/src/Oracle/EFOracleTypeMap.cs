/*
 * Maps Oracle column type names to .NET types. Fixed names come from a table. INTERVAL and
 * TIMESTAMP names carry precision or qualifier text, so they are matched by prefix and keyword in
 * GetDbTypeInfo before the table lookup is used.
 */
using System;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.EFCore.Oracle
{
	class EFOracleTypeMap : EFTypeMap
	{
		/// <summary>
		/// Private, so the static Instance is the only map.
		/// </summary>
		EFOracleTypeMap() : base(
			new DbTypeInfo("BFILE",          typeof(byte[])),
			new DbTypeInfo("BINARY_DOUBLE",  typeof(double)),
			new DbTypeInfo("BINARY_FLOAT",   typeof(float)),
			new DbTypeInfo("BLOB",           typeof(byte[])),
			new DbTypeInfo("CHAR",           typeof(string)),
			new DbTypeInfo("CLOB",           typeof(string)),
			new DbTypeInfo("DATE",           typeof(DateTime)),
			new DbTypeInfo("FLOAT",          typeof(decimal)),
			new DbTypeInfo("LONG",           typeof(string)),
			new DbTypeInfo("LONG RAW",       typeof(byte[])),
			new DbTypeInfo("NCHAR",          typeof(string)),
			new DbTypeInfo("NCLOB",          typeof(string)),
			new DbTypeInfo("NVARCHAR2",      typeof(string)),
			new DbTypeInfo("RAW",            typeof(byte[])),
			new DbTypeInfo("ROWID",          typeof(string)),
			new DbTypeInfo("UROWID",         typeof(string)),
			new DbTypeInfo("VARCHAR2",       typeof(string)),
			new DbTypeInfo("XMLTYPE",        typeof(string))
		) {}

		/// <summary>
		/// Checks run in order, and the returned entry keeps the full name. "INTERVAL DAY(2) TO
		/// SECOND(6)" gives TimeSpan. "TIMESTAMP(6) WITH TIME ZONE" gives DateTimeOffset only
		/// because the TIME ZONE test comes before the bare TIMESTAMP test, which would also match
		/// it. Matching is case-sensitive, so only upper-case names are caught here. Names such as
		/// NUMBER go to the base table.
		/// </summary>
		public override DbTypeInfo GetDbTypeInfo(string dbTypeName, IConnectionInfo cxInfo)
		{
			if (dbTypeName.StartsWith("INTERVAL") && dbTypeName.Contains("DAY") && dbTypeName.Contains("SECOND"))
				return new DbTypeInfo(dbTypeName, typeof(TimeSpan));
			else if (dbTypeName.StartsWith("INTERVAL") && dbTypeName.Contains("YEAR") && dbTypeName.Contains("MONTH"))
				return new DbTypeInfo(dbTypeName, typeof(string)); // No TS type for this.
			else if (dbTypeName.StartsWith("TIMESTAMP") && dbTypeName.Contains("TIME ZONE"))
				return new DbTypeInfo(dbTypeName, typeof(DateTimeOffset));
			else if (dbTypeName.StartsWith("TIMESTAMP"))
				return new DbTypeInfo(dbTypeName, typeof(DateTime));
			else return base.GetDbTypeInfo(dbTypeName, cxInfo);
		}

		/// <summary>
		/// Shared instance used for all Oracle connections.
		/// </summary>
		public static readonly EFOracleTypeMap Instance = new EFOracleTypeMap();
	}
}
