/*
 * Builds a column's type declaration from its type name: "(precision,scale)" when the type takes a
 * scale and both are positive, otherwise one size from precision or else length.
 */
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.Postgres
{
	class PostgresColumn : LINQPad.Extensibility.DataContext.DbSchema.Column
	{
		public override string GetSqlTypeDeclaration()
		{
			var s = SqlType.Name;

			if(SqlType.VariableScale && Precision > 0 && Scale > 0)
				s += $"({Precision},{Scale})";
			else if(SqlType.VariablePrecision && (Precision > 0 || Length > 0))
			{
				var p = Precision > 0 ? Precision : Length;
				s += $"({p})";
			}

			return s;
		}

	}
}
