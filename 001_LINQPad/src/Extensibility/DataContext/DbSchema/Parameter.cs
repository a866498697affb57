namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>
	/// A parameter of a stored procedure or function. Database.Populate turns each routine named by its
	/// parameters into a StoredProc, TableFunction or ScalarFunction.
	/// </summary>
	[Serializable]
	public class Parameter
	{
		public string RoutineSchema = "";
		public string RoutineName;
		public DbObjectKind RoutineKind = DbObjectKind.StoredProc;
		public int Ordinal;
		public string ParamName;
		public DbTypeInfo ParamDbType;
		public Type ClrType;
		/// <summary>The .NET name of the parameter (set by Database.Populate when null).</summary>
		public string ClrName;
		public bool IsOutput;
		/// <summary>True for the row holding a function's return type.</summary>
		public bool IsReturnValue;

		public override string ToString () => ParamName;
	}
}
