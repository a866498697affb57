namespace LINQPad;

/// <summary>A model that an AI provider offers, with what it supports.</summary>
public class AIModel
{
	public string ID { get; set; }
	public string Name { get; set; }
	/// <summary>True when the provider listed the model (rather than the user entering it).</summary>
	public bool Predefined { get; set; }
	public bool SupportsTemperature { get; set; }
	/// <summary>The model's place in the provider's own list.</summary>
	public int OriginalIndex { get; set; }
	public int? ContextWindowLimit { get; set; }
	public bool SupportsReasoningHints { get; set; }
	/// <summary>The provider's effort levels for the model, lowest first, comma-separated (e.g. "low,medium,high").</summary>
	public string SupportedEffortLevels { get; set; }
	/// <summary>Price relative to the dearest model of the provider (1.0), or null when unknown.</summary>
	public double? PriceRatio { get; set; }

	public override string ToString () => Name ?? ID;
}

/// <summary>How hard a model should think, on the program's own scale.</summary>
public enum ReasoningEffort { Lowest, Low, Mid, High, Highest }

/// <summary>One effort level of a model: the program's effort, its display name and the value sent to the provider.</summary>
public record ModelEffort (ReasoningEffort Effort, string Name, string ApiValue);

/// <summary>The effort levels that a model supports, lowest first.</summary>
public class SupportedEffortList
{
	public ModelEffort[] Values { get; }

	/// <summary>From a comma-separated list of the provider's values, lowest first; spread over the program's scale.</summary>
	public SupportedEffortList (string apiValues)
	{
		var values = (apiValues ?? "").Split (',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		var top = Enum.GetValues<ReasoningEffort>().Length - 1;
		Values = values.Select ((v, i) => new ModelEffort (
			(ReasoningEffort)(values.Length == 1 ? top / 2 : (int)Math.Round ((double)i * top / (values.Length - 1))), v, v)).ToArray();
	}

	/// <summary>The level nearest to the effort asked for, or null when the model lists none.</summary>
	public ModelEffort GetModelEffort (ReasoningEffort effort) =>
		Values.OrderBy (v => Math.Abs (v.Effort - effort)).ThenBy (v => v.Effort).FirstOrDefault();
}

/// <summary>Rules of thumb about models that providers don't report.</summary>
public static class ModelSpecifics
{
	/// <summary>The average number of characters per token (about four for English text and code), or null for no model.</summary>
	public static double? GetCharsPerTokenDefault (string modelID) => string.IsNullOrEmpty (modelID) ? null : 4.0;
}
