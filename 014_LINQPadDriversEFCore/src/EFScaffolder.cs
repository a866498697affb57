/*
 * Generates a typed EF Core data context from a live database schema and compiles it into an
 * assembly the query tool can load. GetSchemaAndBuildAssembly runs the EF Core design-time
 * OperationExecutor into a temporary folder. It then patches the generated context so the
 * connection string comes from a constructor argument at run time, and adds a partial class
 * holding that constructor. Every generated file is compiled to the requested assembly path, and
 * the assembly is then loaded and its schema read. The Pluralizer switches are static state, set
 * just before scaffolding so that run picks them up. Verify only constructs the design-time report
 * handler.
 */
using LINQPad.EFCore;
using LINQPad.Extensibility.DataContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Windows;
using System.IO;
#nullable enable

namespace LINQPad.Drivers.EFCore;

internal class EFScaffolder
{
	private static readonly object _scaffoldLock = new object();

	public static void Verify()
	{
		var cxAssemblyName = typeof(DbContext).Assembly.FullName;
		var thisAssemblyName = typeof(EFScaffolder).Assembly.FullName;


		// Test the scaffolder itself is working:

		var errors = new StringBuilder();

		var x = new OperationReportHandler(s => errors.AppendLine(s));
	}

	public static List<ExplorerItem> GetSchemaAndBuildAssembly(
		DynamicDriver driver,
		IConnectionInfo cxInfo,
		AssemblyName name, ref string nameSpace, ref string typeName)
	{
		// The connection string is read once because it is both handed to the scaffolder and later
		// searched for verbatim in the generated source.
		var cxString = cxInfo.EFDynamicProps().GetCxString(false, false).Value;
		var efProvider = cxInfo.EFProvider(true)!;

		var errors = new StringBuilder();

		// Design-time errors are collected as text instead of thrown, and any collected text fails
		// the build once scaffolding returns.
		var res = new OperationReportHandler(s => errors.AppendLine(s));

		// Each build gets its own GUID-named folder, so concurrent builds never share generated
		// files. On a development machine a fixed folder is wiped and reused, and the finally
		// block keeps it afterwards.
		var codeOutputDir = Path.Combine(EFHelper.TempFolder, "EFCore.CodeGen", Guid.NewGuid().ToString());
		if (Log.DevMachine && !GlobalConstants.IsUnix)
		{
			codeOutputDir = @"c:\temp\EFContext";
			if (Directory.Exists(codeOutputDir))
				Directory.Delete(codeOutputDir, true);
		}
		Directory.CreateDirectory(codeOutputDir);

		Assembly compiledAssembly;
		string contextName;
		Type generatedContext;
		IEnumerable<ExplorerItem> schema;

		try
		{
			// Both the target and the startup target name this assembly, and the generated files
			// go to the temporary folder under the caller's namespace.
			var setup = new Dictionary<string, object?>();
			setup["targetName"] = typeof(EFScaffolder).Assembly.FullName;
			setup["startupTargetName"] = typeof(EFScaffolder).Assembly.FullName;
			setup["projectDir"] = codeOutputDir;
			setup["rootNamespace"] = nameSpace;
			setup["language"] = "C#";

			var p = new OperationExecutor(res, setup);

			var props = cxInfo.EFDynamicProps();

			var cfg = new Dictionary<string, object?>();
			cfg["provider"] = efProvider.ProviderID;
			cfg["connectionString"] = cxString;
			cfg["outputDir"] = "";
			cfg["outputDbContextDir"] = "";
			cfg["dbContextClassName"] = typeName;
			// Comma lists are split, trimmed and stripped of empty entries, so "dbo, sales,,"
			// yields ["dbo", "sales"]. A blank setting gives an empty array.
			cfg["schemaFilters"] = string.IsNullOrWhiteSpace(props.SchemasToInclude) ?
				new string[] { } :
				props.SchemasToInclude.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
					.Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
			cfg["tableFilters"] = string.IsNullOrWhiteSpace(props.TablesToInclude) ?
				new string[] { } :
				props.TablesToInclude.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
					.Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
			cfg["useDataAnnotations"] = false;
			cfg["overwriteFiles"] = true;
			cfg["useDatabaseNames"] = false;

			var handler = new OperationResultHandler();
			lock (_scaffoldLock)
			{
				Pluralizer.EnablePluralize = !cxInfo.DynamicSchemaOptions.NoPluralization;
				Pluralizer.EnableSingularize = props.Singularize;

				var scaffolder = new OperationExecutor.ScaffoldContext(p, handler, cfg);
			}
			if (handler.ErrorMessage != null)
			{
				// A missing SQLite file becomes an exception flagged IsUserError, so it can be
				// reported apart from other scaffolding failures.
				if (EFHelper.IsSqliteFileMissing(efProvider.Database, handler.ErrorMessage))
				{
					var exception = new Exception(EFHelper.SqliteFileMissingMessage(cxInfo.DatabaseInfo.AttachFileName));
					exception.Data["IsUserError"] = true;
					throw exception;
				}

				throw new Exception("Unable to scaffold data context: " + handler.ErrorMessage + GlobalConstants.NewLine + handler.ErrorStackTrace);
			}
			if (errors.Length > 0)
				throw new Exception("Unable to scaffold data context: " + errors);

			var cxAssemblies = DataContextDriver.ResolveReferences(cxInfo, true).CompilationAssemblyPaths;
			var allReferencedAssemblies = DataContextDriver.GetCoreFxReferenceAssemblies(cxInfo).Union(cxAssemblies).ToArray();


			#region Code Fixups

			// Find source file:
			var srcFile = Path.Combine(codeOutputDir, typeName + ".cs");
			// The scaffolder names the context file after dbContextClassName, so typeName + ".cs"
			// is the file to patch.
			if (!File.Exists(srcFile))
				throw new Exception("The EFCore scaffolder did not generate the typed data context.");

			// Lazy-loading proxies are added only for EF 2.2 or later. For 2.1 this string is
			// empty and the lambda simply omits that line.
			var lazyLoadingConfig = efProvider.EFVersion >= new Version(2, 2) ? "optionsBuilder.UseLazyLoadingProxies();" : "";

			var srcText = File.ReadAllText(srcFile);

			// The scaffolder writes the connection string as a C# string literal, so backslashes
			// and quotes are escaped to match it. For example, Data Source=C:\db.sqlite is
			// searched for as the quoted text Data Source=C:\\db.sqlite.
			var findCxStringInSource = "\"" + cxString.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"";
			var found = srcText.IndexOf(findCxStringInSource, StringComparison.Ordinal);
			if (found > 0)
			{
				// Replacement code
				// 		() => "connString") 
				// into:
				// 		(() => {
				//			optionsBuilder.UseLazyLoadingProxies(); //  <-- for EF 2.2
				//			optionsBuilder.EnableSensitiveDataLogging();
				// 			return _cxString ?? LINQPad.Util.CurrentCxString;
				//	   	})()

				var repl = $@"(new System.Func<string> (() => 
	{{
		{lazyLoadingConfig}
		optionsBuilder.EnableSensitiveDataLogging();
		return _cxString ?? LINQPad.Util.CurrentCxString;
	}})())";
				// Splicing out the literal leaves no connection string in the compiled assembly.
				// The immediately invoked lambda configures optionsBuilder and returns the string
				// passed to the added constructor, or the current connection string when none was
				// passed.
				var chunk1 = srcText.Substring(0, found) + repl;
				var end = found + findCxStringInSource.Length;
				srcText = chunk1 + srcText.Substring(end);
			}

			// Postgres fix - if column has been set in table model, this assembly is required for EF to discover the column type:
			if (efProvider.Database == KnownDatabase.Postgres
				&& !srcText.Contains("using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;"))
				srcText = "using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;\r\n" + srcText;

			File.WriteAllText(srcFile, srcText);


			// Create new _cxString partial class
			var cxStringDecl = @"namespace " + nameSpace + @"
{
	partial class " + typeName + @"
	{
		string _cxString;
		public " + typeName + @"(string cxString) => _cxString = cxString;
	}
}";


			#endregion

			// The generated files are compiled together with the extra partial class, whose string
			// constructor is the one Activator.CreateInstance calls below.
			var src = Directory.GetFiles(codeOutputDir)
				.Select(File.ReadAllText)
				.Append(cxStringDecl).ToArray();

			var compInput = new CompilationInput
			{
				SourceCode = src,
				FilePathsToReference = allReferencedAssemblies,
				OutputPath = name.CodeBase,
			};

			var compRes = DataContextDriver.CompileSource(compInput);
			if (compRes.Errors.Any())
			{
				// Note: This shouldn't be hit normally - scaffolder will throw if it generates invalid code.
				throw new Exception($"Unable to compile scaffolded data context:{GlobalConstants.NewLine}{compRes}");
			}
		}
		finally
		{
			// The temporary folder is removed even when scaffolding or compiling throws. The
			// assembly is written to name.CodeBase outside that folder, so it can still be loaded
			// afterwards.
			if (!Log.DevMachine)
				Directory.Delete(codeOutputDir, true);
		}

		compiledAssembly = DataContextDriver.LoadAssemblySafely(name.CodeBase);
		if (compiledAssembly == null)
			throw new Exception("Unable to load data context assembly '" + name.CodeBase + "'.");

		contextName = nameSpace + "." + typeName;

		// Passing true makes GetType throw if the generated class is not found at
		// nameSpace.typeName.
		generatedContext = compiledAssembly!.GetType(contextName, true)!;

		schema = EFHelper.GetSchema(cxInfo, generatedContext, Activator.CreateInstance(generatedContext, new object[] { cxString })!);

		return schema.ToList();
	}
}
