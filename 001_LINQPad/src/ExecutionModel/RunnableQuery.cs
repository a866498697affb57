namespace LINQPad.ExecutionModel;

/// <summary>
/// A query made in code rather than opened from a file (e.g. to compile a candidate text against a connection), whose
/// text is set as a property.
/// </summary>
public class RunnableQuery : QueryCore
{
	public new string Source
	{
		get => base.Source;
		set => SetSource (value, false);
	}
}
