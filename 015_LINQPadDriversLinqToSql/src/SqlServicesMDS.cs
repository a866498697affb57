/*
 * Implements the same ISqlServices contract on Microsoft.Data.SqlClient, with the same error
 * checks, token handling, pool clearing, message relay, parameter derivation and adapter creation.
 * The difference is SQL CE, which is refused instead of routed to another provider. Every
 * connection created here is therefore a SqlConnection that the casting members accept.
 */
using System;
using System.Data.Common;
using System.Linq;
using LINQPad.Drivers.LinqToSql;
using LINQPad.Extensibility.DataContext;
using Microsoft.Data.SqlClient;

namespace LINQPad.Drivers.LinqToSql;

internal class SqlServicesMDS : ISqlServices
{
	public DbConnection CreateRawConnection(IConnectionInfo cxInfo)
	{
		var cxString = cxInfo.DatabaseInfo.GetCxString();

		if (cxInfo.DatabaseInfo.IsSqlCE)
			throw new NotSupportedException("SQL CE is unsupported with Microsoft.Data.SqlClient");

		return new SqlConnection(cxString);
	}

	public DbConnection CreateRawConnection(string cxString) => new SqlConnection(cxString);

	public bool IsPasswordExpiryError(Exception ex)
	{
		var sex = ex.WithoutWrappers() as SqlException;
		// Compares only the top-level Number, while IsAuthenticationError looks through the whole
		// Errors collection.
		return sex != null && (sex.Number == 18487 || sex.Number == 18488);
	}

	public void ChangePassword(string oldPassword, string newPassword) =>
		SqlConnection.ChangePassword(oldPassword, newPassword);

	public bool IsAuthenticationError(Exception ex)
	{
		var sex = ex.WithoutWrappers() as SqlException;
		return sex != null && sex.Errors.OfType<SqlError>().Any(e => e.Number == 18456);
	}

	public bool IsPotentialPasswordExpiryError(Exception ex)
	{
		var sex = ex.WithoutWrappers() as SqlException;
		return sex != null && sex.Number == 233;
	}

	public void PopulateAccessToken(DbConnection cx, string token)
	{
		// The user-facing rewrap applies only when the connection string contains Authentication,
		// in any case; any other InvalidOperationException passes through unchanged.
		try
		{
			((SqlConnection)cx).AccessToken = token;
		}
		catch (InvalidOperationException ex) when (cx.ConnectionString.Contains("Authentication", StringComparison.OrdinalIgnoreCase))
		{
			throw new DisplayToUserException(ex.Message, ex);
		}
	}

	public void ClearConnectionPool(DbConnection cx) => SqlConnection.ClearPool((SqlConnection)cx);

	public IDisposable SubscribeToInfoMessages(DbConnection cx, Action<string> handler)
	{
		// Returns null for a non-SqlConnection, so callers must check before disposing.
		if (cx is not SqlConnection sqlCx) return null;

		SqlInfoMessageEventHandler msgHander = (sender, e) => handler(e.Message);
		sqlCx.InfoMessage += msgHander;

		// Unsubscribing needs the same delegate instance, which is why it is kept in a local.
		return Disposable.Create(() => sqlCx.InfoMessage -= msgHander);
	}

	public void DeriveParameters(DbCommand cmd) => SqlCommandBuilder.DeriveParameters((SqlCommand)cmd);

	public DataAdapter CreateDataAdapter(DbCommand selectCommand) => new SqlDataAdapter((SqlCommand)selectCommand);

	public string GetServerVersion(DbConnection cx) => ((SqlConnection)cx).ServerVersion;
}
