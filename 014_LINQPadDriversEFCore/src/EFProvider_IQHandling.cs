/*
 * Lists the older provider IDs that the settings wrapper maps to EF Core providers, and holds
 * static slots for the current connection string and connection, which only this assembly can set.
 */
using System;
using System.Linq;
using LINQPad;
using LINQPad.Drivers.EFCore;
using LINQPad.Extensibility.DataContext;

namespace LINQPad.Drivers.EFCore
{
	internal static class IQProviderIDs
	{
		public const string Oracle = "Devart.Data.Oracle";
		public const string MySql = "Devart.Data.MySql";
		public const string SQLite = "System.Data.SQLite";
		
		/// <summary>
		/// Matches case-insensitively, e.g. system.data.sqlite counts.
		/// </summary>
		public static bool IsIQProvider(string id) => AllIDs.Any(s => s.Equals(id, StringComparison.OrdinalIgnoreCase));
		public static string[] AllIDs = new[] { Oracle, MySql, SQLite };
	}
	
	public static class ConnectionHelper {
		/// <summary>
		/// Gets the current connection string.
		/// </summary>
		public static string? CurrentCxString { get; internal set; }
		
		/// <summary>
		/// Gets the active DbConnection
		/// </summary>
		public static System.Data.Common.DbConnection? CurrentDbConnection { get; internal set; }
	}
}
