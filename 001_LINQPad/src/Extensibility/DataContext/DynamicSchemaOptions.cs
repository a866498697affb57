namespace LINQPad.Extensibility.DataContext
{
	[Serializable]
	public class DynamicSchemaOptions : IDynamicSchemaOptions
	{
		public bool NoPluralization { get; set; }
		public bool NoCapitalization { get; set; }
		public bool ConvertUnderscoresToPascal { get; set; }
		public int NamingServiceVersion { get; set; } = 2;
		public bool ExcludeRoutines { get; set; }
		public bool IncludeSystemObjects { get; set; }
		public bool AlphabetizeColumns { get; set; }
		public string SchemasToIncludeRegex { get; set; }
		public string SchemasToExcludeRegex { get; set; }
		public string TablesToIncludeRegex { get; set; }
		public string TablesToExcludeRegex { get; set; }
		public string SchemasToInclude { get; set; }
		public string SchemasToExclude { get; set; }
		public string ObjectsToInclude { get; set; }
		public string ObjectsToExclude { get; set; }
		public bool AlwaysPrefixWithSchemaName { get; set; }
		public bool AllowDateOnlyTimeOnly { get; set; }

		public DynamicSchemaOptions Clone () => (DynamicSchemaOptions)MemberwiseClone ();
	}
}
