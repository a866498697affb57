namespace LINQPad.AI;

/// <summary>
/// A kind of AI provider that the program knows: its name, the models it offers out of the box, its default models,
/// and the protocol and address that its chat requests go to.
/// </summary>
public abstract class AIKnownProvider
{
	public abstract string Name { get; }

	/// <summary>Where requests go when the provider's settings name no endpoint (null: the settings must name one).</summary>
	public virtual string DefaultEndpoint => null;

	/// <summary>True when the provider speaks Anthropic's Messages protocol; otherwise it speaks OpenAI's.</summary>
	public virtual bool IsAnthropicProtocol => false;

	/// <summary>False when a provider setting serves one model only (such as an Azure deployment).</summary>
	public virtual bool AllowsMultipleModels => true;

	/// <summary>True when models can be picked from the provider's web site.</summary>
	public virtual bool AllowsOnlineModelSelection => false;

	/// <summary>The models offered out of the box; each provider setting starts with copies of them.</summary>
	public virtual AIModel[] PredefinedModels => [];

	public virtual AIModel DefaultChatModel => null;
	public virtual AIModel DefaultManualCompletionModel => null;
	public virtual AIModel DefaultAutomaticCompletionModel => null;

	/// <summary>The effort levels of a model as the provider lists them (none when it takes no reasoning hints).</summary>
	public virtual SupportedEffortList GetSupportedEffortLevels (AIModel model) =>
		new (model is { SupportsReasoningHints: true } ? model.SupportedEffortLevels : null);

	/// <summary>The client that sends a provider setting's chat requests.</summary>
	internal virtual IChatClient GetChatClient (AIProvider provider) =>
		IsAnthropicProtocol ? new AnthropicChatClient (provider) : new OpenAIChatClient (provider);

	public override string ToString () => Name;

	/// <summary>The kinds that a provider setting can be of; settings name them by their type's name.</summary>
	internal static AIKnownProvider[] All =>
		[OpenRouter.Instance, OpenAI.Instance, Anthropic.Instance, AzureOpenAI.Instance, CustomOpenAI.Instance, CustomAnthropic.Instance, CopilotProvider.Instance];

	static AIModel[] Models (params AIModel[] models)
	{
		for (int i = 0; i < models.Length; i++)
			(models[i].OriginalIndex, models[i].Predefined) = (i, true);
		return models;
	}

	static AIModel Model (string id, string name, string effortLevels = null, bool temperature = false) => new()
	{
		ID = id, Name = name, SupportsTemperature = temperature, SupportsReasoningHints = effortLevels != null, SupportedEffortLevels = effortLevels
	};

	static readonly AIModel[] _openAIModels = Models (
		Model ("gpt-5", "GPT-5", "minimal,low,medium,high"),
		Model ("gpt-5-mini", "GPT-5 mini", "minimal,low,medium,high"),
		Model ("gpt-4.1", "GPT-4.1", temperature: true),
		Model ("gpt-4.1-mini", "GPT-4.1 mini", temperature: true));

	/// <summary>Anthropic's levels are thinking budgets in tokens.</summary>
	const string ThinkingBudgets = "low=2048,medium=8192,high=24576";

	static readonly AIModel[] _anthropicModels = Models (
		Model ("claude-sonnet-4-5", "Claude Sonnet 4.5", ThinkingBudgets, true),
		Model ("claude-opus-4-1", "Claude Opus 4.1", ThinkingBudgets, true),
		Model ("claude-haiku-4-5", "Claude Haiku 4.5", ThinkingBudgets, true));

	static readonly AIModel[] _openRouterModels = Models (
		Model ("anthropic/claude-sonnet-4.5", "Claude Sonnet 4.5", "low,medium,high", true),
		Model ("openai/gpt-5", "GPT-5", "minimal,low,medium,high"),
		Model ("google/gemini-2.5-pro", "Gemini 2.5 Pro", "low,medium,high", true),
		Model ("openai/gpt-4.1-mini", "GPT-4.1 mini", temperature: true));

	/// <summary>openrouter.ai: many makers' models through one OpenAI-compatible endpoint.</summary>
	public sealed class OpenRouter : AIKnownProvider
	{
		public static readonly OpenRouter Instance = new();
		public override string Name => "OpenRouter";
		public override string DefaultEndpoint => "https://openrouter.ai/api/v1";
		public override bool AllowsOnlineModelSelection => true;
		public override AIModel[] PredefinedModels => _openRouterModels;
		public override AIModel DefaultChatModel => _openRouterModels[0];
		public override AIModel DefaultManualCompletionModel => _openRouterModels[0];
		public override AIModel DefaultAutomaticCompletionModel => _openRouterModels[3];

		/// <summary>Models picked online that take reasoning hints get OpenRouter's three levels.</summary>
		public override SupportedEffortList GetSupportedEffortLevels (AIModel model) =>
			new (model is { SupportsReasoningHints: true } ? model.SupportedEffortLevels ?? "low,medium,high" : null);
	}

	public sealed class OpenAI : AIKnownProvider
	{
		public static readonly OpenAI Instance = new();
		public override string Name => "OpenAI";
		public override string DefaultEndpoint => "https://api.openai.com/v1";
		public override AIModel[] PredefinedModels => _openAIModels;
		public override AIModel DefaultChatModel => _openAIModels[0];
		public override AIModel DefaultManualCompletionModel => _openAIModels[2];
		public override AIModel DefaultAutomaticCompletionModel => _openAIModels[3];
	}

	public sealed class Anthropic : AIKnownProvider
	{
		public static readonly Anthropic Instance = new();
		public override string Name => "Anthropic";
		public override string DefaultEndpoint => "https://api.anthropic.com/v1";
		public override bool IsAnthropicProtocol => true;
		public override AIModel[] PredefinedModels => _anthropicModels;
		public override AIModel DefaultChatModel => _anthropicModels[0];
		public override AIModel DefaultManualCompletionModel => _anthropicModels[0];
		public override AIModel DefaultAutomaticCompletionModel => _anthropicModels[2];
	}

	/// <summary>An Azure OpenAI resource: one deployment, so one model, reached at the resource's own address.</summary>
	public sealed class AzureOpenAI : AIKnownProvider
	{
		public static readonly AzureOpenAI Instance = new();
		public override string Name => "Azure OpenAI";
		public override bool AllowsMultipleModels => false;
		public override AIModel[] PredefinedModels => _openAIModels;
		public override AIModel DefaultManualCompletionModel => _openAIModels[2];
	}

	/// <summary>Any OpenAI-compatible endpoint (chat completions, or the responses protocol).</summary>
	public sealed class CustomOpenAI : AIKnownProvider
	{
		public static readonly CustomOpenAI Instance = new();
		public override string Name => "Custom OpenAI";
	}

	/// <summary>Any Anthropic-compatible endpoint.</summary>
	public sealed class CustomAnthropic : AIKnownProvider
	{
		public static readonly CustomAnthropic Instance = new();
		public override string Name => "Custom Anthropic";
		public override bool IsAnthropicProtocol => true;
	}

	/// <summary>GitHub Copilot, through the Copilot CLI.</summary>
	public sealed class CopilotProvider : AIKnownProvider
	{
		public static readonly CopilotProvider Instance = new();
		public override string Name => "GitHub Copilot";
		internal override IChatClient GetChatClient (AIProvider provider) => QueryCore.CompilationServices.GetCopilot().GetChatClient (provider);
	}

	/// <summary>Stands in the provider list for the command that adds a provider; it is never saved.</summary>
	public sealed class AddNewKnownProvider : AIKnownProvider
	{
		public static readonly AddNewKnownProvider Instance = new();
		public override string Name => "Add AI Provider...";
	}
}
