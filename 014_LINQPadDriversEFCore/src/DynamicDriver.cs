/*
 * Implements a LINQPad dynamic driver for Entity Framework Core. It sets the .NET versions a
 * connection may target, labels the connection, builds the schema tree and the typed context
 * assembly, and creates and opens the database connection. The EF provider returned by
 * cxInfo.EFProvider steers most methods. Schema building either hands off to EFScaffolder or reads
 * the schema and emits the assembly through EmissionsGenerator. GetContextConstructorArguments
 * passes the connection string through ConnectionHelper.CurrentCxString, not as an argument, and
 * failures caused by the user's settings are tagged with ex.Data["IsUserError"].
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Interop;
using LINQPad.Drivers.Oracle;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LINQPad.Drivers.EFCore
{
	public class DynamicDriver : DynamicDataContextDriver
	{
		static DynamicDriver()
		{
		}

		public override string GetMinimumSupportedFrameworkVersion(IConnectionInfo cxInfo)
		{
			// The false call may return null, so every use below is guarded and falls back to the
			// base version when no provider is set.
			var efProvider = cxInfo.EFProvider(false);

			if (efProvider == null)
				return base.GetMinimumSupportedFrameworkVersion(cxInfo);

			// EF 8 or later needs .NET 8, and EF 6 or 7 needs .NET 6; for example, EF 7.x fails
			// this test and returns "6.0" below.
			if (efProvider.EFVersion.Major >= 8)
				return "8.0";

			if (efProvider.EFVersion.Major >= 6)
				return "6.0";
			
			return base.GetMinimumSupportedFrameworkVersion(cxInfo);
		}

		public override string GetMaximumSupportedFrameworkVersion(IConnectionInfo cxInfo)
		{
			var efProvider = cxInfo.EFProvider(false);

			// Any 5.0 patch release fits under "5.0.999", but 6.0 does not.
			if (efProvider != null && StaticDriver.IsRestrictedToNet5(efProvider.EFVersion))
				return "5.0.999";

			return base.GetMaximumSupportedFrameworkVersion(cxInfo);
		}

		public override string Name
		{
			get { return "Entity Framework Core"; }
		}

		public override string Author
		{
			get { return "LINQPad"; }
		}

		public override string GetConnectionDescription(IConnectionInfo cxInfo)
		{
			// A name the user chose always wins over the generated description.
			if (!string.IsNullOrEmpty(cxInfo.DisplayName)) return cxInfo.DisplayName;

			var provider = cxInfo.EFProvider(false);
			var isSqlServer = provider?.Database.IsSqlServer() ?? false;
			var isSQLite = provider?.Database.IsSQLite() ?? false;
			var isOracle = provider?.Database.IsOracle() ?? false;

			string desc;
			if (isOracle)
			{
				// For example, server "db1", service "orcl", an empty database and user "app" give
				// "db1/orcl.app".
				desc = cxInfo.DatabaseInfo.Server;
				// Is this an EZConnect with service name?
				var oracleProps = new OracleProps(cxInfo);
				if (!string.IsNullOrEmpty(oracleProps.ServiceName))
					desc += "/" + oracleProps.ServiceName;

				if (!string.IsNullOrEmpty(cxInfo.DatabaseInfo.Database))
					desc += "." + cxInfo.DatabaseInfo.Database;
				else
					desc += "." + cxInfo.DatabaseInfo.UserName;

				// A ConnectAs value containing "default" in any letter case is left out of the
				// label.
				if (!string.IsNullOrEmpty(oracleProps.ConnectAs) && !oracleProps.ConnectAs.ToLowerInvariant().Contains("default"))
				{
					desc += " as " + oracleProps.ConnectAs;
				}
			}
			else if (isSQLite || (isSqlServer && cxInfo.DatabaseInfo.AttachFile))
				desc = this.FormatFilePath(cxInfo.DatabaseInfo.AttachFileName);
			else
			{
				desc = cxInfo.DatabaseInfo.Server;
				if (cxInfo.DatabaseInfo.Database.Length > 0)
					desc += "." + cxInfo.DatabaseInfo.Database;

				// SQL Server with integrated security shows no user name, because none is used to
				// log in.
				if (!isSqlServer || cxInfo.DatabaseInfo.SqlSecurity)
					desc += "." + cxInfo.DatabaseInfo.UserName;
			}


			// Prefixes the provider's database kind, giving for example "<kind>: server.db".
			return provider != null
					? provider.Database + ": " + desc
					: desc;
		}

		// This prevents the path from taking up too much horizontal space in the schema explorer/property editor.
		private string FormatFilePath(string path)
		{
			// Empty input yields "", and a path not seen as rooted is returned unchanged.
			if (String.IsNullOrEmpty(path))
				return "";
			if (!Util.Try(() => Path.IsPathRooted(path), false, false))
				return path;
			try
			{
				var name = Path.GetFileName(path);
				// Produces "file in folder", with the folder text returned by the host's
				// "TokenizePath" custom option.
				var parentFolder = " in " + (InvokeCustomOption("TokenizePath", new object[] { Path.GetDirectoryName(path) }) as string);
				return name + parentFolder;
			}
			catch (ArgumentException)
			{
				return path;
			}
		}

		public override void InitializeContext(IConnectionInfo cxInfo, object context, QueryExecutionManager executionManager)
		{
			var provider = cxInfo.EFProvider(true);

			// The EF version is passed so the helper can set up the context for that EF release.
			EFHelper.InitializeContext(cxInfo, context, executionManager, provider.EFVersion);
		}

		public override List<ExplorerItem> GetSchemaAndBuildAssembly(IConnectionInfo cxInfo, AssemblyName assemblyToBuild, ref string nameSpace, ref string typeName)
		{
			var provider = cxInfo.EFProvider(true);
			var props = cxInfo.EFDynamicProps();

			if (cxInfo.EFDynamicProps().UseNativeScaffolder)
			{
				try
				{
					return EFScaffolder.GetSchemaAndBuildAssembly(this, cxInfo, assemblyToBuild, ref nameSpace, ref typeName);
				}
				catch (Exception ex)
				{
					try
					{
						// If the connection can't be closed within 5 seconds, or closing throws,
						// the inner catch marks the error as a user error. Only a prompt close
						// rethrows it unmarked.
						if (!Task.Run(() => GetOpenConnection(cxInfo).Close()).Wait(5000)) throw;
					}
					catch
					{
						ex.Data["IsUserError"] = true;
					}

					throw;
				}
			}

			// Routines are excluded before the schema reader runs, so they never reach the emitted
			// context.
			cxInfo.DynamicSchemaOptions.ExcludeRoutines = true;

			var database = provider.GetSchemaReader(cxInfo).GetDatabase(this, cxInfo);

			// The assembly is emitted before the explorer schema is built, and both come from the
			// same database object.
			EmissionsGenerator.Generate(this, database, assemblyToBuild, cxInfo, nameSpace, typeName);

			var schema = database.GetExplorerSchema(new ExplorerSchemaOptions
			{
				IsSqlServer = provider.Database.IsSqlServer(),
				WarnAboutNoPrimaryKey = true,
				QueryableItemCreated = (so, item) =>
				{
					if (!so.HasKey) // views and tables without a primary key cannot be tracked
						item.DragText += ".AsNoTracking()";

					// A column of a database enum type is labelled with the .NET enum that the typed data context gives it.
					foreach (var column in item.Children)
						if (column.Tag is Column c && EmissionsGenerator.GetEnumTypeName(database, provider, c) is { } enumName)
							column.Text = c.PropertyName + " (" + enumName + ")";

					return item;
				}
			});

			return schema;
		}

		public override bool ShowConnectionDialog(IConnectionInfo cxInfo, ConnectionDialogOptions dialogOptions)
		{
			var win = new DynamicEFDialog(cxInfo, dialogOptions.IsNewConnection);
			// Gives the WPF dialog the host window as owner, so it opens over that window.
			new WindowInteropHelper(win) { Owner = dialogOptions.Owner };
			return win.ShowDialog() == true;
		}

		public override bool SupportsTransactionIsolationLevels(IConnectionInfo cxInfo) =>
			cxInfo.EFProvider(false)?.SupportsTransactionIsolationLevels ?? false;

		public override void OverrideDriverDependencies(DriverDependencyInfo dependencyInfo)
		{
			var props = dependencyInfo.CxInfo.EFDynamicProps();

			// The provider picks its NuGet packages from the spatial, HierarchyID and
			// security-patch flags.
			var defaults = dependencyInfo.CxInfo.EFProvider(true).GetNuGetPackages(props.EnableSpatialTypes, props.EnableHierarchyID, props.EnableSecurityPatches);

			// The EF design package is dropped unless the native scaffolder is used.
			if (!dependencyInfo.CxInfo.EFDynamicProps().UseNativeScaffolder)
				defaults = defaults.Where(p => p.Item1 != "Microsoft.EntityFrameworkCore.Design").ToArray();

			// Don't prepend LINQPad.Drivers.Common if the driver is an internal one:
			if (InvokeCustomOption("InternalID") == null)
				defaults = defaults.Prepend(("LINQPad.Drivers.Common", GetType().Assembly.GetName().Version.ToString())).ToArray();

			// The computed list replaces the default packages entirely.
			dependencyInfo.ReplaceNuGetPackages(defaults);
		}

		/// <summary>
		/// "*" adds every assembly.
		/// </summary>
		public override IEnumerable<string> GetAssembliesToAdd(IConnectionInfo cxInfo) => new[] { "*" };
		public override IEnumerable<string> GetNamespacesToAdd(IConnectionInfo cxInfo) => new[] { "Microsoft.EntityFrameworkCore" };
		public override ParameterDescriptor[] GetContextConstructorParameters(IConnectionInfo cxInfo) => new ParameterDescriptor[0];
		public override object[] GetContextConstructorArguments(IConnectionInfo cxInfo)
		{
			// The context reads the connection string from this static field, so it must be set
			// before construction. The constructor arguments are empty.
			ConnectionHelper.CurrentCxString = cxInfo.EFDynamicProps().GetCxString(false, false);

			return new ParameterDescriptor[0] { };
		}

		public override ParameterDescriptor[][] GetContextConstructorParameterOverloads(IConnectionInfo cxInfo)
		{
			if (cxInfo.EFDynamicProps().UseNativeScaffolder)
				return base.GetContextConstructorParameterOverloads(cxInfo);

			// Without the native scaffolder, the context also offers a constructor that takes a
			// connection string.
			return new[] { new[] { new ParameterDescriptor("connectionString", typeof(string).FullName) } };
		}

		public override void TearDownContext(IConnectionInfo cxInfo, object context, QueryExecutionManager executionManager, object[] constructorArguments)
		{
			if (context is IDisposable disposable)
			{
				try
				{
					// Errors thrown while disposing are swallowed, so teardown never fails.
					disposable.Dispose();
				}
				catch
				{
				}
			}
		}

		public override void PreprocessObjectToWrite(ref object objectToWrite, ObjectGraphInfo info)
		{
			EFHelper.PreprocessObjectToWrite(ref objectToWrite, info);
		}

		public override IDbConnection GetIDbConnection(IConnectionInfo cxInfo)
		{
			var provider = cxInfo.EFProvider(true);

			// Loads the provider's connection type by name and throws if the assembly or type
			// can't be found.
			var asm = LoadAssemblySafely(provider.CxAssembly);
			if (asm == null)
				throw new InvalidOperationException("Unable to resolve database provider assembly '" + provider.CxAssembly + "'.");

			var type = asm.GetType(provider.CxTypeName);
			if (type == null)
				throw new InvalidOperationException("Unable to resolve database provider type '" + provider.CxTypeName + "'.");

			var cx = (IDbConnection)Activator.CreateInstance(type);

			var cxString = cxInfo.EFDynamicProps().GetCxString(false, false);
			// No string: the password was asked for and not given.
			if (cxString.Value is null) throw new DisplayToUserException("The password for " + cxInfo.DatabaseInfo.UserName + " on " + cxInfo.DatabaseInfo.Server + " wasn't given.");
			try
			{
				// A badly formed string throws here. It counts as a user error only when the user
				// typed extra connection options.
				cx.ConnectionString = cxString;
			}
			catch (Exception ex)
			{
				if (!string.IsNullOrWhiteSpace(cxInfo.EFDynamicProps().ExtraCxOptions))
					ex.Data["IsUserError"] = true;

				throw;
			}

			return cx;
		}

		public override IDbConnection OpenConnection(IDbConnection connection, IConnectionInfo cxInfo)
		{
			try
			{
				var result = base.OpenConnection(connection, cxInfo);

				if (result is DbConnection rs)
					SetTransactionIsolationLevel(rs, null);

				return result;
			}
			catch (Exception ex)
			{
				ex.Data["IsUserError"] = true;

				// Matching by type name avoids a reference to the SqlException type. This native
				// error code is turned into a certificate message, and the original error is kept
				// as the inner exception.
				if (ex.GetType().Name == "SqlException" && ex.InnerException is Win32Exception win32Ex && win32Ex.NativeErrorCode == unchecked((int)0x80090325))
				{
					var ex2 = new Exception("The certificate chain is untrusted. To connect, tick the 'Trust Server Certificate' checkbox in the connection dialog.", ex);
					ex2.Data["IsUserError"] = true;
					throw ex2;
				}

				throw;
			}
		}

		public override object OnCustomEvent(string eventName, params object[] data)
		{
			// For this event, a selected connection gets the "EFBlue" image key and any other gets
			// "EFError".
			if (eventName == "InternalImageKey" && data.Length > 1 && data[0] is IConnectionInfo && data[1] is bool isSelected)
				return isSelected ? "EFBlue" : "EFError";

			return base.OnCustomEvent(eventName, data);
		}

		protected override string TestConnectionCore(IConnectionInfo cxInfo)
		{
			// Returns early so an empty string is reported without trying to connect.
			if (string.IsNullOrWhiteSpace(cxInfo.EFDynamicProps().GetCxString(false, false)))
				return "The connection string is empty.";

			try
			{
				// Opening and then disposing the connection proves that it works.
				using (GetOpenConnection(cxInfo))
				{
				}

				if (cxInfo.EFDynamicProps().UseNativeScaffolder)
					EFScaffolder.Verify();

				// Returning null means the test passed; any text is shown as the failure.
				return null;
			}
			catch (Exception ex)
			{
				// Reports the message of the innermost meaningful exception rather than a
				// wrapper's message.
				return ex.WithoutWrappers().Message;
			}
		}

		public override SaveChangesAdapter CreateSaveChangesAdapter(Type elementType, object dataSource, object elementSample, object parent) =>
			EFHelper.CreateSaveChangesAdapter(elementType, dataSource, elementSample, parent);
	}
}
