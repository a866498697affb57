#nullable enable

using System.Globalization;
using System.Reflection;
using ClrDebug;
using LINQPad.ExecutionModel.Debugging;
using Microsoft.Debugging.CorDebug;
using Microsoft.Debugging.CorMetadata;
using Microsoft.Debugging.MdbgEngine;

namespace ICSharpCode.NRefactory.MetaData;

/// <summary>A module of the debuggee.</summary>
internal class DebugModule (MDbgModule mdbgModule)
{
	public readonly MDbgModule MDbgModule = mdbgModule;
	public CorModule CorModule => MDbgModule.CorModule;
}

/// <summary>An application domain of the debuggee (a .NET process has one).</summary>
internal class DebugAppDomain (DebugProcess debugProcess, CorAppDomain corAppDomain)
{
	public readonly DebugProcess DebugProcess = debugProcess;
	public readonly CorAppDomain CorAppDomain = corAppDomain;

	/// <summary>The core library, which holds the primitive types.</summary>
	public DebugModule Mscorlib => new (DebugProcess.Process.Modules.Lookup (typeof (object).Assembly.GetName ().Name!));
}

/// <summary>A (non-generic) type of the debuggee: its CorType and its metadata.</summary>
internal class DebugType
{
	public readonly DebugModule Module;
	public readonly string FullName;
	public readonly int Token;
	public readonly CorType CorType;

	DebugType (DebugModule module, string fullName, int token, bool isValueType)
	{
		Module = module;
		FullName = fullName;
		Token = token;
		CorType = module.CorModule.GetClassFromToken (token).GetParameterizedType (isValueType ? CorElementType.ValueType : CorElementType.Class, []);
	}

	MetadataType Metadata => Module.MDbgModule.Importer.GetType (Token);

	/// <summary>The debuggee's copy of a type of the core library (e.g. System.Int32 for a boxed int).</summary>
	public static DebugType CreateFromType (DebugModule mscorlib, Type type)
	{
		var token = mscorlib.MDbgModule.Importer.GetTypeTokenFromName (type.FullName!);
		if (token == 0) throw new MDbgValueException ("Type not found: " + type.FullName);
		return new DebugType (mscorlib, type.FullName!, token, type.IsValueType);
	}

	/// <summary>The type that a name in an expression means: a full name, or a name in one of the namespaces imported.</summary>
	public static DebugType? Find (DebugProcess debugProcess, string name, string[] namespaces)
	{
		var candidates = namespaces.Select (ns => ns + "." + name).Prepend (name).ToArray ();
		foreach (var module in debugProcess.Process.Modules)
			foreach (var candidate in candidates)
			{
				var token = module.Importer.GetTypeTokenFromName (candidate);
				if (token != 0) return new DebugType (new DebugModule (module), candidate, token, module.Importer.GetType (token).IsValueType);
			}
		return null;
	}

	/// <summary>The .NET type of a primitive element type (null for the element types that aren't primitive).</summary>
	public static Type? CorElementTypeToManagedType (CorElementType type) => type switch
	{
		CorElementType.Boolean => typeof (bool),
		CorElementType.Char => typeof (char),
		CorElementType.I1 => typeof (sbyte),
		CorElementType.U1 => typeof (byte),
		CorElementType.I2 => typeof (short),
		CorElementType.U2 => typeof (ushort),
		CorElementType.I4 => typeof (int),
		CorElementType.U4 => typeof (uint),
		CorElementType.I8 => typeof (long),
		CorElementType.U8 => typeof (ulong),
		CorElementType.R4 => typeof (float),
		CorElementType.R8 => typeof (double),
		CorElementType.I => typeof (IntPtr),
		CorElementType.U => typeof (UIntPtr),
		CorElementType.String => typeof (string),
		CorElementType.Object => typeof (object),
		_ => null
	};

	/// <summary>The element type of a primitive .NET type (the reverse of CorElementTypeToManagedType).</summary>
	public static CorElementType? ManagedTypeToCorElementType (Type type) =>
		Enum.GetValues<CorElementType> ().Where (e => CorElementTypeToManagedType (e) == type).Cast<CorElementType?> ().FirstOrDefault ();

	public MetadataFieldInfo? GetStaticField (string name) => Metadata.GetFields ().FirstOrDefault (f => f.IsStatic && f.Name == name);

	public DebugMethodInfo[] GetMethods () => Metadata.GetMethods ().Select (m => new DebugMethodInfo (Module, m, this)).ToArray ();

	public override string ToString () => FullName;
}

/// <summary>A method of a type found by name (for calls on a type rather than on a value).</summary>
internal class DebugMethodInfo : MethodInfo
{
	readonly MetadataMethodInfo _metadata;
	readonly DebugType _declaringType;
	uint? _backingFieldToken;

	public readonly DebugModule DebugModule;

	public DebugMethodInfo (DebugModule module, MetadataMethodInfo metadata, DebugType declaringType)
	{
		DebugModule = module;
		_metadata = metadata;
		_declaringType = declaringType;
	}

	/// <summary>The field that the method (a trivial getter) returns, or 0.</summary>
	public uint BackingFieldToken => _backingFieldToken ??= GetBackingFieldToken (DebugModule.CorModule.GetFunctionFromToken (MetadataToken)) ?? 0;

	/// <summary>The field that a function just returns (ldarg.0; ldfld f; ret or ldsfld f; ret), else null.</summary>
	public static uint? GetBackingFieldToken (CorFunction function) => GetBackingFieldToken (function.GetILCode ());

	internal static uint? GetBackingFieldToken (byte[] il) => il switch
	{
		[0x02, 0x7B, var a, var b, var c, var d, 0x2A] => BitConverter.ToUInt32 ([a, b, c, d]),
		[0x7E, var a, var b, var c, var d, 0x2A] => BitConverter.ToUInt32 ([a, b, c, d]),
		_ => null
	};

	public DebugType DebugDeclaringType => _declaringType;
	public override string Name => _metadata.Name;
	public override Type DeclaringType => _metadata.DeclaringType;
	public override Type ReflectedType => DeclaringType;
	public override MethodAttributes Attributes => _metadata.Attributes;
	public override int MetadataToken => _metadata.MetadataToken;
	public override RuntimeMethodHandle MethodHandle => throw new NotSupportedException ();
	public override ICustomAttributeProvider ReturnTypeCustomAttributes => _metadata.ReturnTypeCustomAttributes;
	public override ParameterInfo[] GetParameters () => _metadata.GetParameters ();
	public override MethodImplAttributes GetMethodImplementationFlags () => _metadata.GetMethodImplementationFlags ();
	public override MethodInfo GetBaseDefinition () => this;
	public override object? Invoke (object? obj, BindingFlags invokeAttr, Binder? binder, object?[]? parameters, CultureInfo? culture) => throw new NotSupportedException ();
	public override object[] GetCustomAttributes (bool inherit) => [];
	public override object[] GetCustomAttributes (Type attributeType, bool inherit) => [];
	public override bool IsDefined (Type attributeType, bool inherit) => false;
}
