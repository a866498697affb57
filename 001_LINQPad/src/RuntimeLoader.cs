using System.Runtime.Loader;
using LINQPad.Loader;

namespace LINQPad;

/// <summary>
/// Starts the GUI for the launcher: loads LINQPad.GUI from the launcher's folder, configures the
/// loaders, unpacks the embedded assemblies, hands the command line to the GUI's UIProgram and runs
/// the GUI's App. Returns the exit code; throws FileNotFoundException when the GUI assembly, or the
/// desktop runtime (WPF) that its App needs, is missing.
/// </summary>
public static class RuntimeLoader
{
	public static int Start(string[] args)
	{
		var guiAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "LINQPad.GUI.dll"));

		Program.InUI = true;
		HostLoadContext.ConfigureLocal(AssemblyLoadContext.Default, guiAssembly);
		InternalAssemblyExtractor.MaterializeAssemblies(inMainGUI: true);

		guiAssembly.GetType("LINQPad.UIProgram", true).GetMethod("Init").Invoke(null, [args]);
		var app = guiAssembly.GetType("LINQPad.UI.App", true).GetMethod("Create").Invoke(null, null);
		return (int)app.GetType().GetMethod("Run", Type.EmptyTypes).Invoke(app, null);
	}
}
