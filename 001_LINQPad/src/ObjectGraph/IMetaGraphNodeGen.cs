namespace LINQPad.ObjectGraph
{
	/// <summary>
	/// An object that decides itself how it appears in the output (as one or more nodes of the object
	/// graph), rather than being shown member by member.
	/// </summary>
	public interface IMetaGraphNodeGen
	{
	}

	/// <summary>
	/// A wrapper that appears as one node: the content it wraps, with something added (a highlight, a
	/// container whose content can change …). Grids show the content in its place.
	/// </summary>
	public interface ISingleMetaGraphNodeGen : IMetaGraphNodeGen, Util.IMetaObject
	{
	}
}
