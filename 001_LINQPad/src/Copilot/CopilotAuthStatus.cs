namespace LINQPad.Copilot;

/// <summary>Whether (and how, as whom) the Copilot CLI is signed in to GitHub.</summary>
public record CopilotAuthStatus (bool IsAuthenticated, string AuthType, string Login, string StatusMessage);

/// <summary>The premium-request quota of the signed-in Copilot account; ResetDate is ISO 8601.</summary>
public record CopilotQuotaInfo (double EntitlementRequests, double UsedRequests, double RemainingPercentage, double Overage,
	bool OverageAllowedWithExhaustedQuota, string ResetDate);

public static class CopilotOAuth
{
	/// <summary>
	/// The GitHub token that the program's Copilot sign-in stored, or null. The sign-in (GitHub's device flow, in the
	/// GUI's AI settings) is not part of this build, so no token is stored and the CLI gets none.
	/// </summary>
	public static string GetStoredToken () => null;
}
