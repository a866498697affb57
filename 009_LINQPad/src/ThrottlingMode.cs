/*
 * Names three throttling modes, numbered 0 to 2.
 */
namespace LINQPad
{
	enum ThrottlingMode
	{
	   OverwriteBuffer,
	   BoundedPCQueue,
	   Synchronous
	}
}
