namespace LINQPad.RemoteGrid;

/// <summary>The program's grid that shows an <see cref="IGridServer"/>'s table.</summary>
public interface IGridClient
{
	/// <summary>An item's values changed in the query process.</summary>
	void ItemUpdated (int itemIndex);
}
