namespace LINQPad.Extensibility.DataContext.DbSchema
{
	public enum DbObjectKind
	{
		Table, View, TableFunction, ScalarFunction, StoredProc
	}
}
