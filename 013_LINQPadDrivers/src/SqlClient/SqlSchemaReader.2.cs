/*
 * Abstract base for SQL schema readers: keeps the type map given at construction, leaves
 * GetDatabase to subclasses, and defaults trigger-name fetching to off.
 */
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.SqlClient
{
	internal abstract class SqlSchemaReader : IDbSchemaReader
	{
		public abstract Database GetDatabase (DataContextDriver driver, IConnectionInfo cxInfo);

		protected virtual bool ShouldFetchTriggerNames => false;

		public DbTypeMap TypeMap { get; private set; }

		public SqlSchemaReader (DbTypeMap typeMap)
		{
			TypeMap = typeMap;
		}
	}
}
