using System.Data.SqlTypes;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;
using System.Data.Common;
using LINQPad.Extensibility.DataContext.UI;
using System.Windows.Forms;

namespace LINQPad.Drivers.SqlClient
{
	internal class AzureSchemaReader : SqlServerSchemaReader
	{
		public AzureSchemaReader (DbTypeMap map, bool needTriggers = false) : base(map, needTriggers) {}

		protected override bool RequiresForceOrderOnPKeySchema => false;

		protected override bool UseOldSysForeignKeys => false;

		/// <summary>
		/// Any failure from the base probe is swallowed; a missing major version falls back to 10
		/// with non-legacy SQL.
		/// </summary>
		protected override void PopulateVersionInfo (string linkedServerName)
		{
			// not really supported on Azure, but let's call it in case they change their mind
			try
			{
				base.PopulateVersionInfo(linkedServerName);
			}
			catch
			{
			}

			// if that fails, just make up a suitably high version number and assume base SQL
			if (!_sqlVersionMajor.HasValue)
			{
				_sqlVersionMajor = 10;
				UseLegacySql = false;
			}
		}
	}
}
