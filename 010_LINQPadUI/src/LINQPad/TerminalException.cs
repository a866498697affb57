/*
 * Defines an exception carrying a fixed message that marks a user-initiated terminal test fault.
 */
using LINQPad;

namespace LINQPad;

class TerminalException : Exception
{
    public TerminalException () : base ("User-initiated test fault - terminal")
    {
    }
}
