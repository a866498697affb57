using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

using static LINQPad.Loader.InternalAssemblyExtractor;
using static LINQPad.Loader.RuntimeAssemblyResolver;

namespace LINQPad.Loader
{
	internal class InternalAssemblyExtractor
	{
		private const string L2SAssemblyResourcePrefix = "LINQPad.assemblies_L2S.";

		/// <summary>
		/// Returns the version string of the copy embedded in the tool, keyed by lower-cased simple
		/// name. ResolveAssembly compares it with the framework file's version to choose between
		/// the two. Returns null for names not listed, and the framework copy then wins.
		/// </summary>
		public static string? GetInternalAssemblyVersion(string simpleName) =>
			simpleName.ToLowerInvariant() switch
			{
				"fsharp.compiler.service"                     => "43.801.123.56302",
				"fsharp.core"                                 => "8.1.123.56302",
				"fsharp.dependencymanager.nuget"              => "8.1.123.56302",
				"humanizer"                                   => "2.14.1.48190",
				"icsharpcode.decompiler"                      => "8.1.0.7455",
				"microsoft.bcl.asyncinterfaces"               => "8.0.23.53103",
				"microsoft.codeanalysis.analyzerutilities"    => "3.3.2.30504",
				"microsoft.codeanalysis.csharp"               => "4.1300.25.12011",
				"microsoft.codeanalysis.csharp.features"      => "4.1300.25.12011",
				"microsoft.codeanalysis.csharp.workspaces"    => "4.1300.25.12011",
				"microsoft.codeanalysis"                      => "4.1300.25.12011",
				"microsoft.codeanalysis.elfie"                => "1.0.0.16",
				"microsoft.codeanalysis.features"             => "4.1300.25.12011",
				"microsoft.codeanalysis.scripting"            => "4.1300.25.12011",
				"microsoft.codeanalysis.visualbasic"          => "4.1300.25.12011",
				"microsoft.codeanalysis.visualbasic.features" => "4.1300.25.12011",
				"microsoft.codeanalysis.visualbasic.workspaces" => "4.1300.25.12011",
				"microsoft.codeanalysis.workspaces"           => "4.1300.25.12011",
				"microsoft.diagnostics.netcore.client"        => "0.2.8.10101",
				"microsoft.diagnostics.runtime"               => "3.1.10.12801",
				"microsoft.extensions.configuration.abstractions" => "2.1.1.18157",
				"microsoft.extensions.configuration.binder"   => "2.1.1.18157",
				"microsoft.extensions.configuration"          => "2.1.1.18157",
				"microsoft.extensions.dependencyinjection.abstractions" => "2.1.1.18157",
				"microsoft.extensions.logging.abstractions"   => "2.1.1.18157",
				"microsoft.extensions.logging"                => "2.1.1.18157",
				"microsoft.extensions.options"                => "2.1.1.18157",
				"microsoft.extensions.primitives"             => "2.1.1.18157",
				"microsoft.identity.client"                   => "4.61.3.0",
				"microsoft.identity.client.extensions.msal"   => "4.61.3.0",
				"microsoft.identitymodel.abstractions"        => "6.35.0.41201",
				"microsoft.web.webview2.core"                 => "1.0.2088.41",
				"microsoft.web.webview2.winforms"             => "1.0.2088.41",
				"microsoft.web.webview2.wpf"                  => "1.0.2088.41",
				"system.collections.immutable"                => "8.0.23.53103",
				"system.composition.attributedmodel"          => "8.0.23.53103",
				"system.composition.convention"               => "8.0.23.53103",
				"system.composition.hosting"                  => "8.0.23.53103",
				"system.composition.runtime"                  => "8.0.23.53103",
				"system.composition.typedparts"               => "8.0.23.53103",
				"system.diagnostics.diagnosticsource"         => "7.0.423.11508",
				"system.io.pipelines"                         => "8.0.23.53103",
				"system.net.http.json"                        => "8.0.23.53103",
				"system.reflection.metadata"                  => "8.0.23.53103",
				"system.text.encoding.codepages"              => "7.0.22.51805",
				"system.text.encodings.web"                   => "8.0.23.53103",
				"system.text.json"                            => "8.0.1024.46610",
				"system.threading.channels"                   => "7.0.22.51805",
				"system.security.cryptography.cng"            => "5.0.20.51904",
				"system.security.cryptography.pkcs"           => "6.0.1923.31806",
				"system.security.cryptography.protecteddata"  => "4.6.25519.3",
				"aps.shared"                                  => "1.0.0.0",
				"aps.syntaxeditor"                            => "1.0.0.0",
				"diffplex"                                    => "1.7.1.0",
				"htmlagilitypack"                             => "1.11.72.0",
				"iced"                                        => "1.20.0.0",
				"microsoft.diasymreader"                      => "1.3.0.63011",
				"microsoft.diasymreader.portablepdb"          => "1.600.21.26207",
				"microsoft.extensions.dependencymodel"        => "3.100.119.60804",
				"newtonsoft.json"                             => "13.0.1.25517",
				"nuget.common"                                => "6.7.1.1",
				"nuget.configuration"                         => "6.7.1.1",
				"nuget.credentials"                           => "6.7.1.1",
				"nuget.frameworks"                            => "6.7.1.1",
				"nuget.packaging"                             => "6.7.1.1",
				"nuget.protocol"                              => "6.7.1.1",
				"nuget.resolver"                              => "6.7.1.1",
				"nuget.versioning"                            => "6.7.1.1",
				"system.formats.asn1"                         => "6.0.21.52210",

				// from manual dependencies:
				"objectlistview"                              => "1.0.0.0",
				"hyperlinq"                                   => "1.0.0.0",
				"nrefactory"                                  => "1.0.0.0",
				"microsoft.msagl"                             => "0.0.0.0",
				"microsoft.msagl.drawing"                     => "0.0.0.0",
				"microsoft.msagl.graphviewergdi"              => "0.0.0.0",
				"dbgshim"                                     => "7.0.8.42301",
				"webview2loader"                              => "1.0.2088.41",
				"system.diagnostics.eventlog"                 => "7.0.22.51805",
				"system.serviceprocess.servicecontroller"     => "7.0.723.27404",
				"system.management"                           => "4.700.19.56404",

				_                                             => null
			};

		public static string? GetInternalAssemblyVersionWPF(string simpleName) => GetInternalAssemblyVersion(simpleName);
		public static string? GetInternalAssemblyVersionXPF(string simpleName) => GetInternalAssemblyVersion(simpleName);

		public static readonly string MaterialL2SFolder   = Path.Combine(SpecialFolders.LocalUserVersioned, "L2S");
		public static readonly string MaterialEFFolder    = Path.Combine(SpecialFolders.LocalUserVersioned, "EF");
		public static readonly string MaterialFSharpFolder = Path.Combine(SpecialFolders.LocalUserVersioned, "F#");

		public static readonly string RuntimeUIAssemblyPath = Path.Combine(SpecialFolders.LocalUserVersioned, "LINQPad.Runtime.UI.dll");
		public static readonly string ChartingAssemblyPath  = Path.Combine(SpecialFolders.LocalUserVersioned, "LINQPad.Windows.Forms.DataVisualization.dll");
		public static readonly string EFCoreAssemblyName    = "LINQPad.Drivers.EFCore";

		/// <summary>
		/// Tracks one assembly that is unpacked on demand into its own folder. The folder counts as
		/// valid only when the dll and its "extracted.ok" marker both exist.
		/// </summary>
		public class Materializer
		{
			public readonly string SimpleName;
			public readonly string MaterializedFolder, MaterializedPath, MaterializedOKPath;
			public bool IsValid { get; private set; }

			public Materializer(string materializedFolder, string simpleName)
			{
				MaterializedFolder = materializedFolder;
				MaterializedPath   = Path.Combine(MaterializedFolder, simpleName + ".dll");
				MaterializedOKPath = Path.Combine(MaterializedFolder, "extracted.ok");

				// Checking the marker as well as the dll matters because the marker is written
				// after the dll. A dll with no marker may be from a write that did not finish, so
				// it is not trusted.
				IsValid = File.Exists(MaterializedPath) && File.Exists(MaterializedOKPath);
			}

			public void Save(byte[] data)
			{
				Retry.LocalFileIO(() =>
				{
					if (!Directory.Exists(MaterializedFolder))
						Directory.CreateDirectory(MaterializedFolder);

					// If another process already wrote the marker, its dll is complete and is left
					// alone. Rewriting it then could collide with a process that has it loaded.
					if (!File.Exists(MaterializedOKPath))
					{
						File.WriteAllBytes(MaterializedPath, data);
						File.WriteAllText(MaterializedOKPath, " ");
					}
				}, 3);

				// This is set even when the write was skipped, since a present marker means the
				// dll is already complete.
				IsValid = true;
			}
		}

		private static object _lock = new object();

		public static Exception? ExtractionError { get; private set; }

		/// <summary>
		/// Runs at most once per process. The flag is set before extraction starts, so if
		/// extraction throws, a later call does not retry. The failure is only recorded in
		/// ExtractionError and never rethrown.
		/// </summary>
		public static void MaterializeAssemblies(bool inMainGUI)
		{
			try
			{
				lock (_lock)
				{
					if (_materialized)
						return;

					_materialized = true;

					ExtractL2SAssemblies       (inMainGUI);
					ExtractEFAssemblies        (inMainGUI);
					ExtractRuntimeUIAssemblies (inMainGUI);
				}
			}
			catch (Exception ex)
			{
				ExtractionError = ex;
			}
		}

		/// <summary>
		/// Only FSharp.Compiler.Service is unpacked to disk on first use. Every other name returns
		/// null, and its bytes are loaded from memory or the framework folder.
		/// </summary>
		public static Materializer? GetJustInTimeMaterializedFolder(string simpleName)
		{
			if (!simpleName.EqualsNoCaseOrdinal("FSharp.Compiler.Service"))
				return null;

			return new Materializer(MaterialFSharpFolder, simpleName);
		}

		private static bool _materialized;

		private static void ExtractRuntimeUIAssemblies(bool inMainGUI)
		{
			var localUserFolder = SpecialFolders.LocalUserVersioned;
			if (!Directory.Exists(localUserFolder))
				Directory.CreateDirectory(localUserFolder);

			var okFile = Path.Combine(localUserFolder, "extracted.ok");
			var newGUIAssemblies = false;

			var folderExists = File.Exists(okFile);

			var path = RuntimeUIAssemblyPath;
			var name = Path.GetFileNameWithoutExtension(path);
			var exists = File.Exists(path);

			// Extraction is skipped when the file and the folder's "extracted.ok" both exist. The
			// main GUI process is the exception: it always decompresses and compares, so a stale
			// cache is brought up to date.
			if ((!exists || !folderExists) || inMainGUI)
			{
				var bytes = DeflateAssembly(name);

				// The file is rewritten only when its bytes differ. This avoids touching a file
				// that another worker process may have loaded.
				if (!exists || !Retry.ReadAllBytes(path).SequenceEqual(bytes))
				{
					Retry.WriteAllBytes(path, bytes);
					newGUIAssemblies = true;
				}
			}

			path = ChartingAssemblyPath;
			name = Path.GetFileNameWithoutExtension(path);
			exists = File.Exists(path);

			if ((!exists || !folderExists) || inMainGUI)
			{
				var bytes = DeflateAssembly(name);

				if (!exists || !Retry.ReadAllBytes(path).SequenceEqual(bytes))
				{
					Retry.WriteAllBytes(path, bytes);
					newGUIAssemblies = true;
				}
			}

			// The marker is written only on a pass that had nothing new to write. After a first
			// extraction it therefore appears on the next run, once the files have been confirmed
			// complete.
			if (!newGUIAssemblies && !folderExists)
				Retry.WriteAllText(okFile, " ");
		}

		private static void ExtractL2SAssemblies(bool inMainGUI)
		{
			var dataFolder = MaterialL2SFolder;
			var okFile = Path.Combine(dataFolder, "extracted.ok");

			if (!Directory.Exists(dataFolder))
				Directory.CreateDirectory(dataFolder);

			var changed = false;
			var folderExists = File.Exists(okFile);

			var resources = LINQPadRuntimeAssembly.GetManifestResourceNames()
				.Where(n => n.StartsWithOrdinal(L2SAssemblyResourcePrefix, true));

			foreach (var resourceName in resources)
			{
				// Strips the resource prefix and the last extension. For example,
				// "LINQPad.assemblies_L2S.Foo-2.bin" becomes "Foo-2".
				var outputFile = Path.ChangeExtension(resourceName[L2SAssemblyResourcePrefix.Length..], null);
				var folder     = dataFolder;

				// A "-" marks a versioned copy. "Foo-2" goes to the subfolder "2" as "Foo.dll", so
				// several versions of one name can sit side by side. The version is taken from the
				// last "-" only.
				if (outputFile.Contains('-'))
				{
					// This assembly is versioned. Ensure the folder exists and strip off the version suffix
					folder = Path.Combine(folder, outputFile[(outputFile.LastIndexOf('-') + 1) ..]);

					if (!Directory.Exists(folder))
						Directory.CreateDirectory(folder);

					outputFile = outputFile[..outputFile.LastIndexOf('-')];
				}

				// This one driver component is stored as an executable, so it keeps the .exe
				// extension. All other components are written as .dll.
				var extension = outputFile.EqualsNoCaseOrdinal("LINQPad.Drivers.LinqToSql.ActiveDirectory") ? "exe" : "dll";
				var outputPath = Path.Combine(folder, outputFile + "." + extension);

				var exists = File.Exists(outputPath);

				if ((!exists || !folderExists) || inMainGUI)
				{
					var bytes = DecompressResource(resourceName, LINQPadRuntimeAssembly);

					if (!exists || !Retry.ReadAllBytes(outputPath).SequenceEqual(bytes))
					{
						Retry.WriteAllBytes(outputPath, bytes);
						changed = true;
					}
				}
			}

			if (!changed && !folderExists)
				Retry.WriteAllText(okFile, " ");
		}

		private static void ExtractEFAssemblies(bool inMainGUI)
		{
			var dataFolder = MaterialEFFolder;
			var okFile = Path.Combine(dataFolder, "extracted.ok");

			if (!Directory.Exists(dataFolder))
				Directory.CreateDirectory(dataFolder);

			var changed = false;
			var folderExists = File.Exists(okFile);

			var shortName = EFCoreAssemblyName;
			var outputPath = Path.Combine(dataFolder, shortName + ".dll");
			var exists = File.Exists(outputPath);

			if ((!exists || !folderExists)  || inMainGUI)
			{
				var bytes = DeflateAssembly(shortName);

				if (!exists || !Retry.ReadAllBytes(outputPath).SequenceEqual(bytes))
				{
					Retry.WriteAllBytes(outputPath, bytes);
					changed = true;
				}
			}

			if (!changed && !folderExists)
				Retry.WriteAllText(okFile, " ");
		}

		/// <summary>
		/// The GUI assembly's copy is looked for first, under the "LINQPad.UI." prefix. If it is
		/// absent, the runtime assembly's copy is used. Dashes in the folder name become
		/// underscores, matching how resource names are stored. Returns null when neither assembly
		/// has the resource.
		/// </summary>
		public static byte[]? DeflateAssembly(string shortName, string folder = "assemblies")
		{
			folder = folder.Replace('-', '_');

			// See if we have a GUI assembly
		    if (LINQPadGuiAssembly != null)
		    {
				var bytes = DecompressResource("LINQPad.UI." + folder + "." + shortName + ".bin", LINQPadGuiAssembly);
				if (bytes != null)
					return bytes;
			}

			return DecompressResource("LINQPad." + folder + "." + shortName + ".bin", LINQPadRuntimeAssembly);
		}

		/// <summary>
		/// With dependency true, reads the runtime's own embedded dependency, stored as
		/// "LINQPad.assemblies_2.&lt;name&gt;.dll" (the set RuntimeAssemblyResolver lists), else the
		/// copy in the default folder.
		/// </summary>
		public static byte[]? DeflateAssembly(string shortName, bool dependency) =>
			dependency ? DecompressResource("LINQPad.assemblies_2." + shortName + ".dll", LINQPadRuntimeAssembly) : DeflateAssembly(shortName);

		/// <summary>
		/// The embedded copy first, then (with trySubDir) the just-in-time materialized folder.
		/// </summary>
		public static Assembly? GetAssembly(AssemblyLoadContext alc, string simpleName, bool trySubDir)
		{
			var bytes = DeflateAssembly(simpleName, true) ?? DeflateAssembly(simpleName);
			if (bytes != null)
				return alc.LoadFromStream(new MemoryStream(bytes));

			var materializer = trySubDir ? GetJustInTimeMaterializedFolder(simpleName) : null;
			return materializer?.IsValid == true ? alc.LoadFromAssemblyPath(materializer.MaterializedPath) : null;
		}

		/// <summary>
		/// Makes the GUI assembly's resources the first place to look for embedded assemblies.
		/// </summary>
		public static void Configure(Assembly guiAssembly) => RuntimeAssemblyResolver.Configure(LINQPadRuntimeAssembly, guiAssembly);

		public static byte[] ReadResource(string resourceName, Assembly assembly)
		{
			using var stream = assembly.GetManifestResourceStream(resourceName)!;
			// The whole stream is read in one call, so a resource of 2 GB or more would overflow
			// the int cast. The "!" means a missing resource throws rather than returning null.
			return new BinaryReader(stream).ReadBytes((int) stream.Length);
		}

		public static byte[]? DecompressResource(string resourceName, Assembly assembly)
		{
			using var outputStream = new MemoryStream();
			return DecompressResourceFromStream(resourceName, outputStream, assembly) ? outputStream.ToArray() : null;
		}

		public static bool DecompressResourceFromStream(string resourceName, Stream outputStream, Assembly assembly)
		{
			var buffer = new byte[65536];
			using var inputStream = assembly.GetManifestResourceStream(resourceName);

			// A missing resource returns false, and the callers above turn that into a null byte
			// array.
			if (inputStream == null)
				return false;

			// Resources are raw deflate data with no gzip header, decompressed 64 KB at a time.
			using var gstream = new System.IO.Compression.DeflateStream(inputStream, System.IO.Compression.CompressionMode.Decompress);

			while (true)
			{
				var count = gstream.Read(buffer, 0, buffer.Length);

				if (count == 0)
					return true;

				outputStream.Write(buffer, 0, count);
			}
		}
	}
}
