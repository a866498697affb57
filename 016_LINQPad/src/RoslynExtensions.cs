/*
 * Extension helpers over Roslyn types: diagnostic retrieval that drops noise and wraps a compiler
 * NullReferenceException in a RoslynException, plus a test for extension members.
 */
using LINQPad.LanguageServices;

namespace LINQPad;

internal static class RoslynExtensions
{
	internal static bool IsActiveLINQPadQuery(this FileLinePositionSpan fileLineSpan) => fileLineSpan.Path != null && ProgramLocation.IsActiveQueryPath(fileLineSpan.Path, true);

	/// <summary>
	/// Remembers the last compilation whose diagnostics threw a NullReferenceException, so later
	/// calls on that same instance return no diagnostics instead of failing again.
	/// </summary>
	static Compilation? _lastErroredCompilation;

	public static async Task<ImmutableArray<Diagnostic>> GetDiagnosticsExAsync(this Compilation compilation, CancellationToken cancellationToken = default)
	{
		// Cancellation is checked before the work is queued on the thread pool.
		cancellationToken.ThrowIfCancellationRequested();
		
		return await Task.Run(() => compilation.GetDiagnosticsEx(cancellationToken)).CAF();
	}

	public static ImmutableArray<Diagnostic> GetDiagnosticsEx(this Compilation compilation, CancellationToken cancellationToken = default)
	{
		if (compilation == _lastErroredCompilation) return [];

		try
		{
			return compilation.GetDiagnostics(cancellationToken).Where(ShouldIncludeDiagnostic).ToImmutableArray();
		}
		catch (Exception ex) when (ex.GetBaseException() is NullReferenceException)
		{
			_lastErroredCompilation = compilation;
			Log.Write(ex, "Roslyn Preview");
			// Only exceptions whose innermost cause is a NullReferenceException are wrapped; all
			// others propagate unchanged.
			throw new RoslynException(ex);
		}
	}

	public static bool ShouldIncludeDiagnostic(this Diagnostic d)
	{
		if (d.Id == "CS1701") return false;

		// A diagnostic without a location yields null here, the comparison is false, and the
		// diagnostic is kept.
		if (d.Id == "CS8019" && d.Location?.GetMappedLineSpan().StartLinePosition.Line > 1_000_000)
			return false; // It's complaining about unused usings mapped far beyond the query's own lines; just exclude these.

		return true;
	}

	/// <summary>
	/// Covers classic extension methods and members with an associated extension implementation;
	/// properties are tested through their getter, and other symbol kinds return false.
	/// </summary>
	public static bool IsExtensionMember(this ISymbol symbol) =>
		symbol is IMethodSymbol method ? (method.IsExtensionMethod || method.AssociatedExtensionImplementation != null) :
		symbol is IPropertySymbol prop ? prop.GetMethod?.AssociatedExtensionImplementation != null :
	false;
}
