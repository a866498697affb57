// Stands in for the GitHub Copilot SDK's typed JSON-RPC surface (CopilotClient.Rpc: account quota and model
// listing with billing). Here a client never connects, so CopilotClient.Rpc is null and these calls fail.
namespace GitHub.Copilot.Rpc;

public class ServerRpc
{
	public AccountApi Account { get; } = new();
	public ModelsApi Models { get; } = new();
}

public class AccountApi
{
	public Task<AccountGetQuotaResult> GetQuotaAsync (string gitHubToken, CancellationToken cancellationToken = default) =>
		Task.FromException<AccountGetQuotaResult> (CopilotClient.NotConnected());
}

public class ModelsApi
{
	public Task<ModelsListResult> ListAsync (CancellationToken cancellationToken = default) =>
		Task.FromException<ModelsListResult> (CopilotClient.NotConnected());
}

public class AccountGetQuotaResult
{
	public Dictionary<string, QuotaSnapshot> QuotaSnapshots { get; set; } = new();
}

public class QuotaSnapshot
{
	public double EntitlementRequests { get; set; }
	public double UsedRequests { get; set; }
	public double RemainingPercentage { get; set; }
	public double Overage { get; set; }
	public bool OverageAllowedWithExhaustedQuota { get; set; }
	public DateTimeOffset? ResetDate { get; set; }
}

public class ModelsListResult
{
	public List<RpcModel> Models { get; set; }
}

public class RpcModel
{
	public string Id { get; set; }
	public ModelBilling Billing { get; set; }
}

public class ModelBilling
{
	public TokenPrices TokenPrices { get; set; }
}

public class TokenPrices
{
	public double? InputPrice { get; set; }
	public double? OutputPrice { get; set; }
}
