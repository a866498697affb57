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
}
