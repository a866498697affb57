/*
 * Implements LINQPad's static data-context driver for a user's compiled EF Core DbContext.
 * Per-connection settings from EFStaticProps decide how the context is constructed: with a
 * connection string, with DbContextOptions from OptionsBuilderBuilder, or with no arguments.
 * Schema building, context initialisation, output preprocessing and save support are passed on to
 * EFHelper. The driver also reads the user assembly's EF Core reference through a fault-tolerant
 * cache to cap the runtime at .NET 5 for EF Core builds that are incompatible with .NET 6 and
 * later, and it warns at query time when such a build is loaded anyway.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace LINQPad.Drivers.EFCore
{
    /// <summary>
    /// The Static driver works with a user-supplied EF Core DbContext
    /// from a custom assembly.
    /// </summary>
    public class StaticDriver : LINQPad.Extensibility.DataContext.StaticDataContextDriver
	{
		public override string Author => "LINQPad";
		public override string Name => InvokeCustomOption("InternalID") == null
			? GetType().Assembly.Location
			: "Entity Framework Core";

		public override string GetConnectionDescription(IConnectionInfo cxInfo)
		{
			if (cxInfo.CustomTypeInfo is null) return "";
			var path = cxInfo.CustomTypeInfo.GetAbsoluteCustomAssemblyPath();

			if (path is null)
				return "";

			// For type MyApp.Data.ShopContext in C:\bin\MyApp.dll this gives "ShopContext in
			// MyApp.dll"; both slash styles are split on.
			string desc = cxInfo.CustomTypeInfo.CustomTypeName.Split('.').Last() + " in " + path.Split("\\/".ToCharArray()).Last();
			
			return desc;
		}

		/// <summary>
		/// Created on first use and shared by every connection, it caches the referenced EF Core
		/// version per assembly path, with paths compared case-insensitively.
		/// </summary>
		static Func<string,Version?>? _getMaximumSupportedFrameworkVersion;

		public override string? GetMaximumSupportedFrameworkVersion(IConnectionInfo cxInfo)
		{
            var path = cxInfo?.CustomTypeInfo?.GetAbsoluteCustomAssemblyPath();

            if (path is null || !File.Exists(path))
                return null;

            _getMaximumSupportedFrameworkVersion ??= CacheOnFault<string, Version?>(
                path =>
                    DataContextDriver.GetReferencedAssemblies(path)
                        .FirstOrDefault(r => r.Name?.ToLowerInvariant() == "microsoft.entityframeworkcore")
                        ?.Version,
                IsRetryableLocalFileError,
                StringComparer.OrdinalIgnoreCase);

            var efCoreVersion = _getMaximumSupportedFrameworkVersion(path);

			// "5.0.999" caps the runtime at .NET 5, while null lets any version run.
			if (efCoreVersion != null && IsRestrictedToNet5(efCoreVersion))
				return "5.0.999";

			return null; // Unlimited
		}

		/// <summary>
		/// Access-denied and general I/O errors count as transient. Missing drives, files or
		/// folders, truncated streams and over-long paths do not, so those propagate at once.
		/// </summary>
		private static bool IsRetryableLocalFileError(Exception ex)
            => ex is UnauthorizedAccessException
               || ex is IOException and not (DriveNotFoundException or FileNotFoundException or
                   DirectoryNotFoundException or EndOfStreamException or PathTooLongException);

		/// <summary>
		/// Returns a lookup that calls getValueFunc and caches each success. When a call fails with
		/// a fault, the last cached value for that key is returned if one exists. Exceptions that
		/// are not faults propagate immediately without retries.
		/// </summary>
		public static Func<TKey, TValue> CacheOnFault<TKey, TValue>(
			Func<TKey, TValue> getValueFunc,
			Func<Exception, bool> isFault,
			IEqualityComparer<TKey>? comparer = null,
			int synchronousRetryCount = 1,
			int synchronousRetryDelay = 50,
			int? asyncRetryDelay = 500)
		{
			var cache = new Dictionary<TKey, TValue>(comparer);

			return TV;

			TValue TV(TKey key)
			{
				int tryCount = 0;

				TValue value;

				while (true)
				{
					try
					{
						value = getValueFunc(key);
						return UpdateCache(value);
					}
					catch (Exception ex) when (isFault(ex))
					{
						// The cache is locked because the background retry below can update it
						// from another thread.
						lock (cache)
						{
							if (cache.TryGetValue(key, out value))
								return value;
						}

						// With the defaults, a failing first call sleeps 50 ms and retries once;
						// if that also fails, a refresh is scheduled 500 ms later and the fault is
						// rethrown.
						if (tryCount >= synchronousRetryCount)
						{
							if (asyncRetryDelay != null)
								_ = Task.Delay(asyncRetryDelay.Value).ContinueWith(_ => Util.Try(() => UpdateCache(getValueFunc(key))));
							throw;
						}

						Thread.Sleep(synchronousRetryDelay);
					}

					tryCount++;
				}

				TValue UpdateCache(TValue value)
				{
					lock (cache)
						cache[key] = value;
					return value;
				}
    		}
		}

		/// <summary>
		/// For example, 3.0.x and 3.1.13 are restricted while 3.1.14 is not, and 5.0.4 is
		/// restricted while 5.0.5 is not.
		/// </summary>
		internal static bool IsRestrictedToNet5(Version efCoreVersion)
			=> efCoreVersion.Major == 3 && efCoreVersion is { Minor: < 1 } or { Build: < 14 } ||
			   efCoreVersion.Major == 5 && efCoreVersion.Build < 5;

		public override IEnumerable<string> GetNamespacesToAdd(IConnectionInfo cxInfo)
			=> new[] { "Microsoft.EntityFrameworkCore" };

		/// <summary>
		/// Must branch exactly like GetContextConstructorArguments so that each descriptor lines up
		/// with its argument; an empty custom connection string means the parameterless
		/// constructor.
		/// </summary>
		public override ParameterDescriptor[] GetContextConstructorParameters(IConnectionInfo cxInfo)
		{
			if (string.IsNullOrEmpty(cxInfo.DatabaseInfo.CustomCxString))
				return Array.Empty<ParameterDescriptor>();

			if (cxInfo.EFStaticProps().UseDbContextOptions)
				return new[]
				{
					new ParameterDescriptor("options", "Microsoft.EntityFrameworkCore.DbContextOptions<" +
													   cxInfo.CustomTypeInfo.CustomTypeName + ">")
				};

			// The one-string constructor receives CustomCxString unchanged.
			return new[] {new ParameterDescriptor("connectionString", typeof(string).FullName!)};
		}

		public override object[] GetContextConstructorArguments(IConnectionInfo cxInfo)
		{
			if (string.IsNullOrEmpty(cxInfo.DatabaseInfo.CustomCxString))
				return Array.Empty<object>();

			if (cxInfo.EFStaticProps().UseDbContextOptions)
				return new object[] { OptionsBuilderBuilder.Get(cxInfo) };

			return new object[] { cxInfo.DatabaseInfo.CustomCxString };
		}

		public override bool SupportsTransactionIsolationLevels(IConnectionInfo cxInfo)
		{
			var props = cxInfo.EFStaticProps();

			// Isolation levels are reported only when the context is built from DbContextOptions
			// and the provider is not SQLite.
			return props.UseDbContextOptions && props.GetNormalizedProviderName() != "Microsoft.EntityFrameworkCore.SQLite";
		}

		public override void TearDownContext(IConnectionInfo cxInfo, object context,
			QueryExecutionManager executionManager, object[] constructorArguments)
		{
			if (context is IDisposable c)
			{
				// Disposal errors are swallowed so that a failing context cleanup cannot fail the
				// query teardown.
				try { c.Dispose(); }
				catch { }
			}
		}

		public override bool AreRepositoriesEquivalent(IConnectionInfo c1, IConnectionInfo c2)
		{
			if (c2 == null)
				return false;

			var props1 = c1.EFStaticProps();
			var props2 = c2.EFStaticProps();

			// Assembly path, connection string and provider are compared case-insensitively, and
			// the constructor mode must also match.
			return c1.CustomTypeInfo.IsEquivalent(c2.CustomTypeInfo)
			       && String.Equals(c1.AppConfigPath,
				       c2.AppConfigPath, StringComparison.OrdinalIgnoreCase)
			       && String.Equals(c1.DatabaseInfo.CustomCxString,
				       c2.DatabaseInfo.CustomCxString, StringComparison.OrdinalIgnoreCase)
			       && String.Equals(props1.EFProvider,
				       props2.EFProvider, StringComparison.OrdinalIgnoreCase)
			       && props1.UseDbContextOptions == props2.UseDbContextOptions;
		}

		private class Warning
		{
		}

		static bool _checkedDemoDatabase;
		public override void InitializeContext(IConnectionInfo cxInfo, object context,
			QueryExecutionManager executionManager)
		{
			// The static flag means the demo database is created at most once per process, on the
			// first context of that type.
			if (!_checkedDemoDatabase && context.GetType().FullName == "Nutshell.EFCore.NutshellContext")
			{
				_checkedDemoDatabase = true;
				((DbContext)context).Database.EnsureCreated();
			}

			var version = typeof(DbContext).Assembly.GetName().Version!;

			// The runtime version against the loaded EF Core version: an EF Core build restricted
			// to .NET 5 on .NET 6 or later gets a highlighted warning naming the minimum fixed
			// release, then a blank line.
			if (Environment.Version.Major > 5 && IsRestrictedToNet5(version))
			{
				var warning = "Warning: This data context uses EF Core version " + version + ", which is " +
						          "incompatible with .NET 6 and later." +
					          "\r\nEither:" +
					          "\r\n\t- Upgrade your data context project to EF Core " +
					          (version.Major is 3 ? "3.1.14" : "5.0.5") + " or later" +
					          "\r\n\t- Run your query under " +
					          (version.Major is 3 ? ".NET Core 3.1 or " : "") + ".NET 5";
				
				Util.Highlight(warning).Dump();
                "".Dump();
			}

            EFHelper.InitializeContext(cxInfo, context, executionManager, version);
		}

		public override List<ExplorerItem> GetSchema(IConnectionInfo cxInfo, Type customType)
		{
			try
			{
                var ctx = InstantiateBaseContext(cxInfo);
                return EFHelper.GetSchema(cxInfo, customType, ctx);
			}
			catch
			{
				// On any failure, a clearer assembly-requirements message replaces the original
				// exception when one exists; otherwise the original is rethrown.
				string? error = RequirementChecker.GetAssemblyRequirementsError(cxInfo);
				if (error != null)
					throw new Exception(error);

				throw;
			}
		}

        public override bool ShowConnectionDialog(IConnectionInfo cxInfo, ConnectionDialogOptions dialogOptions)
        {
            using var dialog = new DbContextCxForm(this, cxInfo);

            return dialog.ShowDialog() == DialogResult.OK;
		}

        public override void PreprocessObjectToWrite(ref object? objectToWrite, ObjectGraphInfo info)
        {
			EFHelper.PreprocessObjectToWrite(ref objectToWrite, info);
        }

        public override DbProviderFactory? GetProviderFactory(IConnectionInfo cxInfo)
        {
            // The context is needed only to reach its relational connection and is disposed once
            // the factory has been found.
            using var ctx = (DbContext)InstantiateBaseContext(cxInfo);
            var db = ctx.Database.GetService<IRelationalConnection>();
			
			return DbProviderFactories.GetFactory(db.DbConnection);
        }
		
		public override IDbConnection GetIDbConnection(IConnectionInfo cxInfo)
		{
			using var ctx = (DbContext)InstantiateBaseContext(cxInfo);
			var db = ctx.Database.GetService<IRelationalConnection>();
			var factory = DbProviderFactories.GetFactory(db.DbConnection);
			// A new connection is created from the provider factory with the same connection
			// string, so it stays usable after the context is disposed.
			var connection = factory.CreateConnection()!;
			connection.ConnectionString = db.DbConnection.ConnectionString;
			return connection;
        }

		public override object? OnCustomEvent(string eventName, params object[] data)
		{
			if (eventName == "InternalImageKey" && data.Length > 1
			    && data[0] is IConnectionInfo && data[1] is bool hasError)
			{
				return hasError ? "EFRed" : "EFError";
			}

			return base.OnCustomEvent(eventName, data);
		}

		/// <summary>
		/// Returns a bitmask of InstantiationOptions telling which construction modes the custom
		/// type supports; a missing assembly file gives None.
		/// </summary>
		internal int GetInstantiationOptions(ICustomTypeInfo typeInfo)
		{
			var options = InstantiationOptions.None;
			var path = typeInfo.GetAbsoluteCustomAssemblyPath();

			if(!File.Exists(path))
				return (int)options;
			
			var assembly = DataContextDriver.LoadAssemblySafely(path);
			Type? type;

			try
			{
				type = assembly.GetType(typeInfo.CustomTypeName, true);
			}
			catch (TypeLoadException)
			{
				// Loading all types works around user assemblies whose GetType fails where
				// GetTypes succeeds; the type lookup is then retried.
				_ = assembly.GetTypes(); // Workaround for user assemblies that fail on GetType but succeed on GetTypes
				type = assembly.GetType(typeInfo.CustomTypeName, true);
			}
			
			var constructors = type!.GetConstructors(BindingFlags.Instance | BindingFlags.Public |
			                                  BindingFlags.NonPublic);

			if (constructors.Any(c => c.GetParameters().Length == 0))
				options |= InstantiationOptions.Parameterless;

			// A constructor counts only when every parameter after the first has a default, so
			// (DbContextOptions<ShopContext> o, bool log = false) qualifies while (string s, int
			// n) does not.
			var firstParamTypes = constructors.Select(c => new {c, paramList = c.GetParameters()})
				.Where(c => c.paramList.Length >= 1
							&& c.paramList.Skip(1).All(p => p.HasDefaultValue && p.IsOptional))
                .Select(c => c.paramList[0].ParameterType)
				.ToArray();

			if (firstParamTypes.Any(p => p == typeof(string)))
				options |= InstantiationOptions.String;

			// Any DbContextOptions subtype, including the generic form, sets DbOptions.
			if (firstParamTypes.Any(p => typeof (DbContextOptions).IsAssignableFrom(p)))
				options |= InstantiationOptions.DbOptions;

			return (int)options;
		}

        public override SaveChangesAdapter? CreateSaveChangesAdapter(Type elementType, object dataSource, object? elementSample, object? parent) => EFHelper.CreateSaveChangesAdapter(elementType, dataSource, elementSample, parent);
	}
}
