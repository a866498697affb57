/*
 * Base for SQL schema readers; it holds the type map that concrete readers reuse and leaves
 * GetDatabase to them.
 */
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.SqlClient
{
	abstract class SqlSchemaReader : IDbSchemaReader
	{
		public SqlSchemaReader (DbTypeMap typeMap)
		{
			TypeMap = typeMap;
		}

		public abstract Database GetDatabase (DataContextDriver driver, IConnectionInfo cxInfo);
		public DbTypeMap TypeMap { get; private set; }
		/// <summary>
		/// Trigger names are not fetched unless a subclass overrides this.
		/// </summary>
		protected virtual bool ShouldFetchTriggerNames => false;
	}
}
