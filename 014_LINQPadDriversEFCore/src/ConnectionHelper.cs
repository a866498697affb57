using System.CodeDom;
using System.CodeDom.Compiler;
using System.Data.Common;
using LINQPad.Drivers.EFCore;

namespace LINQPad.Drivers.EFCore;

#pragma warning disable 1591

/// <summary>
/// When a context is instantiated, LINQPad creates a copy of your connection string (sans password
/// unless it's saved with LINQPad) and sets it into a global static property called CurrentCxString in ConnectionHelper,
/// before instantiating your typed context. You can query this static property promptly to get a head start obtaining information
/// about the connection.
/// </summary>
public static class ConnectionHelper
{
	/// <summary>
	/// Set inside the driver before the typed context is created; holds no password unless it was
	/// saved with the connection.
	/// </summary>
	public static string CurrentCxString { get; internal set; }
}

#pragma warning restore 1591
