/*
 * Opens a connection, reads the engine edition, then builds an Azure or on-premises reader with
 * the same type map and trigger flag and returns its database.
 */
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.SqlClient
{
	class SqlServerOrAzureSchemaReader : SqlSchemaReader
	{
		private readonly bool _needTriggers;

		public SqlServerOrAzureSchemaReader (DbTypeMap typeMap, bool needTriggers) : base (typeMap)
		{
			_needTriggers = needTriggers;
		}

		public override Database GetDatabase (DataContextDriver driver, IConnectionInfo cxInfo)
		{
			using (var cx = driver.GetOpenConnection (cxInfo))
			{
				var cmd = cx.CreateCommand();
				cmd.CommandText = "select ServerProperty('EngineEdition')";

				// Editions 5 and above go to the Azure reader. The delegated call runs inside the
				// using block, so this connection stays open until it returns.
				return (int) cmd.ExecuteScalar() >= 5 ?
					new AzureSchemaReader       (TypeMap, _needTriggers).GetDatabase (driver, cxInfo) :
					new SqlServerSchemaReader   (TypeMap, _needTriggers).GetDatabase (driver, cxInfo);
			}
		}
	}
}
