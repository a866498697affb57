/*
 * Shows a yes/no dialog listing the direct and transitive packages that are about to be
 * downloaded, with safety details for each one. The constructor builds the layout and fills the
 * grid once, so every row starts as "querying...". It then starts one asynchronous lookup per
 * package id; each finished lookup stores its result in _safetyInfos and calls Populate, which
 * rebuilds the whole grid. ShowSync runs the dialog modally, while ShowAsync shows it modeless on
 * the UI dispatcher and completes when the window closes. Both report _accepted, which only Accept
 * sets.
 */
using LINQPad.NuGetInterop;
using LINQPad.Web;
using NuGet.Packaging.Core;
using NuGet.Protocol.Core.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LINQPad.UI
{
	/// <summary>Prompts the user before downloading NuGet packages.</summary>
	class NuGetPromptWindow : DialogWindow
	{
		Panel panMain;
		Button btnOK, btnCancel;
		ScrollViewer gridParent;

		MissingNuGets _missing;
		bool _modeless;
		bool _accepted;

		/// <summary>
		/// Placeholder only; Populate replaces it in the constructor before the grid is first
		/// built.
		/// </summary>
		DownloadInfo[] _allDownloadInfo = new[] { new DownloadInfo ("System.Reactive", "some dependencies are missing", null!) };
		/// <summary>
		/// Filled as lookups finish and read by Populate with the same case-insensitive comparer.
		/// </summary>
		Dictionary<string, NuGetClient.SafetyInfo> _safetyInfos = new (StringComparer.OrdinalIgnoreCase);

		public static bool ShowSync (string prompt, MissingNuGets missing)
			=> new NuGetPromptWindow(prompt, missing).ShowDialog(true).GetValueOrDefault();

		public static async Task<bool> ShowAsync (string prompt, MissingNuGets missing)
		{
			await WpfServices.UiPostInitCompleteTask.CAF();

            var tcs = TaskCompleter.Create<bool>(false);
			NuGetPromptWindow win = null!;

			Application.Current.Dispatcher.Invoke(() =>
			{
				win = new NuGetPromptWindow(prompt, missing);
				// The result comes from the Closed handler in Show(Action<bool>), so the awaited
				// task finishes only when the window closes.
				win.Show(result => tcs.SetResult(result));
			});

            return await tcs.Task.CAF();
		}
		
		/// <summary>
		/// Modeless mode: _modeless makes Accept close the window itself, and Cancel is wired to
		/// Close because there is no dialog result to set.
		/// </summary>
		public void Show (Action<bool> onComplete)
		{
			_modeless = true;

			btnCancel.Click += delegate { Close(); };
			// Closed fires on every path (Yes, No, the N key, the title bar), so onComplete runs
			// once with false unless Accept ran first.
			Closed += delegate { onComplete?.Invoke(_accepted); };

			Topmost = true;			
			Show();
		}

        public NuGetPromptWindow (string prompt, MissingNuGets missing)
		{
            _missing = missing;
			Title = "Confirm Package Download";
			SizeToContent = SizeToContent.WidthAndHeight;

			Content =
				new DockPanel { Margin = StandardWindowContentMargin }
					.AddChildren(
						ButtonPanel.OKCancel (out btnOK, out btnCancel, true, "_Yes")
							.AddChildren("Download missing packages?".ToTextBlock(wrap: true).LeftAligned().SetMargin (left: 1))
							.SetDock (Dock.Bottom),

						(panMain = new StackPanel()
							.AddChildren(
								prompt.ToTextBlock(wrap: true).SetMargin(left: 1, bottom: 7),
								new Border {
									Child = gridParent = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 350 }
								}.WithContainerAppearance()
									.SetPadding (0, 0, 0, 0).SetMargin(bottom: 7)
							))
					);

			btnCancel.Content = "No";
			Populate();

			// Runs after the first Populate so rows show "querying..." until their results arrive.
			FetchSafetyInfo();

			FocusManager.SetFocusedElement (this, panMain.Children.OfType<IInputElement>().FirstOrDefault());

			// Reactivates the window ten times at 100 ms intervals, about one second in all, and
			// stops as soon as it is closed.
			Loaded += async (s, e) =>
			{
				for (int i = 0; i < 10; i++)
				{
					await Task.Delay(100);
					if (IsClosed) return;

					Activate();
					Focus();
				}
			};
		}

		public override void Accept()
		{
			// Set before closing so the Closed handler reports true.
			_accepted = true;

			if (_modeless) Close();
			else base.Accept();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// With ModifierKeys None = 0 and Alt = 1, this accepts no modifier or Alt alone;
			// combinations with Ctrl or Shift fall through.
			if (KeyboardManager.Modifiers <= ModifierKeys.Alt)
            {
				if (e.Key == Key.Y)
				{
                    e.Handled = true;
					Accept();
				}
                else if (e.Key == Key.N)
                {
                    e.Handled = true;
                    Close();
                }
            }

            base.OnKeyDown(e);
		}

        void FetchSafetyInfo()
        {
            var cacheContext = new SourceCacheContext();
            // Starts at one so the context stays open until the loop below has started every lookup.
            int pending = 1;

            // Union drops ids repeated across the direct and transitive lists, so each id gets one
            // lookup.
            var allPackages = _missing.DirectReferences.Select(p => p.MainPackageRef.ID)
				.Union(_missing.Transitives.Select(t => t.Id));

            foreach (var id in allPackages)
            {
                if (IsClosed) break;
                pending++;
                FetchOne(id);
            }

            // Releases the starting count. Example: two lookups make pending 3, and it drops to 2
            // here, so the last lookup to finish disposes the context. If none were started, it
            // disposes now.
            if (--pending == 0) cacheContext.Dispose();

            async void FetchOne(string id)
            {
                // OnAnyError turns a failed lookup into null, which keeps this async void method
                // from throwing.
                var pi = await NuGetClient.Default.GetPackageSafetyInfoAsync(id, cacheContext).OnAnyError(null);
                // Decrements before the IsClosed check so the context is still disposed after the
                // window closes.
                if (--pending == 0) cacheContext.Dispose();
                if (IsClosed) return;

                // A failed lookup gets "?" as its authors, so its row stops showing "querying...".
                pi ??= new NuGetClient.SafetyInfo(null, "?", null, null, null);
                _safetyInfos[id] = pi;

                Populate();
            }
        }

		void Populate ()
		{
			// Downloaded direct references are flagged as missing dependencies, and a transitive
			// with a version shows the version it needs.
			_allDownloadInfo = _missing.DirectReferences.Select(p => (p.MainPackageRef.ID.ToString(), p.IsDownloaded ? "(missing dependencies)" : null))
				.Concat(_missing.Transitives.Select(t => (t.Id, t.Version == null ? null : $"(need version {t.Version})")))
				.Select(pair => new DownloadInfo (pair.Item1, pair.Item2, _safetyInfos.TryGetValue(pair.Item1, out var si) ? si : null)).ToArray();

			gridParent.Content = CreateGrid();
		}

		Grid CreateGrid()
        {
			// A fixed 15-pixel gap, not a star size; the odd columns are gaps and the data sits in
			// columns 0, 2, 4, 6, 8 and 10.
			var star = new GridLength(15);

			var grid = new Grid()
				.AddColumnDefinitions(GridLength.Auto, star, new (220), new (5), GridLength.Auto, star, GridLength.Auto, star, GridLength.Auto, star, GridLength.Auto);

			grid.ColumnDefinitions[2].MinWidth = 100;

			grid.Margin = new(7, 5, 7, 5);

			grid.AddRowDefinitions(GridLength.Auto)
			 .AddChildren(
				 "Package".ToTextBlock(bold: true).SetRowColumn(0, 0),
				 "Authors".ToTextBlock(bold: true).SetRowColumn(0, 2),
				 "Downloads".ToTextBlock(bold: true).SetRowColumn(0, 4).SetMargin(left: 20),
				 "Releases".ToTextBlock(bold: true).SetRowColumn(0, 6),
				 "Since".ToTextBlock(bold: true).SetRowColumn(0, 8)
			 );

			// Three-pixel spacer rows alternate with data rows, so data rows land on 2, 4, 6 and
			// so on, hence row += 2.
			grid.AddRowDefinitions(new GridLength(3));

			int row = 2;

            foreach (var di in _allDownloadInfo)
            {
				// Counts below 1,000,000 show in red. A first-release year counts as recent, and
				// shows red, when it is greater than this year minus 2: in year Y, Y and Y-1 are
				// red and Y-2 is not. The id becomes a link only when a project URI is known.
				grid.AddRowDefinitions(GridLength.Auto)
					.AddChildren(
						di.SafetyInfo?.ProjectUri == null ? 
							di.ID.ToTextBlock().SetRowColumn(row, 0) : 
							new WpfLinkLabel (() => WebHelper.LaunchBrowser(di.SafetyInfo.ProjectUri.ToString())) { Text = di.ID }.SetRowColumn (row, 0),

						(di.SafetyInfo == null ? "querying..." : di.SafetyInfo.Authors).ToTextBlock(wrap: true).SetRowColumn(row, 2),
						di.SafetyInfo?.DownloadCount?.Pipe (v => v.ToString("N0").ToTextBlock(false).BindToTheme(TextBlock.ForegroundProperty, v < 1000000 ? "RedTextBrush" : "WindowTextBrush").SetRowColumn (row, 4)).RightAligned(),
						di.SafetyInfo?.ReleaseCount?.Pipe(v => v.ToString().ToTextBlock().SetRowColumn(row, 6).RightAligned()),
						di.SafetyInfo?.YearFirstReleased?.Pipe (v => v.ToString().ToTextBlock().SetRowColumn(row, 8).BindToTheme(TextBlock.ForegroundProperty, di.SafetyInfo?.YearFirstReleased > DateTime.Now.Year - 2 ? "RedTextBrush" : "WindowTextBrush").RightAligned()),
						di.Message?.Pipe(v => v.ToTextBlock().SetRowColumn(row, 10))
					);

				grid.AddRowDefinitions(new GridLength(3));
					
                row += 2;
            }

			return grid;
        }

		record DownloadInfo(string ID, string Message, NuGetClient.SafetyInfo SafetyInfo);
    }
}
