using System.Diagnostics;

namespace LINQPad.Diagnostics;

/// <summary>
/// Writes timed way-points of one named activity to the log, when performance logging is enabled.
/// </summary>
public class PerformanceLogger
{
	public static bool Enabled { get; set; }

	public readonly string Name;

	public PerformanceLogger(string name) => Name = name;

	public void Write(string wayPoint, Stopwatch sw, Task task)
	{
		var text = Name + ": " + wayPoint;
		if (sw != null) text += " " + sw.ElapsedMilliseconds + "ms";
		if (task != null) text += " (" + task.Status + ")";
		LogCore.Write(text);
	}
}
