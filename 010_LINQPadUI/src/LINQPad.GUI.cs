using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using AvaloniaUI.Xpf.WpfAbstractions;
using Border = System.Windows.Controls.Border;
using Key = Avalonia.Input.Key;
using KeyGesture = Avalonia.Input.KeyGesture;
using Mouse = System.Windows.Input.Mouse;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Window = System.Windows.Window;

namespace LINQPad.UI
{
	class App : Application
	{
		static App _instance;
		
		public static App Create()
		{
			// The instance is created once. Instance is assigned in the constructor.
			return _instance ?? (_instance = new App());
		}

		public static App Instance { get; private set; }

		App()
		{
			Log.TraceExecution (".ctor");

			Instance = this;
			// A fault that no handler caught goes to the host, which shows the error window (a terminal test fault ends the program).
			DispatcherUnhandledException += (_, e) => { if (e.Exception is TerminalException) return; e.Handled = true; Program.HandleException (e.Exception); };
		}

		protected override void OnStartup (StartupEventArgs e)
		{
			if (Program.InUI)
			{
				var startupWindow = new MainForm (UIProgram.Args.QueryToLoad, UIProgram.Args.Run, UIProgram.Args.HideEditor, UIProgram.Args.Handover);

				startupWindow.Show();
				
				// Activation and focus are only requested off Unix.
				if (!GlobalConstants.IsUnix)
				{
					startupWindow.Activate();
					FocusStartupWindow (startupWindow);
				}
			}

			base.OnStartup (e);

			KeyboardManager.AddGeneralGlobalHandler();
        }
		
		protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
		{
			Settings.IsShuttingDown = true;
			base.OnSessionEnding (e);

			// Send priority runs the close pass ahead of other queued dispatcher work.
			Dispatcher.BeginInvoke ((Action)(() =>
			{
				// Closes windows in the reverse of the order the collection lists them. Each close
				// is wrapped separately so one failure does not stop the others.
				var wins = Windows.OfType<Window>().AsEnumerable().Reverse().ToArray();
				foreach (var win in wins)
					UtilCore.Try (() => win.Close());
			}), DispatcherPriority.Send);
		}

		public class BindingErrorTraceListener : TraceListener
        {
	        public override void Write(string message)
	        {
	        }

	        public override void WriteLine(string message)
	        {
	        }
        }

		internal static void FocusStartupWindow (Window window)
		{

		}
	}

	class LocalGuiWindowEx : WindowEx
	{
		public LocalGuiWindowEx() : base(false) {}
	}

	class LocalDialogWindow : DialogWindow
	{
		public LocalDialogWindow() {}
	}

	class LocalButtonPanel : ButtonPanel
	{
		public LocalButtonPanel() {}
	}

	class LocalContinuousProgressBar : ContinuousProgressBar
	{
		public LocalContinuousProgressBar() {}
	}

	class AvaloniaApp : Avalonia.Application
	{
		public static new AvaloniaApp Current => (AvaloniaApp)Avalonia.Application.Current;
		
		public readonly NativeMenuItem miAbout, miCheckForUpdates, miRestart, miSettings;

		public AvaloniaApp()
		{
			Log.TraceExecution (".ctor");

			Name = "LINQPad";

			Styles.Add(new FluentTheme());
			
			Log.TraceExecution (".ctor");
			// The menu item fields stay null when native menus are off, so callers must check
			// them.
			if (MainMenu.ShouldUseNativeMenus)
			{
				var menu = new NativeMenu
				{
					Items =
					{
						(miAbout = new NativeMenuItem ("About LINQPad")),
						(miCheckForUpdates = new NativeMenuItem ("Check for Updates...")),
						(miRestart = new NativeMenuItem ("Restart")),
						new NativeMenuItemSeparator(),
						(miSettings = new NativeMenuItem ("Settings...") { Gesture = new KeyGesture (Key.OemComma, KeyModifiers.Meta) })
					}
				};

				Log.TraceExecution (".ctor");

				SetValue (NativeMenu.MenuProperty, menu);
				miAbout.Click += (_, _) => AllCommands.ShowAboutDialog.Execute (null, MainForm.Instance);
				miCheckForUpdates.Click += (_, _) => AllCommands.CheckForUpdates.Execute (null, MainForm.Instance);
				miRestart.Click += (_, _) => AllCommands.RestartApplication.Execute (null, MainForm.Instance);
				miSettings.Click += (_, _) => AllCommands.ShowSettings.Execute (null, MainForm.Instance);
				
				Log.TraceExecution (".ctor");
			}

			if (this.TryGetFeature<IActivatableLifetime>() is { } activatableLifetime)
			{
				activatableLifetime.Deactivated += (sender, args) =>
				{
					Log.TraceExecution ("IActivatableLifetime->Deactivated");
					MainForm.Instance?.CurrentQueryControl?.CloseAllPopups();
				};
				
				activatableLifetime.Activated += (sender, args) =>
				{
					Log.TraceExecution ("IActivatableLifetime.Activated: " + args.Kind + " " + ((args as ProtocolActivatedEventArgs)?.Uri));
					
					// Handle file associations
					if (MainForm.Instance is null) return;

					if (args.Kind == ActivationKind.File && args is FileActivatedEventArgs { } fileArgs)
					{
						foreach (var storage in fileArgs.Files)
						{
							// Entries without a local path are skipped.
							if (!String.IsNullOrEmpty (storage?.Path?.LocalPath))
								MainForm.Instance.OpenQuery (storage.Path.LocalPath);
						}
					}
				};
			}
		}

		public static string? SaveAs (Window owner, SaveFileDialog winDialog)
		{
			var dlg = new Avalonia.Controls.SaveFileDialog
			{
				Directory        = winDialog.InitialDirectory,
				InitialFileName  = winDialog.FileName,
				DefaultExtension = winDialog.DefaultExt,
				ShowOverwritePrompt = winDialog.OverwritePrompt,
				Filters          = Filters (winDialog.Filter).ToList(),
				Title            = winDialog.Title
			};

			// A rooted file name overrides InitialDirectory and is split into folder and name, so
			// the dialog opens in that folder.
			if (Path.IsPathRooted (winDialog.FileName))
			{
				dlg.Directory        = Path.GetDirectoryName (winDialog.FileName);
				dlg.InitialFileName  = Path.GetFileName (winDialog.FileName);
			}

			// Blocks the caller on a nested dispatcher frame until the dialog closes. The result
			// is null when no path is chosen.
			return dlg.ShowAsync (XpfWpfAbstraction.GetAvaloniaWindowForWindow (owner)).WaitOnDispatcherFrame();
		}

		/// <summary>
		/// Parses a WPF filter string of alternating name and pattern parts. For example,
		/// "Text|*.txt;*.md|All|*.*" gives "Text" with two extensions, then "All" with one. An
		/// unpaired trailing part is ignored, and an empty input gives no filters.
		/// </summary>
		internal static IEnumerable<FileDialogFilter> Filters(string input)
		{
			var parts = input.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

			for (var i = 0; i < parts.Length - 1; i += 2)
			{
				var name       = parts[i];
				var patterns   = parts[i + 1];
				var extensions = patterns.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

				yield return new FileDialogFilter
				{
					Extensions = extensions,
					Name       = name
				};
			}
		}
	}

	internal static class AvaloniaTrackPadHandler
	{
		public static void AddHandler(Window wpfWindow)
		{
			var window = XpfWpfAbstraction.GetAvaloniaWindowForWindow (wpfWindow);

			// Pinch targets are tried in order: syntax editor, any IZoomable, graph control, then
			// the output browser. The first match wins.
			window.AddHandler(Gestures.PointerTouchPadGestureMagnifyEvent, (o, args) =>
			{
				var elem = (wpfWindow as Visual).HitTestForReal (Mouse.GetPosition (wpfWindow));
				
				if (elem is null) return;
				
				var editor = elem.FindParent<SyntaxEditor>();

				if (editor is not null)
				{
					args.Handled = true;
					
					if (editor is CustomSyntaxEditor cse)
						cse.ZoomLevelVirtual += args.Delta.X;
					else
						editor.ZoomLevel += args.Delta.X;
				}
				else
				{
					var zoomable = elem.FindParent<IZoomable>();
				
					if (zoomable is not null)
					{
						args.Handled = true;
						zoomable.ZoomFactor += args.Delta.X;
					}
					else
					{
						var automaticGraphLayoutControl = elem.FindParent<Microsoft.Msagl.WpfGraphControl.AutomaticGraphLayoutControl>();
						
						if (automaticGraphLayoutControl is not null)
						{
							args.Handled = true;

							var mouse = Mouse.GetPosition (automaticGraphLayoutControl.GraphViewer.GraphCanvas);
							// The graph viewer zooms by twice the pinch delta, anchored at the
							// pointer.
							automaticGraphLayoutControl.GraphViewer.ZoomAbout (automaticGraphLayoutControl.GraphViewer.ZoomFactor + (args.Delta.X * 2), mouse);
						}
#if XPF
						else if 
						(
							(elem as Border)?.Parent is QueryControl.BrowserPanel browserPanel && 
							browserPanel.Browser is OutputWebBrowserXpf xp)
						{
							// This branch leaves Handled unset, so the gesture keeps routing.
							xp.Zoom += args.Delta.X;
						}
#endif
					}
				}
			});
			
			// Tunnel routing lets the wheel handler act before child controls see the event.
			window.AddHandler(InputElement.PointerWheelChangedEvent, (o, args) =>
			{
				if (WheelerDealer.HandleWheelEvent (wpfWindow, args.Delta.X, args.Delta.Y, QuaneniaSoftware.Windows.XPConfig.GetModifiers())) 
					args.Handled = true;
			}, RoutingStrategies.Tunnel);
		}
	}

	class ClearTypeUtil
    {
	    public ClearTypeUtil()
	    {
	    }
    }
}
