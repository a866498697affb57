namespace LINQPad.NuGetInterop;

/// <summary>The outcome of a download into the package cache.</summary>
public class NuGetDownloadResult
{
	public bool Successful => ErrorMessage == null;
	public string ErrorMessage { get; init; }
	public string WarningMessage { get; init; }
	/// <summary>The packages fetched whose licence the user must accept (not one that the options accept automatically).</summary>
	public PackageInfo[] PackagesRequiringAcceptance { get; init; } = [];
	/// <summary>True for a data-context driver's packages (the driver install path; nothing in the parts sets it).</summary>
	public bool IsDriver { get; init; }
	public Action AcceptLicense { get; init; }
	/// <summary>Takes the packages that need acceptance out of the cache again.</summary>
	public Action RejectLicense { get; init; }

	public static NuGetDownloadResult Error (string message) => new () { ErrorMessage = message };

	/// <summary>One result for several: the first error, the warnings joined, the packages to accept, and the actions of each.</summary>
	public static NuGetDownloadResult Combine (NuGetDownloadResult[] results) => new ()
	{
		ErrorMessage = results.Select (r => r.ErrorMessage).FirstOrDefault (m => m != null),
		WarningMessage = string.Join ("\n", results.Select (r => r.WarningMessage).Where (w => !string.IsNullOrWhiteSpace (w))) is { Length: > 0 } w ? w : null,
		PackagesRequiringAcceptance = [.. results.SelectMany (r => r.PackagesRequiringAcceptance)],
		IsDriver = results.Any (r => r.IsDriver),
		AcceptLicense = (Action) Delegate.Combine (results.Select (r => r.AcceptLicense).ToArray()),
		RejectLicense = (Action) Delegate.Combine (results.Select (r => r.RejectLicense).ToArray()),
	};
}
