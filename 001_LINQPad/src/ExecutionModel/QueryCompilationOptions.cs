namespace LINQPad.ExecutionModel;

/// <summary>How a query is to be compiled (see QueryCore.GetCompiler).</summary>
public class QueryCompilationOptions
{
	/// <summary>For the editor's errors and semantics only: nothing is run.</summary>
	public bool ForAnalysis { get; init; }
	/// <summary>The compiled query is hosted as an object of the user's, without a Main entry.</summary>
	public bool UserObject { get; init; }
	/// <summary>Overrides the query's #LINQPad optimize setting when set.</summary>
	public bool? Optimize { get; init; }
}
