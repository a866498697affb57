using System;
using System.Linq;
using LINQPad.Extensibility.DataContext.DbSchema;
using LINQPad.Drivers.CSharpCodeBuilder;

namespace LINQPad.Drivers.EFCore
{
	// The navigation properties of the entity classes, the .NET enums for database enum types, and the methods for database functions.

	internal partial class EmissionsGenerator
	{
		/// <summary>
		/// A one-to-one relationship, on the parent's class: a reference to the single child.
		/// (The child's side and the model configuration come from EmitParentRelation.)
		/// </summary>
		void EmitOneToOneOnChildSide (TypeBuilder parentType, Relationship r)
		{
			if (!_tableTypes.TryGetValue (r.ChildTable.DotNetName, out var childType))
				return;

			parentType.DefineProperty ((Identifier) r.PropNameForParent, "public virtual", childType.Name.ToString (), false, "{ get; set; }");
		}

		/// <summary>
		/// A relationship on the child's class: a reference to the parent, plus the model configuration
		/// that ties it to the parent's collection (or, for one-to-one, reference) and to the foreign key.
		/// </summary>
		void EmitParentRelation (TypeBuilder childType, Relationship r)
		{
			if (!_tableTypes.TryGetValue (r.ParentTable.DotNetName, out var parentType))
				return;

			childType.DefineProperty ((Identifier) r.PropNameForChild, "public virtual", parentType.Name.ToString (), false, "{ get; set; }");

			var foreignKey = CreateKeyExpr (r.ChildCols, "e");
			var principalKey = CreateKeyExpr (r.ParentCols, "p");
			var constraint = string.IsNullOrEmpty (r.Name) ? "" : $".HasConstraintName({r.Name.ToCSharpString ()})";

			AddModelConfig (childType, r.IsOneToOne
				? $".HasOne(e => e.{(Identifier) r.PropNameForChild}).WithOne(p => p.{(Identifier) r.PropNameForParent}).HasForeignKey<{childType.Name}>(e => {foreignKey}).HasPrincipalKey<{parentType.Name}>(p => {principalKey}){constraint}"
				: $".HasOne(e => e.{(Identifier) r.PropNameForChild}).WithMany(p => p.{(Identifier) r.PropNameForParent}).HasForeignKey(e => {foreignKey}).HasPrincipalKey(p => {principalKey}){constraint}");
		}

		/// <summary>
		/// True when the provider maps the database's enum types to .NET enums (the options builder's
		/// MapEnum calls, from EF Core 9).
		/// </summary>
		static bool MapsEnums (EFProvider efProvider) => efProvider.Database == KnownDatabase.Postgres && efProvider.EFVersion.Major >= 9;

		/// <summary>A .NET enum per database enum type, each member named for the label it stands for.</summary>
		static void EmitEnumTypes (NamespaceBuilder entitiesFile, Database schema, EFProvider efProvider)
		{
			if (!MapsEnums (efProvider)) return;
			foreach (var enumType in schema.EnumTypes)
			{
				var type = entitiesFile.DefineType ((Identifier) enumType.DotNetName, "public", "enum", "");
				var names = new System.Collections.Generic.HashSet<string> ();
				foreach (var member in enumType.Members)
				{
					var name = schema.TransformIdentifier (member.MemberSqlName);
					while (!names.Add (name)) name += "_";
					type.DefineEnumMember ((Identifier) name, "NpgsqlTypes.PgName(" + member.MemberSqlName.ToCSharpString () + ")");
				}
			}
		}

		/// <summary>The .NET enum for a column of a database enum type (nullable when the column is); else null.</summary>
		internal static string GetEnumTypeName (Database schema, EFProvider efProvider, Column col)
		{
			if (col.SqlEnumTypeName == null || !MapsEnums (efProvider)) return null;
			var enumType = schema.EnumTypes.FirstOrDefault (e => e.SqlName == col.SqlEnumTypeName && (e.SchemaName ?? "") == (col.SqlEnumSchemaName ?? ""));
			return enumType == null ? null : enumType.DotNetName + (col.IsNullable ? "?" : "");
		}

		private partial class FunctionGenerator
		{
			/// <summary>
			/// Defines the data-context method for a table or scalar function. Method stays null when a
			/// table function's row type was not generated.
			/// </summary>
			public FunctionGenerator (EmissionsGenerator eGen, TypeBuilder dcType, SchemaObject functionInfo, Identifier methodName, string accessibility, bool withL2SAttributes, string objectPrefix)
			{
				EGen = eGen;
				DCType = dcType;
				FunctionInfo = functionInfo;

				string returnType;
				if (functionInfo is TableFunction)
				{
					if (!eGen._tableTypes.TryGetValue (functionInfo.DotNetName, out var rowType))
						return;
					ResultTypeEscaped = rowType.Name.ToString ();
					returnType = $"global::System.Linq.IQueryable<{ResultTypeEscaped}>";
				}
				else
					returnType = ResultTypeEscaped = "object";

				var sqlName = objectPrefix + (string.IsNullOrEmpty (functionInfo.SchemaName) ? "" : BracketsForSql (functionInfo.SchemaName) + ".") + BracketsForSql (functionInfo.SqlName);
				var attributes = withL2SAttributes ? $"[SdLmFunction(Name={sqlName.ToCSharpString ()}, IsComposable=true)] " : "";

				Method = dcType.DefineMethod (methodName, attributes + accessibility, returnType, null, false, null,
					functionInfo.Parameters.Select (p => CreateParameterBuilder (p, withL2SAttributes)).ToArray ());
			}
		}
	}
}
