/*
 * Lists the legacy provider IDs, the same strings EFProvider's getter maps to EF Core packages,
 * and tests an ID against them ignoring case.
 */
using System;
using System.Linq;

namespace LINQPad.Drivers.EFCore;

static class IQProviderIDs
{
	// IQ Providers C#
	public const string Oracle = "Devart.Data.Oracle";
	public const string MySql = "Devart.Data.MySql";
	public const string SQLite = "System.Data.SQLite";

	public static bool IsIQProvider(string id) => AllIDs.Any(s => s.Equals(id, StringComparison.OrdinalIgnoreCase));

	public static string[] AllIDs = new[] { Oracle, MySql, SQLite };
}
