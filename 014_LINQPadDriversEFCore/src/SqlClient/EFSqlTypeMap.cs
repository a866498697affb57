/*
 * Maps SQL Server column type names to .NET types as EF Core scaffolds them. From EF Core 8, date
 * and time map to DateOnly and TimeOnly; geography/geometry (NetTopologySuite) and hierarchyid are
 * handled by EFTypeMap when the connection enables them.
 */
using System;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.EFCore.SqlClient
{
	class EFSqlTypeMap : EFTypeMap
	{
		EFSqlTypeMap (bool dateAndTimeOnly) : base (
			new DbTypeInfo ("bigint",           typeof (long)),
			new DbTypeInfo ("binary",           typeof (byte[]), true),
			new DbTypeInfo ("bit",              typeof (bool)),
			new DbTypeInfo ("char",             typeof (string), true),
			new DbTypeInfo ("date",             dateAndTimeOnly ? typeof (DateOnly) : typeof (DateTime)),
			new DbTypeInfo ("datetime",         typeof (DateTime)),
			new DbTypeInfo ("datetime2",        typeof (DateTime), true),
			new DbTypeInfo ("datetimeoffset",   typeof (DateTimeOffset), true),
			new DbTypeInfo ("decimal",          typeof (decimal), true, true),
			new DbTypeInfo ("float",            typeof (double)),
			new DbTypeInfo ("image",            typeof (byte[])),
			new DbTypeInfo ("int",              typeof (int)),
			new DbTypeInfo ("money",            typeof (decimal)),
			new DbTypeInfo ("nchar",            typeof (string), true),
			new DbTypeInfo ("ntext",            typeof (string)),
			new DbTypeInfo ("numeric",          typeof (decimal), true, true),
			new DbTypeInfo ("nvarchar",         typeof (string), true),
			new DbTypeInfo ("real",             typeof (float)),
			new DbTypeInfo ("rowversion",       typeof (byte[])),
			new DbTypeInfo ("smalldatetime",    typeof (DateTime)),
			new DbTypeInfo ("smallint",         typeof (short)),
			new DbTypeInfo ("smallmoney",       typeof (decimal)),
			new DbTypeInfo ("sql_variant",      typeof (object)),
			new DbTypeInfo ("sysname",          typeof (string)),
			new DbTypeInfo ("text",             typeof (string)),
			new DbTypeInfo ("time",             dateAndTimeOnly ? typeof (TimeOnly) : typeof (TimeSpan), true),
			new DbTypeInfo ("timestamp",        typeof (byte[])),
			new DbTypeInfo ("tinyint",          typeof (byte)),
			new DbTypeInfo ("uniqueidentifier", typeof (Guid)),
			new DbTypeInfo ("varbinary",        typeof (byte[]), true),
			new DbTypeInfo ("varchar",          typeof (string), true),
			new DbTypeInfo ("xml",              typeof (string)))
		{
		}

		static readonly EFSqlTypeMap _classic = new EFSqlTypeMap (false), _dateAndTimeOnly = new EFSqlTypeMap (true);

		/// <summary>The map for a provider: EF Core 8 and later scaffold date and time as DateOnly and TimeOnly.</summary>
		public static EFSqlTypeMap GetInstance (EFProvider provider, IConnectionInfo cxInfo) =>
			provider != null && provider.EFVersion.Major >= 8 ? _dateAndTimeOnly : _classic;

		public override bool SupportsSpatialTypes => true;

		/// <summary>HierarchyId has an EF Core package from EF Core 8.</summary>
		public override bool SupportsHierarchyID (EFProvider provider) => provider != null && provider.EFVersion.Major >= 8;
	}
}
