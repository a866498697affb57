using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace LINQPad.Extensibility.DataContext
{
	/// <summary>
	/// The base of every data-context driver. A driver describes its connections, opens them, and
	/// (through DynamicDataContextDriver or StaticDataContextDriver) supplies the typed data context
	/// and the schema explorer tree. The static members are the services the host offers drivers.
	/// </summary>
	public abstract class DataContextDriver
	{
		public abstract string Name { get; }
		public abstract string Author { get; }
		public virtual Version Version => GetType ().Assembly.GetName ().Version;

		/// <summary>The text shown for the connection in the schema explorer.</summary>
		public abstract string GetConnectionDescription (IConnectionInfo cxInfo);

		/// <summary>Shows the connection dialog; true when the user confirmed it.</summary>
		public abstract bool ShowConnectionDialog (IConnectionInfo cxInfo, ConnectionDialogOptions dialogOptions);

		public virtual string GetMinimumSupportedFrameworkVersion (IConnectionInfo cxInfo) => "6.0";
		public virtual string GetMaximumSupportedFrameworkVersion (IConnectionInfo cxInfo) => null;

		public virtual bool AreRepositoriesEquivalent (IConnectionInfo c1, IConnectionInfo c2) =>
			c2 != null && c1.DatabaseInfo?.GetCxString () == c2.DatabaseInfo?.GetCxString ()
			&& XNode.DeepEquals (c1.DriverData, c2.DriverData);

		public virtual IEnumerable<string> GetAssembliesToAdd (IConnectionInfo cxInfo) => [];
		public virtual IEnumerable<string> GetNamespacesToAdd (IConnectionInfo cxInfo) => [];
		/// <summary>Namespaces that queries of this connection should not import by default.</summary>
		public virtual IEnumerable<string> GetNamespacesToRemove (IConnectionInfo cxInfo) => [];

		public virtual ParameterDescriptor[] GetContextConstructorParameters (IConnectionInfo cxInfo) => null;
		public virtual object[] GetContextConstructorArguments (IConnectionInfo cxInfo) => null;
		/// <summary>Other constructors the typed data context offers the user (null = none).</summary>
		public virtual ParameterDescriptor[][] GetContextConstructorParameterOverloads (IConnectionInfo cxInfo) => null;

		public virtual void InitializeContext (IConnectionInfo cxInfo, object context, QueryExecutionManager executionManager) { }
		public virtual void TearDownContext (IConnectionInfo cxInfo, object context, QueryExecutionManager executionManager, object[] constructorArguments) { }
		public virtual void PreprocessObjectToWrite (ref object objectToWrite, ObjectGraphInfo info) { }

		public virtual bool SupportsTransactionIsolationLevels (IConnectionInfo cxInfo) => false;
		public virtual void OverrideDriverDependencies (DriverDependencyInfo dependencyInfo) { }
		public virtual object OnCustomEvent (string eventName, params object[] data) => null;
		public virtual SaveChangesAdapter CreateSaveChangesAdapter (Type elementType, object dataSource, object elementSample, object parent) => null;

		/// <summary>A new, unopened connection for the connection info (null when the driver has none).</summary>
		public virtual IDbConnection GetIDbConnection (IConnectionInfo cxInfo) => null;

		/// <summary>Opens a connection made by GetIDbConnection.</summary>
		public virtual IDbConnection OpenConnection (IDbConnection connection, IConnectionInfo cxInfo)
		{
			if (connection.State != ConnectionState.Open) connection.Open ();
			return connection;
		}

		public virtual DbProviderFactory GetProviderFactory (IConnectionInfo cxInfo) =>
			GetIDbConnection (cxInfo) is DbConnection cx ? DbProviderFactories.GetFactory (cx) : null;

		/// <summary>An open connection for the connection info.</summary>
		public IDbConnection GetOpenConnection (IConnectionInfo cxInfo)
		{
			var cx = GetIDbConnection (cxInfo) ?? throw new NotSupportedException ("The driver '" + Name + "' does not supply database connections.");
			try
			{
				return OpenConnection (cx, cxInfo);
			}
			catch
			{
				cx.Dispose ();
				throw;
			}
		}

		/// <summary>Null when the connection works, else the message to show.</summary>
		protected virtual string TestConnectionCore (IConnectionInfo cxInfo)
		{
			try
			{
				using (GetOpenConnection (cxInfo)) { }
				return null;
			}
			catch (Exception ex)
			{
				return (ex is TargetInvocationException or AggregateException) && ex.InnerException != null ? ex.InnerException.Message : ex.Message;
			}
		}

		/// <summary>
		/// Tests the connection with the connection's driver; loadedAssemblies lists the files of the
		/// assemblies that were loaded to do so.
		/// </summary>
		public static string TestConnection (IConnectionInfo cxInfo) => TestConnection (cxInfo, out _);

		public static string TestConnection (IConnectionInfo cxInfo, out string[] loadedAssemblies)
		{
			// A connection with no driver object is a LINQ to SQL one (the default driver).
			var driver = (cxInfo as Repository)?.Driver ?? DCDriverLoader.DefaultLoader.CachedDriver;
			var error = driver.TestConnectionCore (cxInfo);
			loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies ().Where (a => !a.IsDynamic && a.Location != "").Select (a => a.Location).ToArray ();
			return error;
		}

		/// <summary>
		/// Asks the host for one of its options: "TokenizePath" shortens a folder for display
		/// (the user's home as ~); "InternalID" is the id of a driver built into the program (null
		/// for other drivers).
		/// </summary>
		public object InvokeCustomOption (string optionName, params object[] data)
		{
			if (CustomOptionHandler != null) return CustomOptionHandler (this, optionName, data);
			if (optionName == "InternalID") return new DCDriverLoader (this).InternalID;
			if (optionName == "TokenizePath" && data?.FirstOrDefault () is string path)
			{
				var home = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
				return home.Length > 0 && path.StartsWith (home, StringComparison.OrdinalIgnoreCase) ? "~" + path.Substring (home.Length) : path;
			}
			return null;
		}

		/// <summary>The host's answer to InvokeCustomOption (driver, option name, data).</summary>
		public static Func<DataContextDriver, string, object[], object> CustomOptionHandler;

		/// <summary>
		/// Runs one of the driver's instance methods, by name, with the given arguments (the host runs it
		/// apart from the UI, so assemblies the method loads don't stay loaded in the UI).
		/// </summary>
		public object RunInNewProcess (string methodName, object[] args, IConnectionInfo cxInfo) => RunInNewProcessCore (methodName, args);

		/// <summary>The isolator's side of RunInNewProcess: runs the named method on this driver.</summary>
		public object RunInNewProcessCore (string methodName, object[] args)
		{
			var method = GetType ().GetMethod (methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				?? throw new MissingMethodException (GetType ().FullName, methodName);
			try
			{
				return method.Invoke (this, args);
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw (ex.InnerException);
				throw;
			}
		}

		#region Host services

		/// <summary>True when queries run without a user (command-line runner): no prompts.</summary>
		public static bool IsAutomated { get; set; }

		/// <summary>True when the host may ask for a new password when one has expired.</summary>
		public static bool AllowPasswordExpiryPrompts { get; set; }

		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IConnectionInfo, string> _passwordChanges = new ();

		/// <summary>The new password last saved for the connection (SaveNewPassword), or null if none was.</summary>
		public static string LastPasswordChange (Repository repository) => _passwordChanges.TryGetValue (repository, out var password) ? password : null;

		/// <summary>The host's password prompt (server, user name) → new password, or null if cancelled.</summary>
		public static Func<string, string, string> PasswordPrompt;

		/// <summary>The host's message box; without one, messages go to the log.</summary>
		public static Action<string> MessageBoxHandler;

		/// <summary>The isolation level that SetTransactionIsolationLevel applies when none is given.</summary>
		public static IsolationLevel? DefaultTransactionIsolationLevel { get; set; }

		public static string PromptForNewPassword (string server, string userName) => IsAutomated ? null : PasswordPrompt?.Invoke (server, userName);

		public static void SaveNewPassword (IConnectionInfo cxInfo)
		{
			_passwordChanges.AddOrUpdate (cxInfo, cxInfo.DatabaseInfo.Password);
			(cxInfo as Repository)?.PasswordSaved?.Invoke (cxInfo);
		}

		public static void ShowMessageBox (string message)
		{
			if (MessageBoxHandler != null) MessageBoxHandler (message);
			else LogCore.Write (message);
		}

		public static void WriteToLog (Exception ex, string logFileName, string additionalInfo = null) =>
			LogCore.Write ((string.IsNullOrEmpty (additionalInfo) ? "" : additionalInfo + GlobalConstants.NewLine) + ex, logFileName);

		/// <summary>
		/// Sets the isolation level (level, else DefaultTransactionIsolationLevel) on an open connection;
		/// does nothing when neither is set.
		/// </summary>
		public static void SetTransactionIsolationLevel (IDbConnection cx, IsolationLevel? level = null)
		{
			level ??= DefaultTransactionIsolationLevel;
			if (level == null || level == IsolationLevel.Unspecified || cx == null || cx.State != ConnectionState.Open) return;
			var sqlLevel = level switch
			{
				IsolationLevel.ReadUncommitted => "READ UNCOMMITTED",
				IsolationLevel.ReadCommitted => "READ COMMITTED",
				IsolationLevel.RepeatableRead => "REPEATABLE READ",
				IsolationLevel.Snapshot => "SNAPSHOT",
				_ => "SERIALIZABLE"
			};
			using var cmd = cx.CreateCommand ();
			cmd.CommandText = "SET TRANSACTION ISOLATION LEVEL " + sqlLevel;
			cmd.ExecuteNonQuery ();
		}

		#endregion

		#region Assemblies and compilation

		/// <summary>
		/// Loads an assembly by path (or by file name, from beside the driver), returning null rather
		/// than throwing when it can't be found.
		/// </summary>
		public static Assembly LoadAssemblySafely (string fullFilePath)
		{
			if (string.IsNullOrEmpty (fullFilePath)) return null;
			try
			{
				var name = AssemblyName.GetAssemblyName (Path.IsPathRooted (fullFilePath) ? fullFilePath : FindBesideDrivers (fullFilePath) ?? fullFilePath);
				var loaded = AppDomain.CurrentDomain.GetAssemblies ().FirstOrDefault (a => AssemblyName.ReferenceMatchesDefinition (name, a.GetName ()) && a.GetName ().Name == name.Name);
				if (loaded != null) return loaded;
				return Assembly.Load (name);
			}
			catch (FileNotFoundException) { }
			catch (FileLoadException) { }
			catch (BadImageFormatException) { return null; }
			try
			{
				var path = Path.IsPathRooted (fullFilePath) ? fullFilePath : FindBesideDrivers (fullFilePath);
				return path == null ? null : Assembly.LoadFrom (path);
			}
			catch (IOException) { return null; }
			catch (BadImageFormatException) { return null; }
		}

		static string FindBesideDrivers (string fileName)
		{
			foreach (var folder in new[] { AppContext.BaseDirectory, Path.GetDirectoryName (typeof (DataContextDriver).Assembly.Location) })
			{
				if (string.IsNullOrEmpty (folder)) continue;
				var path = Path.Combine (folder, fileName);
				if (File.Exists (path)) return path;
				// File systems that tell case apart: find the file whatever its case.
				var match = Directory.EnumerateFiles (folder).FirstOrDefault (f => string.Equals (Path.GetFileName (f), fileName, StringComparison.OrdinalIgnoreCase));
				if (match != null) return match;
			}
			return null;
		}

		/// <summary>The assemblies an assembly file refers to, read from its metadata without loading it.</summary>
		public static AssemblyName[] GetReferencedAssemblies (string assemblyPath)
		{
			using var stream = File.OpenRead (assemblyPath);
			using var pe = new PEReader (stream);
			var md = pe.GetMetadataReader ();
			return md.AssemblyReferences.Select (h => md.GetAssemblyReference (h).GetAssemblyName ()).ToArray ();
		}

		/// <summary>The highest .NET runtime installed beside the one running.</summary>
		public static Version GetHighestInstalledFrameworkVersion ()
		{
			var current = new Version (Environment.Version.Major, Environment.Version.Minor, Environment.Version.Build);
			var sharedFolder = Path.GetDirectoryName (Path.GetDirectoryName (RuntimeEnvironment.GetRuntimeDirectory ().TrimEnd (Path.DirectorySeparatorChar)));
			if (sharedFolder == null || !Directory.Exists (sharedFolder)) return current;
			var versions = Directory.GetDirectories (sharedFolder)
				.Select (d => Version.TryParse (new string (Path.GetFileName (d).TakeWhile (c => char.IsDigit (c) || c == '.').ToArray ()), out var v) ? v : null)
				.Where (v => v != null);
			return versions.Append (current).Max ();
		}

		/// <summary>The .NET framework assemblies to compile a typed data context against.</summary>
		public static string[] GetCoreFxReferenceAssemblies (IConnectionInfo cxInfo = null) =>
			Directory.GetFiles (RuntimeEnvironment.GetRuntimeDirectory (), "*.dll").Where (IsManagedAssembly).ToArray ();

		/// <summary>
		/// The driver's references for a connection (the assemblies beside the driver); with
		/// forCompilation, only those that can be compiled against.
		/// </summary>
		public static ReferenceResolution ResolveReferences (IConnectionInfo cxInfo, bool forCompilation)
		{
			var driver = (cxInfo as Repository)?.Driver;
			var folders = new[] { driver == null ? null : Path.GetDirectoryName (driver.GetType ().Assembly.Location), AppContext.BaseDirectory }
				.Where (f => !string.IsNullOrEmpty (f) && Directory.Exists (f))
				.Select (f => Path.GetFullPath (f))
				.Distinct ();
			var files = folders.SelectMany (f => Directory.GetFiles (f, "*.dll"))
				.GroupBy (f => Path.GetFileName (f), StringComparer.OrdinalIgnoreCase).Select (g => g.First ());
			if (forCompilation) files = files.Where (IsManagedAssembly);
			return new ReferenceResolution (files.ToArray ());
		}

		static bool IsManagedAssembly (string path)
		{
			try
			{
				using var stream = File.OpenRead (path);
				using var pe = new PEReader (stream);
				return pe.HasMetadata && pe.GetMetadataReader ().IsAssembly;
			}
			catch { return false; }
		}

		/// <summary>
		/// Compiles C# into an assembly at input.OutputPath, through the compiler in
		/// LINQPad.Runtime.Compilation.
		/// </summary>
		public static CompilationOutput CompileSource (CompilationInput input) => CompilationServices.CompileForDataContext (input);

		static ICompilationServices _compilationServices;

		static ICompilationServices CompilationServices => _compilationServices ??=
			(ICompilationServices)Activator.CreateInstance (Assembly.Load ("LINQPad.Runtime.Compilation").GetType ("LINQPad.CompilationServices", true));

		#endregion

		#region C# names

		/// <summary>A type's name as C# writes it, e.g. List&lt;int?&gt;; with includeNamespace, namespaces too.</summary>
		public static string FormatTypeName (Type t, bool includeNamespace)
		{
			if (t == null) return "";
			if (t.IsArray) return FormatTypeName (t.GetElementType (), includeNamespace) + "[" + new string (',', t.GetArrayRank () - 1) + "]";
			if (t.IsGenericType && t.GetGenericTypeDefinition () == typeof (Nullable<>)) return FormatTypeName (t.GetGenericArguments ()[0], includeNamespace) + "?";
			if (_keywordsByType.TryGetValue (t, out var keyword)) return keyword;
			var name = includeNamespace && t.DeclaringType == null && !string.IsNullOrEmpty (t.Namespace) ? t.Namespace + "." + t.Name : t.Name;
			if (t.DeclaringType != null && !t.IsGenericParameter) name = FormatTypeName (t.DeclaringType, includeNamespace) + "." + name;
			if (!t.IsGenericType) return name;
			var tick = name.IndexOf ('`');
			if (tick > -1) name = name.Substring (0, tick);
			return name + "<" + string.Join (", ", t.GetGenericArguments ().Select (a => FormatTypeName (a, includeNamespace))) + ">";
		}

		static readonly Dictionary<Type, string> _keywordsByType = new ()
		{
			{ typeof (bool), "bool" }, { typeof (byte), "byte" }, { typeof (sbyte), "sbyte" }, { typeof (char), "char" },
			{ typeof (short), "short" }, { typeof (ushort), "ushort" }, { typeof (int), "int" }, { typeof (uint), "uint" },
			{ typeof (long), "long" }, { typeof (ulong), "ulong" }, { typeof (float), "float" }, { typeof (double), "double" },
			{ typeof (decimal), "decimal" }, { typeof (string), "string" }, { typeof (object), "object" }, { typeof (void), "void" }
		};

		static readonly HashSet<string> _keywords = new (StringComparer.Ordinal)
		{
			"abstract", "as", "base", "bool", "break", "byte", "case", "catch", "char", "checked", "class", "const", "continue",
			"decimal", "default", "delegate", "do", "double", "else", "enum", "event", "explicit", "extern", "false", "finally",
			"fixed", "float", "for", "foreach", "goto", "if", "implicit", "in", "int", "interface", "internal", "is", "lock",
			"long", "namespace", "new", "null", "object", "operator", "out", "override", "params", "private", "protected",
			"public", "readonly", "ref", "return", "sbyte", "sealed", "short", "sizeof", "stackalloc", "static", "string",
			"struct", "switch", "this", "throw", "true", "try", "typeof", "uint", "ulong", "unchecked", "unsafe", "ushort",
			"using", "virtual", "void", "volatile", "while"
		};

		static readonly HashSet<string> _contextualKeywords = new (StringComparer.Ordinal)
		{
			"add", "and", "alias", "ascending", "async", "await", "by", "descending", "dynamic", "equals", "file", "from", "get",
			"global", "group", "init", "into", "join", "let", "managed", "nameof", "nint", "not", "notnull", "nuint", "on", "or",
			"orderby", "partial", "record", "remove", "required", "scoped", "select", "set", "unmanaged", "value", "var", "when",
			"where", "with", "yield"
		};

		public static bool IsCSharpKeyword (string name) => name != null && _keywords.Contains (name);
		public static bool IsContextualCSharpKeyword (string name) => name != null && _contextualKeywords.Contains (name);

		#endregion
	}

	/// <summary>The result of DataContextDriver.ResolveReferences.</summary>
	public class ReferenceResolution
	{
		public readonly string[] CompilationAssemblyPaths;
		public ReferenceResolution (string[] compilationAssemblyPaths) => CompilationAssemblyPaths = compilationAssemblyPaths;
	}
}
