namespace LINQPad.Extensibility.DataContext.DbSchema
{
	/// <summary>
	/// A database type name and the CLR type it maps to. VariablePrecision/VariableScale say whether
	/// the declaration takes a size, e.g. varchar(50) or decimal(18,2).
	/// </summary>
	[Serializable]
	public class DbTypeInfo
	{
		public readonly string Name;
		public readonly Type Type;
		public readonly bool VariablePrecision;
		public readonly bool VariableScale;

		public DbTypeInfo (string name, Type type, bool variablePrecision = false, bool variableScale = false)
		{
			Name = name;
			Type = type;
			VariablePrecision = variablePrecision;
			VariableScale = variableScale;
		}

		public override string ToString () => Name;
	}
}
