/*
 * Declares the services a driver supplies for its SQL provider: creating connections, recognising
 * authentication and password-expiry errors, token sign-in, password change, connection pooling,
 * info messages, parameter derivation, data adapters and the server version.
 */
using System;
using System.Data.Common;
using LINQPad.Extensibility.DataContext;
using LINQPad.Extensibility.DataContext.DbSchema;

namespace LINQPad.Drivers
{
	public interface ISqlServices
	{
		DbConnection CreateRawConnection (IConnectionInfo cxInfo);
		DbConnection CreateRawConnection (string cxString);
		bool IsAuthenticationError (Exception ex);
		void PopulateAccessToken (DbConnection cx, string token);
		bool IsPasswordExpiryError (Exception ex);
		bool IsPotentialPasswordExpiryError (Exception ex);
		void ChangePassword (string oldPassword, string newPassword);
		void ClearConnectionPool (DbConnection cx);
		IDisposable SubscribeToInfoMessages (DbConnection cx, Action<string> handler);
		void DeriveParameters (DbCommand cmd);
		DataAdapter CreateDataAdapter (DbCommand selectCommand);
		string GetServerVersion (DbConnection cx);
	}
}
