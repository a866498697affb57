/*
 * Names three throttling modes; OverwriteBuffer is the zero default.
 */
using System.Collections.Concurrent;

namespace LINQPad.UI
{
	enum ThrottlingMode
	{
		OverwriteBuffer,
		BoundedPCQueue,
		Synchronous,
	}
}
