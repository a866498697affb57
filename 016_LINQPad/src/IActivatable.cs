namespace LINQPad;

/// <summary>Marks a class that another process may create and drive by name (e.g. the profiler that the GUI starts against a query process).</summary>
internal interface IActivatable { }
