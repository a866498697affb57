/*
 * Tab whose page body is the Payload border wrapping RealContent. The owning control hosts
 * Payload, and each Loaded re-applies the themed TabItem style.
 */
namespace LINQPad.UI.Debugger;

class DebugTabItem : TabItem
{
	readonly Border _innerBorder;
	internal readonly Border Payload;

	UIElement _realContent = null;

	public UIElement RealContent
	{
		get => _realContent;
		set
		{
			if (_realContent == value) return;
			_realContent = value;

			if (_innerBorder.Child == value) return;
			_innerBorder.Child = value;
		}
	}

	public DebugTabItem()
	{
		Payload    = _innerBorder = new();
		Loaded    += (_, _) => ApplyTheme();
	}
	
	public void ApplyTheme() => Style = (Style)FindResource(typeof(TabItem));
}
