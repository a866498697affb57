/*
 * The LINQ to SQL driver's SQL Server side, as the connection dialog reaches it through DCDriverLoader.LinqToSqlDriverLoader:
 * it opens SQL Server connections (SqlCxHelper on Microsoft.Data.SqlClient, or System.Data.SqlClient for the legacy
 * client and SQL CE), tests them, lists the databases and linked databases, and creates a database. Only the members
 * that are called; the typed data context and schema of LINQ to SQL are not here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using LINQPad.Drivers.LinqToSql;
using LINQPad.Extensibility.DataContext;
using LINQPad.Internal;

namespace LINQPad.Drivers.SqlServer;

public class StaticDriver : DataContextDriver
{
	public override string Name => "LINQ to SQL";
	public override string Author => "";

	public override string GetConnectionDescription (IConnectionInfo cxInfo) =>
		cxInfo.DatabaseInfo.Server + (string.IsNullOrEmpty (cxInfo.DatabaseInfo.Database) ? "" : "." + cxInfo.DatabaseInfo.Database);

	/// <summary>The program shows this driver's dialog (LinqToSqlCxWindow) itself.</summary>
	public override bool ShowConnectionDialog (IConnectionInfo cxInfo, ConnectionDialogOptions dialogOptions) =>
		throw new NotSupportedException ("The LINQ to SQL connection dialog is shown by the program.");

	static ISqlServices GetSqlServices (IConnectionInfo cxInfo) =>
		((Repository)cxInfo).UseMicrosoftDataSqlClient && !cxInfo.DatabaseInfo.IsSqlCE ? new SqlServicesMDS () : new SqlServicesSDS ();

	public override IDbConnection GetIDbConnection (IConnectionInfo cxInfo) => SqlCxHelper.GetConnection (GetSqlServices (cxInfo), cxInfo);

	public override IDbConnection OpenConnection (IDbConnection connection, IConnectionInfo cxInfo)
	{
		SqlCxHelper.Open (GetSqlServices (cxInfo), (DbConnection)connection, cxInfo);
		return connection;
	}

	public List<string> GetDatabaseList (IConnectionInfo cxInfo) => new SqlServerProps (cxInfo).GetDatabaseList (this);

	internal List<LinkedDatabase> GetLinkedDatabaseList (IConnectionInfo cxInfo) => new SqlServerProps (cxInfo).GetLinkedDatabaseList (this);

	/// <summary>
	/// Creates the connection's database (on SQL Server, from the server's default database; on SQL CE, its file).
	/// Null when created, else the message to show.
	/// </summary>
	public string CreateDatabase (IConnectionInfo cxInfo)
	{
		try
		{
			var db = cxInfo.DatabaseInfo;
			if (db.IsSqlCE)
			{
				var engineType = SqlCeHelper.SqlCEProviderFactory.GetType ().Assembly.GetType ("System.Data.SqlServerCe.SqlCeEngine", true);
				using var engine = (IDisposable)Activator.CreateInstance (engineType, db.GetCxString ());
				engineType.GetMethod ("CreateDatabase", Type.EmptyTypes).Invoke (engine, null);
				return null;
			}
			var server = cxInfo.CreateCopy ();
			server.DatabaseInfo.Database = "";
			using var cx = GetOpenConnection (server);
			using var cmd = cx.CreateCommand ();
			// A database name can't be a parameter: it goes in quoted as an identifier.
			cmd.CommandText = "CREATE DATABASE " + new Microsoft.Data.SqlClient.SqlCommandBuilder ().QuoteIdentifier (db.Database.Trim ());
			cmd.ExecuteNonQuery ();
			return null;
		}
		catch (Exception ex)
		{
			return ex.WithoutWrappers ().Message;
		}
	}
}
