using LINQPad.ExecutionModel;

namespace LINQPad.RemoteGrid;

/// <summary>A table that the query dumped to a grid: the server of its items, its fields and (for a single object) its one record.</summary>
public class GridServerEventArgs : EventArgs
{
	public Proxy<IGridServer> GridServer { get; set; }
	public GridMetadata Metadata { get; set; }
	/// <summary>The record of a detail grid (one object, its fields as rows), or null.</summary>
	public byte[] DetailRow { get; set; }
}
