/*
 * Wraps a RemoteValue for local display, copying its text and flags but passing int.MaxValue for
 * the fourth constructor argument, and adds a visited flag that chooses the text brush.
 */
using static LINQPad.Util;
using static LINQPad.RemoteGrid.ProtocolUtil;

using LINQPad;
using LINQPad.RemoteGrid;

#nullable enable

namespace LINQPad.UI.RemoteGrid;

record LocalRemoteValue : RemoteValue
{
	public LocalRemoteValue (RemoteValue rv) : base (rv.Text, rv.IsLink, rv.IsCollection, int.MaxValue, rv.IsEditable) { }
	
	public static LocalRemoteValue Wrap (RemoteValue rv) 
		=> new LocalRemoteValue (rv);

	public bool IsVisited { get; init; }
	public override string ToString () => Text;
	
	/// <summary>
	/// Visited takes precedence over collection, and collection over link.
	/// </summary>
	public System.Windows.Media.Brush Foreground => IsVisited ? ThemerX.PurpleTextBrush :
		IsCollection ? ThemerX.GreenTextBrush :
		IsLink ? ThemerX.BlueTextBrush :
		ThemerX.WindowTextBrush;
}
