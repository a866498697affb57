using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using LINQPad.Extensibility.DataContext;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace LINQPad.Drivers.EFCore
{
	/// <summary>
	/// Applies the program's transaction isolation level to each connection EF Core opens (the typed
	/// data context adds it in OnConfiguring; the static driver through OptionsBuilderBuilder).
	/// </summary>
	public class TxIsolationConnectionInterceptor : DbConnectionInterceptor
	{
		public override void ConnectionOpened (DbConnection connection, ConnectionEndEventData eventData) =>
			DataContextDriver.SetTransactionIsolationLevel (connection);

		public override Task ConnectionOpenedAsync (DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
		{
			DataContextDriver.SetTransactionIsolationLevel (connection);
			return Task.CompletedTask;
		}
	}
}
