namespace LINQPad.ExecutionModel;

/// <summary>A call on an object of a query process that has ended (or whose channel has closed).</summary>
public class NoDomainException : Exception
{
	public NoDomainException () : base ("The query process has ended.") { }
}
