/*
 * Turns a PostgreSQL connection URL (postgres://user:password@host:port/database?sslmode=require)
 * into Npgsql's key=value form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LINQPad.Drivers.Postgres
{
	static class PostgresConnectionUrlParser
	{
		public static bool IsPostgresUrl (string text)
		{
			var s = text?.Trim () ?? "";
			return s.StartsWith ("postgres://", StringComparison.OrdinalIgnoreCase) || s.StartsWith ("postgresql://", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The Npgsql connection string for the URL; null if it isn't a PostgreSQL URL.</summary>
		public static string ParseDatabaseUrl (string url)
		{
			if (!IsPostgresUrl (url) || !Uri.TryCreate (url.Trim (), UriKind.Absolute, out var uri)) return null;

			var parts = new List<(string, string)> { ("Host", uri.Host) };
			if (!uri.IsDefaultPort && uri.Port > 0) parts.Add (("Port", uri.Port.ToString ()));
			var database = Uri.UnescapeDataString (uri.AbsolutePath.TrimStart ('/'));
			if (database.Length > 0) parts.Add (("Database", database));

			var userInfo = uri.UserInfo.Split (':', 2);
			if (userInfo[0].Length > 0) parts.Add (("Username", Uri.UnescapeDataString (userInfo[0])));
			if (userInfo.Length > 1) parts.Add (("Password", Uri.UnescapeDataString (userInfo[1])));

			foreach (var pair in uri.Query.TrimStart ('?').Split ('&', StringSplitOptions.RemoveEmptyEntries))
			{
				var kv = pair.Split ('=', 2);
				var key = Uri.UnescapeDataString (kv[0]);
				var value = kv.Length > 1 ? Uri.UnescapeDataString (kv[1]) : "";
				parts.Add ((key.Equals ("sslmode", StringComparison.OrdinalIgnoreCase) ? "SSL Mode" : key, value));
			}

			return string.Join (";", parts.Select (p => p.Item1 + "=" + Quote (p.Item2)));
		}

		static string Quote (string value) => value.IndexOfAny (new[] { ';', '=', '\'', '"' }) < 0 && value.Trim () == value ? value : "'" + value.Replace ("'", "''") + "'";
	}
}
