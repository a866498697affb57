using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using LINQPad.Web;

namespace LINQPad;

/// <summary>
/// Resolves an npm-distributed native binary (downloaded from the configured npm
/// registry, or npm's default registry, and cached under the local user data folder)
/// </summary>
class CopilotNpmBinaryResolver
{
	public readonly string NativeRuntimeVersion;
	public readonly string NativeFolder;
	public readonly string NativeRuntimePath;
	public readonly string DisplayName;
	readonly string _npmPackagePrefix;

	static public CopilotNpmBinaryResolver ForCli (string version) => new (version, "copilot", "copilot", "Copilot CLI");
	static public CopilotNpmBinaryResolver ForLsp () => new ("1.523.0", "copilot-language-server", "copilot-language-server", "Copilot Language Server");

	/// <summary>
	/// Applies the Copilot CLI version override and the version range settings
	/// (LocalUserOptions)
	/// </summary>
	public static string ResolveCliVersion (string version)
	{
		var minVersion      = LocalUserOptions.Instance.CopilotCliMinVersion;
		var maxVersion      = LocalUserOptions.Instance.CopilotCliMaxVersion;
		
		System.Version.TryParse (version, out var valueVer);
		
		if (CopilotLoader.CliVersionOverride is { } cliOverride && cliOverride > valueVer)
		{
			valueVer = cliOverride;
			version  = valueVer.ToString ();
		}
			
		if (!string.IsNullOrWhiteSpace (minVersion) && valueVer is not null &&
		    System.Version.TryParse (minVersion, out var minVer))
		{
			if (!(!string.IsNullOrWhiteSpace (maxVersion) &&
			      System.Version.TryParse (maxVersion, out var maxVerQuery) &&
			      valueVer > maxVerQuery))
			{
				if (valueVer < minVer)
					version = minVersion.Trim ();
			}
		}
		
		return version;
	}
		
	private CopilotNpmBinaryResolver (string nativeRuntimeVersion, string npmPackagePrefix, string binaryStem, string displayName)
	{
		NativeRuntimeVersion = nativeRuntimeVersion;
		_npmPackagePrefix    = npmPackagePrefix;
		DisplayName          = displayName;

		NativeFolder      = Path.Combine (SpecialFolders.LocalUserDataLINQPad, npmPackagePrefix, Processor.Running.ID, nativeRuntimeVersion);
		NativeRuntimePath = Path.Combine (NativeFolder, OperatingSystem.IsWindows () ? binaryStem + ".exe" : binaryStem);
	}

	public bool IsDownloaded () =>
		  File.Exists (NativeRuntimePath)
		  && File.Exists (Path.Combine (NativeFolder, "downloaded.ok"));

	public async Task RestoreNativeRuntimeAsync (CancellationToken cancelToken)
	{
		var folder    = Path.GetDirectoryName (NativeRuntimePath)!;

		if (!Directory.Exists (folder))
			Directory.CreateDirectory (folder);

		var checkPath = Path.Combine (folder, "downloaded.ok");
		if (File.Exists (NativeRuntimePath) && File.Exists (checkPath)) return;
		File.Delete (checkPath);

		if (!Environment.Is64BitProcess)
			throw new NotSupportedException (
				"Copilot requires a 64-bit environment to run. Run the " + (Processor.Machine.IsArm64 ? "ARM64" : "X64") + " version of LINQPad instead."
				);

		var npmRegistry = NpmRegistry.Resolve ();
		var binaryName  = Path.GetFileName (NativeRuntimePath);

		Directory.CreateDirectory (folder);

		using var client    = ProxyOptions.Instance.GetNewHttpClient ();
		using var response  = await npmRegistry.GetAsync (client, GetTarballUrl (npmRegistry), cancelToken);
		using var responseStream = await response.Content.ReadAsStreamAsync (cancelToken);
		using var gzip      = new GZipStream (responseStream, CompressionMode.Decompress);
		using var tar       = new System.Formats.Tar.TarReader (gzip);

		while (await tar.GetNextEntryAsync (false, cancelToken) is { } entry)
		{
			if (Path.GetFileName (entry.Name).EqualsNoCaseOrdinal (binaryName))
			{
				using var dest = File.Create (NativeRuntimePath);
				await entry.DataStream!.CopyToAsync (dest, cancelToken);
				break;
			}
		}

		if (!File.Exists (NativeRuntimePath))
			throw new InvalidOperationException (
				$"{DisplayName} binary '{binaryName}' was not found in the downloaded tarball. " +
				$"The package structure may have changed in version {NativeRuntimeVersion}."
				);

		if (!OperatingSystem.IsWindows ())
			File.SetUnixFileMode (NativeRuntimePath,
							   UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
							   UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
							   UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

		File.WriteAllText (checkPath, " ");
	}

	public string GetTarballUrl (NpmRegistry registry) => registry.GetTarballUrl (_npmPackagePrefix + "-" + NpmPlatform, NativeRuntimeVersion);
   
	static string NpmPlatform => Processor.Running.RID switch {
		"win-x64"   => "win32-x64",
		"win-arm64" => "win32-arm64",
		"osx-x64"   => "darwin-x64",
		"osx-arm64" => "darwin-arm64",
		var rid     => rid,
		};
}

/// <summary>
/// An npm registry to download from: an explicit registry supplied in LINQPad's Copilot settings,
/// or else <c>%USERPROFILE%\.npmrc</c> and the <c>NPM_CONFIG_*</c> environment variables
/// (the same sources npm itself consults).
/// </summary>
class NpmRegistry
{
	/// <summary>
	/// The registry we attempt to use by default
	/// </summary>
	public const string Default = "https://registry.npmjs.org/";

	private const string Scope = "@github";

	public readonly string BaseUrl; // normalized: scheme://host/path/, always ends with '/'
	public readonly string Source;  // human-readable, used in error messages
	public readonly AuthenticationHeaderValue? Auth;

	private NpmRegistry (string baseUrl, string source, AuthenticationHeaderValue? auth)
	{
		BaseUrl = baseUrl;
		Source  = source;
		Auth    = auth;
	}

	public override string ToString () => $"{BaseUrl} ({Source})";
	public string         GetTarballUrl (string packageName, string version) => $"{BaseUrl}{Scope}/{packageName}/-/{packageName}-{version}.tgz";

	/// <summary>
	/// GETs <paramref name="url"/> through this registry, rewrapping failures so that the URL and the
	/// registry being used show up in the message.
	/// </summary>
	public async Task<HttpResponseMessage> GetAsync (HttpClient client, string url, CancellationToken cancelToken, bool firstByteOnly = false)
	{
		try
		{
			using var request = new HttpRequestMessage (HttpMethod.Get, url);
			request.Headers.Authorization = Auth;

			if (firstByteOnly)
				request.Headers.Range = new (0L, 0L);

			var response = await client.SendAsync (request, HttpCompletionOption.ResponseHeadersRead, cancelToken);

			if (response.IsSuccessStatusCode)
				return response;

			var status = $"HTTP {(int) response.StatusCode} {response.ReasonPhrase}";
			response.Dispose ();
			throw new HttpRequestException (status);
		}
		catch (Exception ex) when (!cancelToken.IsCancellationRequested)
		{
			var reason = ex is OperationCanceledException ? ex.Message : ex.GetBaseException ().Message;

			throw new HttpRequestException (
				$"{reason}\n" +
				$"URL: {url}\n" +
				$"npm registry: {this}. If your network blocks this host, set an alternative registry in the Copilot provider's configuration (Advanced section).");
		}
	}

	/// <summary>
	/// A lightweight reachability probe: issues a 1-byte ranged GET and discards the response, so it
	/// works against any npm-compatible registry without a dist-tags / metadata endpoint.
	/// </summary>
	public async Task ProbeAsync (string tarballUrl, CancellationToken cancelToken)
	{
		using var client   = ProxyOptions.Instance.GetNewHttpClient (TimeSpan.FromSeconds (15));
		using var response = await GetAsync (client, tarballUrl, cancelToken, firstByteOnly: true);
	}

	/// <summary>
	/// Builds the registry to download from from LINQPad's Copilot settings, falling back to
	/// the npm config file and the <c>NPM_CONFIG_*</c> environment variables, falling back to npm's default.
	/// </summary>
	public static NpmRegistry Resolve () => Resolve (LocalUserOptions.Instance.CopilotNpmRegistry);

	/// <summary>
	/// Applies the configuration that is currently in effect - an explicit registry (from LINQPad's
	/// Copilot settings), which, if set, takes precedence; then <c>%USERPROFILE%\.npmrc</c> (or the
	/// file named by the <c>NPM_CONFIG_USERCONFIG</c> environment variable) and the process's
	/// environment variables; finally the default.
	/// </summary>
	public static NpmRegistry Resolve (string overrideRegistry)
	{
		var npmrcPath = StringUtil.NullIfEmptyorWhitespace (GetEnv (Environment.GetEnvironmentVariable, "NPM_CONFIG_USERCONFIG")) ?? Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".npmrc");
		string? npmrcText = null;

		try
		{
			if (File.Exists (npmrcPath))
				npmrcText = File.ReadAllText (npmrcPath);
		}
		catch (Exception ex)
		{
			Log.Write (ex, "Reading " + npmrcPath);
		}
		
		return Resolve (overrideRegistry, Environment.GetEnvironmentVariable, npmrcText, npmrcPath);
	}

	internal static NpmRegistry Resolve (string? overrideRegistry, Func<string, string?> getEnv, string? npmrcText, string npmrcPath = ".npmrc")
	{
		var ncpmrc             = ParseNpmrc (npmrcText, getEnv);
		string baseUrl, source;

		if (TryNormalize (overrideRegistry, out baseUrl))
			source = "from LINQPad's Copilot settings";
		else if (TryNormalize (ncpmrc.GetValueOrDefault ("@github:registry"), out baseUrl))
			source = "from " + npmrcPath;
		else if (TryNormalize (GetEnv (getEnv, "NPM_CONFIG_REGISTRY"), out baseUrl))
			source = "from the NPM_CONFIG_REGISTRY environment variable";
		else if (TryNormalize (ncpmrc.GetValueOrDefault ("registry"), out baseUrl))
			source = "from " + npmrcPath;
		else
		{
			baseUrl = Default;
			source  = "npm's default";
		}

		var auth = baseUrl == Default ? null : GetAuth (baseUrl, ncpmrc);

		return new NpmRegistry (baseUrl, source, auth);
	}

	static string? GetEnv (Func<string, string?> getEnv, string name) => getEnv (name) ?? getEnv (name.ToLowerInvariant ());

	/// <summary>
	/// Whether the given registry is valid, i.e. is an absolute http(s) URL.
	/// </summary>
	public static bool IsValidUrl (string registry) => TryNormalize (registry, out _);

	private static bool TryNormalize (string? registry, out string baseUrl)
	{
		if (string.IsNullOrWhiteSpace (registry))
		{
			baseUrl = null!;
			return false;
		}

		if (!Uri.TryCreate (registry.Trim (), UriKind.Absolute, out var uri) ||
		    uri.Scheme is not ("http" or "https"))
		{
			baseUrl = null!;
			return false;
		}

		// Drop the query/fragment, then make sure there's a trailing slash
		baseUrl = uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
		if (!baseUrl.EndsWith ('/'))
			baseUrl += '/';
		return true;
	}

	/// <summary>
	/// This isn't the dotnet nuget config - it's the NPM config
	/// </summary>
	private static Dictionary<string, string> ParseNpmrc (string? text, Func<string, string?> getEnv)
	{
		var result = new Dictionary<string, string> (StringComparer.Ordinal);
		if (string.IsNullOrEmpty (text))
			return result;

		foreach (var raw in text.Split ('\n'))
		{
			var line = raw.Trim ();
			if (line.Length == 0 || line[0] is '#' or ';')
				continue;
			if (line[0] is '[')
				break;
			var eq = line.IndexOf ('=');
			if (eq <= 0)
				continue;

			var value = line[(eq + 1)..].Trim ();
			if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
				value = value[1..^1];

			value = System.Text.RegularExpressions.Regex.Replace (value, @"\$\{([^}]+)\}", m => getEnv (m.Groups[1].Value) ?? m.Value);

			if (value.Contains ("${"))
				continue;
			
			result[line[..eq].Trim ()] = value;
		}

		return result;
	}

	/// <summary>
	/// Resolves credentials for the registry, mirroring npm's <c>nerf_dart</c> lookup: start from
	/// <c>//host/path/:&lt;key&gt;</c> and walk up the path, trying a trailing <c>/</c> and then the
	/// parent for each level. Within a level, tokens are checked before username/password pairs,
	/// matching npm's precedence.
	/// </summary>
	private static AuthenticationHeaderValue? GetAuth (string baseUrl, Dictionary<string, string> npmrc)
	{
		string? GetSetting (string name) => npmrc.TryGetValue (name, out var value) && value.Length > 0 ? value : null;

		var uri = new Uri (baseUrl); // baseUrl is always a normalized absolute http(s) URL
		var key = "//" + uri.Authority + uri.AbsolutePath;

		string? token;
		string? username;
		string? password;
		while (true)
		{
			foreach (var current in new[] { key, key.TrimEnd ('/') })
			{
				if ((token = GetSetting (current + ":_authToken")) is not null)
					return new ("Bearer", token);

				if ((username = GetSetting (current + ":username")) is not null &&
				    (password = GetSetting (current + ":_password")) is not null)
				{
					return new ("Basic", Convert.ToBase64String (Encoding.UTF8.GetBytes (username + ":" + DecodeBase64 (password))));
				}

				if (GetSetting (current + ":_auth") is { } basic)
					return new ("Basic", basic);
			}

			var slash = key.TrimEnd ('/').LastIndexOf ('/');
			if (slash < 2)
				// Anything at a shallower path belongs to other registries.
				return null; // anonymous is fine: the packages are public
			key = key[..(slash + 1)];
		}
	}

	/// <summary>
	/// Decodes the base64-encoded <c>_password</c> value; a value that isn't valid base64 is used as it is.
	/// </summary>
	private static string DecodeBase64 (string s)
	{
		try
		{
			return Encoding.UTF8.GetString (Convert.FromBase64String (s));
		}
		catch (FormatException)
		{
			return s;
		}
	}
}
