using System.Xml.Linq;
using LINQPad.Extensibility.DataContext;
using LINQPad.RemoteGrid;

namespace LINQPad.ExecutionModel;

/// <summary>What the program hands a query process to run: a query compiled by a QueryCompiler, and where its assemblies are.</summary>
class RunRequest
{
	public string AssemblyPath { get; set; }
	/// <summary>
	/// The assemblies that the query was compiled against (paths), then those of its packages to run with; the query process
	/// loads the query's own from them (the last of a simple name).
	/// </summary>
	public string[] References { get; set; } = [];
	/// <summary>The query's connection, or null.</summary>
	public ConnectionData Connection { get; set; }
	/// <summary>Dump shows tables in grids (<see cref="IGridServer"/>) rather than as HTML.</summary>
	public bool ResultsInGrids { get; set; }
	/// <summary>The line of the compiled source where the user's text starts (see ProgramInput.EditorStartLine).</summary>
	public int EditorStartLine { get; set; }
	/// <summary>The arguments of the query's Main (Util.Run's).</summary>
	public string[] Args { get; set; } = [];
}

/// <summary>A connection, as the query process rebuilds it: its driver (assembly and type) and its settings.</summary>
class ConnectionData
{
	public string DriverAssemblyPath { get; set; }
	public string DriverTypeName { get; set; }
	public string DisplayName { get; set; }
	public string AppConfigPath { get; set; }
	public bool IsProduction { get; set; }
	public string DriverData { get; set; }
	public DatabaseInfo DatabaseInfo { get; set; }
	public CustomTypeInfo CustomTypeInfo { get; set; }
	public DynamicSchemaOptions DynamicSchemaOptions { get; set; }

	public static ConnectionData From (Repository r) => r?.Driver == null ? null : new ()
	{
		DriverAssemblyPath = r.Driver.GetType ().Assembly.Location,
		DriverTypeName = r.Driver.GetType ().FullName,
		DisplayName = r.DisplayName,
		AppConfigPath = r.AppConfigPath,
		IsProduction = r.IsProduction,
		DriverData = r.DriverData.ToString (),
		DatabaseInfo = r.DatabaseInfo,
		CustomTypeInfo = r.CustomTypeInfo,
		DynamicSchemaOptions = r.DynamicSchemaOptions,
	};

	public Repository ToRepository (DataContextDriver driver)
	{
		var r = new Repository (driver) { DisplayName = DisplayName, AppConfigPath = AppConfigPath, IsProduction = IsProduction, DriverData = XElement.Parse (DriverData) };
		CopySettings (DatabaseInfo, r.DatabaseInfo);
		CopySettings (CustomTypeInfo, r.CustomTypeInfo);
		CopySettings (DynamicSchemaOptions, r.DynamicSchemaOptions);
		return r;
	}

	static void CopySettings<T> (T from, T to)
	{
		foreach (var p in typeof (T).GetProperties ().Where (p => p.CanRead && p.CanWrite))
			p.SetValue (to, p.GetValue (from));
	}
}

/// <summary>Output of a query: the text of what it wrote or dumped, and the HTML for the results panel.</summary>
class QueryOutput
{
	public string Text { get; set; }
	public string Html { get; set; }
}

/// <summary>
/// What a query's run gave: its output (text and HTML), the tables it dumped to grids, the SQL its data context sent,
/// and its error (with its zero-based line and column in the query, when the error came from there), or Canceled.
/// </summary>
public class QueryRunResult
{
	public string Text { get; set; }
	public string Html { get; set; }
	public List<GridServerEventArgs> Grids { get; set; }
	public string Sql { get; set; }
	public string Error { get; set; }
	public int? ErrorLine { get; set; }
	public int? ErrorColumn { get; set; }
	public bool Canceled { get; set; }
}
