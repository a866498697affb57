/*
 * Element event arguments adding an event name and ID, always deferrable.
 */
using Hyperlinq;

using Hyperlinq.Internals;

namespace LINQPad
{
	internal class HtmlEventEventArgs : HtmlElementEventArgs
	{
		public string EventName;
		public int EventID;

		public override bool CanBeDeferred { get { return true; } }
	}
}
