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

	/// <summary>
	/// True when the type, or one of its base types, has one of the full names (compared by name, so it works for
	/// types of any load context, e.g. the compiler's syntax types that a query loaded).
	/// </summary>
	public static bool Is (this Type type, params string[] fullNames)
	{
		for (var t = type; t != null; t = t.BaseType)
			if (Array.IndexOf (fullNames, t.FullName) >= 0) return true;
		return false;
	}

	/// <summary>
	/// Calls the public static method of that name on the type of that full name in the assembly, choosing the
	/// overload whose parameters take the arguments; null when there is no such type or method (what the method
	/// itself throws is thrown as it is).
	/// </summary>
	public static object TryInvokeStatic (Assembly assembly, string typeName, string methodName, params object[] args)
	{
		var type = assembly?.GetType (typeName);
		if (type == null) return null;
		args ??= [];
		var method = type.GetMethods (BindingFlags.Public | BindingFlags.Static).FirstOrDefault (m => m.Name == methodName && Takes (m.GetParameters ()));
		return method?.Invoke (null, BindingFlags.DoNotWrapExceptions, null, args, null);

		bool Takes (ParameterInfo[] parameters) => parameters.Length == args.Length
			&& parameters.Select ((p, i) => args [i] == null ? !p.ParameterType.IsValueType || Nullable.GetUnderlyingType (p.ParameterType) != null : p.ParameterType.IsInstanceOfType (args [i])).All (ok => ok);
	}
}
