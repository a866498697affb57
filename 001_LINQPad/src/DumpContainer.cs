namespace LINQPad;

/// <summary>
/// A place in the query's output whose content can be replaced after it has been dumped.
/// </summary>
public class DumpContainer : ObjectGraph.ISingleMetaGraphNodeGen
{
	object _content;

	public DumpContainer () { }
	public DumpContainer (object initialContent) => _content = initialContent;

	public object Content
	{
		get => _content;
		set
		{
			_content = value;
			ContentChanged?.Invoke (this, EventArgs.Empty);
		}
	}

	public event EventHandler ContentChanged;

	/// <summary>Grids and exports show the content in the container's place.</summary>
	public object GetContent () => Content;

	public override string ToString () => _content?.ToString () ?? "";
}
