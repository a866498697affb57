/*
 * Helpers for the EF Core driver: they flatten exception chains into one readable line, resolve a
 * connection's configured provider, map runtime-generated types to their base type, and test
 * KnownDatabase values.
 */
using System;

namespace LINQPad.Drivers.EFCore
{
    static class EFExtensions
    {
        public static string Expand(this Exception ex)
        {
            // Reflection and aggregate wrappers are skipped so that the real failure is shown; a
            // wrapper with no inner exception ends the loop with null.
            while (
                ex is System.Reflection.TargetInvocationException ||
                ex is AggregateException)
                ex = ex.InnerException;

            if (ex == null) return null;
            // Recursion appends each inner level, e.g. "InvalidOperationException - bad  Inner
            // exception: IOException - disk".
            var inner = ex.InnerException.Expand();
            return ex.GetType().Name + " - " + ex.Message + (inner == null ? "" : "  Inner exception: " + inner);
        }

        public static EFProvider EFProvider(this LINQPad.Extensibility.DataContext.IConnectionInfo cxInfo, bool throwIfNotFound)
        {
            var efProps = cxInfo.EFDynamicProps();
            var efProvider = LINQPad.Drivers.EFCore.EFProvider.Find(efProps.EFProvider, efProps.EFVersion);
            if (efProvider == null && throwIfNotFound)
                throw new InvalidOperationException("Could not identify EF Core Provider '" + efProps.EFProvider + "'.");
            return efProvider;
        }

        /// <summary>
        /// Types from dynamic assemblies give their base type; a null input gives null.
        /// </summary>
        internal static Type WithoutEntityProxy(this Type t)
            => t?.Assembly.IsDynamic == true
                ? t.BaseType
                : t;

        public static bool IsSqlServer(this KnownDatabase db) => db == KnownDatabase.SQLServer;
        public static bool IsSQLite(this KnownDatabase db) => db == KnownDatabase.SQLite;
        public static bool IsMySQL(this KnownDatabase db) => db == KnownDatabase.MySQL;
        public static bool IsOracle(this KnownDatabase db) => db == KnownDatabase.Oracle;
        public static bool IsPostgres(this KnownDatabase db) => db == KnownDatabase.Postgres;
    }
}
