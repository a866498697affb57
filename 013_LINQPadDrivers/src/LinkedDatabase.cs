/*
 * Represents a database, optionally on a named server. It round-trips through a LinkedDb XML
 * element, sorts by server then database, compares equal ignoring case, and renders as a quoted
 * server.database prefix for SQL.
 */
using System;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LINQPad.Drivers
{
	class LinkedDatabase : IComparable<LinkedDatabase>
	{
		public readonly string Server, Database;

		public LinkedDatabase(string database) : this(null, database)
			{}

		public LinkedDatabase(string server, string database)
		{
			if (server != null)
				server = server.Trim();
			// Blank or whitespace server names become null, so ToString and GetQualifiedPrefix
			// treat them as local.
			this.Server = (server == "") ? null : server;
			this.Database = database.Trim();
		}

		public LinkedDatabase(XElement xe)
		{
			// Unlike the string constructors, this neither trims the values nor nulls an empty
			// server, and a missing Server attribute gives null.
			this.Database = xe.Value;
			this.Server = (string) xe.Attribute("Server");
		}

		public XElement ToXElement() =>
			new XElement("LinkedDb",
				Database,
				string.IsNullOrEmpty(Server) ? null : new XAttribute("Server", Server));

		public int CompareTo(LinkedDatabase other)
		{
			// A null server sorts as the empty string, so local databases come before those on
			// named servers.
			int serverSort = (Server ?? "").CompareTo(other.Server ?? "");
			if (serverSort != 0)
				return serverSort;
			return Database.CompareTo(other.Database);
		}

		public override string ToString()
		{
			if (Server == null)
				return Database;
			return Server + "." + Database;
		}

		public override bool Equals(object obj)
		{
			var d = obj as LinkedDatabase;
			if (d == null) return false;
			return string.Equals(Server, d.Server, StringComparison.InvariantCultureIgnoreCase) && string.Equals(Database, d.Database, StringComparison.InvariantCultureIgnoreCase);
		}

		public override int GetHashCode()
		{
			// Both parts are lowercased so that names differing only in case, which Equals treats
			// as equal, hash alike.
			return ((Server ?? "").ToLowerInvariant() + Database.ToLowerInvariant()).GetHashCode();
		}

		public string GetQualifiedPrefix(DbCommandBuilder cmdBuilder)
		{
			string db = Quote(cmdBuilder, Database);
			if (Server == null)
				return db;
			return Quote(cmdBuilder, Server) + "." + db;
		}

		private static string Quote(DbCommandBuilder cmdBuilder, string s)
		{
			if (s == null)
				return s;
			// Control characters 0x00–0x1F are stripped first. Without a command builder, brackets
			// are used and a closing bracket is doubled, so a]b becomes [a]]b].
			s = Regex.Replace(s, "[\x00-\x1f]", "");
			return cmdBuilder?.QuoteIdentifier(s) ??
				   "[" + s.Replace("]", "]]") + "]";
		}
	}
}
