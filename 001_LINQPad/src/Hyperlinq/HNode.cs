namespace Hyperlinq;

/// <summary>
/// A node of an HTML tree.
/// </summary>
public abstract class HNode
{
	public virtual IEnumerable<HNode> Children => null;
}
