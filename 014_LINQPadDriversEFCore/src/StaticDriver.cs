/*
 * Connects a user's own compiled DbContext to the query tool. The custom type, the stored
 * connection string and the UseDbContextOptions flag decide how the context is constructed.
 * GetContextConstructorParameters and GetContextConstructorArguments must agree on the
 * parameterless, string or DbContextOptions form, and AreRepositoriesEquivalent compares those
 * same settings. Schema, provider factory and connection all come from instantiating the context.
 * GetMaximumSupportedFrameworkVersion reads the EF Core version that the user's assembly
 * references, through a cache that tolerates transient file errors, and caps the runtime at .NET 5
 * when that version requires it.
 */
using LINQPad.EFCore;
using LINQPad.Extensibility.DataContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;


namespace LINQPad.Drivers.EFCore;

public class StaticDriver : StaticDataContextDriver
{
	public override string Author => "LINQPad";

	/// <summary>
	/// The display name is used only when the host answers the InternalID option; otherwise the
	/// driver is named by its assembly location.
	/// </summary>
	public override string Name =>
		this.InvokeCustomOption("InternalID") == null ? GetType().Assembly.Location : "Entity Framework Core";

	public override string GetConnectionDescription(IConnectionInfo cxInfo)
	{
		if (cxInfo.CustomTypeInfo == null)
			return "";

		var customAssemblyPath = cxInfo.CustomTypeInfo.GetAbsoluteCustomAssemblyPath();

		if (customAssemblyPath == null)
			return "";

		// Only the last segments are shown: type MyApp.Data.ShopContext in C:\bin\MyApp.dll gives
		// "ShopContext in MyApp.dll".
		var tn = cxInfo.CustomTypeInfo.CustomTypeName.Split('.').Last();
		var an = customAssemblyPath.Split("\\/".ToCharArray()).Last();

		return $"{tn} in {an}";
	}

    // Designed for caching GetMaximumSupportedFrameworkVersion by path, in a threadsafe way.
	private static Func<string, Version?>? _getMaximumSupportedFrameworkVersion;
    public override string? GetMaximumSupportedFrameworkVersion(IConnectionInfo cxInfo)
    {
		var assemblyPath = cxInfo?.CustomTypeInfo?.GetAbsoluteCustomAssemblyPath();
		if (assemblyPath == null || !System.IO.File.Exists(assemblyPath))
			return null;

		// The cached function is built on first use, and its cache compares paths
		// case-insensitively.
		if (_getMaximumSupportedFrameworkVersion == null) 
			_getMaximumSupportedFrameworkVersion = CacheOnFault<string, Version?>(path => 
				// Calls potentially return null. We cache all values - caching null might be appropriate for e.g. paths.
				DataContextDriver.GetReferencedAssemblies(path).FirstOrDefault(r => r.Name?.ToLowerInvariant() == "microsoft.entityframeworkcore")?.Version,
				IsRetryableLocalFileError,
				StringComparer.OrdinalIgnoreCase);

		var maxVersion = _getMaximumSupportedFrameworkVersion(assemblyPath);

		// A null version, meaning no EF Core reference was found, is never restricted, so no limit
		// is returned.
		if (IsRestrictedToNet5(maxVersion))
			return "5.0.999";

		return null;
    }

	// File permission exceptions or any sort of transient error, but not a missing file etc.
	private static bool IsRetryableLocalFileError(Exception ex) =>
		ex is UnauthorizedAccessException ||
		ex is IOException &&
		ex is not DriveNotFoundException 
			and not FileNotFoundException 
			and not DirectoryNotFoundException 
			and not EndOfStreamException 
			and not PathTooLongException;

	/// <summary>
	/// Wraps getValueFunc so that each call recomputes and caches the value, using the cache only
	/// to absorb faults. On a fault matching isFault, the cached value for the key is returned if
	/// there is one. Otherwise it sleeps and retries; the defaults give two attempts 50 ms apart.
	/// After the last attempt it schedules one background attempt after asyncRetryDelay to refill
	/// the cache, then rethrows. Other exceptions propagate at once and cache nothing.
	/// </summary>
	public static Func<TKey, TValue> CacheOnFault<TKey, TValue>(
		Func<TKey, TValue> getValueFunc, 
		Func<Exception, bool> isFault,
		IEqualityComparer<TKey>? comparer = null,
		int synchronousRetryCount = 1,
		int synchronousRetryDelay = 50,
		int? asyncRetryDelay = 500)
	{
		var cache = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
		return key =>
		{
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					var val = getValueFunc(key);
					return SaveInCache(val);
				}
				catch (Exception ex) when (isFault(ex))
				{
					// Ignore error if we can
					lock (cache)
						if (cache.TryGetValue(key, out var val))
							return val;

					if (attempt >= synchronousRetryCount)
					{
						if (asyncRetryDelay != null)
							Task.Delay(asyncRetryDelay.Value).ContinueWith(_ => 
								Util.Try(() => SaveInCache(getValueFunc(key)), (TValue)default!, false));
						throw;
					}

					Thread.Sleep(synchronousRetryDelay);
				}
			}

			// Dictionary is not thread-safe, so every read and write of the cache happens under a
			// lock on the dictionary itself.
			TValue SaveInCache(TValue value)
			{
				lock (cache) cache[key] = value;	
				return value;
			}
		};
	}

	/// <summary>
	/// Traced: 3.1.13 and 3.0.5 are restricted while 3.1.14 is not; 5.0.4 is restricted while 5.0.5
	/// is not; 6.0.0 is never restricted.
	/// </summary>
	internal static bool IsRestrictedToNet5(Version? efCoreVersion) =>
		efCoreVersion != null &&
		// EF 3.x versions before 3.1.14:
		(efCoreVersion.Major == 3 && !(efCoreVersion.Minor >= 1 && efCoreVersion.Build >= 14) ||
		// EF 5.0 versions before 5.0.5:
		efCoreVersion.Major == 5 && efCoreVersion.Build < 5);


	/// <summary>
	/// Process-wide flag so the demo database creation check runs only once.
	/// </summary>
	static bool _checkedDemoDatabase;

	public override IEnumerable<string> GetNamespacesToAdd(IConnectionInfo cxInfo)
	{
		return new[] { "Microsoft.EntityFrameworkCore" };
	}


	public override ParameterDescriptor[] GetContextConstructorParameters(IConnectionInfo cxInfo)
	{
		// A blank stored connection string means the parameterless constructor is used. Otherwise
		// the flag picks a DbContextOptions<T> argument or a string argument, matching
		// GetContextConstructorArguments.
		if (string.IsNullOrEmpty(cxInfo.DatabaseInfo.CustomCxString))
			return new ParameterDescriptor[] { };

		var props = cxInfo.EFStaticProps();

		if (props.UseDbContextOptions)
			return new[] { new ParameterDescriptor("options", "Microsoft.EntityFrameworkCore.DbContextOptions<" + cxInfo.CustomTypeInfo.CustomTypeName + ">") };

		return new[] { new ParameterDescriptor("connectionString", "System.String") };
	}

	public override object[] GetContextConstructorArguments(IConnectionInfo cxInfo)
	{
		if (string.IsNullOrEmpty(cxInfo.DatabaseInfo.CustomCxString))
			return new object[] { };

		if (cxInfo.EFStaticProps().UseDbContextOptions)
			return new object[] { OptionsBuilderBuilder.Get(cxInfo) };
		
		return new object[] { cxInfo.DatabaseInfo.CustomCxString };
	}

	public override bool SupportsTransactionIsolationLevels(IConnectionInfo cxInfo)
	{
		var props = cxInfo.EFStaticProps();
		// Isolation levels are offered only when the context takes DbContextOptions, and never for
		// SQLite.
		return props.UseDbContextOptions && !string.Equals(props.GetNormalizedProviderName(), "Microsoft.EntityFrameworkCore.SQLite", StringComparison.OrdinalIgnoreCase);
	}

	public override void TearDownContext(IConnectionInfo cxInfo, object context, QueryExecutionManager executionManager, object[] constructorArguments)
	{
		// Exceptions thrown by Dispose are swallowed, so teardown itself never throws.
		if (context is IDisposable dispose)
		{
			try
			{
				dispose.Dispose();
			}
			catch
			{ }
		}
	}

	public override bool AreRepositoriesEquivalent(IConnectionInfo c1, IConnectionInfo c2)
	{
		if (c2 == null) return false;

		var p1 = c1.EFStaticProps();
		var p2 = c2.EFStaticProps();

		// A repository is shared only when the type, config path, connection string and provider
		// (all case-insensitive) and the options flag match; a null c2 is never equivalent.
		return c1.CustomTypeInfo.IsEquivalent(c2.CustomTypeInfo)
			&& string.Equals(c1.AppConfigPath, c2.AppConfigPath, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(c1.DatabaseInfo.CustomCxString, c2.DatabaseInfo.CustomCxString, StringComparison.OrdinalIgnoreCase)
			&& string.Equals(p1.EFProvider, p2.EFProvider, StringComparison.OrdinalIgnoreCase)
			&& p1.UseDbContextOptions == p2.UseDbContextOptions;
	}

	public override void InitializeContext(IConnectionInfo cxInfo, object context, QueryExecutionManager executionManager)
	{
		if (!_checkedDemoDatabase && context.GetType().FullName == "Nutshell.EFCore.NutshellContext")
		{
			_checkedDemoDatabase = true;

			((DbContext)context).Database.EnsureCreated();
		}

		// This is the EF Core assembly loaded in the query process. For example, 5.0.4 on .NET 6
		// prints a warning to upgrade to 5.0.5, and initialization still continues.
		var efCoreVersion = typeof(DbContext).Assembly.GetName().Version;

		// Check if user is using a newer version of .NET than the version they've restricted to
		if (Environment.Version.Major > 5 && IsRestrictedToNet5(efCoreVersion))
		{
			var wrn = $"Warning: This data context uses EF Core version {efCoreVersion}, which is incompatible with .NET 6 and later.\r\n\r\n"
				+ $"Upgrade your data context project to EF Core {(efCoreVersion.Major == 3 ? "3.1.14" : "5.0.5")} or later.";
			Util.Highlight(wrn).Dump();
			"".Dump();
		}

		EFHelper.InitializeContext(cxInfo, context, executionManager, efCoreVersion);
	}

	public override List<ExplorerItem> GetSchema(IConnectionInfo cxInfo, Type customType)
	{
		try
		{
			var context = InstantiateBaseContext(cxInfo);
            return EFHelper.GetSchema(cxInfo, customType, context)!;
		}
        catch
		{
			string? er = null;
			try
			{
				er = RequirementChecker.GetAssemblyRequirementsError(cxInfo);
			}
			catch
			{ }
			if (er != null)
				throw new Exception(er);
			// The bare throw rethrows the original schema exception with its stack trace.
			throw;
		}
	}

	public override bool ShowConnectionDialog(IConnectionInfo cxInfo, ConnectionDialogOptions dialogOptions)
	{
		var win = new DbContextWindow(this, cxInfo);
		// Setting Owner through the interop helper parents the WPF dialog on the host's native
		// window handle.
		new WindowInteropHelper(win) { Owner = dialogOptions.Owner };
		return win.ShowDialog() == true;
	}

	public override void PreprocessObjectToWrite(ref object objectToWrite, ObjectGraphInfo info)
	{
		EFHelper.PreprocessObjectToWrite(ref objectToWrite, info);
	}

	public override DbProviderFactory? GetProviderFactory(IConnectionInfo cxInfo)
	{
		using var context = (DbContext)InstantiateBaseContext(cxInfo);

		var conn = context.Database.GetService<IRelationalConnection>();

		// The factory comes from the concrete DbConnection that EF Core created, so it matches
		// whichever provider the user's context configures.
		return DbProviderFactories.GetFactory(conn.DbConnection);
	}

	public override IDbConnection? GetIDbConnection(IConnectionInfo cxInfo)
	{
		using var context = (DbContext)InstantiateBaseContext(cxInfo);

		var conn = context.Database.GetService<IRelationalConnection>();

		var cnnFactory = DbProviderFactories.GetFactory(conn.DbConnection);
		// A new, unopened connection is returned that copies the context's connection string.
		var cnn = cnnFactory.CreateConnection();
		cnn.ConnectionString = conn.DbConnection.ConnectionString;

		return cnn;
	}

	public override object? OnCustomEvent(string eventName, params object[] data)
	{
		// Supplies an icon key for the connection: EFRed for an entity model and EFError
		// otherwise. Other events go to the base driver.
		if (eventName == "InternalImageKey" && data.Length > 1 && data[0] is IConnectionInfo
			&& data[1] is bool isEntityModel)
			return isEntityModel ? "EFRed" : "EFError";

		return base.OnCustomEvent(eventName, data);
	}

	/// <summary>
	/// Returns InstantiationOptions flags as an int, or 0 when the assembly file or the type cannot
	/// be found. Non-public constructors are counted too.
	/// </summary>
	internal int GetInstantiationOptions(ICustomTypeInfo typeInfo)
	{
		var options = InstantiationOptions.None;

		var pathToAssembly = typeInfo.GetAbsoluteCustomAssemblyPath();

		if (!File.Exists(pathToAssembly))
			return 0;

		var assembly = DataContextDriver.LoadAssemblySafely(pathToAssembly);

		Type type;

		try
		{
			type = assembly.GetType(typeInfo.CustomTypeName, true);
		}
		catch (TypeLoadException)
		{
			assembly.GetTypes(); // Help hunt down missing references
			return 0;
		}

		var constructors = type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

		if (constructors.Any(c => c.GetParameters().Length == 0))
			options |= InstantiationOptions.Parameterless;

		// A constructor qualifies when every parameter after the first has a default. So
		// ctor(DbContextOptions<ShopContext> o, string x = "a") sets DbOptions, because
		// DbContextOptions<T> derives from DbContextOptions, and ctor(string s) sets String.
		var dbContextOptionsActualTypes = constructors
			.Select(c => new { c, paramList = c.GetParameters() })
			.Where(c => c.paramList.Length >= 1 && c.paramList.Skip(1).All(p => p.HasDefaultValue && p.IsOptional))
			.Select(c => c.paramList[0].ParameterType)
			.ToArray();

		if (dbContextOptionsActualTypes.Any(p => p == typeof(string)))
			options |= InstantiationOptions.String;

		// Support constructors of form DbConfig(DbContextOptions options, string optionalArg = "blah", string optionalArg2 = "blah2")
		if (dbContextOptionsActualTypes.Any(p => typeof(DbContextOptions).IsAssignableFrom(p)))
			options |= InstantiationOptions.DbOptions;

		return (int)options;
	}

	public override SaveChangesAdapter CreateSaveChangesAdapter(Type elementType, object dataSource, object elementSample, object parent)
	{
		return EFHelper.CreateSaveChangesAdapter(elementType, dataSource, elementSample, parent);
	}

	private class Warning
	{
	}
}
