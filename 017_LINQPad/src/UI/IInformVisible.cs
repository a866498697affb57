namespace LINQPad.UI;

/// <summary>
/// A list item that is told when its row is scrolled into view (WpfListViewHelper's smart column sizing calls it
/// for the visible items), so it can fill in content that is costly to get only when it is seen.
/// </summary>
interface IInformVisible
{
	void InformVisible ();
}
