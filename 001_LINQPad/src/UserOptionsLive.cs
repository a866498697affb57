namespace LINQPad;

/// <summary>
/// The user's options that take effect at once: each change is saved at once, to UserOptionsLive.xml in the settings
/// folder (UseLatestRoslynFeatures starts from the environment until it is set).
/// </summary>
internal class UserOptionsLive : SerializableOptions
{
	public static UserOptionsLive Instance { get; } = Create ();

	static UserOptionsLive Create ()
	{
		var options = Load<UserOptionsLive> ();
		// This machine's share update key is drawn once, and kept in the file.
		if (options.InstantShareUpdateKey == 0) options.InstantShareUpdateKey = Random.Shared.NextInt64 (1, long.MaxValue);
		return options;
	}

	protected override string FilePath => Path.Combine (LocalUserOptions.Instance.GetSettingsFolder (), "UserOptionsLive.xml");

	/// <summary>Compile with the compilers' preview language features.</summary>
	public bool UseLatestRoslynFeatures { get; set { field = value; SaveChange (); } } = Environment.GetEnvironmentVariable ("LINQPAD_PREVIEW_LANGUAGE") == "1";

	/// <summary>The user has seen the hint next to the Edit button of a result grid (shown once).</summary>
	public bool ExplorerEditButtonSeen { get; set { field = value; SaveChange (); } }

	/// <summary>The last choices in the AI prompts (include the data context, write unit tests, reasoning effort 0-1).</summary>
	public bool LastIncludeDataContextLLM { get; set { field = value; SaveChange (); } }
	public bool LastWriteUnitTestsLLM { get; set { field = value; SaveChange (); } }
	public double? LastReasoningEffort { get; set { field = value; SaveChange (); } }
	/// <summary>SQL-to-LINQ conversion emits flat rather than shaped data.</summary>
	public bool LastSqlToLinqFlatData { get; set { field = value; SaveChange (); } }

	/// <summary>The encryption choices of the last SQL Server connection made (HasSqlSSLDefaults once there was one).</summary>
	public bool SqlUseSSLDefault { get; set { field = value; if (!IsLoading) HasSqlSSLDefaults = true; } }
	public bool SqlSkipSSLCheckDefault { get; set { field = value; if (!IsLoading) HasSqlSSLDefaults = true; } }
	public bool HasSqlSSLDefaults { get; set { field = value; SaveChange (); } }
	/// <summary>Ask for a new password when a SQL Server password has expired.</summary>
	public bool AllowSqlPasswordExpiryPrompts { get; set { field = value; SaveChange (); } } = true;

	/// <summary>
	/// Copy the address of an uploaded (shared) query at once; the key that lets the user update the upload (this machine's
	/// own: drawn when the store is first loaded, and kept in the file).
	/// </summary>
	public bool AlwaysCopyInstantShareUri { get; set { field = value; SaveChange (); } }
	public long InstantShareUpdateKey { get; set { field = value; SaveChange (); } }
}
