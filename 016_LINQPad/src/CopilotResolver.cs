/*
 * Checks in order that the Copilot SDK NuGet package is restored and that its props file names a
 * CLI version. It then checks that the CLI and language-server native tools are downloaded,
 * recording any blocking problem as flags and a message. IsValid is set only when every check
 * passes. The same object can download whichever native tools are missing, running both downloads
 * at once and reporting all failures together.
 */
using LINQPad.NuGetInterop;
using static LINQPad.Util;
using System.Xml.Linq;

namespace LINQPad;

class CopilotResolver
{
    public readonly PackageInfo[] NuGetPackages;
    public readonly PackageFamily[] MissingNuGets;
    public readonly string? NativeRuntimeVersion;
    public readonly string? ErrorMessage;
    public readonly bool IsValid;
    public readonly bool NeedsNuGetRestore;
    public readonly bool NeedsCliRuntimeRestore;
    public readonly bool NeedsLspRuntimeRestore;
    public readonly NuGet.Frameworks.NuGetFramework NuGetFramework;

    public bool NeedsCopilotRuntimeRestore => NeedsCliRuntimeRestore || NeedsLspRuntimeRestore;

    public readonly NuGetPackageRef MainSdkPackageRef = new NuGetPackageRef(
        CopilotLoader.CopilotSDKPackageID, false, new NuGet.Versioning.NuGetVersion(CopilotLoader.CopilotSDKVersion));

    public readonly CopilotNpmBinaryResolver Cli;
    public readonly CopilotNpmBinaryResolver Lsp = CopilotNpmBinaryResolver.ForLsp();

    public CopilotResolver()
    {
        NuGetFramework = NuGetServices.GetNuGetFramework(CopilotLoader.ClosureNetCoreVersion);
        (NuGetPackages, MissingNuGets, _) = NuGetServices.GetPackagesForFamilies(NuGetFramework, [ MainSdkPackageRef ], false, true);

        // Each failed check returns early, leaving IsValid false and Cli null. Only the
        // missing-NuGet case sets a restore flag.
        if (MissingNuGets.Length != 0)
        {
            ErrorMessage = $"NuGet packages for Copilot must be restored.";
            NeedsNuGetRestore = true;
            return;
        }

        // The path follows the NuGet packages-folder layout of lower-case id and version, e.g.
        // github.copilot.sdk/1.0.7 under UserPackagesRoot.
        var packageRoot = Path.Combine (NuGetServices.UserPackagesRoot, CopilotLoader.CopilotSDKPackageID.ToLowerInvariant(), CopilotLoader.CopilotSDKVersion);

        if (!Directory.Exists(packageRoot))
        {
            ErrorMessage = $"Copilot package restore failed: folder '{packageRoot}' does not exist.";
            return;
        }
        
        var propsPath = Path.Combine(packageRoot, "build", "GitHub.Copilot.SDK.props");

        if (!File.Exists(propsPath))
        {
            ErrorMessage = $"File '{propsPath}' does not exist.";
            return;
        }

        try
        {
            NativeRuntimeVersion = ResolveCliVersion(propsPath);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error parsing '{propsPath}': {ex.GetBaseException().Message}";
            return;
        }
        
        Cli = CopilotNpmBinaryResolver.ForCli(NativeRuntimeVersion);

        if (!Cli.IsDownloaded())
        {
            ErrorMessage = "Copilot CLI needs to be restored.";
            NeedsCliRuntimeRestore = true;
        }

        // Both tools are checked before returning, so both restore flags can be set. When both are
        // missing, the message is replaced with the combined one.
        if (!Lsp.IsDownloaded())
        {
            ErrorMessage = NeedsCliRuntimeRestore ? "Copilot CLI and Language Server need to be restored." : "Copilot Language Server needs to be restored.";
            NeedsLspRuntimeRestore = true;
        }

        if (NeedsCliRuntimeRestore || NeedsLspRuntimeRestore)
            return;

        IsValid = true;
    }

    /// <summary>
    /// Restores either one or both native runtimes depending on what's needed.
    /// </summary>
    /// <param name="cancelToken">Cancellation token</param>
    public async Task RestoreNativeRuntimesAsync(CancellationToken cancelToken)
    {
        var tasks = new List<Task<string?>>();

        // Cli is null when the constructor stopped before resolving the CLI version, so only the
        // language server can be restored then.
        if (Cli is { } && ! Cli.IsDownloaded())
            tasks.Add(RestoreOne (Cli, cancelToken));

        if (! Lsp.IsDownloaded())
            tasks.Add(RestoreOne (Lsp, cancelToken));

        if (tasks.Count == 0)
            return;

        // Downloads run concurrently. Each returns null on success or a message on failure, and
        // all messages are joined into one exception.
        var errors = (await Task.WhenAll(tasks).CAF()).Where(e => e is not null).ToArray();

        if (errors.Length > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    static async Task<string?> RestoreOne (CopilotNpmBinaryResolver binary, CancellationToken cancelToken)
    {
        try
        {
            await binary.RestoreNativeRuntimeAsync(cancelToken).CAF();
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown instead of becoming a message, so the awaited WhenAll ends
            // cancelled rather than reporting a download failure.
            throw;
        }
        catch (Exception ex)
        {
            return $"Failed to download {binary.DisplayName}: {ex.GetBaseException().Message}";
        }
    }
    
    /// <summary>
    /// Returns null when the SDK props file is not on disk, instead of throwing.
    /// </summary>
    public static string? ResolveCliVersion()
    {
        var propsPath = Path.Combine ([
            NuGetServices.UserPackagesRoot,
            CopilotLoader.CopilotSDKPackageID.ToLowerInvariant(),
            CopilotLoader.CopilotSDKVersion,
            "build",
            "GitHub.Copilot.SDK.props"
        ]);

        return File.Exists (propsPath) ? ResolveCliVersion (propsPath) : null;
    }

    static string? ResolveCliVersion (string propsPath)
    {
        // Takes the first CopilotCliVersion element anywhere in the file. If there is none, First
        // throws, and the constructor turns that into ErrorMessage.
        var cliVersionString = XDocument.Load(propsPath).Descendants((XName) "CopilotCliVersion").First().Value;
        return CopilotNpmBinaryResolver.ResolveCliVersion (cliVersionString);
    }
}
