using System.Reflection;

namespace LINQPad.Reflection;

/// <summary>Decompiles a method of a compiled query to C# as HTML, with its IL offsets (see LINQPad.Runtime.Compilation).</summary>
public interface ICSharpILDecompiler : IDisposable
{
	/// <summary>Writes the body of the method with the given MethodDef token.</summary>
	void Decompile (TextWriter codeWriter, int methodMetadataToken);
}

/// <summary>Disassembles the JIT-compiled native code of a method to HTML table rows.</summary>
public interface INativeDisassembler : IDisposable
{
	string Disassemble (MethodBase method, ILStyler styler);
}

/// <summary>Decompiles the types and members of an assembly to C# source.</summary>
public interface IMemberDecompiler : IDisposable
{
	string DecompileMembers (string assemblyPath, int[] metadataTokens, bool signaturesOnly);
	string DecompileType (string assemblyPath, int typeMetadataToken, bool signaturesOnly, MemberAccessibility accessibility = MemberAccessibility.All);
	DecompiledTypeResult DecompileTypeWithPosition (string assemblyPath, int typeMetadataToken, int memberMetadataToken);
	(int typeToken, int memberToken)? ResolveMemberId (string assemblyPath, string memberId);
	int[] FindMemberTokens (string assemblyPath, int typeMetadataToken, Func<string, bool> nameFilter);
}

/// <summary>Which members to keep when decompiling a type (flags).</summary>
[Flags]
public enum MemberAccessibility
{
	Public = 1,
	Protected = 2,
	/// <summary>Private, internal and private protected.</summary>
	Other = 4,
	All = Public | Protected | Other
}

/// <summary>A decompiled type, with the zero-based place of the member asked for.</summary>
public class DecompiledTypeResult
{
	public string Source { get; init; }
	public string TypeFullName { get; init; }
	public int Line { get; init; }
	public int Column { get; init; }
}
