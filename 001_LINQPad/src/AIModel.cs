namespace LINQPad;

/// <summary>A model that an AI provider offers, with what it supports.</summary>
public class AIModel
{
	string _name;

	public string ID { get; set; }
	/// <summary>The name shown to the user: the model's ID unless the provider or the user gave another.</summary>
	public string Name { get => _name ?? ID; set => _name = value; }
	/// <summary>True when the provider listed the model (rather than the user entering it).</summary>
	public bool Predefined { get; set; }
	/// <summary>False when the user hid the model from the model lists.</summary>
	public bool Visible { get; set; } = true;
	public bool SupportsTemperature { get; set; }
	/// <summary>The model's place in the provider's own list.</summary>
	public int OriginalIndex { get; set; }
	public int? ContextWindowLimit { get; set; }
	public int? OutputTokenLimit { get; set; }
	public bool SupportsReasoningHints { get; set; }
	/// <summary>
	/// The provider's effort levels for the model, lowest first, comma-separated (e.g. "low,medium,high"); an item
	/// "name=value" shows the name and sends the value (e.g. "low=2048", a thinking budget).
	/// </summary>
	public string SupportedEffortLevels { get; set; }
	/// <summary>Price relative to the dearest model of the provider (1.0), or null when unknown.</summary>
	public double? PriceRatio { get; set; }

	/// <summary>A copy for one provider's own list (so that hiding it there leaves the known provider's list alone).</summary>
	/// <summary>The name as a model list shows it: with a note when the model costs more than the provider's usual price.</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public string NameAndWarning => PriceRatio is > 1 ? $"{Name}  ({PriceRatio:0.#}× price)" : Name;

	/// <summary>The second column of a model list: what kind of model it is.</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public string Category => SupportsReasoningHints ? "Reasoning" : null;

	internal AIModel Clone () => (AIModel)MemberwiseClone();

	public override string ToString () => Name;
}

/// <summary>
/// How hard a model should think, as a fraction from 0 (the least) to 1 (the most). Mid is the default, which a
/// setting stores as null.
/// </summary>
public readonly record struct ReasoningEffort (double Fraction)
{
	public static ReasoningEffort Lowest => new (0);
	public static ReasoningEffort Mid => new (.5);

	public bool IsDefault => this == Mid;

	public static implicit operator ReasoningEffort (double fraction) => new (fraction);
}

/// <summary>One effort level of a model: the program's effort, its display name and the value sent to the provider.</summary>
public record ModelEffort (ReasoningEffort Effort, string Name, string ApiValue);

/// <summary>The effort levels that a model supports, lowest first.</summary>
public class SupportedEffortList
{
	public ModelEffort[] Values { get; }

	/// <summary>True when there is more than one level to choose from.</summary>
	public bool IsMulti => Values.Length > 1;

	/// <summary>From a comma-separated list of the provider's values, lowest first; spread evenly from 0 to 1.</summary>
	public SupportedEffortList (string apiValues)
	{
		var values = (apiValues ?? "").Split (',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		Values = values.Select ((v, i) => (Parts: v.Split ('=', 2), Fraction: values.Length == 1 ? .5 : (double)i / (values.Length - 1)))
			.Select (v => new ModelEffort (v.Fraction, v.Parts[0], v.Parts[^1])).ToArray();
	}

	/// <summary>
	/// The level nearest to the effort asked for, or null when the model lists none. Of two as near, the higher: so
	/// Mid is "medium" among "minimal,low,medium,high", as providers have it by default.
	/// </summary>
	public ModelEffort GetModelEffort (ReasoningEffort effort) =>
		Values.OrderBy (v => Math.Abs (v.Effort.Fraction - effort.Fraction)).ThenByDescending (v => v.Effort.Fraction).FirstOrDefault();

	/// <summary>The index in Values of the level nearest to the effort (0 when there are none).</summary>
	public int ToModelEffortIndex (ReasoningEffort effort) => Math.Max (0, Array.IndexOf (Values, GetModelEffort (effort)));
}

/// <summary>Rules of thumb about models that providers don't report.</summary>
public static class ModelSpecifics
{
	/// <summary>The average number of characters per token (about four for English text and code), or null for no model.</summary>
	public static double? GetCharsPerTokenDefault (string modelID) => string.IsNullOrEmpty (modelID) ? null : 4.0;
}
