// Stands in for one more entry point of the Uncapsulator library (namespace LINQPad.Uncapsulator), written from
// the call in 017 (RuntimeUIServices): TypeUncapsulator.Uncapsulate(type), a dynamic view of a type's static members.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace LINQPad.Uncapsulator
{
	public static class TypeUncapsulator
	{
		/// <summary>A dynamic view of the type's static members (public or not); what they give comes back as views.</summary>
		public static dynamic Uncapsulate (Type type) => new StaticView (type);

		class StaticView : DynamicObject
		{
			const BindingFlags AllStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
			readonly Type _type;

			public StaticView (Type type) => _type = type ?? throw new ArgumentNullException (nameof (type));

			public override bool TryGetMember (GetMemberBinder binder, out object result)
			{
				var member = _type.GetMember (binder.Name, AllStatic).FirstOrDefault (m => m is PropertyInfo { CanRead: true } || m is FieldInfo)
					?? throw new MissingMemberException (_type.FullName, binder.Name);
				result = UncapsulatorExtensions.Uncapsulate (member is PropertyInfo pi ? pi.GetValue (null) : ((FieldInfo)member).GetValue (null));
				return true;
			}

			public override bool TrySetMember (SetMemberBinder binder, object value)
			{
				var member = _type.GetMember (binder.Name, AllStatic).FirstOrDefault (m => m is PropertyInfo { CanWrite: true } || m is FieldInfo)
					?? throw new MissingMemberException (_type.FullName, binder.Name);
				if (member is PropertyInfo pi) pi.SetValue (null, value);
				else ((FieldInfo)member).SetValue (null, value);
				return true;
			}

			public override bool TryInvokeMember (InvokeMemberBinder binder, object[] args, out object result)
			{
				var method = _type.GetMethods (AllStatic)
					.Where (m => m.Name == binder.Name && !m.IsGenericMethodDefinition && m.GetParameters ().Length == args.Length)
					.FirstOrDefault (m => m.GetParameters ().Zip (args, (p, a) => a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType (a)).All (ok => ok))
					?? throw new MissingMethodException (_type.FullName, binder.Name);
				try
				{
					result = method.Invoke (null, args);
				}
				catch (TargetInvocationException ex) when (ex.InnerException != null)
				{
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw (ex.InnerException);
					throw;
				}
				return true;
			}

			public override string ToString () => _type.FullName;
		}
	}
}
