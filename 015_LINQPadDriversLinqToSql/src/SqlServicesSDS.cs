/*
 * Puts System.Data.SqlClient behind the driver's ISqlServices contract, so callers that hold only
 * DbConnection and DbCommand can open connections, classify failures, set tokens, clear pools and
 * receive server messages. Every member except the raw-connection factories casts its argument to
 * a SqlClient type, so it needs objects created by this library.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using LINQPad.Drivers.LinqToSql;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.LinqToSql;

internal class SqlServicesSDS : ISqlServices
{
	public DbConnection CreateRawConnection(IConnectionInfo cxInfo)
	{
		var cxString = cxInfo.DatabaseInfo.GetCxString();

		// SQL CE connection strings go to the CE provider factory, so the connection returned here
		// is not a SqlConnection and the casting members below throw InvalidCastException for it.
		if (cxInfo.DatabaseInfo.IsSqlCE)
		{
			var connection = SqlCeHelper.SqlCEProviderFactory.CreateConnection();
			connection.ConnectionString = cxString;
			return connection;
		}

		return new SqlConnection(cxString);
	}

	public DbConnection CreateRawConnection(string cxString) => new SqlConnection(cxString);

	public bool IsPasswordExpiryError(Exception ex)
	{
		// Only the exception's own Number is compared here, unlike IsAuthenticationError, which
		// scans every SqlError.
		var sex = ex.WithoutWrappers() as SqlException;
		return sex != null && (sex.Number == 18487 || sex.Number == 18488);
	}

	public void ChangePassword(string oldPassword, string newPassword) =>
		SqlConnection.ChangePassword(oldPassword, newPassword);

	public bool IsAuthenticationError(Exception ex)
	{
		var sex = ex.WithoutWrappers() as SqlException;
		// Any entry in Errors counts, even one listed after other errors.
		return sex != null && sex.Errors.OfType<SqlError>().Any(e => e.Number == 18456);
	}

	public bool IsPotentialPasswordExpiryError(Exception ex)
	{
		var sex = ex.WithoutWrappers() as SqlException;
		return sex != null && sex.Number == 233;
	}

	public void PopulateAccessToken(DbConnection cx, string token)
	{
		// The error is rewrapped for the user only when the connection string contains
		// Authentication, in any case; otherwise the filter fails and the original exception
		// propagates.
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
		// Returns null instead of a no-op disposable, so callers must check before disposing.
		if (cx is not SqlConnection sqlCx) return null;

		SqlInfoMessageEventHandler msgHander = (sender, e) => handler(e.Message);
		sqlCx.InfoMessage += msgHander;

		// The same delegate instance is kept in a local so that disposing the result removes
		// exactly this handler.
		return Disposable.Create(() => sqlCx.InfoMessage -= msgHander);
	}

	public void DeriveParameters(DbCommand cmd) => SqlCommandBuilder.DeriveParameters((SqlCommand)cmd);

	public DataAdapter CreateDataAdapter(DbCommand selectCommand) => new SqlDataAdapter((SqlCommand)selectCommand);

	public string GetServerVersion(DbConnection cx) => ((SqlConnection)cx).ServerVersion;
}
