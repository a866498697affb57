/*
 * Shows a themed "SQL Results" heading above a bordered results browser in a panel that ignores
 * mouse input. New HTML replaces the browser's content. ApplyTheme passes theme changes on to the
 * browser.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LINQPad.Threading;

namespace LINQPad.UI
{
	internal class SideChannelResults : DockPanel
	{
		public IOutputWebBrowser Browser { get; private set; }

		public async Task SetHtmlBSync (string html)
		{
			_html = html;

			// The FIFO lock keeps overlapping calls in order, so one call's clear and append
			// cannot interleave with another's.
			using (await _asyncLock.EnterAsync())
			{
				await Browser?.ClearContentBSync();
				Browser?.AppendContent (html);
			}
		}

		AsyncFifoLock _asyncLock = new AsyncFifoLock();
		string _html = null;

		public SideChannelResults()
		{
			Background = Brushes.Transparent;
			// Hit testing is off, so neither the panel nor the browser inside it receives mouse
			// input.
			IsHitTestVisible = false;

			this.AddChildren (
				"SQL Results".ToTextBlock(isHeading: true)
					.SetDock (Dock.Top)
					.SetMargin (3, 1, 3, 6).BindToTheme (TextBlock.ForegroundProperty, "GreenTextBrush"),
				new Border
				{
					BorderThickness = new Thickness (1),
					Child = (UIElement)((ISimpleWebBrowser)(Browser = IResultsWebBrowser.Create())).AsControl()
				}.BindToTheme (Border.BorderBrushProperty, "BorderBrushMainWindow")
			);
		}

		public void ApplyTheme (bool init)
		{
			Browser?.ApplyTheme (init);
		}
	}
}
