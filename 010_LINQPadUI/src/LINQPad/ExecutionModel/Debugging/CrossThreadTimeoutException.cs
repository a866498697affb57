/*
 * Timeout raised when an evaluation cannot finish unless all threads run.
 */
using System;

namespace LINQPad.ExecutionModel.Debugging;

internal class CrossThreadTimeoutException : TimeoutException
{
	public CrossThreadTimeoutException() : base("This function requires all threads to run")
	{
	}
}
