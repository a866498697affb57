/*
 * A column with an object ID. A type with fixed scale, variable precision and zero precision and
 * length is declared as its name followed by (MAX).
 */
using System.Data.Common;
using LINQPad;
using LINQPad.ExecutionModel;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

#nullable disable
namespace LINQPad.Drivers.SqlClient
{
	class SqlColumn : Column
	{
		public int ObjectID;

		public override string GetSqlTypeDeclaration()
		{
			if (SqlType.VariableScale == false && SqlType.VariablePrecision == true && Precision == 0 && Length == 0)
				return SqlType.Name + "(MAX)";
			else
				return base.GetSqlTypeDeclaration();
		}
	}
}
