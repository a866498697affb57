// Stands in for the Uncapsulator library (namespace LINQPad.Uncapsulator): obj.Uncapsulate() gives a
// dynamic view of an object through which its members, public or not, can be read and called.
// Written from the calls in 014 (EFHelper, EFSaveChangesAdapter); only what they use.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace LINQPad.Uncapsulator
{
	public static class UncapsulatorExtensions
	{
		/// <summary>
		/// A dynamic view of obj. Property and field reads on it reach public and non-public members and
		/// give further views (so a null one still answers IsNull()); a cast to a class or struct, or
		/// ToObject(), gives back the plain value. Method results come back plain, so they can be cast to
		/// interfaces (a cast of a view to an interface doesn't reach the view). useGlobalCache keeps member
		/// lookups for all views of a type; includeNonPublic=false reaches public members only.
		/// </summary>
		public static dynamic Uncapsulate (this object obj, bool useGlobalCache = true, bool includeNonPublic = true) =>
			new UncapsulatedObject (obj, obj?.GetType (), useGlobalCache, includeNonPublic);
	}

	public class UncapsulatedObject : DynamicObject
	{
		const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		static readonly Dictionary<(Type, string, bool), MemberInfo[]> _globalCache = new ();

		readonly object _value;
		readonly Type _viewType;
		readonly bool _useGlobalCache, _includeNonPublic;

		internal UncapsulatedObject (object value, Type viewType, bool useGlobalCache, bool includeNonPublic)
		{
			_value = value;
			_viewType = viewType;
			_useGlobalCache = useGlobalCache;
			_includeNonPublic = includeNonPublic;
		}

		object Wrap (object result) => result is UncapsulatedObject ? result : new UncapsulatedObject (result, result?.GetType (), _useGlobalCache, _includeNonPublic);

		static object Unwrap (object arg) => arg is UncapsulatedObject u ? u._value : arg;

		/// <summary>Members named name of the view type and its base types (or, failing those, its interfaces); for an interface view, of it and its base interfaces.</summary>
		MemberInfo[] FindMembers (string name)
		{
			if (_viewType == null) return [];
			MemberInfo[] Find ()
			{
				var types = _viewType.IsInterface
					? new[] { _viewType }.Concat (_viewType.GetInterfaces ())
					: Ancestors (_viewType);
				var flags = (_includeNonPublic ? AllInstance : BindingFlags.Instance | BindingFlags.Public) | BindingFlags.DeclaredOnly;
				var found = types.SelectMany (t => t.GetMember (name, flags)).ToArray ();
				// Members that the class implements explicitly are reached through its interfaces.
				return found.Length > 0 || _viewType.IsInterface ? found : _viewType.GetInterfaces ().SelectMany (t => t.GetMember (name, flags)).ToArray ();
			}
			if (!_useGlobalCache) return Find ();
			lock (_globalCache)
			{
				if (!_globalCache.TryGetValue ((_viewType, name, _includeNonPublic), out var members))
					_globalCache[(_viewType, name, _includeNonPublic)] = members = Find ();
				return members;
			}
		}

		static IEnumerable<Type> Ancestors (Type t)
		{
			for (; t != null; t = t.BaseType) yield return t;
		}

		void ThrowIfNull (string member)
		{
			if (_value == null) throw new NullReferenceException ($"Cannot access '{member}' on a null value.");
		}

		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			ThrowIfNull (binder.Name);
			var member = FindMembers (binder.Name).FirstOrDefault (m => m is PropertyInfo { CanRead: true } p && p.GetIndexParameters ().Length == 0 || m is FieldInfo)
				?? throw new MissingMemberException (_viewType.FullName, binder.Name);
			result = Wrap (member is PropertyInfo pi ? pi.GetValue (_value) : ((FieldInfo)member).GetValue (_value));
			return true;
		}

		public override bool TrySetMember (SetMemberBinder binder, object value)
		{
			ThrowIfNull (binder.Name);
			var member = FindMembers (binder.Name).FirstOrDefault (m => m is PropertyInfo { CanWrite: true } || m is FieldInfo)
				?? throw new MissingMemberException (_viewType.FullName, binder.Name);
			if (member is PropertyInfo pi) pi.SetValue (_value, Unwrap (value));
			else ((FieldInfo)member).SetValue (_value, Unwrap (value));
			return true;
		}

		public override bool TryInvokeMember (InvokeMemberBinder binder, object[] args, out object result)
		{
			switch (binder.Name)
			{
				case "IsNull" when args.Length == 0:
					result = _value == null;
					return true;
				case "ToObject" when args.Length == 0:
					result = _value;
					return true;
				case "CastTo":
					result = new UncapsulatedObject (_value, ResolveCastType (binder, args), _useGlobalCache, _includeNonPublic);
					return true;
			}

			ThrowIfNull (binder.Name);
			var plainArgs = args.Select (Unwrap).ToArray ();
			var method = FindMembers (binder.Name).OfType<MethodInfo> ()
				.Where (m => !m.IsGenericMethodDefinition && ParametersFit (m.GetParameters (), plainArgs))
				.OrderBy (m => m.GetParameters ().Length)
				.FirstOrDefault ()
				?? throw new MissingMethodException (_viewType.FullName, binder.Name);

			var parameters = method.GetParameters ();
			var callArgs = parameters.Select ((p, i) => i < plainArgs.Length ? plainArgs[i] : p.DefaultValue).ToArray ();
			try
			{
				var value = method.Invoke (_value, callArgs);
				result = value;
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw (ex.InnerException);
				throw;
			}
			return true;
		}

		static bool ParametersFit (ParameterInfo[] parameters, object[] args)
		{
			if (args.Length > parameters.Length) return false;
			for (int i = 0; i < parameters.Length; i++)
			{
				if (i >= args.Length) { if (!parameters[i].IsOptional) return false; continue; }
				var pt = parameters[i].ParameterType;
				if (args[i] == null ? pt.IsValueType && Nullable.GetUnderlyingType (pt) == null : !pt.IsInstanceOfType (args[i])) return false;
			}
			return true;
		}

		/// <summary>CastTo&lt;T&gt;(), CastTo(Type) or CastTo("Name"): the type (or interface) whose members the view shows.</summary>
		Type ResolveCastType (InvokeMemberBinder binder, object[] args)
		{
			if (args.Length == 0)
			{
				// The C# binder keeps the generic arguments of CastTo<T>() in TypeArguments.
				var typeArgs = binder.GetType ().GetProperty ("TypeArguments")?.GetValue (binder) as IEnumerable<Type>;
				return typeArgs?.FirstOrDefault () ?? throw new ArgumentException ("CastTo needs a type.");
			}
			if (args[0] is Type t) return t;
			var name = (string)Unwrap (args[0]);
			if (_value == null) return _viewType;
			return Ancestors (_value.GetType ()).Concat (_value.GetType ().GetInterfaces ())
				.FirstOrDefault (x => x.Name == name || x.FullName == name)
				?? throw new InvalidCastException ($"'{_value.GetType ().FullName}' has no base type or interface named '{name}'.");
		}

		public override bool TryGetIndex (GetIndexBinder binder, object[] indexes, out object result)
		{
			ThrowIfNull ("this[]");
			var plain = indexes.Select (Unwrap).ToArray ();
			var indexer = Ancestors (_viewType).Concat (_viewType.GetInterfaces ())
				.SelectMany (t => t.GetProperties (AllInstance | BindingFlags.DeclaredOnly))
				.FirstOrDefault (p => p.GetIndexParameters () is var ps && ParametersFit (ps, plain) && ps.Length == plain.Length)
				?? throw new MissingMemberException (_viewType.FullName, "Item");
			result = indexer.GetValue (_value, plain);
			return true;
		}

		public override bool TryConvert (ConvertBinder binder, out object result)
		{
			if (_value == null && (!binder.Type.IsValueType || Nullable.GetUnderlyingType (binder.Type) != null))
			{
				result = null;
				return true;
			}
			result = binder.Type.IsInstanceOfType (_value) ? _value : Convert.ChangeType (_value, Nullable.GetUnderlyingType (binder.Type) ?? binder.Type);
			return true;
		}

		public override string ToString () => _value?.ToString () ?? "null";
	}
}
