using System.Reflection;
using System.Runtime.Loader;

namespace LINQPad;

internal static class TypeUtil
{
	/// <summary>The load context an assembly was loaded into (the default context for one of the framework's).</summary>
	public static AssemblyLoadContext ALC (Assembly assembly) => AssemblyLoadContext.GetLoadContext (assembly) ?? AssemblyLoadContext.Default;

	public static bool IsNumeric (Type t)
	{
		t = Nullable.GetUnderlyingType (t) ?? t;
		return t.IsPrimitive && t != typeof (bool) && t != typeof (char) && t != typeof (IntPtr) && t != typeof (UIntPtr) || t == typeof (decimal);
	}

	/// <summary>T for Nullable&lt;T&gt;, else the type itself (null stays null).</summary>
	public static Type CollapseNullable (Type t) => t == null ? null : Nullable.GetUnderlyingType (t) ?? t;

	/// <summary>
	/// True for the types that show as one value: primitives, enums, string, decimal, dates and times, Guid,
	/// TimeSpan (and their nullables); with binaryIsSimple also byte[], with xmlIsSimple also XML nodes.
	/// </summary>
	public static bool IsSimple (Type t, bool binaryIsSimple = false, bool xmlIsSimple = false)
	{
		if (t == null) return false;
		t = CollapseNullable (t);
		return t.IsPrimitive || t.IsEnum || t == typeof (string) || t == typeof (decimal) || t == typeof (DateTime)
			|| t == typeof (DateTimeOffset) || t == typeof (TimeSpan) || t == typeof (Guid) || t == typeof (DateOnly)
			|| t == typeof (TimeOnly) || t == typeof (System.Numerics.BigInteger)
			|| binaryIsSimple && t == typeof (byte[])
			|| xmlIsSimple && (typeof (System.Xml.Linq.XNode).IsAssignableFrom (t) || typeof (System.Xml.XmlNode).IsAssignableFrom (t));
	}

	/// <summary>
	/// The type's name as C# writes it (keywords, T?, T[], generic arguments), with its namespace when
	/// includeNamespace and the namespace is not one of importedNamespaces; omitGenericArguments cuts List&lt;int&gt; to List.
	/// </summary>
	public static string FormatTypeName (Type t, bool includeNamespace = false, bool omitGenericArguments = false, ICollection<string> importedNamespaces = null)
	{
		if (t == null) return "";
		var withNamespace = includeNamespace && (importedNamespaces == null || !importedNamespaces.Contains (t.Namespace ?? ""));
		var name = Extensibility.DataContext.DataContextDriver.FormatTypeName (t, withNamespace);
		if (omitGenericArguments && t.IsGenericType && Nullable.GetUnderlyingType (t) == null && name.IndexOf ('<') is var lt and > 0)
			name = name.Substring (0, lt);
		return name;
	}
}
