/*
 * Turns off forced primary-key ordering and the old foreign-key catalog. It also tolerates failed
 * version queries, falling back to major version 10 with non-legacy SQL.
 */
using LINQPad.Extensibility.DataContext;

#nullable disable
namespace LINQPad.Drivers.SqlClient
{
	class AzureSchemaReader : SqlServerSchemaReader
	{
		public AzureSchemaReader(DbTypeMap map, bool needTriggers = false)
			: base(map, needTriggers)
		{
        }

		protected override bool RequiresForceOrderOnPKeySchema => false;
		protected override bool UseOldSysForeignKeys => false;

		protected override void PopulateVersionInfo(string quotedLinkedServer)
		{
			try { base.PopulateVersionInfo(quotedLinkedServer); } catch {}

			if (_sqlVersionMajor == null)
			{
				// We can't get the version info from SQL Azure, so assume it's at least
				// 2008 because that's the earliest version it supports.
				_sqlVersionMajor = 10;
				UseLegacySql = false;
			}
		}
	}
}
