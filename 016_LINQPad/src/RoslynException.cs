/*
 * Wraps a compiler exception under a fixed message and keeps the original as the inner exception.
 */
namespace LINQPad;

internal class RoslynException(Exception inner) : Exception("The Roslyn Compiler threw an exception", inner);
