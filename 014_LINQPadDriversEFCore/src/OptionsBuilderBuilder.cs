/*
 * Builds the DbContextOptions for the user's DbContext by choosing an EF Core provider from the
 * connection's normalized provider name and configuring it through reflection. Get dispatches to a
 * per-provider method. Each of these passes Create the provider assembly file name, the candidate
 * extension type names, the Use method name and the candidate options-builder type names, with
 * alternatives separated by ';'. Create makes a DbContextOptionsBuilder<T> for the context type
 * found in the custom assembly and enables sensitive-data logging. It then adds a
 * TxIsolationConnectionInterceptor and invokes the provider's generic Use method with the custom
 * connection string.
 */
using LINQPad.Extensibility.DataContext;
using LINQPad.Drivers.EFCore;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

using System;
using System.Linq;
using System.Reflection;

namespace LINQPad.Drivers.EFCore
{
	static class OptionsBuilderBuilder
	{
		/// <summary>
		/// Provider package names, matched case-insensitively against the normalized provider name
		/// in Get.
		/// </summary>
		public const string
			MSSqlServerID    = "Microsoft.EntityFrameworkCore.SqlServer",
			MSSqliteID       = "Microsoft.EntityFrameworkCore.SQLite",
			PomeloMySqlID    = "Pomelo.EntityFrameworkCore.MySql",
			OfficialMySQLID  = "MySql.Data.EntityFrameworkCore",
			OracleID         = "Oracle.EntityFrameworkCore",
			NpgPostgresID    = "Npgsql.EntityFrameworkCore.PostgreSQL";

		public static readonly string[] AllSupportedProviderIDs = new[] { MSSqlServerID, MSSqliteID, PomeloMySqlID, OfficialMySQLID, OracleID, NpgPostgresID, };

		public static DbContextOptions Get(IConnectionInfo cxInfo) {
			// A null provider name becomes "", so the Equals calls cannot throw and the
			// no-provider case gets its own message below.
			var providerId = cxInfo.EFStaticProps().GetNormalizedProviderName() ?? "";

			if (providerId.Equals(MSSqlServerID, StringComparison.OrdinalIgnoreCase))
				return ForSQLServer(cxInfo);
			else if (providerId.Equals(MSSqliteID, StringComparison.OrdinalIgnoreCase))
				return ForSQLite(cxInfo);
			else if (providerId.Equals(PomeloMySqlID, StringComparison.OrdinalIgnoreCase))
				return ForMySQLPomelo(cxInfo);
			else if (providerId.Equals(OfficialMySQLID, StringComparison.OrdinalIgnoreCase))
				return ForMySQLOfficial(cxInfo);
			else if (providerId.Equals(OracleID, StringComparison.OrdinalIgnoreCase))
				return ForOracle(cxInfo);
			else if (providerId.Equals(NpgPostgresID, StringComparison.OrdinalIgnoreCase))
				return ForNpgPostgreSQL(cxInfo);
			else {
				if (providerId == "") throw new InvalidOperationException("No provider selected. Please choose a provider.");
				throw new InvalidOperationException($"Unknown EF provider '{providerId}'.");
			}
		}

		public static DbContextOptions ForSQLServer(IConnectionInfo cxInfo) => Create(cxInfo, "Microsoft.EntityFrameworkCore.SqlServer.dll",
			"Microsoft.EntityFrameworkCore.SqlServerDbContextOptionsExtensions", "UseSqlServer", "Microsoft.EntityFrameworkCore.Infrastructure.SqlServerDbContextOptionsBuilder");

		public static DbContextOptions ForSQLite(IConnectionInfo cxInfo) => Create(cxInfo, "Microsoft.EntityFrameworkCore.Sqlite.dll",
			"Microsoft.EntityFrameworkCore.SqliteDbContextOptionsBuilderExtensions", "UseSqlite", "Microsoft.EntityFrameworkCore.Infrastructure.SqliteDbContextOptionsBuilder");

		/// <summary>
		/// Two extension type names are listed; Create uses the first one the assembly contains.
		/// </summary>
		public static DbContextOptions ForMySQLPomelo(IConnectionInfo cxInfo) => Create(cxInfo, "Pomelo.EntityFrameworkCore.MySql.dll",
			"Microsoft.EntityFrameworkCore.MySqlDbContextOptionsBuilderExtensions;Microsoft.EntityFrameworkCore.MySqlDbContextOptionsExtensions", "UseMySql", "Microsoft.EntityFrameworkCore.Infrastructure.MySqlDbContextOptionsBuilder");

		/// <summary>
		/// Either builder type full name is accepted when matching the type argument of the Use
		/// method's Action&lt;&gt; parameter.
		/// </summary>
		public static DbContextOptions ForMySQLOfficial(IConnectionInfo cxInfo) => Create(cxInfo, "MySql.Data.EntityFrameworkCore.dll",
			"Microsoft.EntityFrameworkCore.MySQLDbContextOptionsExtensions", "UseMySQL", "MySql.Data.EntityFrameworkCore.Infrastructure.MySQLDbContextOptionsBuilder;MySql.Data.EntityFrameworkCore.Infraestructure.MySQLDbContextOptionsBuilder");

		public static DbContextOptions ForOracle(IConnectionInfo cxInfo) => Create(cxInfo, "Oracle.EntityFrameworkCore.dll",
			"Microsoft.EntityFrameworkCore.OracleDbContextOptionsExtensions", "UseOracle", "Oracle.EntityFrameworkCore.Infrastructure.OracleDbContextOptionsBuilder");

		public static DbContextOptions ForNpgPostgreSQL(IConnectionInfo cxInfo) => Create(cxInfo, "Npgsql.EntityFrameworkCore.PostgreSQL.dll",
			"Microsoft.EntityFrameworkCore.NpgsqlDbContextOptionsBuilderExtensions;Microsoft.EntityFrameworkCore.NpgsqlDbContextOptionsExtensions", "UseNpgsql", "Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.NpgsqlDbContextOptionsBuilder");

		// Create this DbContext's EF options.

		static DbContextOptions Create(IConnectionInfo cxInfo, string assemblyFilename, string typeWithUseMethod, string methodName, string optionsBuilderType) {
			// The split names are later compared with the Action<> argument's FullName to pick the
			// right Use overload.
			var optionsBuilderTypes = optionsBuilderType.Split(';');
			var contextType = GetStaticDCType(cxInfo);
			// A generic builder typed to the user's context is needed because the provider's Use
			// method is invoked as a generic method closed over that same type.
			var dbContextOptionsBuilder = (DbContextOptionsBuilder) Activator.CreateInstance(typeof(DbContextOptionsBuilder<>).MakeGenericType(contextType));
			
			dbContextOptionsBuilder.EnableSensitiveDataLogging(true);

			dbContextOptionsBuilder.AddInterceptors(new IInterceptor[] { new TxIsolationConnectionInterceptor() });

			// Resolves the provider assembly by file name, throwing below if it cannot be loaded.
			Assembly assembly = DataContextDriver.LoadAssemblySafely(assemblyFilename);

			if (assembly == null)
				throw new InvalidOperationException($"Cannot resolve '{assemblyFilename}'.");

			// Checks the ';'-separated candidates in order and keeps the first type the assembly
			// defines.
			var typeToUse = typeWithUseMethod.Split(';')
					.Select(t => assembly.GetType(t))
					.FirstOrDefault(x => x != null);
			if (typeToUse == null)
				throw new InvalidOperationException($"Cannot locate type {typeWithUseMethod.Replace(";", " or ")} in assembly {assembly.Location}.");

			// The third slot, null, is passed to the Action<...> options parameter, so no
			// provider-specific options are set here.
			object[] @params = new object[] { dbContextOptionsBuilder, cxInfo.DatabaseInfo.CustomCxString, null };

			// Matches a public static overload with the given name and exactly three parameters: a
			// DbContextOptionsBuilder`1, a string, and an Action<X> where X's full name is one of
			// the accepted builder types. An example is
			// UseSqlServer(DbContextOptionsBuilder<TContext>, string,
			// Action<SqlServerDbContextOptionsBuilder>).
			var useMethod =
				typeToUse.GetMethods(BindingFlags.Public | BindingFlags.Static)
					.Where(m => m.Name == methodName)
					.Select(m => new { m, parameters = m.GetParameters() })
					.Where(c => c.parameters.Length == 3 && c.parameters[0].ParameterType.Name == "DbContextOptionsBuilder`1" && c.parameters[1].ParameterType == typeof(string))
					.Select(c => new { c, builderType = c.parameters[2].ParameterType })
					.Where(c => c.builderType.IsGenericType && c.builderType.GetGenericTypeDefinition() == typeof(Action<>) && c.builderType.GetGenericArguments().Length == 1 && optionsBuilderTypes.Contains(c.builderType.GetGenericArguments()[0].FullName))
					.Select(c => c.c.m)
					.FirstOrDefault();

			// The fallback applies only when no three-parameter overload matched. The second
			// search matches four parameters, with ServerVersion third and the Action<> last.
			if (useMethod == null) {
				// Pomelo signature includes "serverVersion"
				useMethod =
					typeToUse.GetMethods(BindingFlags.Static | BindingFlags.Public)
						.Where(m => m.Name == methodName)
						.Select(m => new { m, parameters = m.GetParameters() })
						.Where(c => c.parameters.Length == 4 && c.parameters[0].ParameterType.Name == "DbContextOptionsBuilder`1" && c.parameters[1].ParameterType == typeof(string) && c.parameters[2].ParameterType.FullName == "Microsoft.EntityFrameworkCore.ServerVersion")
						.Select(c => new { c, builderType = c.parameters[3].ParameterType })
						.Where(c => c.builderType.IsGenericType && c.builderType.GetGenericTypeDefinition() == typeof(Action<>) && c.builderType.GetGenericArguments().Length == 1 && optionsBuilderTypes.Contains(c.builderType.GetGenericArguments()[0].FullName))
						.Select(c => c.c.m)
						.FirstOrDefault();

				// Parse the serverVersion from CS.
				if (useMethod != null) {
					// The ServerVersion type is taken from the matched method's own parameter, so
					// it comes from the provider assembly without naming it statically.
					var pmReserverVersion = useMethod.GetParameters()[2].ParameterType.GetMethod("AutoDetect", new Type[] { typeof(string) });
					if (pmReserverVersion == null) throw new InvalidOperationException("Cannot locate ServerVersion.AutoDetect method.");

					// AutoDetect is static, so the call has no target and receives the connection
					// string as its only argument.
					var serverVersion = pmReserverVersion.Invoke(null, new string[] { cxInfo.DatabaseInfo.CustomCxString });

					// The argument array is rebuilt to match the four-parameter signature, with
					// the detected version third and a null options action last.
					@params = new object[] { dbContextOptionsBuilder, cxInfo.DatabaseInfo.CustomCxString, serverVersion, null };
				}
			}

			// Reached when neither search matched, or when the provider offers no such overload.
			if (useMethod == null)
				throw new InvalidOperationException($"Cannot locate {methodName} method in {typeToUse.FullName}.");

			// Closes the generic Use method over the context type, matching the
			// DbContextOptionsBuilder<TContext> created above.
			MethodInfo generic = useMethod.MakeGenericMethod(contextType);

			// The call configures dbContextOptionsBuilder in place; its return value is ignored.
			generic.Invoke(null, @params);

			// Options now carries the provider chosen by the Use call, the interceptor and the
			// logging setting.
			return dbContextOptionsBuilder.Options;
		}

		/// <summary>
		/// Loads the user's assembly from its absolute path and resolves the configured context
		/// type name, throwing with a distinct message if either step fails.
		/// </summary>
		static Type GetStaticDCType(IConnectionInfo cxInfo) {
			var assemblyPath = cxInfo.CustomTypeInfo.GetAbsoluteCustomAssemblyPath();
			Assembly assembly = DataContextDriver.LoadAssemblySafely(assemblyPath);

			if (assembly == null) throw new InvalidOperationException($"Cannot load assembly '{assemblyPath}' [GetContextConstructorArguments].");

			Type type = assembly.GetType(cxInfo.CustomTypeInfo.CustomTypeName);
			if (type == null) throw new InvalidOperationException($"Cannot locate type '{cxInfo.CustomTypeInfo.CustomTypeName}' [GetContextConstructorArguments].");

			return type;
		}
	}
}
