namespace LINQPad.ExecutionModel;

/// <summary>
/// A form that a query shows as a plug-in of the output (in the UI assembly, a WinForms Form): the query runtime
/// hands it to the UI services to run its message loop.
/// </summary>
interface IPluginForm
{
}
