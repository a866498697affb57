using System.Text.Json;
using System.Text.Json.Serialization;

namespace LINQPad;

/// <summary>
/// The user's AI providers, in order (the first is the default), saved as JSON in the program's settings folder.
/// </summary>
public class AISettings
{
	static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

	static AISettings _instance;

	/// <summary>The settings in force: read from the file on first use; replaced when the options dialog saves.</summary>
	public static AISettings Instance
	{
		get => _instance ??= Load();
		set => _instance = value;
	}

	public static string FilePath => Path.Combine (SpecialFolders.UserDataLINQPad, "AISettings.json");

	public List<AIProvider> Providers { get; set; } = new();

	/// <summary>True when some provider can be asked (it has a key, as far as can be told without asking).</summary>
	public bool IsActive () => Providers.Any (p => p.HasApiKeyPrimaFacie);

	public string ToJson () => JsonSerializer.Serialize (this, JsonOptions);

	/// <summary>Replaces the providers with those in the JSON (as ToJson writes it).</summary>
	public void LoadFromJson (string json) => Providers = JsonSerializer.Deserialize<AISettings> (json, JsonOptions).Providers;

	public void Save ()
	{
		Directory.CreateDirectory (SpecialFolders.UserDataLINQPad);
		File.WriteAllText (FilePath, ToJson());
	}

	static AISettings Load ()
	{
		var settings = new AISettings();
		if (File.Exists (FilePath)) settings.LoadFromJson (File.ReadAllText (FilePath));
		return settings;
	}
}
