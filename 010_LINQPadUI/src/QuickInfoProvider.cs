/*
 * Supplies quick-info popups for a query editor and manages its own sessions. A hit in the text
 * area becomes a TextRangeContext, which combines symbol info and diagnostics as HTML. A hit on
 * the "Indicator" margin becomes a LineNumberMarginContext, which lists indicator tooltips for
 * that line. SlaveContext shows diagnostics only, placed against an outside UI element.
 * RequestSession runs these contexts directly and returns false, so the base class opens no
 * session of its own. The explicit show methods set leaveOpenUntil 300 ms ahead, and CloseSession
 * ignores close requests until then.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls.Primitives;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using Hyperlinq;
using LINQPad.LanguageServices;
using LINQPad.Threading;
using TextRange = QuaneniaSoftware.Text.TextRange;

namespace LINQPad.UI;

partial class QuickInfoProvider : QuickInfoProviderBase
{
	/// <summary>
	/// UTC deadline; before it passes, CloseSession does nothing.
	/// </summary>
	DateTime leaveOpenUntil;

	QuickInfoProvider() : base("QuickInfoProvider") {}

	public Task<Cancellable<bool>> ShowQuickInfoAndDiagnosticsBSync(QueryEditor editor, int offset, bool isCaret, bool diagnosticsOnly)
	{
		// Only caret-triggered requests get the 300 ms grace; hover-triggered ones do not.
		if (isCaret)
			leaveOpenUntil = DateTime.UtcNow.AddMilliseconds(300);
		return TextRangeContext.Create(editor.ActiveView, offset, isCaret, diagnosticsOnly).ShowBSync();
	}

	public bool ShowDiagnostics(QueryEditor editor, int offset, PlacementMode placementMode, UIElement placementTarget)
	{
		leaveOpenUntil = DateTime.UtcNow.AddMilliseconds(300);
		return SlaveContext.Create(editor.ActiveView, offset, placementMode, placementTarget).Show();
	}

	protected override void CloseSession(IEditorView view, object? existingContext)
	{
		if (DateTime.UtcNow < leaveOpenUntil)
			return;
		base.CloseSession(view, existingContext);
	}

	protected override IEnumerable<Type> ContextTypes =>
		[typeof(TextRangeContext), typeof(LineNumberMarginContext)];

	public override object? GetContext(IHitTestResult hitTestResult)
	{
		// Hits in the text area use their offset; hits on the "Indicator" margin use the hit
		// position's line; any other hit gives no context.
		if (hitTestResult.Type == HitTestResultType.TextArea)
			return GetContext(hitTestResult.View, hitTestResult.Offset);
		else if (hitTestResult.Type == HitTestResultType.ViewMargin && hitTestResult.ViewMargin.Key == "Indicator")
			return new LineNumberMarginContext((QueryEditor) hitTestResult.SyntaxEditor, hitTestResult.Position.Line);
		else
			return null;
	}

	/// <summary>
	/// The hover path passes isCaret false and diagnosticsOnly false, so the full quick info is
	/// fetched.
	/// </summary>
	public override object GetContext(IEditorView view, int offset) =>
		TextRangeContext.Create(view, offset, false, false);

	protected override bool RequestSession(IEditorView view, object context)
	{
		var stopwatch = Stopwatch.StartNew();
		
		// The async show is started without being awaited here, and its task is passed to
		// ReportErrors.
		if (context is TextRangeContext trc)
			trc.ShowBSync().ReportErrors();
		else if (context is LineNumberMarginContext lnmc)
			lnmc.Show();

		stopwatch.Stop();

		// Never opens a standard session because we do our own session management.
		return false;
	}

	/// <summary>The singleton instance for this provider.</summary>
	public static readonly QuickInfoProvider Instance = new();

	record SlaveContext : IQuickInfoContext
	{
		public IEditorView View { get; init; }
		public TextRange Range { get; init; }
		public PlacementMode PlacementMode { get; init; }
		public UIElement PlacementTarget { get; init; }

		/// <summary>
		/// The range is the word around the offset.
		/// </summary>
		public static SlaveContext Create(IEditorView view, int offset, PlacementMode placementMode, UIElement placementTarget) =>
			new(view, view.CurrentSnapshot.GetWordTextRange(offset), placementMode, placementTarget);

		SlaveContext(IEditorView view, TextRange range, PlacementMode placementMode, UIElement placementTarget)
		{
			View = view;
			Range = range;
			PlacementMode = placementMode;
			PlacementTarget = placementTarget;
		}

		public QueryEditor Editor => (QueryEditor) View.SyntaxEditor;

		public bool Show()
		{
			// On Mac, the popup shows only when global tooltip visibility is set to Always.
			if (GlobalConstants.IsMac && GlobalToolTipVisibility.ToolTipVisibility != GlobalToolTipVisibility.Visibility.Always)
				return false;

			var diagnosticMessages = Editor.GetDiagnosticMessagesAt(Range, true, out _);
			// With no diagnostics at the word, nothing is shown and false is returned.
			if (diagnosticMessages == null! || diagnosticMessages.Length == 0)
				return false;

			var diag = string.Join("\n\n", diagnosticMessages);

			var maxWidth = 300.0;

			var workArea = (Window.GetWindow(PlacementTarget) as WindowEx)?.GetScreen()?.GetWpfWorkingArea();

			// The maximum width is half the screen width left beside the target, minus 20, and
			// never below 100. For example, a 1920-wide work area and an 800-wide target give
			// (1920-800)/2-20 = 540.
			if (workArea is { } && PlacementTarget is FrameworkElement pt)
				maxWidth = Math.Max(100, (workArea.Value.Width - pt.ActualWidth) / 2 - 20);

			var session = new QuickInfoSession
			{
				Content = diag.ToTextBlock().WithMaxWidth(maxWidth),
				Context = this,
			};

			Editor.SetQuickInfoSession(session);

			var placementRectangle = new Rect(0, 0, 0, 0);

			// Align it to the same set of horizontall pixels as the editor

			if (PlacementTarget is FrameworkElement fe)
			{
				// The popup is inset 10 px from each side of the target: X is 10 and Width is
				// ActualWidth-20.
				placementRectangle.X += 10;
				placementRectangle.Width = fe.ActualWidth - 20;

				// Hide if the editor pane disappears

				RoutedEventHandler onUnloaded = (_, _) => session.Close(true);
				// Closing the session removes the handler again, so each session unsubscribes the
				// Unloaded handler it added.
				fe.Unloaded += onUnloaded;
				session.Closed += (_, _) => fe.Unloaded -= onUnloaded;
			}

			Editor.QuickInfoSession.Open(View, PlacementMode, PlacementTarget, placementRectangle);

			return true;
		}
	}

	record TextRangeContext : IQuickInfoContext
	{
		public IEditorView View { get; init; }
		public TextRange Range { get; init; }
		public bool DiagnosticsOnly { get; init; }

		public static TextRangeContext Create(IEditorView view, int offset, bool isCaret, bool diagnosticsOnly) =>
			new(view, view.CurrentSnapshot.GetWordTextRange(offset), isCaret, diagnosticsOnly);

		TextRangeContext(IEditorView view, TextRange range, bool isCaret, bool diagnosticsOnly)
		{
			View = view;
			Range = range;
			DiagnosticsOnly = diagnosticsOnly;
		}

		public QueryEditor Editor => (QueryEditor) View.SyntaxEditor;

		public async Task<Cancellable<bool>> ShowBSync()
		{
			// The current watch expression is cleared on every request, including requests that
			// end up showing nothing.
			AutocompletionManager.CurrentWatchExpr = null;

			if (GlobalConstants.IsMac && GlobalToolTipVisibility.ToolTipVisibility != GlobalToolTipVisibility.Visibility.Always)
				return false;

			var quickInfo = DiagnosticsOnly ? null : await Editor.Services.GetQuickInfoBSync(Range.StartOffset, Editor.LocalEvalulator);
			// A cancelled lookup returns default instead of false, which means nothing to show.
			if (quickInfo.IsCancelled)
				return default;

			var diagnosticMessages = Editor.GetDiagnosticMessagesAt(Range, true, out var hasAIFix);

			// Each message is HTML-escaped before the messages are joined with a blank line.
			var diagnostics = diagnosticMessages.Length == 0 ? null : string.Join("<br/><br/>", diagnosticMessages.Select(HtmlContentProvider.Escape));

			if (quickInfo.Value is null && diagnostics is null)
				return false;

			// When both parts exist they are separated by a blank line. Otherwise only the part
			// that exists is used, because the null part adds nothing to the string.
			var combinedInfo =
				quickInfo.Value is not null && diagnostics is not null ? quickInfo.Value + "<br/><br/>" + diagnostics : quickInfo.Value?.ToString() + diagnostics;

			if (diagnostics is not null)
			{
				// Smart-tag and AI-help hints are looked up only when there are diagnostics to
				// show.
				var check = await Editor.SmartTag.CheckSmartTagAtOffsetBSync(Range.StartOffset);
				if (check.IsCancelled)
					return default;
				var aiMsg = hasAIFix ? $"{AllCommands.AIErrorHelp.GetGestureString()} for AI help" : null;

				if (check.Value || aiMsg != null)
				{
					// One extra break separates the hints from the diagnostics, and each hint then
					// adds its own break.
					combinedInfo += "<br/>";
					if (check.Value)
						combinedInfo += "<br/>" + HtmlContentProvider.Escape(Editor.SmartTag.CurrentBulbIndicator.ToolTip);
					if (aiMsg != null)
						combinedInfo += "<br/>" + HtmlContentProvider.Escape(aiMsg);
				}
			}

			var session = new QuickInfoSession
			{
				Content = new CustomHtmlContentProvider(() => combinedInfo).GetContent(),
				Context = this,
			};

			Editor.SetQuickInfoSession(session, quickInfo.Value);
			// The popup is anchored to the word range rather than to a rectangle.
			session.Open(View, Range);

			return true;
		}
	}

	record LineNumberMarginContext(QueryEditor Editor, int LineIndex) : IQuickInfoContext
	{
		public bool Show()
		{
			if (GlobalConstants.IsMac && GlobalToolTipVisibility.ToolTipVisibility != GlobalToolTipVisibility.Visibility.Always)
				return false;
			
			// A line index at or past the current line count is rejected before indicators are
			// read.
			if (LineIndex >= Editor.Document.CurrentSnapshot.Lines.Count) return false;

			var lines = Editor.GetIndicatorsWithToolTip(LineIndex).Select(x => x.ToolTip);
			// Empty tooltips are dropped, and a result made only of whitespace shows nothing.
			var info = string.Join("\n\n", lines.Where(x => !string.IsNullOrEmpty(x)));
			if (string.IsNullOrWhiteSpace(info)) return false;

			var session = new MarginQuickInfoSession(LineIndex)
			{
				Content = new PlainTextContentProvider(info).GetContent(),
				Context = this,
			};
			Editor.SetQuickInfoSession(session);
			
			var placementRectangle = session.GetLineNumberMarginPlacementRectangle(Editor.ActiveView);
			if (!placementRectangle.HasValue) return false;
			
			// The popup opens below the editor's visual element, inside the margin rectangle for
			// this line.
			session.Open(Editor.ActiveView,
				PlacementMode.Bottom,
				Editor.ActiveView.VisualElement,
				placementRectangle.Value);

			return true;
		}
	}
}
