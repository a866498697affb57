namespace LINQPad.UI.AI;

/// <summary>The special markers that the agent puts into a script's text for the model (see AIAgent.CaretMarker); their names are the markers' text.</summary>
enum SpecialMarkerLineSubscription
{
	Cursor,
	SelectionStart,
	SelectionEnd
}
