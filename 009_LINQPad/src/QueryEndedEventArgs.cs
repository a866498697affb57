/*
 * Event data for a finished query, with a flag for cancellation.
 */
using System;

namespace LINQPad
{
	internal class QueryEndedEventArgs : EventArgs
	{
		public bool Cancelled;
	}
}
