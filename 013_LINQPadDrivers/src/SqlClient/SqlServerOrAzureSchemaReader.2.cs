/*
 * Picks a schema reader at run time. It asks the server for its EngineEdition, then delegates to
 * the Azure or the standard SQL Server reader, passing the same type map and trigger setting.
 */
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers.SqlClient
{
	internal class SqlServerOrAzureSchemaReader : SqlSchemaReader
	{
		readonly bool _needTriggers;

		public SqlServerOrAzureSchemaReader(DbTypeMap typeMap, bool needTriggers) : base(typeMap)
		{
			_needTriggers = needTriggers;
		}

		public override Database GetDatabase(DataContextDriver driver, IConnectionInfo cxInfo)
		{
			// Delegation happens inside the using block, so this probe connection stays open until
			// the chosen reader returns.
			using (var cx = driver.GetOpenConnection(cxInfo))
			{
				var engineTypeSql = "select ServerProperty('EngineEdition')";

				var cmd = cx.CreateCommand();
				cmd.CommandText = engineTypeSql;

				var engineType = (int)cmd.ExecuteScalar();

				// Edition 5 or higher is treated as Azure, e.g. 5 goes to AzureSchemaReader and 3
				// to SqlServerSchemaReader.
				var isAzure = engineType >= 5;

				return isAzure
					? new AzureSchemaReader(TypeMap, _needTriggers).GetDatabase(driver, cxInfo)
					: new SqlServerSchemaReader(TypeMap, _needTriggers).GetDatabase(driver, cxInfo);
			}
		}
	}
}
