/*
 * Maps SQLite's storage-class type names to .NET types. Any other declared name is left to the
 * schema reader, which samples the column's values or falls back to the name's type affinity.
 */
using System;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.EFCore.Sqlite
{
	class EFSqliteTypeMap : EFTypeMap
	{
		EFSqliteTypeMap () : base (
			new DbTypeInfo ("INTEGER", typeof (long)),
			new DbTypeInfo ("REAL",    typeof (double)),
			new DbTypeInfo ("TEXT",    typeof (string)),
			new DbTypeInfo ("BLOB",    typeof (byte[])))
		{
		}

		public static readonly EFSqliteTypeMap Instance = new EFSqliteTypeMap ();
	}
}
