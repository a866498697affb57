namespace LINQPad.UI
{
	/// <summary>Implemented by views that Control/Alt + wheel zooms (1 = 100%).</summary>
	interface IZoomable
	{
		double ZoomFactor { get; set; }
	}
}
