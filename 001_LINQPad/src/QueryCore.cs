using System.Xml.Linq;
using LINQPad.ExecutionModel;

namespace LINQPad;

/// <summary>
/// A query: its kind, text and properties (namespaces, references, NuGet packages, connection), as
/// read from and written to a .linq file (an XML header followed by the text), or a plain .cs/.linq
/// file without a header. It creates the compiler that turns it into an assembly.
/// </summary>
public class QueryCore
{
	ScriptLanguage _queryKind = ScriptLanguage.Statements;
	string _source = "";
	int _transactionDepth;
	int _changesInTransaction;

	/// <summary>Raised when the text or a property changes (once per transaction).</summary>
	public event EventHandler Changed;

	public ScriptLanguage QueryKind
	{
		get => _queryKind;
		set { if (_queryKind != value) { _queryKind = value; OnChanged(); } }
	}

	public string Source => _source;

	/// <summary>Replaces the query's text; raiseChanged false sets it without raising <see cref="Changed"/>.</summary>
	public void SetSource (string source, bool raiseChanged = true)
	{
		if (_source == source) return;
		_source = source ?? "";
		if (raiseChanged) OnChanged();
	}

	/// <summary>The file the query was opened from or saved to, or null.</summary>
	public string FilePath { get; private set; }
	/// <summary>The path that relative paths (e.g. of #load) resolve against: FilePath, or the virtual path it was opened under.</summary>
	public string VirtualPath => _virtualPath ?? FilePath;
	string _virtualPath;

	/// <summary>True when the file had no XML header (a plain .cs file or script).</summary>
	public bool QueryFileLackedHeader { get; private set; }
	/// <summary>True for a query that was opened through #load (or as My Extensions for embedding).</summary>
	public bool IsLinqReference { get; init; }
	public bool IsMyExtensions => FilePath != null && MyExtensionsManager.IsMyExtensions (FilePath);
	/// <summary>A C# file without a header and without top-level statements is compiled as plain C#.</summary>
	/// <summary>The query is in C#, VB or F# (not SQL).</summary>
	public bool IsClrQuery => !QueryKind.IsSql();
	/// <summary>A plain text file, not code (a file without a header whose extension is none of the query languages').</summary>
	public bool NonQuery => QueryFileLackedHeader && Path.GetExtension (FilePath ?? "").ToLowerInvariant() is not (".linq" or ".cs" or ".csx" or ".vb" or ".fs" or ".fsx" or ".sql");
	/// <summary>The text was made by the program (e.g. a generated listing) rather than written by the user.</summary>
	public bool IsSourceGenerated { get; set; }
	/// <summary>The query's name: its file name without the extension (null for a query not yet saved).</summary>
	public string Name => FilePath == null ? null : Path.GetFileNameWithoutExtension (FilePath);
	/// <summary>The .NET version (major.minor) that the query compiles and runs against.</summary>
	public string ConstrainedRuntimeVersion => FrameworkResolver.MajorMinorString;
	/// <summary>The namespaces that a query of this kind imports without saying so.</summary>
	public string[] DefaultNamespaces () => QueryCompiler.DefaultNamespaces (this);

	public bool IsCsFile => QueryFileLackedHeader && FilePath?.EndsWith (".cs", StringComparison.OrdinalIgnoreCase) == true;
	/// <summary>True when the text has a #load directive.</summary>
	public bool HasLinqReferences => QueryKind.IsCSharp() && _source.Split ('\n').Any (l => LINQPad.LanguageServices.LinqReference.ParseLoadDirectiveLine (l) != null);

	public bool DisableMyExtensions { get => _disableMyExtensions; set => Set (ref _disableMyExtensions, value); }
	bool _disableMyExtensions;
	public bool IncludeUncapsulator { get => _includeUncapsulator; set => Set (ref _includeUncapsulator, value); }
	bool _includeUncapsulator;
	public string[] AdditionalNamespaces { get => _additionalNamespaces; set => Set (ref _additionalNamespaces, value ?? []); }
	string[] _additionalNamespaces = [];
	public string[] NamespacesToRemove { get => _namespacesToRemove; set => Set (ref _namespacesToRemove, value ?? []); }
	string[] _namespacesToRemove = [];
	public string[] AdditionalReferences { get => _additionalReferences; set => Set (ref _additionalReferences, value ?? []); }
	string[] _additionalReferences = [];
	public NuGetPackageRef[] NuGetReferences { get => _nuGetReferences; set => Set (ref _nuGetReferences, value ?? []); }

	/// <summary>Adds the packages that the query doesn't reference yet (by ID).</summary>
	public void AddNuGetPackages (IEnumerable<NuGetPackageRef> packages) =>
		NuGetReferences = _nuGetReferences.Concat (packages.Where (p => !_nuGetReferences.Any (n => n.ID.Equals (p.ID, StringComparison.OrdinalIgnoreCase)))).DistinctBy (p => p.ID, StringComparer.OrdinalIgnoreCase).ToArray();

	/// <summary>The editor's undo history of the text, as the GUI saves it, kept in the file's header; null when none.</summary>
	public byte[] UndoData { get; set; }

	/// <summary>The path of the sample that the query was opened from (in the samples tree), or null.</summary>
	public string SamplePath { get; set; }

	/// <summary>True while the query runs (the host sets it).</summary>
	public bool IsRunning { get; set; }
	NuGetPackageRef[] _nuGetReferences = [];

	/// <summary>The .NET version the query compiles for (the running one unless set).</summary>
	public FrameworkResolver FrameworkResolver { get; set; } = FrameworkResolver.Running;

	/// <summary>The query's connection, or null (the file holds it: a change is a change of the query).</summary>
	public Repository Repository { get => _repository; set => Set (ref _repository, value); }
	Repository _repository;
	/// <summary>Why Open left out the connection that the file names (the program doesn't have its driver), or null.</summary>
	public string ConnectionError { get; private set; }
	/// <summary>The program hosting the query.</summary>
	internal AppHost AppHost { get => _appHost ?? AppHost.Instance; set => _appHost = value; }
	AppHost _appHost;

	/// <summary>The driver of the connection, wrapped so that its faults don't reach the caller; null without a connection.</summary>
	public DriverProxy GetDriver (bool loadIfNeeded) => Repository?.Driver is { } driver ? new DriverProxy (driver) : null;

	void Set<T> (ref T field, T value)
	{
		if (EqualityComparer<T>.Default.Equals (field, value)) return;
		field = value;
		OnChanged();
	}

	void OnChanged ()
	{
		if (_transactionDepth > 0) _changesInTransaction++;
		else Changed?.Invoke (this, EventArgs.Empty);
	}

	/// <summary>Groups changes: <see cref="Changed"/> is raised once, when the returned object is disposed.</summary>
	public IDisposable TransactChanges ()
	{
		_transactionDepth++;
		return Disposable.Create (() =>
		{
			if (--_transactionDepth == 0 && _changesInTransaction > 0)
			{
				_changesInTransaction = 0;
				Changed?.Invoke (this, EventArgs.Empty);
			}
		});
	}

	/// <summary>A copy for compiling in the background: the same text, properties and file, with no event handlers.</summary>
	public QueryCore CloneForAnalysis () => new QueryCore
	{
		IsLinqReference = IsLinqReference,
		_queryKind = _queryKind,
		_source = _source,
		FilePath = FilePath,
		_virtualPath = _virtualPath,
		QueryFileLackedHeader = QueryFileLackedHeader,
		_disableMyExtensions = _disableMyExtensions,
		_includeUncapsulator = _includeUncapsulator,
		_additionalNamespaces = _additionalNamespaces,
		_namespacesToRemove = _namespacesToRemove,
		_additionalReferences = _additionalReferences,
		_nuGetReferences = _nuGetReferences,
		FrameworkResolver = FrameworkResolver,
		_repository = _repository,
		_appHost = _appHost,
	};

	/// <summary>
	/// Reads a query file. A file that starts with a &lt;Query&gt; element has its kind and properties
	/// there and the text after it; any other file is all text (a Statements query, or VB/F#/SQL by extension).
	/// The sanitizer, if given, is applied to the text.
	/// </summary>
	public void Open (string path, bool readOnly, bool reset, string virtualPath, Func<string, string> sanitizer)
	{
		string content = File.ReadAllText (path);
		if (reset)
		{
			_additionalNamespaces = _namespacesToRemove = _additionalReferences = [];
			_nuGetReferences = [];
			_disableMyExtensions = _includeUncapsulator = false;
		}
		FilePath = Path.GetFullPath (path);
		_virtualPath = virtualPath;
		string text;

		// The header ends at </Query>, or at the "/>" of a header without elements.
		int end = -1;
		if (content.TrimStart().StartsWith ("<Query"))
		{
			int close = content.IndexOf ("</Query>", StringComparison.Ordinal);
			if (close >= 0) end = close + "</Query>".Length;
			else if (content.IndexOf ("/>", StringComparison.Ordinal) is int selfClose and >= 0) end = selfClose + 2;
		}

		if (end >= 0)
		{
			ReadHeader (XElement.Parse (content.Substring (0, end).Trim()));
			text = content.Substring (end);
			// The text starts after the header's line break (and the blank line after it).
			if (text.StartsWith ("\r\n")) text = text.Substring (2); else if (text.StartsWith ("\n")) text = text.Substring (1);
			if (text.StartsWith ("\r\n")) text = text.Substring (2); else if (text.StartsWith ("\n")) text = text.Substring (1);
			QueryFileLackedHeader = false;
		}
		else
		{
			QueryFileLackedHeader = true;
			_queryKind = Path.GetExtension (path).ToLowerInvariant() switch
			{
				".vb" => ScriptLanguage.VBStatements,
				".fs" or ".fsx" => ScriptLanguage.FSharpProgram,
				".sql" => ScriptLanguage.SQL,
				_ => ScriptLanguage.Statements
			};
			text = content;
		}
		_source = sanitizer == null ? text : sanitizer (text);
	}

	void ReadHeader (XElement header)
	{
		if (Enum.TryParse<ScriptLanguage> ((string)header.Attribute ("Kind") ?? "Statements", true, out var kind))
			_queryKind = kind;
		_additionalNamespaces = header.Elements ("Namespace").Select (e => e.Value.Trim()).ToArray();
		_namespacesToRemove = header.Elements ("RemoveNamespace").Select (e => e.Value.Trim()).ToArray();
		_additionalReferences = header.Elements ("Reference").Select (e => Environment.ExpandEnvironmentVariables (e.Value.Trim())).ToArray();
		_nuGetReferences = header.Elements ("NuGetReference")
			.Select (e => new NuGetPackageRef (e.Value.Trim(), (bool?)e.Attribute ("Prerelease") ?? false,
				e.Attribute ("Version") is { } v ? NuGet.Versioning.NuGetVersion.Parse (v.Value) : null))
			.ToArray();
		_disableMyExtensions = header.Elements ("DisableMyExtensions").Any (e => e.Value.Trim().Equals ("true", StringComparison.OrdinalIgnoreCase));
		_includeUncapsulator = header.Elements ("IncludeUncapsulator").Any (e => e.Value.Trim().Equals ("true", StringComparison.OrdinalIgnoreCase));
		UndoData = header.Element ("UndoData") is { } undo ? Convert.FromBase64String (undo.Value.Trim()) : null;
		// The file's connection: the host's connection of the same ID (the explorer's), else one made from the header.
		_repository = null;
		ConnectionError = null;
		if (header.Element ("Connection") is { } connection)
			try { _repository = AppHost?.FindConnection ((Guid)connection.Element ("ID")) ?? Repository.FromXElement (connection); }
			catch (DisplayToUserException ex) { ConnectionError = ex.Message + " The query is opened without it."; }
	}

	/// <summary>The file text: the XML header (unless the file had none), with the undo history, and the query's text.</summary>
	public string ToFileText () => ToFileText (_additionalReferences, _nuGetReferences, undoData: UndoData);

	/// <summary>
	/// Writes the file text. absoluteReferences: references relative to filePath's folder are written as full paths;
	/// includeMyExtensions: the references and NuGet packages of My Extensions are added (unless the query disables them),
	/// so that the text stands alone (as it's shared).
	/// </summary>
	public void WriteTo (TextWriter writer, string filePath, bool absoluteReferences, bool includeMyExtensions, string[] myExtensionsReferences, NuGetPackageRef[] myExtensionsPackages)
	{
		includeMyExtensions &= !_disableMyExtensions;
		var folder = Path.GetDirectoryName (filePath ?? "");
		var references = _additionalReferences
			.Select (r => absoluteReferences && !string.IsNullOrEmpty (folder) && !Path.IsPathRooted (r) ? Path.GetFullPath (Path.Combine (folder, r)) : r)
			.Concat (includeMyExtensions ? myExtensionsReferences ?? [] : []).Distinct (StringComparer.OrdinalIgnoreCase).ToArray();
		var packages = _nuGetReferences.Concat ((includeMyExtensions ? myExtensionsPackages ?? [] : []).Where (p => !_nuGetReferences.Any (n => n.ID.Equals (p.ID, StringComparison.OrdinalIgnoreCase)))).ToArray();
		// A file without a header gets one when there are references or packages to carry. The connection goes without its login.
		writer.Write (ToFileText (references, packages, references.Length + packages.Length > _additionalReferences.Length + _nuGetReferences.Length, withLogin: false));
	}

	string ToFileText (string[] references, NuGetPackageRef[] packages, bool withHeader = false, byte[] undoData = null, bool withLogin = true)
	{
		if (QueryFileLackedHeader && !withHeader) return _source;
		var header = new XElement ("Query", new XAttribute ("Kind", _queryKind),
			Repository?.ToXElement (withLogin),
			packages.Select (n => new XElement ("NuGetReference", n.ID,
				n.Version == null ? null : new XAttribute ("Version", n.Version), n.AllowPrerelease ? new XAttribute ("Prerelease", "true") : null)),
			references.Select (r => new XElement ("Reference", r)),
			_additionalNamespaces.Select (n => new XElement ("Namespace", n)),
			_namespacesToRemove.Select (n => new XElement ("RemoveNamespace", n)),
			_disableMyExtensions ? new XElement ("DisableMyExtensions", "true") : null,
			_includeUncapsulator ? new XElement ("IncludeUncapsulator", "true") : null,
			undoData != null ? new XElement ("UndoData", Convert.ToBase64String (undoData)) : null);
		return header + "\r\n\r\n" + _source;
	}

	/// <summary>Writes the query to a file (which becomes its FilePath).</summary>
	public void SaveAs (string path)
	{
		File.WriteAllText (path, ToFileText());
		FilePath = Path.GetFullPath (path);
	}

	/// <summary>
	/// The services of LINQPad.Runtime.Compilation, found by name (CompilationServices in that assembly) on first use.
	/// </summary>
	public static ICompilationServices CompilationServices
	{
		get => _compilationServices ??= (ICompilationServices)Activator.CreateInstance (
			Type.GetType ("LINQPad.CompilationServices, LINQPad.Runtime.Compilation", true));
		set => _compilationServices = value;
	}
	static ICompilationServices _compilationServices;

	/// <summary>
	/// A compiler for the query in its language (null for SQL), for analysis (the editor's errors and
	/// semantics) or for running. userObject: the compiled query is hosted as an object of the user's (no Main entry).
	/// optimize, when given, overrides the query's own optimize setting.
	/// </summary>
	public QueryCompiler GetCompiler (bool forAnalysis, bool userObject, bool? optimize = null)
	{
		var dcInfo = Repository == null ? null : DataContextManager.Get (Repository).CurrentDataContext;
		var compiler = CompilationServices.CreateQueryCompiler (this, dcInfo, forAnalysis ? _lastAnalysisCompiler : _lastCompiler,
			new QueryCompilationOptions { ForAnalysis = forAnalysis, UserObject = userObject, Optimize = optimize });
		if (forAnalysis) _lastAnalysisCompiler = compiler; else _lastCompiler = compiler;
		return compiler;
	}
	QueryCompiler _lastCompiler, _lastAnalysisCompiler;
	/// <summary>The compiler of the last compile for running (its namespaces are the ones the debugger's expressions see).</summary>
	public QueryCompiler LastRunCompiler => _lastCompiler;

	public override string ToString () => FilePath ?? $"({QueryKind} query)";
}
