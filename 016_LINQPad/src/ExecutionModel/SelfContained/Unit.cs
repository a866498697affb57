/*
 * A separable piece of an embedded block: a namespace or type shell, a type, a member, a top-level
 * member of a program, or the implicit statements block. Lines are zero-based and inclusive.
 */
using Microsoft.CodeAnalysis;

namespace LINQPad.ExecutionModel.SelfContained;

internal class Unit
{
	public UnitKind Kind;
	public SyntaxNode Node;
	/// <summary>The enclosing shell, or null at the top.</summary>
	public Unit Parent;
	public string Name;
	public int StartLine, EndLine;
	/// <summary>For a shell: the line of its opening brace (or of the semicolon of a file-scoped namespace).</summary>
	public int HeaderEndLine;
	/// <summary>For a shell: the line of its closing brace; null for a file-scoped namespace.</summary>
	public int? CloseLine;
	public bool IsNamespace;
	/// <summary>Set by the reachability analysis (or KeepEverything).</summary>
	public bool Kept;
	/// <summary>Inside a private region that is stripped: never emitted.</summary>
	public bool Excluded;
	public bool IsMain, IsHook;

	/// <summary>Kept and not excluded: its lines are copied.</summary>
	public bool IsEmitted => Kept && !Excluded;

	public bool Contains (int line) => line >= StartLine && line <= EndLine;

	public override string ToString () => $"{Kind} {Name} ({StartLine + 1}-{EndLine + 1}){(Kept ? " kept" : "")}";
}

/// <summary>What a block emits, in three parts: statements (for Main), top-level members (for UserQuery) and types.</summary>
internal record EmittedBlock (string Statements, string TopLevelMembers, string Types)
{
	public bool IsEmpty => string.IsNullOrWhiteSpace (Statements) && string.IsNullOrWhiteSpace (TopLevelMembers) && string.IsNullOrWhiteSpace (Types);
}
