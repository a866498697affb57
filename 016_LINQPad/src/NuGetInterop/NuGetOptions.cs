using System.Xml.Linq;

namespace LINQPad.NuGetInterop;

/// <summary>
/// The user's NuGet options: the package sources (the official one is always listed, maybe disabled) and the
/// licences that are accepted without asking. Saved in NuGetOptions.xml in the settings folder, beside the other option stores.
/// </summary>
public class NuGetOptions
{
	public const string DefaultSourceName = "nuget.org";
	public const string DefaultSourceUri = "https://api.nuget.org/v3/index.json";

	/// <summary>Licences common enough to suggest accepting them always.</summary>
	public static readonly string[] SuggestedLicensesToAutoAccept = ["MIT", "Apache-2.0", "BSD-2-Clause", "BSD-3-Clause"];
	public static string SuggestedLicensesToAutoAcceptDescription => "MIT, Apache-2.0 and BSD";

	static NuGetOptions _instance;
	public static NuGetOptions Instance => _instance ??= Load();

	/// <summary>Reads the options again on next use (after the settings folder changed).</summary>
	public static void Refresh () => _instance = null;

	public static string FilePath => Path.Combine (LocalUserOptions.Instance.GetSettingsFolder(), "NuGetOptions.xml");

	/// <summary>Licence identifiers separated by ';' or ','.</summary>
	public string LicensesToAutoAccept { get; set; } = "";

	public List<NuGetSourceItem> Sources { get; } = [];

	public IEnumerable<string> EnabledSourceUris => Sources.Where (s => s.Enabled).Select (s => s.Uri);

	public string[] SeparateLicensesToAutoAccept () =>
		LicensesToAutoAccept.Split ([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

	/// <summary>The suggested licences that aren't accepted yet.</summary>
	public string[] GetSuggestedAdditionaToAutoAcceptList () =>
		SuggestedLicensesToAutoAccept.Except (SeparateLicensesToAutoAccept(), StringComparer.OrdinalIgnoreCase).ToArray();

	/// <summary>A package needs the user's acceptance when it asks for it and none of its licences is accepted always.</summary>
	public bool RequiresAcceptance (PackageInfo package) => package.RequiresLicenseAcceptance
		&& !package.GetInferredLicenses().Intersect (SeparateLicensesToAutoAccept(), StringComparer.OrdinalIgnoreCase).Any();

	static NuGetOptions Load ()
	{
		var options = new NuGetOptions();
		try
		{
			if (File.Exists (FilePath))
			{
				var root = XElement.Load (FilePath);
				options.LicensesToAutoAccept = (string) root.Element ("LicensesToAutoAccept") ?? "";
				options.Sources.AddRange (root.Elements ("Source").Select ((e, i) => new NuGetSourceItem (i, e)).Where (s => s.IsValid()));
			}
		}
		catch (Exception ex)
		{
			Log.Write (ex, "Reading " + FilePath);
		}
		if (!options.Sources.Any (s => s.Name == DefaultSourceName))
			options.Sources.Insert (0, new NuGetSourceItem (0, DefaultSourceName, DefaultSourceUri));
		return options;
	}

	public void SaveAndOverwrite ()
	{
		Directory.CreateDirectory (Path.GetDirectoryName (FilePath));
		new XElement ("NuGetOptions",
			new XElement ("LicensesToAutoAccept", LicensesToAutoAccept),
			Sources.Select (s => s.ToXElement())).Save (FilePath);
	}
}
