using System.Collections;
using System.Data.Common;
using System.Reflection;

namespace LINQPad.Data
{
	static class SqlUtil
	{
		/// <summary>
		/// Cancels the database command that an enumerator of query results reads from (LINQ to SQL, EF, a
		/// data reader …), so that a result set left unread stops on the server. The command is looked for
		/// in the enumerator's fields, up to three levels deep; nothing happens if there is none.
		/// </summary>
		public static void CancelBackingSqlCommand (IEnumerator enumerator)
		{
			try
			{
				var command = FindCommand (enumerator, 3, new HashSet<object> (ReferenceEqualityComparer.Instance));
				command?.Cancel ();
			}
			catch
			{
				// Cancelling is a courtesy to the server: a failure leaves the command to finish by itself.
			}
		}

		static DbCommand FindCommand (object o, int depth, HashSet<object> seen)
		{
			if (o == null || depth < 0 || o is string || o.GetType ().IsPrimitive || !seen.Add (o)) return null;
			if (o is DbCommand command) return command;

			for (var t = o.GetType (); t != null && t != typeof (object); t = t.BaseType)
				foreach (var field in t.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.FieldType.IsValueType) continue;
					object value;
					try { value = field.GetValue (o); }
					catch { continue; }
					if (FindCommand (value, depth - 1, seen) is DbCommand found) return found;
				}

			return null;
		}
	}
}
