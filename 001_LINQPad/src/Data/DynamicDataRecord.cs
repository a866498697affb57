using System.Data;
using System.Dynamic;

namespace LINQPad.Data
{
	/// <summary>
	/// One row of a query whose columns are known only at run time (a SQL query's results read as dynamic):
	/// each column reads as a member of the same name, and grids show the columns as a table.
	/// </summary>
	public class DynamicDataRecord : DynamicObject
	{
		readonly DataRow _row;

		public DynamicDataRecord (DataRow row) => _row = row ?? throw new ArgumentNullException (nameof (row));

		/// <summary>The row that holds the values.</summary>
		public DataRow GetDataRow () => _row;

		public override IEnumerable<string> GetDynamicMemberNames () =>
			_row.Table.Columns.Cast<DataColumn> ().Select (c => c.ColumnName);

		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			var col = _row.Table.Columns[binder.Name];
			if (col == null)
			{
				result = null;
				return false;
			}
			result = _row.IsNull (col) ? null : _row[col];
			return true;
		}

		public override bool TryGetIndex (GetIndexBinder binder, object[] indexes, out object result)
		{
			result = null;
			if (indexes.Length != 1) return false;
			var value = indexes[0] is int i ? _row[i] : _row[indexes[0].ToString ()];
			result = value == DBNull.Value ? null : value;
			return true;
		}

		public override string ToString () => string.Join (", ", GetDynamicMemberNames ().Select (n => n + "=" + _row[n]));
	}
}
