/*
 * Reflection helpers that classify types. They test for numeric types, unwrap Nullable<T>,
 * recognise compiler-generated anonymous types by name, and build a C# type name for generated
 * code.
 */
using System;
using System.Windows.Forms;

namespace LINQPad.Drivers
{
	static class TypeUtil
	{
		public static bool IsNumeric(this Type t)
		{
			if (t == null)
				return false;

			// Nullable is unwrapped first, so int? counts as numeric just like int.
			t = t.CollapseNullable();

			if (t == typeof(decimal))
				return true;

			if (!t.IsPrimitive)
				return false;

			// Decimal is not a primitive, so it is handled above. Any other primitive except char
			// and bool passes, including IntPtr.
			return t != typeof(char) && t != typeof(bool);
		}

		public static Type CollapseNullable(this Type t)
		{
			if (t == null)
				return null;

			return t.IsNullable() ? t.GetGenericArguments()[0] : t;
		}

		public static bool IsNullable(this Type t)
		{
			if (t == null)
				return false;

			return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
		}

		public static bool IsAnonymous(this Type type)
		{
			// Anonymous types are emitted without a namespace, so anything with one is rejected at
			// once.
			if (!string.IsNullOrEmpty(type.Namespace))
				return false;

			// This exact name is accepted even though it is not generic. Other candidates must be
			// generic before the name test runs.
			if (type.Name == "<>f__AnonymousType0")
				return true;

			// Then do the full name check
			if (!type.IsGenericType)
				return false;

			return IsAnonymous(type.Name);
		}

		public static bool IsAnonymous(string typeName)
		{
			// Accepts C# names beginning with <> whose sixth character starts "An" or that contain
			// "anon" anywhere, and VB names beginning with VB$An.
			return typeName.Length > 5 &&
			// "<>f__anonymousType0 or <>4_anonymousType0"
				((typeName[0] == '<' && typeName[1] == '>' && (typeName[5] == 'A' && typeName[6] == 'n' || typeName.IndexOf("anon", StringComparison.OrdinalIgnoreCase) > -1)) ||
				// "VB$AnonymousType"
				(typeName[0] == 'V' && typeName[1] == 'B' && typeName[2] == '$' && typeName[3] == 'A' && typeName[4] == 'n'));
		}

		/// <summary>Return a quick and dirty C# name of a type.</summary>
		internal static string ToCSharpTypeName(this Type t)
		{
			if (t == null)
				return "";

			var suffix = "";

			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				suffix = "?";
				t = t.GetGenericArguments()[0];
			}

			// Only these six types get keywords. Everything else is global::-qualified, so
			// DateTime? becomes global::System.DateTime?.
			var result =
				t == typeof(string) ? "string" :
				t == typeof(int) ? "int" :
				t == typeof(long) ? "long" :
				t == typeof(bool) ? "bool" :
				t == typeof(double) ? "double" :
				t == typeof(decimal) ? "decimal" :
				"global::" + t.FullName;

			return result + suffix;
		}
	}
}
