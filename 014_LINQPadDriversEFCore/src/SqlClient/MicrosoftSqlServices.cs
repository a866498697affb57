/*
 * Supplies SQL Server connection services with no compile-time reference to
 * Microsoft.Data.SqlClient, creating connections by reflection and reading exceptions and tokens
 * through dynamic. The IConnectionInfo overload reads the connection string and rejects SQL CE,
 * then passes the string to the string overload. The other members do nothing, return false or
 * null, or throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore.SqlClient
{
	/// <summary>
	/// An ISqlServices implementation for Microsoft SQL Server using Microsoft.Data.SqlClient.
	/// </summary>
	class MicrosoftSqlServices : ISqlServices
	{
		/// <summary>
		/// One shared instance; the class keeps no state.
		/// </summary>
		public static readonly MicrosoftSqlServices Instance = new MicrosoftSqlServices();

		public DbConnection CreateRawConnection(IConnectionInfo cxInfo)
		{
			var cxString = cxInfo.EFDynamicProps().GetCxString().Value;
			if (cxInfo.DatabaseInfo.IsSqlCE)
				throw new NotSupportedException("SQL CE is unsupported");
			return CreateRawConnection(cxString);
		}

		public DbConnection CreateRawConnection(string cxString)
		{
			// Loads SqlClient through the same load context as this assembly.
			var ctx = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(
				System.Reflection.Assembly.GetExecutingAssembly())!;
			var sqlClient = ctx.LoadFromAssemblyName(new System.Reflection.AssemblyName("Microsoft.Data.SqlClient"));
			var cxType = sqlClient.GetType("Microsoft.Data.SqlClient.SqlConnection", throwOnError: true)!;
			try
			{
				// Reflection wraps any exception the SqlConnection constructor throws, such as one
				// for a malformed string, in TargetInvocationException.
				return (DbConnection)Activator.CreateInstance(cxType, cxString)!;
			}
			catch (System.Reflection.TargetInvocationException exc)
			{
				throw exc.InnerException!; // Better stack trace
			}
		}

		public bool IsAuthenticationError(Exception ex)
		{
			var inner = ex.WithoutWrappers();
			// The type is matched by full name because it is not referenced directly, so any
			// exception from another provider returns false.
			if (inner.GetType().FullName != "Microsoft.Data.SqlClient.SqlException")
				return false;

			// Use dynamic to avoid any direct SqlException type reference
			dynamic sqlEx = inner;
			dynamic errorCollection = sqlEx.Errors;
			// Errors is copied into an array so that Array.Exists can scan it; an empty collection
			// gives false.
			int count = (int)errorCollection.Count;
			var errorArray = new object[count];
			errorCollection.CopyTo(errorArray, 0);

			// 18456 = login failed
			return Array.Exists(errorArray, o =>
			{
				int number = (int) ((dynamic) o).Number;
				return number == 18456 /* err18456 */;
			});
		}

		/// <summary>
		/// The property is bound at run time, so a connection type without AccessToken throws a
		/// runtime binder exception.
		/// </summary>
		public void PopulateAccessToken(DbConnection cx, string token) =>
			((dynamic)cx).AccessToken = token;

		public bool IsPotentialPasswordExpiryError(Exception ex) => false;
		public bool IsPasswordExpiryError(Exception ex) => false;
		public void ChangePassword(string oldPassword, string newPassword) { }
		public void ClearConnectionPool(DbConnection cx) { }
		public IDisposable SubscribeToInfoMessages(DbConnection cx, Action<string> handler) => null;
		public void DeriveParameters(System.Data.Common.DbCommand cmd) => throw new NotSupportedException();
		public System.Data.Common.DataAdapter CreateDataAdapter(System.Data.Common.DbCommand selectCommand) => throw new NotSupportedException();
		public string GetServerVersion(DbConnection cx) => throw new NotSupportedException();
	}
}
