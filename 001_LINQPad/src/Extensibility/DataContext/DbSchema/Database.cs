using System.Text;
using System.Text.RegularExpressions;
using Humanizer;

namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>
	/// The schema model of one database. A schema reader hands over flat lists of columns,
	/// foreign-key column pairs, routine parameters, triggers and enum labels; Populate groups them into
	/// tables, views, routines and relationships and gives each a .NET name as the IDynamicSchemaOptions
	/// say (snake_case to Pascal, capitalization, pluralization). GetExplorerSchema turns the result into
	/// the tree shown in the schema explorer.
	/// </summary>
	[Serializable]
	public class Database
	{
		public readonly string ServerName;
		public readonly string CatalogName;
		/// <summary>The schema that holds the system objects (e.g. sys), hidden unless IncludeSystemObjects.</summary>
		public readonly string SystemSchema;
		public readonly IDynamicSchemaOptions SchemaOptions;
		public readonly Trigger[] Triggers;
		public readonly Database[] LinkedDatabases;

		readonly Column[] _columns;
		readonly ColumnAssociation[] _associations;
		readonly Parameter[] _routineParameters;
		readonly EnumMember[] _enumMembers;

		Dictionary<string, SchemaObject> _objects;
		EnumType[] _enumTypes;

		public Database (IDynamicSchemaOptions schemaOptions, IEnumerable<Column> columns, IEnumerable<ColumnAssociation> associations)
			: this (null, null, null, schemaOptions, columns, associations, null, null, (Database[])null) { }

		public Database (IDynamicSchemaOptions schemaOptions, IEnumerable<Column> columns, IEnumerable<ColumnAssociation> associations, IEnumerable<Parameter> routineParameters)
			: this (null, null, null, schemaOptions, columns, associations, routineParameters, null, (Database[])null) { }

		public Database (string serverName, string catalogName, string systemSchema, IDynamicSchemaOptions schemaOptions, IEnumerable<Column> columns,
			IEnumerable<ColumnAssociation> associations, IEnumerable<Parameter> routineParameters, IEnumerable<Trigger> triggers, Database[] linkedDatabases)
			: this (serverName, catalogName, systemSchema, schemaOptions, columns, associations, routineParameters, triggers, linkedDatabases, null) { }

		public Database (string serverName, string catalogName, string systemSchema, IDynamicSchemaOptions schemaOptions, IEnumerable<Column> columns,
			IEnumerable<ColumnAssociation> associations, IEnumerable<Parameter> routineParameters, IEnumerable<Trigger> triggers, IEnumerable<EnumMember> enumMembers)
			: this (serverName, catalogName, systemSchema, schemaOptions, columns, associations, routineParameters, triggers, null, enumMembers) { }

		Database (string serverName, string catalogName, string systemSchema, IDynamicSchemaOptions schemaOptions, IEnumerable<Column> columns,
			IEnumerable<ColumnAssociation> associations, IEnumerable<Parameter> routineParameters, IEnumerable<Trigger> triggers, Database[] linkedDatabases,
			IEnumerable<EnumMember> enumMembers)
		{
			ServerName = serverName;
			CatalogName = catalogName;
			SystemSchema = systemSchema;
			SchemaOptions = schemaOptions ?? new DynamicSchemaOptions ();
			_columns = (columns ?? []).ToArray ();
			_associations = (associations ?? []).ToArray ();
			_routineParameters = (routineParameters ?? []).ToArray ();
			Triggers = (triggers ?? []).ToArray ();
			LinkedDatabases = linkedDatabases ?? [];
			_enumMembers = (enumMembers ?? []).ToArray ();
		}

		/// <summary>Tables, views and routines keyed by DotNetName (built on first use).</summary>
		public Dictionary<string, SchemaObject> Objects { get { Populate (); return _objects; } }

		public IEnumerable<Table> Tables => Objects.Values.OfType<Table> ();
		public IEnumerable<View> Views => Objects.Values.OfType<View> ();

		public EnumType[] EnumTypes { get { Populate (); return _enumTypes; } }

		/// <summary>
		/// Builds the objects from the flat lists. Subclasses whose TransformIdentifier reads their own
		/// fields call this at the end of their constructor; otherwise it runs on first use.
		/// </summary>
		protected void Populate ()
		{
			if (_objects != null) return;
			lock (_columns)
			{
				if (_objects != null) return;
				var objects = new Dictionary<string, SchemaObject> ();
				var memberNames = new Dictionary<SchemaObject, HashSet<string>> ();
				var bySqlName = new Dictionary<string, SchemaObject> (StringComparer.OrdinalIgnoreCase);
				var usedPropertyNames = new HashSet<string> (StringComparer.Ordinal);

				// Tables and views
				foreach (var g in _columns.GroupBy (c => (Schema: c.SchemaName ?? "", c.ObjectName)).OrderBy (g => g.Key.Schema).ThenBy (g => g.Key.ObjectName))
				{
					if (!IncludeObject (g.Key.Schema, g.Key.ObjectName)) continue;
					SchemaObject o = g.First ().ObjectKind == DbObjectKind.View ? new View () : new Table ();
					o.SchemaName = g.Key.Schema;
					o.SqlName = g.Key.ObjectName;
					AddObject (o);
					var names = memberNames[o] = new HashSet<string> (StringComparer.Ordinal) { o.DotNetName };
					foreach (var c in g.OrderBy (c => c.ColumnOrdinal).ThenBy (c => c.ColumnID))
					{
						c.Parent = o;
						c.PropertyName = Unique (TransformIdentifier (c.ColumnName), names, "_");
						o.Columns[c.ColumnName] = c;
					}
				}

				// Routines, from their parameters
				if (!SchemaOptions.ExcludeRoutines)
					foreach (var g in _routineParameters.GroupBy (p => (Schema: p.RoutineSchema ?? "", p.RoutineName)))
					{
						if (!IncludeObject (g.Key.Schema, g.Key.RoutineName)) continue;
						var kind = g.First ().RoutineKind;
						SchemaObject o = kind == DbObjectKind.TableFunction ? new TableFunction () : kind == DbObjectKind.ScalarFunction ? new ScalarFunction () : new StoredProc ();
						o.SchemaName = g.Key.Schema;
						o.SqlName = g.Key.RoutineName;
						AddObject (o);
						var names = new HashSet<string> (StringComparer.Ordinal);
						foreach (var p in g.Where (p => !p.IsReturnValue && !string.IsNullOrEmpty (p.ParamName)).OrderBy (p => p.Ordinal))
						{
							p.ClrName ??= Unique (LowerFirst (TransformIdentifier (p.ParamName.TrimStart ('@', ':'))), names, "_");
							o.Parameters.Add (p);
						}
					}

				// Relationships: one per foreign key, whose column pairs share a relationship name
				foreach (var g in _associations.GroupBy (a => (a.RelationshipName, ChildSchema: a.ChildSchema ?? "", a.ChildTable)))
				{
					var first = g.First ();
					if (!bySqlName.TryGetValue ((first.ChildSchema ?? "") + "." + first.ChildTable, out var c) || c is not Table child) continue;
					if (!bySqlName.TryGetValue ((first.ParentSchema ?? "") + "." + first.ParentTable, out var p) || p is not Table parent) continue;
					var rel = new Relationship { Name = first.RelationshipName, ChildTable = child, ParentTable = parent };
					foreach (var a in g)
					{
						if (!child.Columns.TryGetValue (a.ChildColumn, out var cc) || !parent.Columns.TryGetValue (a.ParentColumn, out var pc)) { rel = null; break; }
						rel.ChildCols.Add (cc);
						rel.ParentCols.Add (pc);
					}
					// A parent without a key cannot be the principal of a relationship in the typed data context,
					// nor can a child without one be reached through a navigation.
					if (rel == null || !parent.HasKey || !child.HasKey) continue;

					var childKey = child.Columns.Values.Where (x => x.IsKey).ToHashSet ();
					rel.IsOneToOne = childKey.Count > 0 && childKey.SetEquals (rel.ChildCols);

					rel.PropNameForChild = Unique (GetNameForParentReference (rel), memberNames[child], "Parent");
					var parentName = rel.IsOneToOne ? child.DotNetName : child.PropertyName;
					// A second key from the same child table gets the name of its foreign key column after it.
					if (parent.ChildRelations.Any (r => r.ChildTable == child))
						parentName += "By" + string.Concat (rel.ChildCols.Select (x => x.PropertyName));
					rel.PropNameForParent = Unique (parentName, memberNames[parent], "Children");

					parent.ChildRelations.Add (rel);
					child.ParentRelations.Add (rel);
				}

				// Enum types (PostgreSQL)
				var enumNames = new HashSet<string> (objects.Keys, StringComparer.Ordinal);
				_enumTypes = _enumMembers
					.GroupBy (m => (Schema: m.EnumTypeSchema ?? "", m.EnumTypeSqlName))
					.Select (g => new EnumType
					{
						SchemaName = g.Key.Schema,
						SqlName = g.Key.EnumTypeSqlName,
						DotNetName = Unique (SchemaPrefix (g.Key.Schema) + TransformIdentifier (g.Key.EnumTypeSqlName), enumNames, "Enum"),
						Members = g.OrderBy (m => m.Ordinal).ToArray ()
					})
					.ToArray ();

				_objects = objects;

				void AddObject (SchemaObject o)
				{
					var baseName = TransformIdentifier (o.SqlName);
					var prefix = SchemaPrefix (o.SchemaName);
					if (o.NeedsCustomType)
					{
						o.DotNetName = Unique (prefix + (SchemaOptions.NoPluralization ? baseName : Singularize (baseName)), objects.Keys.ToHashSet (), "Row");
						o.PropertyName = Unique (prefix + (SchemaOptions.NoPluralization ? baseName : Pluralize (baseName)), usedPropertyNames, "Table");
					}
					else
						o.DotNetName = o.PropertyName = Unique (prefix + baseName, usedPropertyNames, "_");
					objects.Add (o.DotNetName, o);
					bySqlName[o.SchemaName + "." + o.SqlName] = o;
				}
			}
		}

		/// <summary>
		/// The reference from child to parent: CustomerID gives Customer; otherwise the parent's type name.
		/// </summary>
		string GetNameForParentReference (Relationship rel)
		{
			if (rel.ChildCols.Count == 1)
			{
				var colName = rel.ChildCols[0].PropertyName;
				var m = Regex.Match (colName, "^(.+?)_?(ID|Id|id|Key|FK|Fk)$");
				if (m.Success && m.Groups[1].Value != rel.ChildTable.DotNetName && m.Groups[1].Value != colName)
					return m.Groups[1].Value;
			}
			return rel.ParentTable.DotNetName;
		}

		/// <summary>
		/// Non-default schemas prefix the .NET names, e.g. sales.orders gives Sales_Orders.
		/// </summary>
		string SchemaPrefix (string schema) =>
			string.IsNullOrEmpty (schema) || schema == "dbo" || schema == SystemSchema ? "" : TransformIdentifier (schema) + "_";

		bool IncludeObject (string schema, string name)
		{
			var o = SchemaOptions;
			if (!o.IncludeSystemObjects && SystemSchema != null && string.Equals (schema, SystemSchema, StringComparison.OrdinalIgnoreCase)) return false;
			if (!string.IsNullOrEmpty (schema))
			{
				if (IsSet (o.SchemasToIncludeRegex) && !Regex.IsMatch (schema, o.SchemasToIncludeRegex, RegexOptions.IgnoreCase)) return false;
				if (IsSet (o.SchemasToExcludeRegex) && Regex.IsMatch (schema, o.SchemasToExcludeRegex, RegexOptions.IgnoreCase)) return false;
			}
			if (IsSet (o.TablesToIncludeRegex) && !Regex.IsMatch (name, o.TablesToIncludeRegex, RegexOptions.IgnoreCase)) return false;
			if (IsSet (o.TablesToExcludeRegex) && Regex.IsMatch (name, o.TablesToExcludeRegex, RegexOptions.IgnoreCase)) return false;
			return true;

			static bool IsSet (string s) => !string.IsNullOrWhiteSpace (s);
		}

		static string Unique (string name, HashSet<string> used, string suffix)
		{
			if (used.Add (name)) return name;
			if (used.Add (name + suffix)) return name + suffix;
			for (int i = 2; ; i++)
				if (used.Add (name + i)) return name + i;
		}

		static string LowerFirst (string s) => string.IsNullOrEmpty (s) || s[0] == '@' ? s : char.ToLowerInvariant (s[0]) + s.Substring (1);

		string Pluralize (string name) => IsPluralizable (name) ? name.Pluralize (inputIsKnownToBeSingular: false) : name;
		string Singularize (string name) => IsPluralizable (name) ? name.Singularize (inputIsKnownToBePlural: false) : name;

		/// <summary>Only names ending in a letter are inflected, so e.g. Table1 stays Table1.</summary>
		static bool IsPluralizable (string name) => name.Length > 1 && char.IsLetter (name[name.Length - 1]);

		/// <summary>
		/// Turns a SQL identifier into a C# identifier: snake_case to PascalCase when
		/// ConvertUnderscoresToPascal, a capital first letter unless NoCapitalization, and any character
		/// that C# does not allow replaced by an underscore.
		/// </summary>
		public virtual string TransformIdentifier (string identifier)
		{
			if (string.IsNullOrEmpty (identifier)) return identifier;
			var s = identifier;
			if (SchemaOptions.ConvertUnderscoresToPascal && s.Contains ('_') && s.Trim ('_').Length > 0)
				s = string.Concat (s.Split ('_', StringSplitOptions.RemoveEmptyEntries).Select (w => char.ToUpperInvariant (w[0]) + w.Substring (1)));
			if (!SchemaOptions.NoCapitalization && char.IsLower (s[0]))
				s = char.ToUpperInvariant (s[0]) + s.Substring (1);

			var sb = new StringBuilder (s.Length);
			foreach (var ch in s)
				sb.Append (char.IsLetterOrDigit (ch) || ch == '_' ? ch : '_');
			if (!char.IsLetter (sb[0]) && sb[0] != '_') sb.Insert (0, '_');
			return sb.ToString ();
		}

		/// <summary>
		/// Builds the schema explorer's tree: tables (then views, routines and enum types in categories),
		/// each with its columns and relationships; relationship items link to the item of the other table.
		/// </summary>
		public List<ExplorerItem> GetExplorerSchema (ExplorerSchemaOptions options)
		{
			options ??= new ExplorerSchemaOptions ();
			var items = new Dictionary<SchemaObject, ExplorerItem> ();

			foreach (var o in Objects.Values.Where (o => o.NeedsCustomType))
			{
				var item = new ExplorerItem (o.PropertyName, ExplorerItemKind.QueryableObject, o is View ? ExplorerIcon.View : o is TableFunction ? ExplorerIcon.TableFunction : ExplorerIcon.Table)
				{
					IsEnumerable = true,
					DragText = o.PropertyName,
					ToolTipText = o.FullSqlName,
					SqlName = o.SqlName,
					SqlSchemaName = o.SchemaName,
					Tag = o,
					LLMTypeName = o.DotNetName,
					LLMCollectionPropertyName = o.PropertyName,
					LLMMapsTo = o.FullSqlName,
					SupportsDataEditing = o is Table && o.HasKey,
					Children = o.GetColumnsInOrder (SchemaOptions.AlphabetizeColumns).Select (c => new ExplorerItem (
						c.PropertyName + " (" + DataContextDriver.FormatTypeName (c.ClrType, false) + ")", ExplorerItemKind.Property, c.IsKey ? ExplorerIcon.Key : ExplorerIcon.Column)
					{
						DragText = c.PropertyName,
						ToolTipText = c.ColumnName + " " + c.GetSqlTypeDeclaration () + (c.IsNullable ? " null" : " not null"),
						SqlName = c.ColumnName,
						SqlTypeDeclaration = c.GetSqlTypeDeclaration (),
						Tag = c
					}).ToList ()
				};
				if (options.WarnAboutNoPrimaryKey && o is Table && !o.HasKey)
					item.ToolTipText += " (no primary key: read-only)";
				if (options.QueryableItemCreated != null)
					item = options.QueryableItemCreated (o, item) ?? item;
				items[o] = item;
			}

			// Relationships, linked both ways
			foreach (var t in Objects.Values.OfType<Table> ())
			{
				if (!items.TryGetValue (t, out var item)) continue;
				foreach (var r in t.ParentRelations.OrderBy (r => r.PropNameForChild))
					item.Children.Add (new ExplorerItem (r.PropNameForChild, ExplorerItemKind.ReferenceLink, r.IsOneToOne ? ExplorerIcon.OneToOne : ExplorerIcon.ManyToOne)
					{
						DragText = r.PropNameForChild,
						ToolTipText = r.Name,
						HyperlinkTarget = items.GetValueOrDefault (r.ParentTable),
						Tag = r
					});
				foreach (var r in t.ChildRelations.OrderBy (r => r.PropNameForParent))
					item.Children.Add (new ExplorerItem (r.PropNameForParent, r.IsOneToOne ? ExplorerItemKind.ReferenceLink : ExplorerItemKind.CollectionLink, r.IsOneToOne ? ExplorerIcon.OneToOne : ExplorerIcon.OneToMany)
					{
						DragText = r.PropNameForParent,
						ToolTipText = r.Name,
						IsEnumerable = !r.IsOneToOne,
						HyperlinkTarget = items.GetValueOrDefault (r.ChildTable),
						Tag = r
					});
			}

			// The row type's C# declaration (columns, then relationships), for the AI assistant
			foreach (var (o, item) in items)
				item.LLMTypeDeclaration = $"public class {o.DotNetName}\n{{\n" + string.Concat (item.Children.Select (c => c.Tag switch
				{
					Column col => $"\tpublic {DataContextDriver.FormatTypeName (col.ClrType, false)} {col.PropertyName};\n",
					Relationship r when r.ChildTable == o && c.Text == r.PropNameForChild => $"\tpublic {r.ParentTable.DotNetName} {r.PropNameForChild};\n",
					Relationship r => $"\tpublic {(r.IsOneToOne ? r.ChildTable.DotNetName : $"IEnumerable<{r.ChildTable.DotNetName}>")} {r.PropNameForParent};\n",
					_ => ""
				})) + "}";

			var result = new List<ExplorerItem> ();
			var tables = items.Where (i => i.Key is Table).OrderBy (i => i.Value.Text, StringComparer.OrdinalIgnoreCase).Select (i => i.Value);
			var views = items.Where (i => i.Key is not Table).OrderBy (i => i.Value.Text, StringComparer.OrdinalIgnoreCase).Select (i => i.Value);
			// With more than one schema, tables are grouped under their schema.
			var schemas = items.Keys.OfType<Table> ().Select (t => t.SchemaName).Distinct ().ToArray ();
			if (schemas.Length > 1 || (schemas.Length == 1 && !string.IsNullOrEmpty (schemas[0]) && !(options.IsSqlServer && schemas[0] == "dbo")))
				result.AddRange (schemas.OrderBy (s => s).Select (s => Category (string.IsNullOrEmpty (s) ? "(default)" : s, ExplorerIcon.Schema,
					tables.Where (i => ((SchemaObject)i.Tag).SchemaName == s))));
			else
				result.AddRange (tables);

			if (views.Any ())
				result.Add (Category ("Views", ExplorerIcon.View, views));

			var routines = Objects.Values.Where (o => !o.NeedsCustomType).OrderBy (o => o.PropertyName).ToArray ();
			if (routines.Any ())
				result.Add (Category ("Stored Procs and Functions", ExplorerIcon.StoredProc, routines.Select (o =>
					new ExplorerItem (o.PropertyName, ExplorerItemKind.QueryableObject, o is StoredProc ? ExplorerIcon.StoredProc : ExplorerIcon.ScalarFunction)
					{
						DragText = o.PropertyName + "(",
						SqlName = o.SqlName,
						SqlSchemaName = o.SchemaName,
						Tag = o,
						Children = o.Parameters.Select (p => new ExplorerItem (p.ClrName + " (" + DataContextDriver.FormatTypeName (p.ClrType, false) + ")", ExplorerItemKind.Parameter, ExplorerIcon.Parameter) { SqlName = p.ParamName }).ToList ()
					})));

			if (EnumTypes.Any ())
				result.Add (Category ("Enum Types", ExplorerIcon.Box, EnumTypes.Select (e =>
					new ExplorerItem (e.DotNetName, ExplorerItemKind.Category, ExplorerIcon.Box)
					{
						ToolTipText = string.IsNullOrEmpty (e.SchemaName) ? e.SqlName : e.SchemaName + "." + e.SqlName,
						SqlName = e.SqlName,
						SqlSchemaName = e.SchemaName,
						Tag = e,
						Children = e.Members.Select (m => new ExplorerItem (m.MemberSqlName, ExplorerItemKind.Property, ExplorerIcon.Column) { SqlName = m.MemberSqlName }).ToList ()
					})));

			return result;

			static ExplorerItem Category (string text, ExplorerIcon icon, IEnumerable<ExplorerItem> children) =>
				new ExplorerItem (text, ExplorerItemKind.Category, icon) { Children = children.ToList () };
		}
	}
}
