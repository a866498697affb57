using LINQPad.ExecutionModel.Debugging;
using LINQPad.UI.Debugger;

namespace LINQPad.UI;

/// <summary>
/// The query's debugging: its breakpoints (lines of the query, toggled in the editor), the debug commands' targets, and
/// the Debugger panel, whose pages show the debug session's messages (such as why the debugger could not attach) and
/// the breakpoints.
/// </summary>
partial class QueryControl
{
	readonly DebugTabControl _debugTabs = new();
	readonly TextBox _debugMessages = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	readonly ListBox _breakpointList = new() { BorderThickness = new Thickness() };

	void InitDebugger()
	{
		_debugTabs.TabPages.Add (new DebugTabItem { Header = "Session", RealContent = _debugMessages });
		_debugTabs.TabPages.Add (new DebugTabItem { Header = "Breakpoints", RealContent = _breakpointList });
		_debugTabs.SelectedIndex = 0;
		_outputToolBar.btnDebug.Click += (_, _) => SelectDebugPanel();
		// On the thread that attached (or failed to).
		_runner.DebugError += (ex, showUser) => { if (showUser) Dispatcher.BeginInvoke (() => ShowDebugMessage (ex.Message)); };
	}

	/// <summary>The debugger of the running query, while the query is paused (at a breakpoint, a step or an exception).</summary>
	public DebugProcess PausedDebugProcess => _runner.DebugProcess is { UserPaused: true } p ? p : null;

	public void SelectDebugPanel() => SelectOutput (_outputToolBar.btnDebug);

	/// <summary>Adds the message to the Debugger panel's session page, and shows it.</summary>
	void ShowDebugMessage (string message)
	{
		_debugMessages.AppendText (message + Environment.NewLine);
		_debugTabs.SelectedIndex = 0;
		SelectDebugPanel();
	}

	/// <summary>The lines that hold a breakpoint: those of the editor's breakpoint indicators, which move with the text.</summary>
	int[] BreakpointLines => TagManager.Breakpoints.Select (r => r.VersionRange.Translate (Editor.Document.CurrentSnapshot).StartLine.Index).Distinct().Order().ToArray();

	/// <summary>Sets or clears a breakpoint on the caret's line (its indicator in the editor).</summary>
	public void ToggleBreakpoint()
	{
		var snapshot = Editor.Document.CurrentSnapshot;
		var line = snapshot.Lines[Editor.ActiveView.Selection.CaretPosition.Line];
		var existing = TagManager.Breakpoints.Where (r => r.VersionRange.Translate (snapshot).StartLine.Index == line.Index).ToArray();
		foreach (var r in existing) TagManager.Breakpoints.Remove (r);
		if (existing.Length == 0) TagManager.Breakpoints.Add (line, new EditorTagging.BreakpointIndicator (line.Index));
		_breakpointList.ItemsSource = BreakpointLines.Select (l => "Line " + (l + 1)).ToArray();
	}

	/// <summary>
	/// Steps the paused query (into calls, over them, or out of the method); when nothing runs, runs the query under the
	/// debugger, paused at its start.
	/// </summary>
	public void Step (bool stepInto, bool stepOut)
	{
		if (PausedDebugProcess is { } debugProcess) debugProcess.Step (stepInto, stepOut).ReportErrors();
		else if (!IsRunning) Run (false, breakImmediately: true);
	}

	/// <summary>Runs the query without the debugger, whatever its breakpoints; a paused query is let go and runs on without it.</summary>
	public void ExecuteWithoutDebugger()
	{
		if (PausedDebugProcess is { } debugProcess) debugProcess.DetachAsync().ReportErrors();
		else if (!IsRunning) Run (!UserOptions.Instance.DisableExecuteSelection, withoutDebugger: true);
	}
}
