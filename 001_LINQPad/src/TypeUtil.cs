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

	public static readonly Type DateOnlyType = typeof (DateOnly), DateOnlyNullableType = typeof (DateOnly?),
		TimeOnlyType = typeof (TimeOnly), TimeOnlyNullableType = typeof (TimeOnly?);

	/// <summary>The T of a Nullable&lt;T&gt;; other types as they are.</summary>
	public static Type CollapseNullable (Type t) => t == null ? null : Nullable.GetUnderlyingType (t) ?? t;

	/// <summary>True for the types that the C# and VB compilers generate for anonymous objects.</summary>
	public static bool IsAnonymous (Type t)
	{
		if (t == null || !string.IsNullOrEmpty (t.Namespace)) return false;
		var name = t.Name;
		return name.StartsWith ("<>", StringComparison.Ordinal) && name.Contains ("AnonymousType", StringComparison.Ordinal)
			|| name.StartsWith ("VB$AnonymousType", StringComparison.Ordinal);
	}

	/// <summary>
	/// True for the types whose values are shown as one value rather than member by member: primitives,
	/// string, decimal, dates and times, Guid, enums and their nullable forms; with includeStructs, any value
	/// type; with includeBinary, byte[].
	/// </summary>
	public static bool IsSimple (Type t, bool includeStructs, bool includeBinary)
	{
		if (t == null) return false;
		if (includeBinary && t == typeof (byte[])) return true;
		t = CollapseNullable (t);
		return t.IsPrimitive || t.IsEnum || t == typeof (string) || t == typeof (decimal) || t == typeof (DateTime) || t == typeof (DateTimeOffset)
			|| t == typeof (TimeSpan) || t == typeof (Guid) || t == DateOnlyType || t == TimeOnlyType || t == typeof (System.Numerics.BigInteger)
			|| includeStructs && t.IsValueType;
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

	/// <summary>
	/// True for the class of a query that runs against a typed data context: the query class (UserQuery)
	/// or a class derived from a LINQ to SQL, Entity Framework or EF Core context.
	/// </summary>
	public static bool IsLikelyDataContextQueryType (Type t)
	{
		if (t == null || t.IsValueType) return false;
		if (t.Name == "UserQuery") return true;
		for (var b = t.BaseType; b != null; b = b.BaseType)
			if (b.FullName is "System.Data.Linq.DataContext" or "Microsoft.EntityFrameworkCore.DbContext" or "System.Data.Entity.DbContext"
				or "System.Data.Objects.ObjectContext" or "System.Data.Entity.Core.Objects.ObjectContext")
				return true;
		return false;
	}

	/// <summary>
	/// True when a type's members read best in alphabetical order: the framework's own types, whose members
	/// come in no order that means anything to the reader (the user's types keep their declaration order).
	/// With includeNonPublic, counts the non-public members too when deciding whether there are enough
	/// members (more than ten) for the order to matter.
	/// </summary>
	public static bool ShouldAlphabetizeMembers (Type t, bool includeNonPublic)
	{
		if (t == null || IsAnonymous (t) || IsSimple (t, false, true)) return false;
		var assemblyName = t.Assembly.GetName ().Name ?? "";
		if (!(assemblyName.StartsWith ("System.", StringComparison.Ordinal) || assemblyName == "System" || assemblyName.StartsWith ("Microsoft.", StringComparison.Ordinal)
			|| assemblyName is "mscorlib" or "netstandard"))
			return false;
		var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | (includeNonPublic ? System.Reflection.BindingFlags.NonPublic : 0);
		return t.GetFields (flags).Length + t.GetProperties (flags).Length > 10;
	}

	/// <summary>A compiled getter of an instance field: obj => obj.field (null for a null obj).</summary>
	public static Func<object, object> GenDynamicField (System.Reflection.FieldInfo field) =>
		GenGetter (obj => System.Linq.Expressions.Expression.Field (obj, field), field.DeclaringType);

	/// <summary>A compiled getter of an instance property: obj => obj.Property (null for a null obj).</summary>
	public static Func<object, object> GenDynamicProp (System.Reflection.PropertyInfo prop) =>
		GenGetter (obj => System.Linq.Expressions.Expression.Property (obj, prop), prop.DeclaringType);

	static Func<object, object> GenGetter (Func<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression> member, Type declaringType)
	{
		var o = System.Linq.Expressions.Expression.Parameter (typeof (object), "o");
		var body = System.Linq.Expressions.Expression.Condition (
			System.Linq.Expressions.Expression.Equal (o, System.Linq.Expressions.Expression.Constant (null)),
			System.Linq.Expressions.Expression.Constant (null),
			System.Linq.Expressions.Expression.Convert (member (System.Linq.Expressions.Expression.Convert (o, declaringType)), typeof (object)));
		return System.Linq.Expressions.Expression.Lambda<Func<object, object>> (body, o).Compile ();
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
