/*
 * Works out a SQL Server's edition, major version and whether it supports newer catalog features,
 * using commands built by the injected generator. GetVersionInfo first reads the product version
 * and edition, through OPENQUERY when a linked server is named. Known version and edition
 * combinations are decided directly, and the rest fall back to TestSqlCapabilities. Static fields
 * cache the last probe's results across all instances, so repeated calls for the same version and
 * edition skip the capability query.
 */
using System;
using System.Data;
using System.Linq;

namespace LINQPad.Drivers.SqlClient
{
	internal class SqlServerVersionProber
	{
		private readonly Func<string, IDbCommand> _commandGenerator;
		
		/// <summary>
		/// This is a single-entry cache shared process-wide, keyed only on product version and
		/// edition; the linked server name is not part of the key.
		/// </summary>
		private static string _lastReportedProductVersion;
		private static int _lastEngineEdition;
		private static bool _lastSupportsGeneratedAlwaysTypeColumn;
		private static bool _lastSupportsNonLegacySchema;
		
		public SqlServerVersionProber(Func<string, IDbCommand> commandGenerator) => _commandGenerator = commandGenerator;
		
		public void GetVersionInfo(string linkedServerName, out int engineEdition, out int? majorProductVersion, out bool supportsNonLegacySchema, out bool supportsGeneratedAlwaysTypeColumn)
		{
			GetServerVersionAndEdition(linkedServerName, out var productVersion, out engineEdition);

			var isAzureSqlDb = engineEdition == 6;
			var isAzureSynapseAnalytics = engineEdition == 11;

			// Azure SQL Database is forced to 9, so the next check returns at once with both
			// features reported as unsupported.
			majorProductVersion = isAzureSqlDb ? 9 : ParseSqlMajorProductVersion(productVersion);

			// The HasValue test is needed because a null version makes the comparison false rather
			// than true.
			if (majorProductVersion < 10 || !majorProductVersion.HasValue)
			{
				supportsGeneratedAlwaysTypeColumn = supportsNonLegacySchema = false;
				return;
			}

			// For example, version "13.0.5026.0" with edition 3 reports both features as supported
			// without running a query.
			if (majorProductVersion >= 13 && engineEdition < 5)
			{
				supportsGeneratedAlwaysTypeColumn = supportsNonLegacySchema = true;
				return;
			}

			if (isAzureSynapseAnalytics)
			{
				supportsNonLegacySchema = true;
				supportsGeneratedAlwaysTypeColumn = false;
				return;
			}

			if (productVersion == _lastReportedProductVersion && engineEdition == _lastEngineEdition)
			{
				supportsNonLegacySchema = _lastSupportsNonLegacySchema;
				supportsGeneratedAlwaysTypeColumn = _lastSupportsGeneratedAlwaysTypeColumn;
			}
			else
			{
				TestSqlCapabilities(out supportsNonLegacySchema, out supportsGeneratedAlwaysTypeColumn);

				_lastReportedProductVersion = productVersion;
				_lastEngineEdition = engineEdition;
				_lastSupportsNonLegacySchema = supportsNonLegacySchema;
				_lastSupportsGeneratedAlwaysTypeColumn = supportsGeneratedAlwaysTypeColumn;
			}
			
			// A server that lacks the non-legacy schema is reported as version 9, so 12 becomes 9.
			if (!supportsNonLegacySchema)
				majorProductVersion = 9;
		}
		
		void GetServerVersionAndEdition(string linkedServerName, out string productVersion, out int engineEdition)
		{
			var sql = "select SERVERPROPERTY('productversion'), SERVERPROPERTY('EngineEdition')";
			
			if (!string.IsNullOrEmpty(linkedServerName))
				sql = "select * from openquery([" + linkedServerName.Replace("]", "]]") + "],'" + sql.Replace("'", "''") + "')";
			
			var cmd = _commandGenerator(sql);
			
			using (var reader = cmd.ExecuteReader())
			{
				if (reader.Read())
				{
					productVersion = reader.GetString(0);
					engineEdition = Util.Try(() => reader.GetInt32(1));
				}
				else
				{
					// An empty result set yields a null version, which the version parser turns
					// into null.
					productVersion = null;
					engineEdition = 0;
				}
			}
		}

		static int? ParseSqlMajorProductVersion(string productVersion)
		{
			// "15.0.2000.5" gives 15; a text with no dot, or a non-numeric part before the first
			// dot, gives null.
			if (productVersion == null || !productVersion.Contains('.'))
				return null;

			int tmp;
			var beforeFirstDot = productVersion.Substring(0, productVersion.IndexOf('.'));

			return int.TryParse(beforeFirstDot, out tmp) ? tmp : new int?();
		}
		
		void TestSqlCapabilities(out bool supportsNonLegacySchema, out bool supportsGeneratedAlwaysTypeColumn)
		{
			// Test if generated_always_type exists in sys.system_columns (this function was added in SQL Server 2016):
			var sql = @"if exists (select * from sys.system_columns where name = 'generated_always_type')
	select 1
else
	select 0

select OBJECT_DEFINITION(1)";

			var cmd = _commandGenerator(sql);

			try
			{
				// ExecuteScalar returns the 1 or 0 from the first result set; success also means
				// the batch's OBJECT_DEFINITION call ran.
				supportsGeneratedAlwaysTypeColumn = 1.Equals(cmd.ExecuteScalar());
				supportsNonLegacySchema = true;
			}
			catch (Exception ex)
			{
				try
				{
					// Number is read dynamically, and an exception type without it throws, which
					// the empty catch swallows before falling through to the retry.
					if (((dynamic)ex).Number == 195 /* not recognized */) 
					{
						supportsGeneratedAlwaysTypeColumn = supportsNonLegacySchema = false;
						return;
					}
				}
				catch
				{
				}
				
				// Any other failure is retried once with a new command, and a second failure marks
				// both features as unsupported.
				cmd = _commandGenerator(sql);
			
				try
				{
					supportsGeneratedAlwaysTypeColumn = 1.Equals(cmd.ExecuteScalar());
					supportsNonLegacySchema = true;
				}
				catch
				{
					supportsGeneratedAlwaysTypeColumn = supportsNonLegacySchema = false;
				}
			}
		}
	}
}
