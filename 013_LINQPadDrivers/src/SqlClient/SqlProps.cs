/*
 * Exposes SQL Server driver settings as typed properties. Each setting is stored as a child
 * element of the connection's driver-data XML. It also uses those settings to list databases and
 * linked databases. Linked databases are cached in an array on first read, and assigning them
 * replaces both the cache and the stored XML. The two list methods open a connection through the
 * supplied driver and query the server catalogs for names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using LINQPad.Extensibility.DataContext;
using System.Xml.Linq;

using LINQPad.Drivers;

namespace LINQPad.Internal;

internal class SqlServerProps
{
	readonly IConnectionInfo _cxInfo;
	readonly XElement _driverData;
	LinkedDatabase[]? _linkedDatabases;

	public SqlServerProps (IConnectionInfo cxInfo)
	{
		_cxInfo = cxInfo;
		_driverData = cxInfo.DriverData;
	}

	public bool MapXmlToString {
		// A missing element casts to a null bool?, and null == true is false, so an absent setting
		// reads as false.
		get => (bool?) _driverData.Element(XName.Get("MapXmlToString")) == true;
		set => _driverData.SetElementValue(XName.Get("MapXmlToString"), value);
	}

	public bool SkipCertificateCheck {
		get => (bool?) _driverData.Element(XName.Get("SkipCertificateCheck")) == true;
		set => _driverData.SetElementValue(XName.Get("SkipCertificateCheck"), value);
	}

	public string? ExtraCxOptions {
		get => (string?) _driverData.Element(XName.Get("ExtraCxOptions"));
		set => _driverData.SetElementValue(XName.Get("ExtraCxOptions"), value);
	}

	public bool LegacyMFA {
		get => (bool?) _driverData.Element(XName.Get("LegacyMFA")) == true;
		set => _driverData.SetElementValue(XName.Get("LegacyMFA"), value);
	}

	public string? CompatibilityLevel
	{
		get => (string?) _driverData.Element(XName.Get("CompatibilityLevel"));
		set => _driverData.SetElementValue(XName.Get("CompatibilityLevel"), value);
	}

	public IEnumerable<LinkedDatabase> LinkedDatabases
	{
		// The list is built once, sorted by LinkedDatabase's default ordering, and cached. Later
		// direct edits to LinkedDb elements are not seen through this getter.
		get => _linkedDatabases ??= _driverData.Elements(XName.Get("LinkedDb")).Select(e => new LinkedDatabase(e)).OrderBy(e => e).ToArray();
		set
		{
			// A null value is stored as an empty array. Old LinkedDb elements are removed before
			// the new ones are added, so the XML and the cache hold the same list.
			_linkedDatabases = value?.ToArray() ?? new LinkedDatabase[0];
			_driverData.Elements(XName.Get("LinkedDb")).Remove();
			_driverData.Add(_linkedDatabases.Select(db => db.ToXElement()));
		}
	}

	/// <summary>
	/// Links with no Server are on the current server. The query is lazy, so each enumeration makes
	/// fresh connection copies.
	/// </summary>
	public IEnumerable<IConnectionInfo> GetSameServerLinkedRepositories ()
	{
		return LinkedDatabases
			.Where(db => db.Server == null)
			.Select(db =>
			{
				// Each copy targets one linked database by name, with file attachment off and
				// system objects hidden. Its own linked list is cleared so the copy carries no
				// further links.
				var newCxInfo = _cxInfo.CreateCopy();

				var newProps = new SqlServerProps(newCxInfo);

				// set up this new cx info using this target, and don't use any linked repositories
				newProps.LinkedDatabases = new LinkedDatabase[0];
				newCxInfo.DatabaseInfo.Database = db.Database;
				newCxInfo.DatabaseInfo.AttachFile = false;
				newCxInfo.DatabaseInfo.AttachFileName = "";
				newCxInfo.DynamicSchemaOptions.IncludeSystemObjects = false;

				return newCxInfo;
			});
	}

	public IEnumerable<LinkedDatabase> GetOtherServerLinkedDatabases ()
	{
		return LinkedDatabases.Where(l => l.Server != null);
	}

	public List<string> GetDatabaseList (DataContextDriver driver)
	{
		if ( ! _cxInfo.DatabaseInfo.IsSqlServerOrAzure)
			throw new NotSupportedException("This operation is supported only for SQL Server.");

		var databases = new List<string>();

		// get the databases that the currently logged on user has access to
		var sql = _cxInfo.DatabaseInfo.IsAzure ? "select name from sys.databases order by name" : "dbo.sp_MShasdbaccess";

		// On Azure the names come from sys.databases. Otherwise sp_MShasdbaccess lists the
		// databases the login can access. In both cases column 0 of each row is the database name.
		using var cx = driver.GetOpenConnection(_cxInfo);
		var cmd = cx.CreateCommand();
		cmd.CommandText = sql;

		using var reader = cmd.ExecuteReader();

		while ( reader.Read() )
			databases.Add(reader[0].ToString());

		return databases;
	}

	public List<LinkedDatabase> GetLinkedDatabaseList (DataContextDriver driver)
	{
		if ( ! _cxInfo.DatabaseInfo.IsSqlServerOrAzure)
			throw new NotSupportedException("This operation is supported only for SQL Server.");

		var sbSql = new StringBuilder();
		var servers = new List<string>();
		var retVal = new List<LinkedDatabase>();

		// get the databases that the currently logged on user has access to
		var sqlSqlNcli = "select data_source from sys.servers where provider = 'SQLNCLI' and is_linked = 1"; // SQL 2016

		using var cx = driver.GetOpenConnection(_cxInfo);
		var cmd = cx.CreateCommand();
		cmd.CommandText = sqlSqlNcli;

		using ( var reader = cmd.ExecuteReader() )
		{
			while (reader.Read())
			{
				// Doubling closing brackets keeps the name inside the bracket-quoted identifier,
				// e.g. a]b becomes [a]]b].
				var server = reader[0].ToString()!.Replace("]", "]]"); // ] -> ]]
				servers.Add(server);
				// One select per linked server is appended, so the whole set runs as a single
				// batched command.
				sbSql.AppendLine("select name from [" + server + "].[master].[sys].[databases]");
			}
		}

		var serverCounter = 0;

		// With no linked servers, no second query is sent and the result is empty.
		if (sbSql.Length > 0)
		{
			cmd = cx.CreateCommand();
			cmd.CommandText = sbSql.ToString();

			using var reader2 = cmd.ExecuteReader();

			// The batch returns one result set per select, in the same order as servers.
			// serverCounter advances only after NextResult succeeds, so result set N maps to
			// servers[N].
			while (true) // on to results
			{
				while (reader2.Read())
					retVal.Add(new LinkedDatabase(servers[serverCounter], reader2[0].ToString()));

				if (!reader2.NextResult())
					break;

				serverCounter++;
			}
		}

		return retVal;
	}
}
