/*
 * Holds small shared helpers: colour shifts done through an HSL conversion, timing wrappers for a
 * performance logger, walks over hyperlinq trees, assembly and documentation file lookup, extra
 * LINQ operators, and exception and diagnostic string helpers. Most helpers are stateless and
 * stand alone. ReferenceManager is the exception: it builds its probing-folder array lazily, on
 * the first call to ResolveAssemblyReference or ProbingFolders, and reuses it afterwards.
 * SelfAndDescendants relies on EmptyIfNull and Prepend from LinqExtensions, and ToExpandedString
 * walks inner exceptions with Descend.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Hyperlinq;
using LINQPad.Diagnostics;
using LINQPad.Drawing;

namespace LINQPad 
{
	#region ColorExtensions

	public static class ColorExtensions
	{
		/// <summary>
		/// Moves luminosity the given fraction of the way toward 240, the top of the scale these
		/// methods use; e.g. luminosity 120 with amount 0.5 gives 120 + 120 * 0.5 = 180.
		/// </summary>
		public static Color Lighten (this Color c, float amount)
		{
			var hsl = (HSLColor) c;
			hsl.Luminosity = hsl.Luminosity + ((240 - hsl.Luminosity) * amount);
			return (Color) hsl;
		}

		/// <summary>
		/// Scales luminosity toward zero; e.g. 120 with amount 0.25 gives 90.
		/// </summary>
		public static Color Darken (this Color c, float amount)
		{
			var hsl = (HSLColor) c;
			hsl.Luminosity = hsl.Luminosity * (1 - amount);
			return (Color) hsl;
		}

		/// <summary>
		/// Averages each channel with integer division, so 255 and 0 give 127. Alpha is not
		/// averaged: Color.FromArgb with three arguments always yields an opaque colour.
		/// </summary>
		public static Color Blend (this Color c1, Color c2)
		{
			return Color.FromArgb ((c1.R + c2.R) / 2, (c1.G + c2.G) / 2, (c1.B + c2.B) / 2);
		}
		
		/// <summary>
		/// Three cases pick the new luminosity. Above 160 it is mirrored about 150 (200 becomes
		/// 100). Otherwise, colours with saturation under 120 get a fixed 220. The rest move 60%
		/// toward 240, so 100 becomes 184. Saturation above 200 is then cut by a tenth, e.g. 230
		/// becomes 207.
		/// </summary>
		public static Color AdjustForDarkTheme (this Color c)
		{
			var hsl = (HSLColor) c;
			
			if (hsl.Luminosity > 160)
				hsl.Luminosity = 300 - hsl.Luminosity;
			else if (hsl.Saturation < 120)
				hsl.Luminosity = 220;
			else
				hsl.Luminosity = hsl.Luminosity + ((240 - hsl.Luminosity) * 0.6);
			
			if (hsl.Saturation > 200)
				hsl.Saturation = hsl.Saturation * 0.9f;
			
			return (Color) hsl;
		}
	}

	#endregion
	
	#region DiagnosticsExtensions

	public static class DiagnosticsExtensions
	{
		/// <summary>
		/// Records a single waypoint with no timing, and only when a logger is given and logging is
		/// enabled.
		/// </summary>
		public static void Log (this PerformanceLogger perfLog, string wayPoint)
		{
			if (perfLog == null || ! PerformanceLogger.Enabled)
				return;

			perfLog.Write (wayPoint, null, null);
		}

		/// <summary>
		/// The action runs in every case, and only its timing depends on the logger. If the action
		/// throws, no entry is written.
		/// </summary>
		public static void Log (this PerformanceLogger perfLog, string operationName, Action action)
		{
			if (perfLog == null || ! PerformanceLogger.Enabled)
			{
				action();
				return;
			}
			
			var sw = Stopwatch.StartNew();
			action();
			perfLog.Write (operationName, sw, null);
		}

		/// <summary>
		/// Returns the function's result unchanged. The elapsed time is written only after the
		/// function has returned normally.
		/// </summary>
		public static T Log <T> (this PerformanceLogger perfLog, string operationName, Func <T> func)
		{
			if (perfLog == null || ! PerformanceLogger.Enabled)
				return func();

			var sw = Stopwatch.StartNew();
			var r = func();
			perfLog.Write (operationName, sw, null);

			return r;
		}
		
		/// <summary>
		/// Does not wait for the task. The continuation writes the entry when the task ends and
		/// passes the finished task to Write. Timing starts at this call, not when the task began.
		/// </summary>
		public static T Log <T> (this PerformanceLogger perfLog, string operationName, T task) where T : System.Threading.Tasks.Task
		{
			if (perfLog == null || ! PerformanceLogger.Enabled) return task;
			var sw = Stopwatch.StartNew();
			// The continuation runs whether the task succeeds, faults or is cancelled.
			task.ContinueWith (ant => perfLog.Write (operationName, sw, ant));
			return task;
		}
		
		/// <summary>
		/// Same as Log with the task overload, but takes the task as the receiver so it can be
		/// chained after the code that starts it.
		/// </summary>
		public static T PerfLog <T> (this T task, PerformanceLogger perfLogger, string operationName) where T : System.Threading.Tasks.Task
		{
			return perfLogger.Log (operationName, task);
		}
	}

	#endregion
	
	#region HelpNode

	/// <summary>
	/// A bold element holding the given content inside a purple span. The two public string fields
	/// are not set by the constructor.
	/// </summary>
	public class HelpNode : HElement
	{
		public string HelpSearchString, HelpMemberName;

		public HelpNode (params object [] content) : 
			base ("b", content: new HElement [] { H.span (s => s.style ("color:purple"), content) })
		{
		}
	}

	#endregion

	#region HighlightInfo

	/// <summary>
	/// Immutable once built: the position, length and highlight kind are all set in the
	/// constructor.
	/// </summary>
	public class HighlightInfo
	{
		public readonly int Line, Column, Length;
		public readonly SemanticHighlightKind HighlightKind;

		public HighlightInfo (int line, int column, int length, SemanticHighlightKind kind)
		{
			Line = line;
			Column = column;
			Length = length;
			HighlightKind = kind;
		}
	}

	#endregion

	#region HyperlinqExtensions

	public static class HyperlinqExtensions
	{
		/// <summary>
		/// Depth-first, pre-order: each node comes before its children, and a null Children list
		/// counts as no children.
		/// </summary>
		public static IEnumerable <HNode> SelfAndDescendants (this HNode node)
		{
			return node.Children.EmptyIfNull().SelectMany (SelfAndDescendants).Prepend (node);
		}
	}

	#endregion
	
	#region InstanceTrackedObject

	public abstract class InstanceTrackedObject
	{
		static readonly Dictionary <string, int> _instanceRegister = new Dictionary <string, int> ();
		
		/// <summary>
		/// Builds one "count name" line per entry with a positive count, joined by CRLF. It reads
		/// under a lock on the dictionary itself.
		/// </summary>
		public static string GetLiveObjectCounts()
		{
			lock (_instanceRegister)
				return string.Join ("\r\n", _instanceRegister.Where (p => p.Value > 0).Select (pair => pair.Value + " " + pair.Key));
		}

		protected InstanceTrackedObject()
		{
		}
		
		/// <summary>
		/// Always false in this code.
		/// </summary>
		public static bool IsEnabled
		{
			get { return false; }
		}
	}

	#endregion

	#region LanguageEditorOptions

	public class LanguageEditorOptions
	{
		public bool     ConvertTabsToSpaces;
		public bool     SpaceAfterMethodName;
		public bool     AutoFormatOnEndBlock;		

		public bool     OpenBraceNewLineForTypes;
		public bool     OpenBraceNewLineForMethods;
		public bool     OpenBraceNewLineForOtherBlocks;
		public bool     ElseCatchFinallyNewLine;

		public int      TabSize;
		public bool     AutoBraceMethods;

		/// <summary>
		/// Gives TabSize spaces when tabs are converted, e.g. 4 gives four spaces and 0 gives an
		/// empty string; otherwise a single tab.
		/// </summary>
		public string GetIndent()
		{
			return ConvertTabsToSpaces ? "".PadRight (TabSize, ' ') : "\t";
		}
	}

	#endregion

	#region ReferenceManager

	public static class ReferenceManager
	{
		/// <summary>
		/// All four roots are lowercased. This lets the x86 runtime path be found by replacing
		/// "framework64"; in a process where the path has no "framework64", the x86 path equals the
		/// runtime path.
		/// </summary>
		static readonly string
			_runtimePath = RuntimeEnvironment.GetRuntimeDirectory().ToLowerInvariant(),
			_runtimePathX86 = _runtimePath.Replace ("framework64", "framework"),
			_refAssembliesPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles), "Reference Assemblies").ToLowerInvariant(),
			_refAssembliesX86Path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ProgramFilesX86), "Reference Assemblies").ToLowerInvariant();
	
		const string
			FrameworkStem   = @"Microsoft\Framework\.NETFramework",
			FrameworkStem462 = @"Microsoft\Framework\.NETFramework\v4.6.2",
			FrameworkStem461 = @"Microsoft\Framework\.NETFramework\v4.6.1",
			FrameworkStem46 = @"Microsoft\Framework\.NETFramework\v4.6",
			FrameworkStem452 = @"Microsoft\Framework\.NETFramework\v4.5.2",
			FrameworkStem451 = @"Microsoft\Framework\.NETFramework\v4.5.1",
			FrameworkStem45 = @"Microsoft\Framework\.NETFramework\v4.5",
			FrameworkStem40 = @"Microsoft\Framework\.NETFramework\v4.0";
		
		static string [] _probingFolders;
	
		/// <summary>
		/// Extensions .exe and .winmd are returned as given. A name without .dll that does not
		/// exist as given gets ".dll" added. A rooted file that exists is returned as given, unless
		/// it sits in a standard location under a Framework v3.5, v4.0, v4.5* or v4.6* folder; such
		/// files are re-probed by file name. Example: "System.Xml" becomes "System.Xml.dll" and is
		/// looked for in the runtime folder first. If nothing is found, the original input comes
		/// back, without any added ".dll".
		/// </summary>
		public static string ResolveAssemblyReference (string fullOrPartialPath)
		{
			var path = fullOrPartialPath;
			
			if (path.EndsWith (".exe", StringComparison.InvariantCultureIgnoreCase)) return fullOrPartialPath;
			if (path.EndsWith (".winmd", StringComparison.InvariantCultureIgnoreCase)) return fullOrPartialPath;
			if (! path.EndsWith (".dll", StringComparison.InvariantCultureIgnoreCase) && ! File.Exists (path))
				path += ".dll";
			
			PopulateProbingFolders();

			if (Path.IsPathRooted (path) && File.Exists (path))
			{
				if (! IsStandardReferenceLocation (path) || 
				    (path.IndexOf (@"\Framework\v3.5\", StringComparison.OrdinalIgnoreCase) == -1 &&
				     path.IndexOf (@"\Framework\v4.0\", StringComparison.OrdinalIgnoreCase) == -1 &&
				     path.IndexOf (@"\Framework\v4.5", StringComparison.OrdinalIgnoreCase) == -1 &&
				     path.IndexOf (@"\Framework\v4.6", StringComparison.OrdinalIgnoreCase) == -1))
				{
					return fullOrPartialPath;		                                    
				}
			}

			// Probing uses only the file name, so a rooted framework path is redirected to the
			// first probing folder that holds a file of that name.
			var fileName = Path.IsPathRooted (path) ? Path.GetFileName (path) : path;
			
			var probed = _probingFolders
				.Select (folder => Path.Combine (folder, fileName))
				.FirstOrDefault (f => File.Exists (f));
			
			return probed ?? fullOrPartialPath;
		}
		
		/// <summary>
		/// Fills the folder list on first access, so callers see the same filtered array that
		/// ResolveAssemblyReference probes.
		/// </summary>
		public static string[] ProbingFolders
		{
			get
			{
				PopulateProbingFolders();
				return _probingFolders;
			}
		}
				
		/// <summary>
		/// The listed core assemblies skip the XML file next to the assembly. For assemblies in a
		/// standard location, the x86 reference-assembly folders are searched from v4.6 down to
		/// v4.0; the core assemblies may return up to two hits, all others one, and the result can
		/// be an empty array. Elsewhere the result is the XML file beside the assembly, or null if
		/// none exists.
		/// </summary>
		public static string[] FindDocumentationFiles (string fullAssemblyPath)
		{
			var alwaysIncluded = new[] { "mscorlib", "system.core", "system.xml", "system.servicemodel", "system.runtime.serialization" };
			var assemblyName = Path.GetFileNameWithoutExtension (fullAssemblyPath).ToLowerInvariant();
			var isAlwaysIncluded = alwaysIncluded.Contains (assemblyName);
			
			var docFile = Path.ChangeExtension (fullAssemblyPath, ".xml");
			if (! isAlwaysIncluded && File.Exists (docFile)) return new [] { docFile };

			if (IsStandardReferenceLocation (fullAssemblyPath))
			{
				var fileName = Path.GetFileName (docFile);

				// The order of the stems matters: Take keeps the first existing files, so newer
				// framework documentation wins.
				return new[] { FrameworkStem46, FrameworkStem452, FrameworkStem451, FrameworkStem45, FrameworkStem40 }
					.Select (stem => Path.Combine (_refAssembliesX86Path, stem, fileName))
					.Where (test => File.Exists (test))
					.Take (isAlwaysIncluded ? 2 : 1).ToArray();
			}

			// Packages may ship their documentation under the ref folder rather than beside the lib assembly
			if(fullAssemblyPath.ToLowerInvariant().Contains(@"\nuget.fw46\"))
			{
				docFile = docFile.Replace(@"\lib\", @"\ref\");
			}

			return File.Exists (docFile) ? new [] { docFile } : null;
		}

		public static bool IsStandardReferenceLocation (string path)
		{
			// Checks, without regard to case, whether the path starts with the runtime folder
			// (64-bit or x86) or with either Reference Assemblies root.
			return
				(path.StartsWith (_runtimePath, StringComparison.OrdinalIgnoreCase) ||
				 path.StartsWith (_runtimePathX86, StringComparison.OrdinalIgnoreCase) ||
				 path.StartsWith (_refAssembliesPath, StringComparison.OrdinalIgnoreCase)) ||
				path.StartsWith (_refAssembliesX86Path, StringComparison.OrdinalIgnoreCase);
		}
		
		/// <summary>
		/// Like IsStandardReferenceLocation, but only the .NETFramework subfolder of the Reference
		/// Assemblies roots counts.
		/// </summary>
		public static bool IsFrameworkReferenceLocation (string path)
		{
			return
				(path.StartsWith (_runtimePath, StringComparison.OrdinalIgnoreCase) ||
				 path.StartsWith (_runtimePathX86, StringComparison.OrdinalIgnoreCase) ||
				 path.StartsWith (Path.Combine (_refAssembliesPath, FrameworkStem), StringComparison.OrdinalIgnoreCase)) ||
				path.StartsWith (Path.Combine (_refAssembliesX86Path, FrameworkStem), StringComparison.OrdinalIgnoreCase);
		}
		
		/// <summary>
		/// Runs once: later calls return at once because the array is already set. The order of the
		/// list sets probing priority, with the runtime folder first, then WPF, then reference
		/// assemblies from v4.6.2 down.
		/// </summary>
		static void PopulateProbingFolders()
		{
			if (_probingFolders != null)
				return;

			var folders = new List <string>();
			folders.Add (_runtimePath);
			folders.Add (Path.Combine (_runtimePath, "WPF"));
			folders.Add (Path.Combine (_refAssembliesX86Path, FrameworkStem462));
			folders.Add (Path.Combine (_refAssembliesX86Path, FrameworkStem461));
			folders.Add (Path.Combine (_refAssembliesX86Path, FrameworkStem46));

			// Remove non-existent framework folders
			
			_probingFolders = folders.Where (Directory.Exists).ToArray();
		}
	}
	
	#endregion
	
	#region LinqExtensions
	
	public static class LinqExtensions
	{
		#region General extensions
		
		/// <summary>
		/// Returns the item followed by the extra items, with every null left out; e.g.
		/// Coalesce(null, a, null, b) gives [a, b].
		/// </summary>
		public static T[] Coalesce <T> (this T item, params T [] items) where T : class
		{
			// The cast selects the private IEnumerable overload rather than calling this params
			// overload again.
			return item.Coalesce ((IEnumerable <T>) items).ToArray();
		}
		
		static IEnumerable <T> Coalesce <T> (this T item, IEnumerable <T> items) where T : class
		{
			if (item != null) yield return item;
			foreach (var x in items) if (x != null) yield return x;
		}
		
		/// <summary>
		/// Recursively iterates from the root item using the supplied function to obtain the next node.
		/// </summary>
		public static IEnumerable <T> Descend <T> (T item, Func <T, T> descendFunc) where T : class
		{
			while (item != null)
			{
				yield return item;
				item = descendFunc (item);
			}
		}
		
		/// <summary>
		/// Fully recursively iterates from the root item using the supplied function to obtain the child nodes.
		/// NB! Unlike other similarly-named methods, this function is both self-enumerating and zero-related- 
		/// i.e. Descend (item, i => i.Children) will return item if it has no children, and item is returned before its children.
		/// </summary>
		public static IEnumerable <T> Descend <T> (T item, Func <T, IEnumerable <T>> descendFunc) where T : class
		{
			// A null root gives an empty sequence; otherwise each node is yielded before its
			// subtree.
			return (item == null ? new T [0] :
				descendFunc (item).SelectMany (x => Descend (x, descendFunc)).Prepend (item));
		}

		/// <summary>
		/// Recursively iterates using the supplied function to obtain child nodes.
		/// Elements appear in breadth-first order.
		/// </summary>
		public static IEnumerable <T> Descend <T> (this IEnumerable <T> items, Func <T, IEnumerable <T>> descendFunc) where T : class
		{
			// Each level is yielded before the next one, which is the children of all its items.
			return items.Any() ? items.Concat (items.SelectMany (x => descendFunc (x) ?? []).Descend (descendFunc)) : items;
		}

		/// <summary>As Descend, going into the children only of the items for which descendInto is true.</summary>
		public static IEnumerable <T> Descend <T> (this IEnumerable <T> items, Func <T, IEnumerable <T>> descendFunc, Func <T, bool> descendInto) where T : class
		{
			// Items that fail descendInto are still yielded; only their children are left out of
			// the next level.
			return items.Any() ? items.Concat (items.Where (descendInto).SelectMany (x => descendFunc (x) ?? []).Descend (descendFunc, descendInto)) : items;
		}
		
		public static bool None <T> (this IEnumerable <T> items) => !items.Any();

		/// <summary>
		/// Keeps the first element for each key. Because GroupBy orders groups by where each key
		/// first appears, the input order of those first elements is kept.
		/// </summary>
		public static IEnumerable <T> Distinct <T, TKey> (this IEnumerable <T> items, Func <T, TKey> distinctFunc)
		{
			return items.GroupBy (distinctFunc).Select (g => g.First());
		}
		
		/// <summary>
		/// onFinally runs once enumeration ends: by completing, by a thrown exception, or by the
		/// enumerator being disposed early, such as a break in foreach. It never runs if the
		/// sequence is never enumerated.
		/// </summary>
		public static IEnumerable <T> Finally <T> (this IEnumerable <T> input, Action onFinally)
		{
			try
			{
				foreach (var element in input) 
					yield return element;
			}
			finally
			{
				onFinally();
			}
		}

		/// <summary>
		/// Returns default(TValue) for a missing key, so a stored default value and a missing key
		/// look the same.
		/// </summary>
		public static TValue GetValueOrDefault <TKey,TValue> (this IDictionary <TKey,TValue> dict, TKey key)
		{
			dict.TryGetValue (key, out TValue value);
			return value;
		}
		
		/// <summary>
		/// With ignoreIfDefault set, a default element (null, or 0 for int) leaves the sequence
		/// unchanged.
		/// </summary>
		public static IEnumerable <T> Append <T> (this IEnumerable <T> sequence, T element, bool ignoreIfDefault = false)
		{
			if (ignoreIfDefault && Equals (element, default (T))) return sequence;
			return sequence.Concat (new [] { element });
		}
		
		public static IEnumerable <T> Prepend <T> (this IEnumerable <T> sequence, T element, bool ignoreIfDefault = false)
		{
			if (ignoreIfDefault && Equals (element, default (T))) return sequence;
			return new [] { element }.Concat (sequence);
		}
		
		/// <summary>
		/// Returns the zero-based position of the first equal element, or -1 if there is none.
		/// </summary>
		public static int IndexOf <T> (this IEnumerable <T> sequence, T element)
		{
			var index = 0;
			foreach (var x in sequence)
			{
				if (x.Equals (element))
					return index;
				
				index++;
			}
			
			return -1;
		}
		
		/// <summary>
		/// Returns null rather than -1 when no element matches.
		/// </summary>
		public static int? IndexOfOrNull <T> (this IEnumerable <T> sequence, Func <T, bool> predicate)
		{
			var index = 0;
			foreach (var x in sequence)
			{
				if (predicate (x))
					return index;
				
				index++;
			}
			
			return null;
		}

		/// <returns>
		/// An empty sequence if <param name="sequence"/> is null, or <param name="sequence"/> otherwise.
		/// </returns>
		public static IEnumerable <T> EmptyIfNull <T> (this IEnumerable <T> sequence) where T : class
		{
			return sequence ?? new T[0];
		}

		public static T[] ToArrayOrEmpty <T> (this IEnumerable <T> sequence)
		{
			return sequence == null ? new T[0] : sequence.ToArray();
		}

		
		/// <summary>
		/// The predicate receives the previous element, the current one and the index. For the
		/// first element the previous one is default(T), so for [1, 1, 2] the first call sees (0,
		/// 1, 0).
		/// </summary>
		public static IEnumerable <T> Where <T> (this IEnumerable <T> input, Func <T, T, int, bool> predicate)
		{
			var lastElement = default (T);
			var i = 0;
			
			foreach (var element in input)
			{
				if (predicate (lastElement, element, i++))
					yield return element;
				
				lastElement = element;
			}
		}

		#endregion
		
		#region Take extensions
		
		/// <summary>
		/// The limits are checked only after an element has been yielded. So a non-empty input
		/// gives at least one element unless maxElements is 0, and a slow element is never cut
		/// short. The time limit counts from the first MoveNext, because the body is deferred. A
		/// negative maxElements never equals the count, so only time stops the loop.
		/// </summary>
		public static IEnumerable <T> Take <T> (this IEnumerable <T> input, int maxElements, TimeSpan maxTime)
		{
			var count = 0;
			
			if (maxElements == 0)
				yield break;

			var finish = DateTime.UtcNow.Add (maxTime);

			foreach (var element in input)
			{
				yield return element;

				if (++count == maxElements || DateTime.UtcNow > finish) break;
			}
		}
		
		#endregion
	}

	#endregion

	#region SystemExtensions

	public static class SystemExtensions
	{
		#region General extensions

		public static string ToStringOrNull (this object o)
		{
			return o == null ? null : o.ToString();
		}
		
		public static string ToStringOrEmpty (this object o)
		{
			return o == null ? "" : o.ToString();
		}

		/// <summary>
		/// Gives an empty string for a null delegate. Otherwise the method signature, with its
		/// declaring type's full name added when there is one.
		/// </summary>
		public static string ToDiagnosticString (this Delegate d)
		{
			if (d == null || d.Method == null) return "";
			
			var method = d.Method.ToString();
			if (d.Method.DeclaringType != null) method += " in type " + d.Method.DeclaringType.FullName;
			
			return method;
		}
		
		public static string ToDiagnosticString (this Delegate d, string prefix)
		{
			// Falls back to the prefix alone when there is no delegate or method.
			if (d == null || d.Method == null) return prefix;
			
			var method = prefix + " Method " + d.Method;
			if (d.Method.DeclaringType != null) method += " Type " + d.Method.DeclaringType.FullName;
			
			return method;
		}

		#endregion

		/// <summary>
		/// Treats InvalidOperationException, as thrown when the Process has no associated process,
		/// as having exited.
		/// </summary>
		public static bool HasExitedSafe (this Process p)
		{
			try
			{
				return p.HasExited;
			}
			catch (InvalidOperationException)
			{
				return true;
			}
		}

		/// <summary>
		/// Gives two uppercase hex digits per byte with no separator; e.g. {0x0A, 0xFF} gives
		/// "0AFF".
		/// </summary>
		public static string FormatHex (this byte[] data)
		{
			return string.Concat (data.Select (b => b.ToString ("X2")).ToArray());
		}
		
		/// <summary>
		/// Removes only one wrapper layer, and only when there is an inner exception to return.
		/// </summary>
		public static Exception StripTargetInvocationException (this Exception ex)
		{
			if (ex is TargetInvocationException && ex.InnerException != null)
				return ex.InnerException;

			return ex;
		}

		public static Exception StripAggregateException (this Exception ex)
		{
			if (ex is AggregateException && ex.InnerException != null)
				return ex.InnerException;

			return ex;
		}
		
		/// <summary>
		/// Unlike StripAggregateException, this keeps unwrapping until the exception is no longer
		/// an AggregateException or has no inner exception.
		/// </summary>
		public static Exception StripAggregateExceptions (this Exception ex)
		{
			while (true)
			{
				if (! (ex is AggregateException) || ex.InnerException == null)
					return ex;

				ex = ex.InnerException;
			}
		}
		
		#region Enhanced exception messages
		
		/// <summary>
		/// Walks the inner-exception chain outermost first. Unless wrappers are requested,
		/// AggregateException and TargetInvocationException are dropped whenever they have an inner
		/// exception; they stay if they are innermost. A type name is added when asked for or when
		/// the message is blank. Messages are joined by a blank line, so a
		/// TargetInvocationException wrapping an IOException with message "disk full" gives just
		/// "disk full".
		/// </summary>
		public static string ToExpandedString (this Exception exception, bool includeExceptionType = false, bool includeStackTrace = false, bool includeWrapperExceptions = false)
		{
			var descendants = LinqExtensions.Descend (exception, ex => ex.InnerException);
			
			if (! includeWrapperExceptions)
				descendants = descendants.Where (ex => ex.InnerException == null || (! (ex is AggregateException) && ! (ex is TargetInvocationException)));
					
			var messages = descendants.Select (ex => 
			{
				var msg = ex.Message;
				if (includeExceptionType || string.IsNullOrWhiteSpace (msg)) msg = ex.GetType().Name + ": " + msg;
				if (includeStackTrace) msg += ex.StackTrace;
				return msg;
			});
			
			return string.Join ("\r\n\r\n", messages);
		}
		
		#endregion
	}
		
	#endregion
}
