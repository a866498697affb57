using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.SqlClient;

internal class SqlColumn : Column
{
	public int ObjectID; // not exposed

	public override string GetSqlTypeDeclaration ()
	{
		// SQL Server: Special case for max length / precision
		if ( ! SqlType.VariableScale && SqlType.VariablePrecision && Precision == 0 && Length == 0) // type(MAX)
			 return SqlType.Name + "(MAX)";

		return base.GetSqlTypeDeclaration();
	}
}
