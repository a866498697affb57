/*
 * Turns a database schema into C# source for a typed EF Core DbContext and its entity classes,
 * then compiles that source into an assembly. The static Generate builds two namespace builders,
 * one for the context and one for the entities. It emits the context's constructors and
 * configuration, and then runs an instance generator. That generator first creates one entity type
 * per schema object that needs a custom type, and only then emits properties and fluent
 * configuration for each. The fluent configuration is collected in a shared ModelBuilderBuilder
 * whose text becomes the OnModelCreating body, so it must be complete before that method is
 * defined. If compilation fails, the sources and reference list are written to a temp folder and
 * an exception is thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;
using LINQPad;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using LINQPad.Drivers.CSharpCodeBuilder;

namespace LINQPad.Drivers.EFCore
{
	// Given the schema, generate the typed typed data context, calling upon:
	//	 ModelBuilderBuilder (for composing the OnModelCreating method for attribute mode)
	//   CompatibilityExtensionClassSource for emitting methods to support LINQ-to-SQL/LINQPad 4 syntax

	internal partial class EmissionsGenerator
	{
		public readonly Database Schema;
		/// <summary>
		/// Collects fluent configuration per entity type; its ToString becomes the OnModelCreating
		/// body, so every AddModelConfig call must happen before the static Generate defines that
		/// method.
		/// </summary>
		public readonly ModelBuilderBuilder ModelBuilderBuilder;
		public readonly EFProvider EFProvider;
		public readonly EFDynamicCxProps EFProps;

		/// <summary>
		/// Built once in the constructor and compared case-insensitively; EmitTableClass checks it
		/// to decide whether a table gets a HasTrigger call.
		/// </summary>
		HashSet<string> _triggers;   // Schema + '.' + TableName

		public static void Generate (DataContextDriver driver, Database mainSchema, AssemblyName name, IConnectionInfo cxInfo, string ns, string dataContextName)
		{
			var sw = Stopwatch.StartNew ();
			// Emitted code refers to EF Core and generic collections through the aliases MeFcOrE,
			// MeFcOrEmEta and sCoLgEn, so every type string built elsewhere in this class must use
			// those same aliases.
			var dcFile = new NamespaceBuilder ((Identifier) ns,
				"using System;\r\nusing Microsoft.EntityFrameworkCore;\r\nusing MeFcOrE = Microsoft.EntityFrameworkCore;\r\nusing MeFcOrEmEta = Microsoft.EntityFrameworkCore.Metadata;\r\n");
			var entitiesFile = new NamespaceBuilder ((Identifier) ns,
				"using System;\r\nusing sCoLgEn = System.Collections.Generic;\r\nusing MeFcOrE = Microsoft.EntityFrameworkCore;\r\n");

			var efprov = cxInfo.EFProvider (true);
			var efprops = cxInfo.EFDynamicProps ();

			var dcType = dcFile.DefineType ((Identifier) dataContextName, "public", "class", ": MeFcOrE.DbContext");
			// Spatial and HierarchyID support each need both provider capability and the
			// connection's setting, while transaction isolation depends on the provider alone.
			EmitDataContextConstructors (dcType, cxInfo, mainSchema, efprov.SupportsSpatialTypes && efprops.EnableSpatialTypes, efprov.SupportsHierarchyID && efprops.EnableHierarchyID, efprov.SupportsTransactionIsolationLevels);

			var modelBuilderBuilder = new ModelBuilderBuilder ();
			EmitEnumTypes (entitiesFile, mainSchema, efprov);
			// Entity types are created in entitiesFile through the lambda; the nulls mean no
			// context field, parent context, name prefix, server or database, so object names get
			// no server/database prefix.
			new EmissionsGenerator (mainSchema, modelBuilderBuilder, efprov, efprops).Generate (dcType, dotNetName => entitiesFile.DefineType ((Identifier) dotNetName, "public", "class", ""), null, null, null, null, null, mainSchema.LinkedDatabases.Length == 0);

			// Defined after the instance Generate has run because its body is the model
			// configuration accumulated during that run.
			dcType.DefineMethod ((Identifier) "OnModelCreating", "protected override", "void", null, true, modelBuilderBuilder.ToString(),
				new ParameterBuilder ((Identifier) "modelBuilder", "ModelBuilder", null));

			sw.Stop ();

			// The context source gets a comment header with the local time and the generation time
			// in milliseconds; the header does not affect compilation.
			var dcSource = "//" + DateTime.Now.ToString () + " " + sw.ElapsedMilliseconds.ToString () + "ms\r\n\r\n" + dcFile.ToString ();
			var entitiestSource = entitiesFile.ToString ();
			if (Log.DevMachine && !GlobalConstants.IsUnix)
			{
				File.WriteAllText (@"c:\temp\dc.cs", dcSource);
				File.WriteAllText (@"c:\temp\entities.cs", entitiestSource);
			}
			sw.Reset ();

			string[] customRefs = DataContextDriver.ResolveReferences (cxInfo, true).CompilationAssemblyPaths;
			// Union merges the framework reference assemblies with the connection's custom
			// references and drops duplicate paths.
			var refPaths = DataContextDriver.GetCoreFxReferenceAssemblies(cxInfo).Union(customRefs).ToArray();
			// The compatibility class is compiled into the same output assembly as the context and
			// entities, so its extension methods are available wherever the context is.
			var output = DataContextDriver.CompileSource (new CompilationInput
			{
				SourceCode = new [] { dcSource, entitiestSource, CompatibilityExtensionClassSource },
				FilePathsToReference = refPaths,
				OutputPath = name.CodeBase
			});
			// Each file write goes through Util.Try, and the exception thrown afterwards carries
			// the full compiler output.
			if (output.Errors.Any ())
			{
				string fileName;
				fileName = Path.Combine (EFHelper.TempFolder, "FailedEFDC.cs");
				Util.Try (() => File.WriteAllText (fileName, dcSource), false);
				fileName = Path.Combine(EFHelper.TempFolder, "FailedEFEntities.cs");
				Util.Try(() => File.WriteAllText(fileName, entitiestSource), false);
				fileName = Path.Combine(EFHelper.TempFolder, "FailedEFRefs.txt");
				Util.Try(() => File.WriteAllText(fileName, string.Join (GlobalConstants.NewLine, refPaths)), false);
				throw new Exception("Unable to compile typed data context:" + GlobalConstants.NewLine + output.ToString ());
			}
		}

		/// <summary>
		/// Adds the connection-string field, three constructors, OnConfiguring, and the hidden
		/// SubmitChanges and Connection members to the context type.
		/// </summary>
		static void EmitDataContextConstructors (TypeBuilder type, IConnectionInfo cxInfo, Database database, bool enableSpatial, bool enableHierarchyID, bool enableTxIsolation)
		{
			type.DefineField ((Identifier) "_cxString", "", "string", null);

			// The parameterless constructor takes ConnectionHelper.CurrentCxString, falling back
			// to Util.CurrentCxString when that is null.
			type.DefineConstructor ("public", "", false, "=> this._cxString = LINQPad.Drivers.EFCore.ConnectionHelper.CurrentCxString ?? LINQPad.Util.CurrentCxString;");
			type.DefineConstructor ("public", "", false, "=> this._cxString = connectionString;",
				new ParameterBuilder ((Identifier) "connectionString", "string", null));

			// When the options passed here already configure a provider, IsConfigured is true and
			// the emitted OnConfiguring returns before doing its own setup.
			type.DefineConstructor ("public", ": base(options)", true, null, new ParameterBuilder ((Identifier) "options", $"MeFcOrE.DbContextOptions<{type.Name}>", null));

			// The spatial and hierarchy options join the provider's own options in one lambda passed to
			// the provider call; with none, nothing is appended. Example: both enabled gives ", o =>
			// o.UseNetTopologySuite().UseHierarchyId()".
			var providerOptions = new List<string>();
			if (enableSpatial) providerOptions.Add("UseNetTopologySuite()");
			if (enableHierarchyID) providerOptions.Add("UseHierarchyId()");

			// The interceptor line appears only when the provider supports isolation levels;
			// otherwise an empty string keeps the method body unchanged.
			string txIsoView = enableTxIsolation ? "optionsBuilder.AddInterceptors (new LINQPad.Drivers.EFCore.TxIsolationConnectionInterceptor());\r\n" : "";

	// This method is static and has no generator instance, so the provider is fetched from the
	// connection again.
	var efprov = cxInfo.EFProvider (true);
			// The provider's statement receives the connection-string field plus any provider options.
			type.DefineMethod ((Identifier) "OnConfiguring", "protected override", "void", null, true,
					"if (optionsBuilder.IsConfigured) return;\r\n\r\noptionsBuilder.UseLazyLoadingProxies();\r\noptionsBuilder.EnableSensitiveDataLogging();\r\n" + txIsoView + efprov.OptionsBuilderCodeInjection (efprov, database).ToCSharp ("optionsBuilder", "_cxString", providerOptions), new ParameterBuilder ((Identifier) "optionsBuilder", "DbContextOptionsBuilder", null))
				;

			// Gives LINQ-to-SQL style SubmitChanges by delegating to SaveChanges, and hides it
			// from IntelliSense.
			type.DefineMethod ((Identifier) "SubmitChanges", "[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)] protected", "void", null, false, "=> this.SaveChanges();");

			type.DefineProperty((Identifier)"Connection", "[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)] protected", "global::System.Data.Common.DbConnection", false, "=> this.Database.GetDbConnection();");
		}

		/// <summary>
		/// Compiled into the LINQPad.User namespace, this maps InsertOnSubmit, InsertAllOnSubmit,
		/// DeleteOnSubmit and DeleteAllOnSubmit onto DbSet Add, AddRange, Remove and RemoveRange.
		/// </summary>
		const string CompatibilityExtensionClassSource =
		"using System.Collections.Generic;\r\n\r\nnamespace LINQPad.User\r\n{\r\n\tpublic static class LinqToSqlCompatibilityExtensions\r\n\t{\r\n\t\t[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]\r\n\t\tpublic static void InsertOnSubmit<T> (this Microsoft.EntityFrameworkCore.DbSet<T> table, T entity) where T : class\r\n\t\t\t=> table.Add (entity);\r\n\r\n\t\t[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Never)]\r\n\t\tpublic static void InsertAllOnSubmit<T> (this Microsoft.EntityFrameworkCore.DbSet<T> table, IEnumerable<T> entities) where T : class\r\n\t\t\t=> table.AddRange (entities);\r\n\r\n\t\t[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Never)]\r\n\t\tpublic static void DeleteOnSubmit<T> (this Microsoft.EntityFrameworkCore.DbSet<T> table, T entity) where T : class\r\n\t\t\t=> table.Remove (entity);\r\n\r\n\t\t[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Never)]\r\n\t\tpublic static void DeleteAllOnSubmit<T> (this Microsoft.EntityFrameworkCore.DbSet<T> table, IEnumerable<T> entities) where T : class\r\n\t\t\t=> table.RemoveRange (entities);\r\n\t}\r\n}";

		/// <summary>
		/// Gates version-specific output: HasTrigger needs major version 7 or later, and HasNoKey
		/// needs 3 or later.
		/// </summary>
		public Version EFCoreVersion => EFProvider.EFVersion;

		void AddModelConfig (TypeBuilder entityType, string expression) => ModelBuilderBuilder.Add (entityType, expression);

		/// <summary>
		/// Maps DotNetName to its emitted entity type; objects missing from it are skipped by every
		/// emitter that looks them up.
		/// </summary>
		Dictionary<string, TypeBuilder> _tableTypes = new Dictionary<string, TypeBuilder> ();

		private EmissionsGenerator (Database schema, ModelBuilderBuilder modelBuilderBuilder, EFProvider efProvider, EFDynamicCxProps efProps)
		{
			Schema = schema;
			ModelBuilderBuilder = modelBuilderBuilder;
			EFProvider = efProvider;
			EFProps = efProps;

			// Keys have the form "schema.table"; a null Triggers array gives an empty set. For
			// example, trigger table Sales.Orders matches "sales.orders" because the set ignores
			// case.
			_triggers = (schema.Triggers ?? new Trigger[0]).Select (t => t.TableSchema + "." + t.TableName).ToHashSet(StringComparer.OrdinalIgnoreCase);
		}

		void Generate (TypeBuilder dcType, Func<string, TypeBuilder> tableTypeCreator, FieldBuilder dcField, TypeBuilder parentDC, string clrTypeNamePrefix, string serverName, string dbName, bool createDC)
		{
			// Cleared first because Add throws on a duplicate key; the same rule means DotNetName
			// must be unique among objects that need a custom type.
			_tableTypes.Clear ();
			// All entity types exist before any class body is emitted, so relations can find the
			// type of any other table regardless of object order.
			foreach (var o in Schema.Objects.Values)
				if (o.NeedsCustomType)
					_tableTypes.Add (o.DotNetName, tableTypeCreator (o.DotNetName));

			string serverDb = "";
			// serverDb stays empty without a database name or when Schema.SystemSchema is set;
			// with a database name and no server name, it is the bare database name.
			if (!string.IsNullOrEmpty (dbName) && Schema.SystemSchema == null)
			{
				serverDb = string.IsNullOrEmpty (serverName) ? dbName : $"{BracketsForSql (dbName)}.{BracketsForSql (serverDb)}";
			}

			foreach (var o in Schema.Objects.Values)
				if (o.NeedsCustomType)
					EmitTableClass (o, serverDb);

			EmitDataContextMembers (dcType, dcField, parentDC, clrTypeNamePrefix, serverDb);
		}

		/// <summary>
		/// Wraps a name in square brackets and doubles any closing bracket, for example "a]b"
		/// becomes "[a]]b]"; null or empty input is returned unchanged.
		/// </summary>
		static string BracketsForSql (string sqlName)
		{
			return string.IsNullOrEmpty(sqlName) ? sqlName : ("[" + sqlName.Replace ("]", "]]") + "]");
		}

		TypeBuilder EmitTableClass (SchemaObject t, string serverDbName)
		{
			if (!_tableTypes.TryGetValue (t.DotNetName, out var type))
				return null;

			// The dbo schema is left out of ToTable: dbo.Orders gives .ToTable("Orders"), while
			// Sales.Orders gives .ToTable("Orders", "Sales").
			var schemaName = t.SchemaName == "dbo" ? null : t.SchemaName;
			var tableName = t.SqlName;

			// Set the table name and schema name
			var efprov = EFProvider;
			var pieces = $".ToTable ({tableName.ToCSharpString()}";
			if (!string.IsNullOrEmpty (schemaName))
				pieces += $", {schemaName.ToCSharpString ()}";

			if (EFCoreVersion.Major >= 7 && efprov.Database.IsSqlServer ())
				if (_triggers.Contains(t.SchemaName + "." + t.SqlName) || t.Columns.Values.Any(c => c.IsComputed && !c.IsAutoGen))
					pieces += $", t => t.HasTrigger (\"Trigger_{t.SchemaName}_{t.SqlName}\")";

			pieces += ")";
			AddModelConfig (type, pieces);

			// Set the key
			var keyColumns = t.GetColumnsInOrder(false).Where (col => col.IsKey).ToArray ();
			bool noKey = keyColumns.Length == 0;
			var keyInfo = noKey ? ".HasNoKey()" : $".HasKey(e => {CreateKeyExpr(keyColumns, "e")})";
			if (EFCoreVersion.Major >= 3 || !noKey) // Keyless entities only introduced in EF Core 3
				AddModelConfig (type, keyInfo);

			// Properties follow the AlphabetizeColumns option, but configuration below visits key
			// columns first and then goes by ordinal, so a key column is the first candidate for
			// the single implicit identity.
			foreach (var col in t.GetColumnsInOrder(Schema.SchemaOptions.AlphabetizeColumns))
				EmitColumnProperty (type, col);

			bool emittedImplicitIdentityForTable = false;
			foreach (var col in t.Columns.Values.OrderBy (c => !c.IsKey).ThenBy(c => c.ColumnOrdinal))
				EmitColumnConfig (type, col, noKey, ref emittedImplicitIdentityForTable);

			var ctorBuilder = new StringBuilder ();

			// Relationship is handled from the foreign key table entity and/or the child collection identity
			if (t is Table table)
			{
				// One-to-one child navigations and parent references are collected as deferred
				// actions so they can be emitted together sorted by property name; collection
				// navigations follow, sorted separately.
				var oneToOnes = from cr in table.ChildRelations where cr.IsOneToOne select (r: cr.PropNameForParent, act: new Action (() => EmitOneToOneOnChildSide (type, cr)));
				var childEnumerables = from r in table.ParentRelations select (r: r.PropNameForChild, act: new Action (() => EmitParentRelation (type, r)));
				foreach (var prop in oneToOnes.Concat (childEnumerables).OrderBy (x => x.r))
					prop.act ();
				foreach (var rel in from cr in table.ChildRelations where !cr.IsOneToOne orderby cr.PropNameForParent select cr)
					EmitChildRelation (type, ctorBuilder, rel);
			}

			return type;
		}

		void EmitColumnProperty (TypeBuilder entity, Column col)
		{
			 // A non-null enum type name from GetEnumTypeName takes priority over the column's CLR
			 // type name.
			 var colType = GetEnumTypeName (Schema, EFProvider, col) ?? TypeUtil.ToCSharpTypeName (col.ClrType);

			Identifier propName = col.PropertyName;
			entity.DefineProperty (propName, "public", colType, false, "{ get; set; }");
		}

		void EmitColumnConfig (TypeBuilder entity, Column col, bool noPK, ref bool emittedImplicitIdentityForTable)
		{
			Identifier propName = col.PropertyName;

			var configs = new List<string>();

			if (col.PropertyName != col.ColumnName)
				configs.Add (".HasColumnName(" + col.ColumnName.ToCSharpString() + ")");

			// Max length applies only to string and byte[] columns with a positive length.
			if (col.Length > 0 && (col.ClrType == typeof (string) || col.ClrType == typeof (byte[])))
			    configs.Add (string.Format (".HasMaxLength({0})", col.Length));

			// Non-nullable reference-type columns are marked required unless they are keys.
			if (!col.ClrType.IsValueType && !col.IsNullable && !col.IsKey)
				configs.Add (".IsRequired()");

			bool isAutoGen = col.IsAutoGen;
			bool isComputed = !isAutoGen && col.IsComputed; // Computed is for SQL Server triggers
			bool hasDefVal = col.HasDefaultValue;

			// Geometry columns always get an explicit column type. Other columns get one only with
			// provider-specific mappings, or when they are decimal, decimal? or object.
			if (col?.SqlType?.Name?.ToLowerInvariant () == "geometry")
				configs.Add (".HasColumnType(\"geometry\")");
			else if(EFProps.GenerateProviderSpecificMappings || col.ClrType == typeof (decimal) || col.ClrType == typeof (decimal?) || col.ClrType == typeof (object))
			    configs.Add (".HasColumnType(" + col.GetSqlTypeDeclaration ().ToCSharpString() + ")");

			// Do not add ValueGeneratedOnXXX if we've already had an implicit identity column.
			bool considerFlaggingIdentity = !emittedImplicitIdentityForTable || !col.ClrType.IsNumeric ();
			bool isAutoIdentity = false;

			// A computed key column becomes ValueGeneratedOnAdd while no numeric identity has been
			// emitted, else ValueGeneratedNever; a computed non-key column is generated on add or
			// update.
			if (isComputed)
			{
				if (EFProps.GenerateProviderSpecificMappings && !string.IsNullOrEmpty (col.ComputedColumnSql))
					configs.Add (".HasComputedColumnSql(" + col.ComputedColumnSql.ToCSharpString () + ")");
				if (col.IsKey)
				{
					if (considerFlaggingIdentity) {
						configs.Add(".ValueGeneratedOnAdd()");
						isAutoIdentity = true;
					} else {
						configs.Add(".ValueGeneratedNever()");
					}
				}
				else configs.Add (".ValueGeneratedOnAddOrUpdate()");
			}
			else if (isAutoGen)
			{
				if(considerFlaggingIdentity) {
					if (!col.IsKey) configs.Add (".ValueGeneratedOnAdd()");
					isAutoIdentity = true;
				} else {
					if (col.IsKey) configs.Add (".ValueGeneratedNever()");
					else configs.Add (".ValueGeneratedOnAddOrUpdate()");
				}
			}
			else
			{
				if (col.IsKey) configs.Add (".ValueGeneratedNever()");
				// Defaults are skipped when IgnoreDefaultColumnValues is set. Otherwise the
				// default SQL is used when provider-specific mappings are on and the SQL is known,
				// else a bare HasDefaultValue().
				if (hasDefVal && !EFProps.IgnoreDefaultColumnValues)
				{
					if (EFProps.GenerateProviderSpecificMappings && col.DefaultValueSql != null)
						configs.Add (".HasDefaultValueSql(" + col.DefaultValueSql.ToCSharpString () + ")");
					else
						configs.Add (".HasDefaultValue()");
				}
			}
			// Only a numeric identity consumes the per-table slot, so non-numeric generated
			// columns never block later ones.
			if (isAutoIdentity && col.ClrType.IsNumeric ()) {
				emittedImplicitIdentityForTable = true;
			}

			if (col.IsTimeStamp)
				configs.Add (".IsRowVersion()");

			// All settings chain onto one Property call, for example .Property(e =>
			// e.Name).HasColumnName("name").HasMaxLength(50); a column needing none emits nothing.
			if (configs.Any ())
				AddModelConfig (entity, $".Property(e => e.{propName})" + String.Concat (configs));
		}

		/// <summary>
		/// Adds a virtual list navigation initialised to an empty list; a child table without an
		/// emitted type gets no navigation.
		/// </summary>
		void EmitChildRelation (TypeBuilder t, StringBuilder ctor, Relationship r)
		{
			string fieldName = GetFieldNameForRelation (t.SimpleName.Name, r.PropNameForParent);

			if (!_tableTypes.TryGetValue (r.ChildTable.DotNetName, out var childType))
				return;

			// Begin by emitting a property representing the relationship
			t.DefineProperty((Identifier) r.PropNameForParent, "public virtual",
				$"sCoLgEn.List<{childType.Name}>", false, "{ get; set; }" + $" = new sCoLgEn.List<{childType.Name}>();");
		}

		/// <summary>
		/// Prefixes an underscore, and adds a second one when the result equals the table name:
		/// property Orders gives "_Orders", or "__Orders" if the table is named "_Orders".
		/// </summary>
		string GetFieldNameForRelation (string tableName, string propertyName)
		{
			var fieldName = "_" + propertyName;
			if (fieldName == tableName) fieldName = "_" + fieldName;
			return fieldName;
		}

		/// <summary>
		/// Only tables and views get a DbSet property; other schema objects produce no context
		/// member here.
		/// </summary>
		void EmitDataContextMembers (TypeBuilder dcType, FieldBuilder dcField, TypeBuilder parentDC, string clrTypeNamePrefix, string objectPrefix)
		{
			int numFunctions = Schema.Objects.Values.Count (o => o is TableFunction || o is ScalarFunction);
			int numStoredProcs = Schema.Objects.Values.OfType<StoredProc> ().Count ();
			bool aggregateFuncs = numFunctions < 30000;
			bool aggregateStoredProcs = numStoredProcs < 30000;

			foreach (var o in Schema.Objects.Values)
				if (o is Table || o is View)
				{
					EmitTableProperty (dcType, dcField, o);
				}
		}

		void EmitTableProperty (TypeBuilder dcType, FieldBuilder dcField, SchemaObject tableInfo)
		{
			if (!_tableTypes.TryGetValue (tableInfo.DotNetName, out var type))
				return;

			dcType.DefineProperty ((Identifier) tableInfo.PropertyName, "public virtual", $"MeFcOrE.DbSet<{type.Name}>", false, "{ get; set; }");
		}

		/// <summary>
		/// The emitted body passes the current MethodInfo and the arguments as an object array to
		/// CreateMethodCallQuery&lt;T&gt; for table functions, or to ExecuteMethodCall otherwise;
		/// scalar functions read .ReturnValue. Returns null when FunctionGenerator yields no
		/// method.
		/// </summary>
		MethodBuilder EmitFunctionMethod (TypeBuilder dcType, Identifier methName, SchemaObject funcInfo, string objectPrefix, string accessibility)
		{
			var funcGen = new FunctionGenerator (this, dcType, funcInfo, methName, accessibility, true, objectPrefix);
			if (funcGen.Method == null)
				return null;

			var resultType = funcInfo is TableFunction ? "CreateMethodCallQuery<" + funcGen.ResultTypeEscaped + ">" : "ExecuteMethodCall";
			funcGen.Method.Body = "=> (" + funcGen.Method.ReturnTypeName + ") " + resultType + " (this, (global::System.Reflection.MethodInfo)global::System.Reflection.MethodBase.GetCurrentMethod(), new object[] { " + String.Join (", ", funcInfo.Parameters.Select (p => (Identifier) p.ClrName)) + " })" + (funcInfo is ScalarFunction ? ".ReturnValue" : "") + ";";
			return funcGen.Method;
		}

		/// <summary>
		/// Emits a method that forwards to parentMethod through dcField with the same argument
		/// names; it does nothing when either method is missing.
		/// </summary>
		void EmitCanonFunctionMethod (TypeBuilder dcType, Identifier methName, MethodBuilder parentMethod, FieldBuilder dcField, SchemaObject funcInfo)
		{
			if (parentMethod == null)
				return;
			var funcGen = new FunctionGenerator (this, dcType, funcInfo, methName, "public", false, "");
			if (funcGen.Method == null)
				return;
			funcGen.Method.Body = $"=> {dcField.Name}.{parentMethod.Name}(" + String.Join (", ", parentMethod.Parameters.Select (p => p.Name)) + ");";
		}

		/// <summary>
		/// A single key Id gives "e.Id", while OrderId and LineNo give "new { e.OrderId,e.LineNo
		/// }". Distinct removes repeated property names, but the single-key test uses the original
		/// column count.
		/// </summary>
		string CreateKeyExpr (IList<Column> keyCols, string variableName)
		{
			var lines = keyCols.Select (c => $"{variableName}.{(Identifier) c.PropertyName}").Distinct ();
			return keyCols.Count == 1 ? lines.First () : "new { " + string.Join (",", lines) + " }";
		}

		private partial class FunctionGenerator
		{
			public readonly EmissionsGenerator EGen;
			public readonly TypeBuilder DCType;
			public readonly SchemaObject FunctionInfo;
			public readonly string ResultTypeEscaped;
			public readonly MethodBuilder Method;

			private ParameterBuilder CreateParameterBuilder (Parameter p, bool withL2SAttributes) => new ParameterBuilder ((Identifier) p.ClrName,
				TypeUtil.ToCSharpTypeName (p.ClrType),
				withL2SAttributes ? "SdLmParam(Name=" + p.ParamName.Replace ("@", "").ToCSharpString () + ", DbType=" + p.ParamDbType.Name.ToCSharpString () + ")" : null);
		}
	}
}
