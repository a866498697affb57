namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// What a running query offers the driver: the writer that the SQL translation pane reads.
	/// </summary>
	public class QueryExecutionManager
	{
		public TextWriter SqlTranslationWriter { get; set; }

		public QueryExecutionManager (TextWriter sqlTranslationWriter = null) => SqlTranslationWriter = sqlTranslationWriter;
	}
}
