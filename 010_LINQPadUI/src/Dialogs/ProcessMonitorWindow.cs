/*
 * A single-instance window that lists the host process and its script processes with memory, CPU
 * time, startup latency and cache status, refreshing every 500 ms. ShowInstance creates the window
 * on first use and reuses it afterwards. OnClosed clears the static instance so the next call
 * builds a fresh one. The constructor builds the layout and starts UpdateData, an async loop that
 * resumes on the window's thread after each delay, rebuilds the rows from ProcessClient on each
 * pass, and stops once the window has closed. Each row is a ProcessInfo whose values are fixed
 * when the row is built.
 */
using System.Diagnostics;
using LINQPad.ExecutionModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Label = System.Windows.Controls.Label;
using ListView = System.Windows.Controls.ListView;
using TextBox = System.Windows.Controls.TextBox;

namespace LINQPad.UI.Dialogs;

partial class ProcessMonitorWindow : WindowEx
{
	/// <summary>
	/// The open window, or null when none exists; ShowInstance reads and sets it, and OnClosed
	/// resets it.
	/// </summary>
	static ProcessMonitorWindow? _instance;

	public static void ShowInstance()
	{
		// Read before ??= assigns, because afterwards the field is never null and a reused window
		// could not be told from a new one.
		var isNew = _instance is null;
		_instance ??= new();
		_instance.Show();
		_instance.Activate();

		if(! isNew)
		{
			// Hack! Kludge! Without this, if the process monitor re-opens after being hidden by a user's script, it doesn't show in front
			_instance.Topmost = true;
			_instance.Topmost = false;
		}
	}
	
	ListView lv = null!;
	StatusBar   bar           = null!;
	TextBox     txtHits       = null!;
	TextBox     txtMisses     = null!;
	TextBox     txtHostManaged = null!;
	CheckBox    chkTopmost    = null!;

	/// <summary>
	/// Set by OnClosed and checked before each pass of UpdateData, so after closing only the
	/// pending delay finishes.
	/// </summary>
	bool _closed;

	public ProcessMonitorWindow()
		: base(false)
	{
		Title = "LINQPad Process Monitor";
		// Base size 450 by 750 scaled by the theme zoom; at a zoom of 1.5 the window opens at 675
		// by 1125.
		Height = 450 * ThemerX.CombinedZoom;
		Width  = 750 * ThemerX.CombinedZoom;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		this.EnableGlobalCommands();

		Content = new DockPanel().AddChildren(
			                        bar = new StatusBar().SetDock(Dock.Bottom).AddChildren(
				                              new Label { Content = "Process cache hits" },
				                              txtHits = new TextBox { IsReadOnly = true, Padding = new Thickness(3) },
				                              new Label { Content = "Process cache misses", Margin = new Thickness(8, 0, 0, 0) },
				                              txtMisses = new TextBox { IsReadOnly = true, Padding = new Thickness(3) },
				                              new Label { Content = "Host Managed", Margin = new Thickness(8, 0, 0, 0) },
				                              txtHostManaged = new TextBox { IsReadOnly = true, Padding = new Thickness(3), MinWidth = 70 },
				                              new StatusBarItem
				                              {
					                              Content = chkTopmost = new CheckBox
					                              {
						                              Content = "Always on top", Margin = new Thickness(3, 0, 8, 0),
					                              },

					                              HorizontalAlignment = HorizontalAlignment.Right,
				                              }), lv = new())
			;

		// Each column binds to a ProcessInfo property through nameof, so a renamed record
		// parameter breaks the build instead of silently blanking a column.
		lv.View = new GridView().AddColumns(
			new GridViewColumn { Header = "PID", DisplayMemberBinding  = new Binding(nameof(ProcessInfo.PID)) },
			new GridViewColumn { Header = "CLR", DisplayMemberBinding  = new Binding(nameof(ProcessInfo.RuntimeVersion)) },
			new GridViewColumn { Header = "Description", DisplayMemberBinding = new Binding(nameof(ProcessInfo.Description)) },
			new GridViewColumn { Header = "MB", DisplayMemberBinding         = new Binding(nameof(ProcessInfo.Memory)) },
			new GridViewColumn { Header = "CPU Time", DisplayMemberBinding   = new Binding(nameof(ProcessInfo.ProcessorTime)) },
			new GridViewColumn { Header = "Startup Latency", DisplayMemberBinding   = new Binding(nameof(ProcessInfo.StartupTime)) },
			new GridViewColumn { Header = "Messages", DisplayMemberBinding   = new Binding(nameof(ProcessInfo.Messages)) },
			new GridViewColumn { Header = "Hit?", DisplayMemberBinding        = new Binding(nameof(ProcessInfo.CacheHit)) }
		);

		lv.EnableSmartColumnSizing(null, 100, double.NaN, double.NaN, 80, double.NaN, double.NaN, double.NaN, double.NaN);

		// IsChecked is dereferenced without a null check because clicking a two-state check box
		// leaves it true or false.
		chkTopmost.Click += (_, _) => Topmost = chkTopmost.IsChecked!.Value;

		// Started without awaiting; the loop runs until OnClosed sets _closed.
		UpdateData();
	}

	partial record ProcessInfo(Process? Process, string PID, string Description, string RuntimeVersion, long? Memory, string ProcessorTime, string StartupTime, int? Messages, string CacheHit)
	{
		/// <summary>
		/// A row as the monitor lists it: the PID, working set in MB and CPU time read from the process (blank once it
		/// has exited), the times formatted by ToString, and "Yes" for a process that came from the cache.
		/// </summary>
		public ProcessInfo(string description, Process? process, string? runtimeVersion, TimeSpan? startupTime, int? messages, bool cacheHit)
			: this(process, process?.Id.ToString() ?? "", description, runtimeVersion ?? "", Live(process)?.WorkingSet64 / 1024 / 1024,
				ToString(Live(process)?.TotalProcessorTime), ToString(startupTime), messages, cacheHit ? "Yes" : "") { }

		/// <summary>
		/// Refreshing makes the working set and CPU time current; a null result for a missing or
		/// exited process leaves those columns blank.
		/// </summary>
		static Process? Live(Process? p)
		{
			if (p is null || p.HasExited) return null;
			p.Refresh();
			return p;
		}

		/// <summary>
		/// Minutes are not capped at 59: 1 h 2 min 3.045 s gives TotalMinutes 62, so the text is
		/// 62:03.045.
		/// </summary>
		static string ToString(TimeSpan? ts) => !ts.HasValue ? "" : ((int)ts.Value.TotalMinutes) + ":" + ts.Value.Seconds.ToString("D2") + "." + ts.Value.Milliseconds.ToString("D3");
	}
	
	protected override void OnClosed(EventArgs e)
	{
		MainForm.Instance?.Activate();
		_closed = true;
		base.OnClosed(e);
		// Cleared so the next ShowInstance creates a new window, since a closed WPF window cannot
		// be shown again.
		_instance = null;
	}

	async void UpdateData()
	{
		// One Process object for the host, reused by every pass and disposed when the loop ends.
		using var us = Process.GetCurrentProcess();

		while(! _closed)
		{
			txtHits.Text   = ProcessClient.CacheHits.ToString();
			txtMisses.Text = ProcessClient.CacheMisses.ToString();
			
			// Integer division truncates to whole MB: 5,500,000 bytes becomes 5371 KB, then 5 MB.
			txtHostManaged.Text = (GC.GetTotalMemory(false) / 1024 / 1024).ToString() + " MB";

			// Null when the host has no recorded assembly-load time, which leaves the Host row's
			// latency blank.
			var hostLatency = HostLoadContext.TimeSpentLoadingAssemblies is { } ms ? TimeSpan.FromMilliseconds(ms) : default(TimeSpan?);
			
			// Script processes are sorted by description, their message and result counts are
			// summed, and the host row is put first.
			var active = ProcessClient.GetActiveInstances().OrderBy(p => p.Description).Select(p =>
					new ProcessInfo(p.Description, p.Process, p.RuntimeVersion, p.StartupTime, p.MessagesReceived + p.ResultsReceived, p.CacheHit))
				.Prepend(new ProcessInfo("Host", us, Environment.Version.MajorMinorString(), hostLatency, null, false));

			var def = ProcessClient.GetDefaultCachedLauncherProcess();
			var nonDef = ProcessClient.GetNonDefaultCachedLauncherProcess();

			// Cached launchers, when present, come after the script processes and have no latency,
			// message count or cache flag.
			if(def           is not null)
				active = active.Append(
					new ProcessInfo("(cached launcher #1)", def?.Process, def?.Isolator?.FrameworkResolver?.MajorMinorString, null, null, false));

			if(nonDef is not null)
				active = active.Append(
					new ProcessInfo("(cached launcher #2)", nonDef?.Process, nonDef?.Isolator?.FrameworkResolver?.MajorMinorString, null, null, false));
				
			// Selection and keyboard focus are read before ItemsSource is replaced, because the
			// new list does not keep them.
			var last = (lv.SelectedItem as ProcessInfo)?.Process;
			var focused = lv.IsKeyboardFocusWithin;
				
			lv.ItemsSource = active;

			if(last is not null)
			{
				// Matched by Process rather than by row, since every pass builds new rows; if the
				// process is gone, the selection becomes null.
				lv.SelectedItem = active.FirstOrDefault(p => p.Process == last);

				if(focused) lv.FocusSelectedItem(true);
			}


			// If the window closes during this wait, the loop ends at its next check of _closed.
			await Task.Delay(500);
		}
	}
}
