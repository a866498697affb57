namespace LINQPad.Extensibility.DataContext.DbSchema
{
	[Serializable]
	public class Trigger
	{
		public string TableSchema = "";
		public string TableName;
		public string TriggerName;
	}
}
