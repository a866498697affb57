/*
 * Builds the SQL type text for an Oracle column. It adds precision and scale, or a single size,
 * unless the column maps to int, TimeSpan or DateTime; those keep the bare type name.
 */
using System;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.Oracle
{
	internal class OracleColumn : Column
	{
		public override string GetSqlTypeDeclaration()
		{
			string result = SqlType.Name;

			if (ClrType != typeof (int) && ClrType != typeof (TimeSpan) && ClrType != typeof (DateTime) && ClrType != typeof (TimeSpan? ) && ClrType != typeof (DateTime? ))
			{
				if (Precision > 0 && Scale > 0)
				{
					result += "(" + Precision + "," + Scale + ")";
				}
				else if (Scale > 0 || Length > 0)
				{
					int size = Scale > 0 ? Scale : Length;

					// The size is halved for types starting with NV, or starting with NC when a
					// length is set. For example, Length 40 gives (20).
					if ((Length > 0 && SqlType.Name.StartsWith ("NC"))  ||  SqlType.Name.StartsWith ("NV"))
						size /= 2;

					result += "(" + size + ")";
				}
			}

			return result;
		}
	}
}
