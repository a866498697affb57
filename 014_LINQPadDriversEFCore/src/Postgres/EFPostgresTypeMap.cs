/*
 * Maps PostgreSQL column type names to .NET types. Basic, network and bit-string types map to
 * framework types. Range, cidr, geometry and full-text types map to Npgsql types that are resolved
 * by reflection from an Npgsql.dll loaded at run time. If that assembly or a type in it cannot be
 * found, the column is shown as string.
 */
using System;
using System.Collections;
using System.Reflection;
using LINQPad;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using System.Net;
using System.Net.NetworkInformation;

namespace LINQPad.Drivers.EFCore.Postgres;

class EFPostgresTypeMap : EFTypeMap
{

	/// <summary>
	/// Backing field for Instance, filled on first access.
	/// </summary>
	static EFPostgresTypeMap _instance;

	/// <summary>
	/// When this is null, every Npgsql-specific type resolves to string.
	/// </summary>
	private static readonly Assembly NpgAssembly = Util.Try(() => DataContextDriver.LoadAssemblySafely("Npgsql.dll"));

	/// <summary>
	/// Prefixes the name, so "Cidr" looks up NpgsqlTypes.NpgsqlCidr. Assembly.GetType returns null
	/// for a missing type, which also gives string.
	/// </summary>
	private static Type ResolveNpgType(string name) =>
		NpgAssembly?.GetType("NpgsqlTypes.Npgsql" + name) ?? typeof(string);
	
	/// <summary>
	/// "Range`1" is the open generic NpgsqlRange with one type parameter; it is string when Npgsql
	/// is absent.
	/// </summary>
	private static readonly Type RangeType = ResolveNpgType("Range`1");
	/// <summary>
	/// The fallback check is needed because MakeGenericType would throw on the non-generic string
	/// type. When Npgsql is present, ResolveNpgRangeType&lt;int&gt;() gives NpgsqlRange&lt;int&gt;.
	/// </summary>
	private static Type ResolveNpgRangeType<TElement>() =>
		RangeType == typeof(string) ? RangeType : RangeType.MakeGenericType(typeof(TElement));

	/// <summary>
	/// Hides the base Instance so that callers get the PostgreSQL map.
	/// </summary>
	public static new EFPostgresTypeMap Instance => _instance ??= new EFPostgresTypeMap();

	public override bool SupportsSpatialTypes => true;

	/// <summary>
	/// Several names alias one type, so "int4", "int" and "integer" all give int. Note that timetz
	/// gives DateTimeOffset while timestamptz gives DateTime. Every Npgsql lookup runs once, when
	/// the singleton is built.
	/// </summary>
	private EFPostgresTypeMap() : base(
		// https://www.npgsql.org/doc/types/basic.html
		// basic types
		new DbTypeInfo("bool", typeof(bool)),
		new DbTypeInfo("boolean", typeof(bool)),
		new DbTypeInfo("int2", typeof(short)),
		new DbTypeInfo("smallint", typeof(short)),
		new DbTypeInfo("int4", typeof(int)),
		new DbTypeInfo("int", typeof(int)),
		new DbTypeInfo("integer", typeof(int)),
		new DbTypeInfo("int8", typeof(long)),
		new DbTypeInfo("bigint", typeof(long)),
		new DbTypeInfo("float4", typeof(float)),
		new DbTypeInfo("real", typeof(float)),
		new DbTypeInfo("float8", typeof(double)),
		new DbTypeInfo("double precision", typeof(double)),
		new DbTypeInfo("numeric", typeof(decimal), true, true),
		new DbTypeInfo("decimal", typeof(decimal), true, true),
		new DbTypeInfo("money", typeof(decimal)),
		new DbTypeInfo("text", typeof(string)),
		new DbTypeInfo("varchar", typeof(string), true, false),
		new DbTypeInfo("character varying", typeof(string), true, false),
		new DbTypeInfo("bpchar", typeof(string), true, false),
		new DbTypeInfo("char", typeof(string), true, false),
		new DbTypeInfo("character", typeof(string), true, false),
		new DbTypeInfo("name", typeof(string)),
		new DbTypeInfo("citext", typeof(string)),
		new DbTypeInfo("bytea", typeof(byte[])),
		new DbTypeInfo("date", typeof(DateOnly)),
		new DbTypeInfo("time", typeof(TimeOnly)),
		new DbTypeInfo("timetz", typeof(DateTimeOffset)),
		new DbTypeInfo("time with time zone", typeof(DateTimeOffset)),
		new DbTypeInfo("timestamp", typeof(DateTime)),
		new DbTypeInfo("timestamptz", typeof(DateTime)),
		new DbTypeInfo("timestamp with time zone", typeof(DateTime)),
		new DbTypeInfo("interval", typeof(TimeSpan)),
		new DbTypeInfo("uuid", typeof(Guid)),
		new DbTypeInfo("json", typeof(string)),
		new DbTypeInfo("jsonb", typeof(string)),
		new DbTypeInfo("xml", typeof(string)),
		// network types
		new DbTypeInfo("inet", typeof(IPAddress)),
		new DbTypeInfo("cidr", ResolveNpgType("Cidr")),
		new DbTypeInfo("macaddr", typeof(PhysicalAddress)),
		new DbTypeInfo("macaddr8", typeof(PhysicalAddress)),
		// bit string types
		new DbTypeInfo("bit", typeof(BitArray), true, false),
		new DbTypeInfo("varbit", typeof(BitArray), true, false),
		new DbTypeInfo("bit varying", typeof(BitArray), true, false),
		// ranges types
		new DbTypeInfo("int4range", ResolveNpgRangeType<int>()),
		new DbTypeInfo("int8range", ResolveNpgRangeType<long>()),
		new DbTypeInfo("numrange", ResolveNpgRangeType<decimal>()),
		new DbTypeInfo("tsrange", ResolveNpgRangeType<DateTime>()),
		new DbTypeInfo("tstzrange", ResolveNpgRangeType<DateTime>()),
		new DbTypeInfo("daterange", ResolveNpgRangeType<DateOnly>()),
		// geometry
		new DbTypeInfo("point", ResolveNpgType("Point")),
		new DbTypeInfo("line", ResolveNpgType("Line")),
		new DbTypeInfo("lseg", ResolveNpgType("LSeg")),
		new DbTypeInfo("box", ResolveNpgType("Box")),
		new DbTypeInfo("path", ResolveNpgType("Path")),
		new DbTypeInfo("polygon", ResolveNpgType("Polygon")),
		new DbTypeInfo("circle", ResolveNpgType("Circle")),
		// full text search
		new DbTypeInfo("tsvector", ResolveNpgType("TsVector")),
		new DbTypeInfo("tsquery", ResolveNpgType("TsQuery"))
	) { }
}
