/*
 * Holds the Copilot SDK package id and version, and builds the ICopilot object from the isolated
 * load context after checking that the Copilot assembly and the native CLI runtime file exist.
 */
using LINQPad.NuGetInterop;
using static LINQPad.Util;

namespace LINQPad;

internal class CopilotLoader
{
    public const string CopilotSDKPackageID = "GitHub.Copilot.SDK";
    // Keep in sync with 'global:NuGetPackageReference' in LINQPad.Copilot/LINQPad.Copilot.csproj.
    public const string CopilotSDKVersion = "1.0.7";
    public const string ClosureNetCoreVersion = "8.0";

    public static readonly Version? CliVersionOverride;

    public const string LanguageServerVersion = "1.523.0";

    /// <summary>
    /// Loads the Copilot assembly and returns an instance of its ICopilot implementation
    /// </summary>
    public static Copilot.ICopilot Load()
    {
        var ctx = CopilotLoadContext.Instance;

        var assembly = ctx.CopilotAssembly;

        if (assembly == null)
            throw new InvalidOperationException($"Unable to resolve LINQPad.Copilot");

        if (!File.Exists(ctx.CliRuntimePath))
            throw new InvalidOperationException($"Native runtime not found at '{ctx.CliRuntimePath}'");

        // The first exported type assignable to ICopilot is created with the CLI runtime path as
        // its only argument, so that type needs a public constructor taking one string.
        var type = assembly.ExportedTypes.FirstOrDefault(t => typeof(Copilot.ICopilot).IsAssignableFrom(t));

        if (type == null)
            throw new InvalidOperationException("No types found implementing ICopilot");

        return (Copilot.ICopilot)Activator.CreateInstance(type, ctx.CliRuntimePath)!;
    }
}
