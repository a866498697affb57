// Stands in for MDbg's metadata reader (namespace Microsoft.Debugging.CorMetadata): a module's metadata as types,
// fields and methods. The metadata comes from the debugging engine's module objects, and that engine is not rebuilt,
// so none of these is ever made here (internal constructors); what would read metadata fails with EngineUnavailable.
using System;
using System.Globalization;
using System.Reflection;
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.MdbgEngine;

namespace Microsoft.Debugging.CorMetadata
{
	public class CorMetadataImport
	{
		internal CorMetadataImport () { }
		public MetadataType GetType (int typeToken) => throw MDbgEngine.EngineUnavailable ();
		/// <summary>The TypeDef token of the type of that full name, or 0 when the module has none.</summary>
		public int GetTypeTokenFromName (string fullName) => throw MDbgEngine.EngineUnavailable ();
	}

	public class MetadataType
	{
		internal MetadataType () { }
		/// <summary>True when the type derives from System.Enum (not merely a value type).</summary>
		public bool ReallyIsEnum => throw MDbgEngine.EngineUnavailable ();
		public bool IsValueType => throw MDbgEngine.EngineUnavailable ();
		public MetadataFieldInfo[] GetFields () => throw MDbgEngine.EngineUnavailable ();
		public MetadataMethodInfo[] GetMethods () => throw MDbgEngine.EngineUnavailable ();
	}

	public class MetadataFieldInfo
	{
		internal MetadataFieldInfo () { }
		public string Name => throw MDbgEngine.EngineUnavailable ();
		public int MetadataToken => throw MDbgEngine.EngineUnavailable ();
		public bool IsLiteral => throw MDbgEngine.EngineUnavailable ();
		public bool IsPublic => throw MDbgEngine.EngineUnavailable ();
		public bool IsStatic => throw MDbgEngine.EngineUnavailable ();
	}

	/// <summary>A method read from a module's metadata, as a MethodInfo.</summary>
	public class MetadataMethodInfo : MethodInfo
	{
		internal MetadataMethodInfo () { }

		public CorModule CorModule => throw MDbgEngine.EngineUnavailable ();
		/// <summary>The field that a parameterless getter just returns: 0 for none, null until looked up.</summary>
		public uint? BackingFieldToken { get; set; }

		public override string Name => throw MDbgEngine.EngineUnavailable ();
		public override Type DeclaringType => throw MDbgEngine.EngineUnavailable ();
		public override Type ReflectedType => DeclaringType;
		public override MethodAttributes Attributes => throw MDbgEngine.EngineUnavailable ();
		public override int MetadataToken => throw MDbgEngine.EngineUnavailable ();
		public override RuntimeMethodHandle MethodHandle => throw new NotSupportedException ();
		public override ICustomAttributeProvider ReturnTypeCustomAttributes => throw new NotSupportedException ();
		public override ParameterInfo[] GetParameters () => throw MDbgEngine.EngineUnavailable ();
		public override MethodImplAttributes GetMethodImplementationFlags () => throw MDbgEngine.EngineUnavailable ();
		public override MethodInfo GetBaseDefinition () => this;
		public override object Invoke (object obj, BindingFlags invokeAttr, Binder binder, object[] parameters, CultureInfo culture) => throw new NotSupportedException ();
		public override object[] GetCustomAttributes (bool inherit) => [];
		public override object[] GetCustomAttributes (Type attributeType, bool inherit) => [];
		public override bool IsDefined (Type attributeType, bool inherit) => false;
	}
}
