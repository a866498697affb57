/*
 * Resolves assemblies for this load context from two sources: compressed copies embedded as
 * manifest resources in LINQPadRuntimeAssembly, and framework copies whose paths come from TPA.Fx.
 * Load first reuses an assembly already in the context, then decompresses the embedded copy
 * through DeflateAssembly and DecompressResource. It then compares the embedded copy's version
 * with the framework file and either loads the embedded copy from its stream, loads the framework
 * file into this context, or returns null to defer to the default context. LINQPadRuntimeAssembly
 * must be set before any load, since resource lookup, the runtime-assembly list and error
 * reporting all read it.
 */
using LINQPad.Reflection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using LINQPad;

namespace ProcessServer;

class LINQPadRuntimeLoadContext : AssemblyLoadContext
{
	internal Assembly LINQPadRuntimeAssembly;

	public LINQPadRuntimeLoadContext() : base("For LINQPad's internal dependencies.")
	{
	}

	protected override Assembly Load(AssemblyName assemblyName)
	{
		// Resolution runs only on runtime major version 5 or later; on earlier versions every request is
		// deferred by returning null.
		if (Environment.Version.Major < 5) return null;

		try
		{
			// Satellite resource assemblies and FSharp assemblies are never resolved here;
			// returning null passes them to default resolution.
			if (assemblyName.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return null;

			if (assemblyName.Name.StartsWith("FSharp.")) return null;

			// If the requested assembly has already been loaded, reuse it:
			var existing = Assemblies.FirstOrDefault(a =>
				a.GetName().Name.Equals(assemblyName.Name, StringComparison.OrdinalIgnoreCase));

			if (existing != null) return existing;

			// path stays null when TPA.Fx has no entry, which the check below treats like a
			// missing file.
			TPA.Fx.TryGetValue(assemblyName.Name, out var path);

			var compressedAssemblyData = DeflateAssembly(assemblyName.Name);

			// Without an embedded resource this context has nothing to offer, so the request falls
			// back to the default context.
			if (compressedAssemblyData == null) return null;

			var stream = new MemoryStream(compressedAssemblyData);

			// No framework copy is available, so the embedded assembly is loaded:
			if (path == null || !File.Exists(path))
				return LoadFromStream(stream);

			// If the embedded version is newer than the framework version, the embedded version wins.
			using (var ar = new FastAssemblyReader(stream, false))
			{
				// For example, an embedded 6.0.1 against a framework 6.0.0 loads the embedded
				// copy; a missing or equal version falls through to the framework checks.
				if (ar.HasMetadata && ar.GetVersion() is { } ver && ver > AssemblyName.GetAssemblyName(path).Version)
				{
					Log("LINQPad.Runtime wins", assemblyName.Name, null, path);
					// Rewinds the stream so that LoadFromStream reads the image from its start
					// after the reader has used it.
					stream.Position = 0;
					return LoadFromStream(stream);
				}
			}

			// If the framework assembly references any of the embedded runtime assemblies, it must be
			// loaded into this context so that those references resolve here.

			if (FastAssemblyReader.GetReferences(path)
				.Where (r => RuntimeAssemblies.Contains (r.Name))
			       .Any())
			{
				Log ("FX wins with reload", assemblyName.Name, null, path);
				return LoadFromAssemblyPath(path);
			}

            Log("FX wins", assemblyName.Name, null, path);
			// Returning null lets the default context load the framework copy.
			return null;
		}
		catch (Exception ex)
		{
			// The error is reported through a public static method found by reflection in the
			// runtime assembly. If that type or method is absent, nothing is reported, and null is
			// returned either way.
			var reportErrorMethod = LINQPadRuntimeAssembly.GetType("LINQPad.ExecutionModel.ProcessServer")?.GetMethod("ReportAssemblyResolutionError", BindingFlags.Static | BindingFlags.Public);
			reportErrorMethod?.Invoke(null, new object[]{ "ProcessServer error while resolving " + assemblyName.FullName + ": " + GetExceptionInfo(ex) });

			return null;
		}
	}

	/// <summary>
	/// A resource named "LINQPad.assemblies.Foo.bin" yields "Foo": the prefix and the last four
	/// characters are stripped. The length check requires at least one character between them.
	/// </summary>
	HashSet<string> GetRuntimeAssemblies() => LINQPadRuntimeAssembly.GetManifestResourceNames()
		.Where(n => n.StartsWith("LINQPad.assemblies.",  StringComparison.OrdinalIgnoreCase) &&
		            n.Length > "LINQPad.assemblies.".Length + 4)
		.Select(n => n[("LINQPad.assemblies.".Length)..^4])
		.ToHashSet(StringComparer.OrdinalIgnoreCase);


	/// <summary>
	/// Static cache, filled once by whichever instance first reads RuntimeAssemblies, and then
	/// shared by all instances.
	/// </summary>
	static HashSet<string> _runtimeAssemblies;

	HashSet<string> RuntimeAssemblies => _runtimeAssemblies ??= GetRuntimeAssemblies();
	
	byte[] DeflateAssembly(string shortName, string folder = "assemblies")
	{
		folder = folder.Replace('-', '_'); // Resource names use underscores in place of hyphens
		return DecompressResource($"LINQPad.{folder}.{shortName}.bin", LINQPadRuntimeAssembly);
	}

	byte[] DecompressResource(string resourceName, Assembly assembly)
	{
		using (var outStream = new MemoryStream())
			return DecompressResourceFromStream (resourceName, outStream, assembly) ? outStream.ToArray() : null;
	}

	bool DecompressResourceFromStream(string resourceName, Stream outputStream, Assembly assembly)
	{
		// Reads in 64 KB chunks until Read returns 0. It returns false only when the resource does
		// not exist.
		var buffer = new byte[0x10000];
		using (var compressStream = assembly.GetManifestResourceStream(resourceName))
		{
			if (compressStream == null) return false;

			using var decompressor = new DeflateStream(compressStream, CompressionMode.Decompress);

			while (true)
			{
				int bytesRead = decompressor.Read(buffer, 0, buffer.Length);
				if (bytesRead == 0) return true;

				outputStream.Write(buffer, 0, bytesRead);
			}
		}
	}

	static string GetExceptionInfo(Exception ex, int depth = 0)
	{
		var stackTrace = ex.StackTrace ?? "";

		var msg = ex.GetType().Name + "\r\n\r\n" + ex.Message + "\r\n\r\n" + stackTrace;

		// Follows at most three nested inner exceptions, and indents each level by two more spaces
		// per depth.
		if (ex.InnerException != null && depth < 3)
			msg += "\r\nINNER: " + GetExceptionInfo(ex.InnerException, depth+1);

		var pad = "".PadRight(depth*2);

		if (pad.Length > 0)
			msg = pad + msg.Replace("\n", "\n" + pad);

		return msg;
	}

	// (Logging code for diagnostic testing.)

	internal static void Log (string msg, string assemblyName, string lpPath, string fxPath)
	{
		if (!ProcessServerProgram.EnableLogging) return;

		var log = "";

		try
		{
			log = AppDomain.CurrentDomain.FriendlyName + " " + Process.GetCurrentProcess().Id  + " " +
				msg + " " + assemblyName + ": ";

			if (fxPath != null)
				log += "FX=" + AssemblyName.GetAssemblyName(fxPath).Version?.ToString() + " ";

			if (lpPath != null)
				log += "LINQPad=" + AssemblyName.GetAssemblyName(lpPath).Version?.ToString();

			log += "\r\n";
		}
		catch (Exception ex)
		{
			// If building the entry fails, for example on an unreadable assembly path, the
			// exception message is written in its place.
			log = ex.Message;
		}

		// Tries up to three times, for example when the log file is briefly locked, and stops
		// after the first successful append.
		for (int i = 0; i < 3; i++)
		{
			try
			{
				File.AppendAllText(ProcessServerProgram.LogFilePath, log);
			}
			catch
			{
				continue;
			}
			break;
		}
	}

	void LogTransitives (IEnumerable<AssemblyName> transitives)
	{
		try
		{
			File.AppendAllText(ProcessServerProgram.LogFilePath, string.Concat(transitives.Select(t => "    " + t.Name + "\r\n")));
		}
		catch { }
	}
}
