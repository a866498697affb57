using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// How Database.GetExplorerSchema builds the tree. QueryableItemCreated lets a driver adjust (or
	/// replace) the item made for each table or view.
	/// </summary>
	public class ExplorerSchemaOptions
	{
		public bool IsSqlServer { get; set; }
		public bool WarnAboutNoPrimaryKey { get; set; }
		public Func<SchemaObject, ExplorerItem, ExplorerItem> QueryableItemCreated { get; set; }
	}
}
