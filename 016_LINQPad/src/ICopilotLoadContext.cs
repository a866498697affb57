using System.Reflection;
using System.Runtime.Loader;

namespace LINQPad;

/// <summary>
/// Access to the copilot loader's context.
/// </summary>
internal interface ICopilotLoadContext
{
    /// <summary>The copilot assembly, or null.</summary>
    Assembly CopilotAssembly { get; }

    /// <summary>The copilot's CLI runtime directory, or null.</summary>
    string CliRuntimePath { get; }

    /// <summary>The copilot's LSP runtime directory, or null.</summary>
    string LspRuntimePath { get; }
}
