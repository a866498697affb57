/*
 * Helpers that turn wrapped exceptions into one line of text, find the provider named in a
 * connection's saved properties, replace runtime-generated types with their base type, and test
 * the database family.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;
using LINQPad;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore
{
	static class EFExtensions
	{
		public static string Expand (this Exception ex)
		{
			// Steps past reflection and aggregate wrappers; for an AggregateException only its
			// first inner exception is kept.
			for (; ex is TargetInvocationException or AggregateException; ex = ex.InnerException) { }
			if (ex == null) return null;
			var s = Expand (ex.InnerException);
			// E.g. a wrapped InvalidOperationException "a" whose inner exception is
			// ArgumentException "b" gives "InvalidOperationException - a  Inner exception:
			// ArgumentException - b".
			return ex.GetType().Name + " - " + ex.Message + (s == null ? "" : "  Inner exception: " + s);
		}

		public static EFProvider EFProvider (this IConnectionInfo cxInfo, bool throwIfNotFound)
		{
			#pragma warning disable
			var fxVer = DataContextDriver.GetHighestInstalledFrameworkVersion();
			var props = cxInfo.EFDynamicProps();

			var p = LINQPad.Drivers.EFCore.EFProvider.Find (props.EFProvider, props.EFVersion);
			if (p == null & throwIfNotFound) throw new InvalidOperationException ("Could not identify EF Core Provider '" + props.EFProvider + "'.");
			return p;
			#pragma warning restore
		}

		/// <summary>
		/// Types from a dynamic assembly become their base type; null stays null.
		/// </summary>
		internal static Type WithoutEntityProxy (this Type t) => t?.Assembly.IsDynamic == true ? t.BaseType : t;

		/// <summary>
		/// Passes false, so an unknown provider yields null instead of throwing.
		/// </summary>
		public static KnownDatabase? GetKnownDatabase (this IConnectionInfo cxInfo) => cxInfo.EFProvider (false)?.Database;
		public static bool IsSqlServer (this KnownDatabase db) => db == KnownDatabase.SQLServer;
		public static bool IsSQLite (this KnownDatabase db) => db == KnownDatabase.SQLite;
		public static bool IsMySQL (this KnownDatabase db) => db == KnownDatabase.MySQL;
		public static bool IsOracle (this KnownDatabase db) => db == KnownDatabase.Oracle;
		public static bool IsPostgres (this KnownDatabase db) => db == KnownDatabase.Postgres;
	}
}
