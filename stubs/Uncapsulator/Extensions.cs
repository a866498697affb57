// Stands in for the Uncapsulator library's static entry Extensions.Uncapsulate<T>(value, useGlobalCache,
// includeNonPublic), as 017's ExplorerGrid calls it to reach an async sequence through its interfaces:
// Uncapsulate(x).CastTo("IAsyncEnumerable`1").GetAsyncEnumerator().CastTo("IAsyncEnumerator`1"). Unlike the
// extension Uncapsulate() (UncapsulatorExtensions), the view that it gives returns method results as views too,
// so that calls can be chained; assigning a view to a typed variable gives back the plain value.
using System;
using System.Dynamic;
using System.Linq;

namespace LINQPad.Uncapsulator
{
	public static class Extensions
	{
		public static dynamic Uncapsulate<T> (T value, bool useGlobalCache = true, bool includeNonPublic = true) =>
			new ChainedUncapsulatedObject (value, value?.GetType (), useGlobalCache, includeNonPublic);
	}

	/// <summary>A view whose method results, and the views that CastTo gives, are chained views again.</summary>
	public class ChainedUncapsulatedObject : UncapsulatedObject
	{
		readonly object _value;
		readonly bool _useGlobalCache, _includeNonPublic;

		internal ChainedUncapsulatedObject (object value, Type viewType, bool useGlobalCache, bool includeNonPublic)
			: base (value, viewType, useGlobalCache, includeNonPublic)
		{
			_value = value;
			_useGlobalCache = useGlobalCache;
			_includeNonPublic = includeNonPublic;
		}

		public override bool TryInvokeMember (InvokeMemberBinder binder, object[] args, out object result)
		{
			if (binder.Name == "CastTo" && args.Length == 1 && args[0] is string name && _value != null)
			{
				var type = Enumerable.Repeat (_value.GetType (), 1).Concat (Ancestors (_value.GetType ())).Concat (_value.GetType ().GetInterfaces ())
					.FirstOrDefault (x => x.Name == name || x.FullName == name)
					?? throw new InvalidCastException ($"'{_value.GetType ().FullName}' has no base type or interface named '{name}'.");
				result = new ChainedUncapsulatedObject (_value, type, _useGlobalCache, _includeNonPublic);
				return true;
			}

			if (!base.TryInvokeMember (binder, args, out result)) return false;
			if (binder.Name is not ("ToObject" or "IsNull") && result != null && result is not UncapsulatedObject)
				result = new ChainedUncapsulatedObject (result, result.GetType (), _useGlobalCache, _includeNonPublic);
			return true;
		}

		static System.Collections.Generic.IEnumerable<Type> Ancestors (Type t)
		{
			for (t = t.BaseType; t != null; t = t.BaseType) yield return t;
		}
	}
}
