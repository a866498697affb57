/*
 * Models an Oracle schema for the data-context driver and adapts it to Oracle conventions. The
 * constructor passes columns, associations and routine parameters to the base class, stores the
 * connection options and major version, and then calls Populate. TransformIdentifier can turn
 * all-caps Oracle names into mixed case before the base rules run. OracleColumn builds a column's
 * SQL type text from its precision, scale and length.
 */
#nullable enable

using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using System.Collections.Generic;
using System.Linq;

namespace LINQPad.Drivers.Oracle
{
	internal class OracleDatabase : Database
	{
		OracleProps _oracleProps;
		public readonly int MajorOracleVersion;

		public OracleDatabase(IDynamicSchemaOptions schemaOptions, OracleProps oracleProps,
			IEnumerable<Column> columns, IEnumerable<ColumnAssociation> associations, IEnumerable<Parameter> routineParameters, int majorOracleVersion) : 
			base(schemaOptions, columns, associations, routineParameters)
		{
			// These fields are set before Populate runs, so any override it reaches, such as
			// TransformIdentifier, can already read them.
			_oracleProps              = oracleProps;
			MajorOracleVersion        = majorOracleVersion;

			Populate();
		}

		public override string TransformIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier)) return identifier;

			// Only names with no lowercase letters qualify, because digits and underscores count
			// as non-letters; "ORDER_2" qualifies, and "ID" is excluded so it stays as it is.
			var c = _oracleProps.QuietenAllCaps && identifier != "ID" &&
			        identifier.All(c => !char.IsLetter(c) ||  char.IsUpper(c));

			// For example, "CUSTOMER" becomes "Customer" before the base transform sees it.
			if (c) identifier = identifier[0] + identifier.Substring(1).ToLower();
			
			identifier = base.TransformIdentifier(identifier);

			// A trailing "Id" on a quietened name is put back to "ID", so "CustomerId" becomes
			// "CustomerID".
			if (c && identifier.EndsWith("Id"))
				identifier = identifier.Substring(0, identifier.Length - 2) + "ID";
			
			return identifier;
		}
	}

	internal class OracleColumn : Column
	{
		public override string GetSqlTypeDeclaration()
		{
			string result = SqlType.Name;
			
			// Integer, date and time types keep their bare type name with no size suffix.
			if (ClrType != typeof(int) && 
			    ClrType != typeof(System.TimeSpan) &&
			    ClrType != typeof(System.DateTime) &&
			    ClrType != typeof(System.TimeSpan?) &&
			    ClrType != typeof(System.DateTime?)
			    )
			{
				if (Precision > 0 && Scale > 0)
					result += "(" + Precision.ToString() + "," + Scale.ToString() + ")";
				else if (Scale > 0 || Length > 0)
				{
					var scale = Scale > 0 ? Scale : Length;

					// A size on a type whose name starts with "NC" (when Length is set) or "NV" is
					// halved, so NVARCHAR2 with Length 100 gives "(50)".
					if ((Length > 0 && SqlType.Name.StartsWith("NC")) || SqlType.Name.StartsWith("NV"))
						scale /= 2;

					result += "(" + scale.ToString() + ")";
				}
			}

			return result;
		}
	}
}
