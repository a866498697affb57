/*
 * Runs a query string over an EntityConnection, dumps its reader with sequential access, and
 * closes the connection even if dumping throws.
 */
using System.Data;
using System.Data.EntityClient;

namespace LINQPad.ExecutionModel
{
	internal static class EFExecuter
	{
		public static void Execute (string cxString, string query)
		{
			var cx = new EntityConnection(cxString);
			var cmd = new EntityCommand(query, cx);
			
			cx.Open ();
			try { cmd.ExecuteReader(CommandBehavior.SequentialAccess).Dump(); }
			finally { cx.Close (); }
		}
	}
}
