/*
 * Maps MySQL column type names to .NET types through a fixed table given to the base map, with no
 * overrides. The names are written in mixed case. Some of them share a type: Int, Integer and
 * MediumInt all give int, and the blob, binary and Geometry names give byte[].
 */
using System;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.EFCore.MySql
{
	/// <summary>
	/// Table-only map; all lookups go through EFTypeMap.
	/// </summary>
	class EFMySqlTypeMap : EFTypeMap
	{
		/// <summary>
		/// Bit, Bool and Boolean give bool, and TinyInt gives sbyte. Year gives short,
		/// and Time gives TimeSpan rather than a time-of-day type.
		/// </summary>
		EFMySqlTypeMap() : base(
			new DbTypeInfo("Bit",          typeof(bool)),
			new DbTypeInfo("TinyInt",      typeof(sbyte)),
			new DbTypeInfo("Bool",         typeof(bool)),
			new DbTypeInfo("Boolean",      typeof(bool)),
			new DbTypeInfo("SmallInt",     typeof(short)),
			new DbTypeInfo("MediumInt",    typeof(int)),
			new DbTypeInfo("Int",          typeof(int)),
			new DbTypeInfo("Integer",      typeof(int)),
			new DbTypeInfo("BigInt",       typeof(long)),
			new DbTypeInfo("Serial",       typeof(long)),
			new DbTypeInfo("Float",        typeof(float)),
			new DbTypeInfo("Real",         typeof(float)),
			new DbTypeInfo("Double",       typeof(double)),
			new DbTypeInfo("Decimal",      typeof(decimal), true, true),
			new DbTypeInfo("Dec",          typeof(decimal), true, true),
			new DbTypeInfo("Date",         typeof(DateTime)),
			new DbTypeInfo("DateTime",     typeof(DateTime)),
			new DbTypeInfo("TimeStamp",    typeof(DateTime)),
			new DbTypeInfo("Time",         typeof(TimeSpan)),
			new DbTypeInfo("Year",         typeof(short), true, false),
			new DbTypeInfo("Binary",       typeof(byte[]), true, false),
			new DbTypeInfo("VarBinary",    typeof(byte[]), true, false),
			new DbTypeInfo("TinyBlob",     typeof(byte[])),
			new DbTypeInfo("MediumBlob",   typeof(byte[])),
			new DbTypeInfo("LongBlob",     typeof(byte[])),
			new DbTypeInfo("Blob",         typeof(byte[]), true, false),
			new DbTypeInfo("Geometry",     typeof(byte[]), true, false),
			new DbTypeInfo("TinyText",     typeof(string)),
			new DbTypeInfo("MediumText",   typeof(string)),
			new DbTypeInfo("LongText",     typeof(string)),
			new DbTypeInfo("Char",         typeof(string), true, false),
			new DbTypeInfo("NChar",        typeof(string), true, false),
			new DbTypeInfo("Text",         typeof(string), true, false),
			new DbTypeInfo("VarChar",      typeof(string), true, false),
			new DbTypeInfo("NVarChar",     typeof(string), true, false),
			new DbTypeInfo("JSON",         typeof(string), true, false),
			new DbTypeInfo("Enum",         typeof(string), true, false),
			new DbTypeInfo("Set",          typeof(string), true, false)
			// The above should generally be enough to approx. imply the rest
            // https://dev.mysql.com/doc/refman/8.0/en/data-types.html
		) {}

		/// <summary>
		/// Shared instance used for all MySQL connections.
		/// </summary>
		public static readonly EFMySqlTypeMap Instance = new EFMySqlTypeMap();
	}
}
