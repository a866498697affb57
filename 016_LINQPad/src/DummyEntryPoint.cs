/*
 * Gives the assembly an entry point that nothing calls.
 */
#nullable enable

namespace LINQPad ;

// Note:
// I'd like to build this assembly without an entry point but can't figure out how to do it.
// Because this entry point is never called, this is ok.
internal class DummyEntryPoint
{
    static void Main()
    {
    }
}
