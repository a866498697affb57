/*
 * Reads a server's product version and engine edition, through openquery when a linked server is
 * given, and turns them into a major version and two schema-support flags. GetVersionInfo settles
 * most cases from version and edition alone. Only the remaining cases run a probe batch through
 * TestSqlCapabilities. The probe result is kept in static fields keyed on the last version string
 * and edition, so a repeat call for the same server skips the probe. Every query goes through the
 * command factory passed to the constructor.
 */
using System;
using System.Data;

namespace LINQPad.Drivers.SqlClient
{
	class SqlServerVersionProber
	{
		/// <summary>
		/// Static cache of the last probe. One entry serves every instance and is overwritten by
		/// each new probe.
		/// </summary>
		static string? _lastReportedProductVersion;
		static int _lastEngineEdition;
		static bool _lastSupportsGeneratedAlwaysTypeColumn, _lastSupportsNonLegacySchema;

		Func<string, IDbCommand> _commandGenerator;

		public SqlServerVersionProber(Func<string, IDbCommand> commandGenerator) =>
			_commandGenerator = commandGenerator;

		public void GetVersionInfo(string? quotedLinkedServer, out int engineEdition, out int? majorProductVersion, out bool supportsNonLegacySchema, out bool supportsGeneratedAlwaysTypeColumn)
		{
			GetServerVersionAndEdition(quotedLinkedServer, out var productVersion, out engineEdition);

			var isAzure    = engineEdition == 6;
			var isAzureMon = engineEdition == 11;

			// Edition 6 forces 9. Otherwise the number before the first dot is used, so
			// "15.0.2000.5" gives 15.
			majorProductVersion = isAzure ? 9 : ParseSqlMajorProductVersion(productVersion);

			// A null version, from no row or an unparseable string, lands here and turns both
			// features off.
			if (majorProductVersion is < 10 or null)
				supportsGeneratedAlwaysTypeColumn = supportsNonLegacySchema = false;
			else if (majorProductVersion is >= 13 && engineEdition < 5) // SQL 2016 and above
				supportsGeneratedAlwaysTypeColumn = supportsNonLegacySchema = true;
			else if (isAzureMon)
			{
				supportsNonLegacySchema = true;
				supportsGeneratedAlwaysTypeColumn = false;
			}
			else
			{
				// Check support the hard way
				if (productVersion == _lastReportedProductVersion && engineEdition == _lastEngineEdition)
					(supportsNonLegacySchema, supportsGeneratedAlwaysTypeColumn) = (_lastSupportsNonLegacySchema, _lastSupportsGeneratedAlwaysTypeColumn);
				else
				{
					TestSqlCapabilities(out supportsNonLegacySchema, out supportsGeneratedAlwaysTypeColumn);
					(_lastReportedProductVersion, _lastEngineEdition, _lastSupportsNonLegacySchema, _lastSupportsGeneratedAlwaysTypeColumn) = (productVersion, engineEdition, supportsNonLegacySchema, supportsGeneratedAlwaysTypeColumn);
				}

				// When the probe finds no support, the major version is also lowered to 9, so
				// callers treat the server like the first branch.
				if (!supportsNonLegacySchema)
					majorProductVersion = 9;
			}
		}

		void GetServerVersionAndEdition(string? quotedLinkedServer, out string? productVersion, out int engineEdition)
		{
			var sql = "select SERVERPROPERTY('productversion'), SERVERPROPERTY('EngineEdition')";

			// Single quotes are doubled so the inner query stays one string literal inside
			// openquery.
			if (!string.IsNullOrEmpty(quotedLinkedServer))
				sql = $"select * from openquery({quotedLinkedServer},'{sql.Replace("'", "''")}')";

			var cmd = _commandGenerator(sql);

			using var reader = cmd.ExecuteReader();

			if (reader.Read())
			{
				productVersion = reader.GetString(0);
				engineEdition = Util.Try(() => reader.GetInt32(1), 0);
			}
			else
				(productVersion, engineEdition) = (null, 0);
		}

		static int? ParseSqlMajorProductVersion(string? productVersion)
		{
			// Returns null when there is no dot or the leading part is not an integer.
			if (productVersion is null || !productVersion.Contains('.'))
				return null;

			return int.TryParse(productVersion[..productVersion.IndexOf('.')], out var version) ? version : null;
		}

		void TestSqlCapabilities(out bool supportsNonLegacySchema, out bool supportsGeneratedAlwaysTypeColumn)
		{
			// The batch selects 1 or 0 for whether sys.system_columns has generated_always_type,
			// then runs OBJECT_DEFINITION(1). ExecuteScalar reads only the first value.
			const string c_getAlwaysTypeColumnSql =
				"if exists (select * from sys.system_columns where name = 'generated_always_type')\r\n\tselect 1\r\nelse\r\n\tselect 0\r\n\r\nselect OBJECT_DEFINITION(1)";

			var cmd = _commandGenerator(c_getAlwaysTypeColumnSql);

			try
			{
				supportsGeneratedAlwaysTypeColumn = 1.Equals(cmd.ExecuteScalar());
				// Any successful run counts as non-legacy schema support.
				supportsNonLegacySchema = true;
			}
			catch (Exception ex)
			{
				try
				{
					// The exception is read through dynamic, so any exception type exposing Number
					// works. If it has no Number, the binder throw is swallowed and the batch is
					// retried once.
					if (((dynamic)ex).Number == 195)
					{
						supportsGeneratedAlwaysTypeColumn = supportsNonLegacySchema = false;
						return;
					}
				}
				catch
				{ }

				// A fresh command is built for the retry. A second failure turns both flags off.
				cmd = _commandGenerator(c_getAlwaysTypeColumnSql);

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
