namespace LINQPad.Extensibility.DataContext
{
	/// <summary>A parameter of the data context's constructor: its name and full type name.</summary>
	[Serializable]
	public class ParameterDescriptor
	{
		public readonly string ParameterName;
		public readonly string FullTypeName;

		public ParameterDescriptor (string parameterName, string fullTypeName)
		{
			ParameterName = parameterName;
			FullTypeName = fullTypeName;
		}

		public override string ToString () => FullTypeName + " " + ParameterName;
	}
}
