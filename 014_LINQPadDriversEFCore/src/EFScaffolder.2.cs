/*
 * Builds an EF Core DbContext at run time by scaffolding it from a live database with EF Core's
 * design-time OperationExecutor, which writes the generated C# into a temporary project folder.
 * The generated context is then edited so that its hard-coded connection string becomes a lambda
 * that prefers a string passed to an added constructor. A partial class adds that constructor, and
 * everything is compiled to the caller's assembly path. The folder is then deleted, except on a
 * development machine, and the assembly is loaded. An instance built with the connection string is
 * handed to EFHelper to produce the explorer schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore.Design;

using Microsoft.EntityFrameworkCore;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore
{
	/// <summary>
	/// This class supports the scaffolding features of this driver.
	/// 
	/// GetSchemaAndBuildAssembly is the top-level method: it populates a temporary folder
	/// with generated code and compiles it into the data context assembly.
	/// </summary>
	internal class EFScaffolder
	{
		/// <summary>
		/// Serializes scaffolding runs, because each run sets the static Pluralizer switches that
		/// the scaffold reads.
		/// </summary>
		static readonly object _scaffoldLock = new object();

		public static void Verify()
		{
			var efCoreAssemblyName = typeof(DbContext).Assembly.FullName;
			var driverAssemblyName = typeof(EFScaffolder).Assembly.FullName;

			var errors = new StringBuilder();
			var handler = new OperationReportHandler(
				s => errors.AppendLine(s),
				null, null, null);
		}

		/// <summary>
		/// nameSpace and typeName name the generated namespace and context class, and the compiled
		/// type is later looked up as nameSpace + "." + typeName.
		/// </summary>
		public static List<ExplorerItem> GetSchemaAndBuildAssembly(DynamicDriver driver,
			IConnectionInfo cxInfo, AssemblyName name, ref string nameSpace, ref string typeName)
		{
			// This single value is both passed to the scaffolder and searched for as a literal in
			// the generated file, so both uses must come from the same string.
			string connectionString = cxInfo.EFDynamicProps().GetCxString(false, false);
			EFProvider provider = cxInfo.EFProvider(true);
			var errors = new StringBuilder();

			// Only the error callback is wired, and any line reported through it later aborts the
			// build.
			var reporting = new OperationReportHandler
				(
					s => errors.AppendLine(s),
					null, null, null
				);

			// Create a temporary folder in which EF will write its data context - purely for the purposes of compilation:
			string projectFolder = Path.Combine(EFHelper.TempFolder, "EFCore.CodeGen", Guid.NewGuid().ToString());
			
			// On a Windows development machine a fixed folder is used and wiped first, and the
			// finally block leaves it in place so the output can be inspected.
			if (Log.DevMachine && !LINQPad.GlobalConstants.IsUnix)
			{
				projectFolder = @"c:\temp\EFContext";
				if (Directory.Exists(projectFolder))
					Directory.Delete(projectFolder, true);
			}

			Directory.CreateDirectory(projectFolder);

			try
			{
				var executorArgs = new Dictionary<string, object>();

				executorArgs["targetName"] = typeof(EFScaffolder).Assembly.FullName!;
				executorArgs["startupTargetName"] = typeof(EFScaffolder).Assembly.FullName!;
				executorArgs["projectDir"] = projectFolder;
				executorArgs["rootNamespace"] = nameSpace;
				executorArgs["language"] = "C#";

				var executor = (OperationExecutor)Activator.CreateInstance(typeof(OperationExecutor), new object[] { reporting, executorArgs })!;

				var props = cxInfo.EFDynamicProps();

				var args2 = new Dictionary<string, object>();

				args2["provider"] = provider.ProviderID;
				args2["connectionString"] = connectionString;
				// Empty output directories are relative to projectDir, so the entity and context
				// files land directly in projectFolder, which is where contextFile and GetFiles
				// below look.
				args2["outputDir"] = "";
				args2["outputDbContextDir"] = "";
				args2["dbContextClassName"] = typeName;
				// The comma-separated text is split and trimmed, and empty entries are dropped;
				// for example " dbo, ,sales " becomes ["dbo", "sales"], while blank text gives an
				// empty array.
				args2["schemaFilters"] = string.IsNullOrWhiteSpace(props.SchemasToInclude)	? new string[0]
                    : props.SchemasToInclude!.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
				args2["tableFilters"] = string.IsNullOrWhiteSpace(props.TablesToInclude)	? new string[0]
					: props.TablesToInclude!.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
				args2["useDataAnnotations"] = false;
				args2["overwriteFiles"] = true;
				args2["useDatabaseNames"] = false;

				var handler = new OperationResultHandler();

				lock (_scaffoldLock)
				{
					Pluralizer.EnablePluralize = !cxInfo.DynamicSchemaOptions.NoPluralization;
					Pluralizer.EnableSingularize = props.Singularize;

					// Constructing the ScaffoldContext runs the scaffold operation itself and
					// reports any failure through handler, so the instance is not used afterwards.
					var scaffoldingContext = (OperationExecutor.ScaffoldContext)Activator.CreateInstance(typeof(OperationExecutor.ScaffoldContext), new object[] { executor, handler, args2 })!;
				}
				
				// Failures arrive on two channels: an exception captured by the result handler, or
				// error lines gathered by the reporting callback. Either one stops the build
				// before compiling.
				if (handler.ErrorMessage != null)
					throw new Exception("Unable to scaffold data context: " + handler.ErrorMessage + LINQPad.GlobalConstants.NewLine + handler.ErrorStackTrace);

				if (errors.Length > 0)
					throw new Exception("Unable to scaffold data context: " + errors);

				// Compile the generated code into a library:
				var cr = DataContextDriver.ResolveReferences(cxInfo, true).CompilationAssemblyPaths;
				var cx = DataContextDriver.GetCoreFxReferenceAssemblies(cxInfo).Union(cr).ToArray();

				// Sanity check: we need to find the data context it created:
				var contextFile = Path.Combine(projectFolder, typeName + ".cs");

				if (!File.Exists(contextFile))
					throw new Exception("The EFCore scaffolder did not generate the typed data context.");

				// Lazy-loading proxies are switched on in the injected code only for EF 2.2 or
				// later; otherwise an empty string takes that slot.
				string autoLazyLoading = provider.EFVersion >= new Version(2, 2) 
					? "optionsBuilder.UseLazyLoadingProxies();"
					: "";

				// Manipulate the generated context to turn on logging and substitute the runtime connection string.
				string fileText = File.ReadAllText(contextFile);
				// The connection string as it appears in generated source, quoted and escaped; for
				// Data Source=C:\db the search text is "Data Source=C:\\db" including the quotes.
				string literalCxPattern = "\"" + connectionString.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
				int index = fileText.IndexOf(literalCxPattern, StringComparison.Ordinal);

				// When the literal is not found, the file keeps its scaffolded configuration
				// unchanged.
				if (index > 0)
				{
					// The literal is replaced by an immediately invoked lambda that sets up
					// logging, and lazy loading when enabled, on optionsBuilder. It then returns
					// _cxString, or the current LINQPad connection string when _cxString is null.
					string beginning = fileText.Substring(0, index) + "(new System.Func<string> (() => \r\n\t{\r\n\t\t" + autoLazyLoading + "\r\n\t\toptionsBuilder.EnableSensitiveDataLogging();\r\n\t\treturn _cxString ?? LINQPad.Util.CurrentCxString;\r\n\t})())";
					var next = index + literalCxPattern.Length;
					fileText = beginning + fileText.Substring(next);
				}

				if (provider.Database == KnownDatabase.Postgres && !fileText.Contains("using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;"))
					fileText = "using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;" + "\r\n" +  fileText;

				File.WriteAllText(contextFile, fileText);
				
				// Generates a constructor that takes a connection string:
				string ctor = "namespace " + nameSpace + "\r\n"
					+ "{\r\n"
					+ "\tpartial class " + typeName + "\r\n"
					+ "\t{\r\n"
					+ "\t\tstring _cxString;\r\n"
					+ "\t\tpublic " + typeName + "(string cxString) => _cxString = cxString;\r\n"
					+ "\t}\r\n"
					+ "}";

				// Only the folder's top-level files are read; together with the constructor they
				// compile as one unit to name.CodeBase.
				var sourceCode = Directory.GetFiles(projectFolder)
					.Select(File.ReadAllText)
					.Append(ctor)
					.ToArray();

				var cr2 = LINQPad.Extensibility.DataContext.DataContextDriver.CompileSource(new CompilationInput
				{
					SourceCode = sourceCode,
					FilePathsToReference = cx,
					OutputPath = name.CodeBase
				});

				if (cr2.Errors.Any())
				{
					throw new Exception("Unable to compile scaffolded data context:"
										+ LINQPad.GlobalConstants.NewLine
										+ cr2);
				}
			}
			finally
			{
				// Runs whether scaffolding and compiling succeeded or threw.
				if (!Log.DevMachine)
					Directory.Delete(projectFolder, true);
			}

			// Load the assembly and type we just created:
			Assembly assembly = DataContextDriver.LoadAssemblySafely(name.CodeBase);
			if (assembly == null)
				throw new Exception($"Unable to load data context assembly '{name.CodeBase}'.");

			string fullName = nameSpace + "." + typeName;
			// With throwOnError set to true, a missing type throws here instead of returning null.
			Type? contextType = assembly.GetType(fullName, true);

			// Now get LINQPad to build a schema from it:
			var explorerItems = EFHelper.GetSchema(cxInfo, contextType!, Activator.CreateInstance(contextType!, connectionString));

			return explorerItems;
		}
    }
}
