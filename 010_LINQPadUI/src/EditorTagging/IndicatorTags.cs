/*
 * Defines the gutter glyphs and one classification tag for the syntax editor: light-bulb
 * suggestions, diagnostic bars, breakpoints, numbered bookmarks, instruction-pointer arrows and
 * runtime-error marks. Each indicator overrides DrawGlyph to paint inside the bounds rectangle the
 * editor hands it, picking colors from the current theme. IPIndicatorTag also keeps an opacity
 * that AutoFade lowers in steps, pushing each change to its tagger as a TagsChanged event over the
 * tag's own range and finally removing itself. Clickable indicators pair CanClick with OnClick,
 * and tooltip indicators expose their text through ToolTip.
 */
using System;
using System.Windows;
using System.Windows.Media;
using QuaneniaSoftware.Text;
using QuaneniaSoftware.Text.Tagging;
using QuaneniaSoftware.Text.Tagging.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Controls.Rendering;
using QuaneniaSoftware.Windows.Input;
using LINQPad.LanguageServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using System.Linq;

#nullable enable

namespace LINQPad.UI.EditorTagging;

/// <summary>
/// Base for light-bulb indicators: the image depends on Kind, CanClick accepts every button, and
/// subclasses decide what a click does.
/// </summary>
abstract class BulbLineIndicator : IndicatorTagBase, IClickableIndicator, IIndicatorWithToolTip
{
	public readonly SuggestionKind Kind;

	public BulbLineIndicator(string message, SuggestionKind kind)
	{
		ToolTip = message;
		Kind = kind;
	}

	public override void DrawGlyph(TextViewDrawContext context, ITextViewLine viewLine, TagSnapshotRange<IIndicatorTag> tagRange, Rect bounds)
	{
		var pt = GetLocation(bounds);
		pt.X++;
		// Any SuggestionKind other than the three tested here falls through to the screwdriver
		// image.
		context.DrawImage(pt,
			Kind == SuggestionKind.LINQPadSpecific ? WpfImages.LightBulb
			: Kind == SuggestionKind.CodeFixWarning ? WpfImages.IntellisenseLightBulbWarning
			: Kind == SuggestionKind.CodeFixError ? WpfImages.IntellisenseLightBulbError
			: WpfImages.Screwdriver);
	}

	public bool CanClick(InputPointerButtonKind buttonKind) => true;
	public abstract bool OnClick(InputPointerButtonKind buttonKind);
	public string? ToolTip { get; private set; }
}

class DiagnosticIndicator : IndicatorTagBase, IIndicatorWithToolTip
{
	public DiagnosticIndicator(bool isError, string message)
	{
		this.isError = isError;
		this.message = message;
	}

	public string ToolTip => message;

	public override void DrawGlyph(TextViewDrawContext context, ITextViewLine viewLine, TagSnapshotRange<IIndicatorTag> tagRange, Rect bounds)
	{
		// Shifts 2 px left and keeps a seventh of the width, so a 14 px wide margin cell gives a 2
		// px bar.
		bounds.X -= 2;
		bounds.Width /= 7;
		context.FillRectangle(bounds, (isError ? ThemerX.ErrorLine : ThemerX.WarningLine).ToBrush());
	}

	readonly bool isError;
	readonly string message;
}

class BreakpointIndicator : BreakpointIndicatorTag
{
    public BreakpointIndicator(int line) => LineAtCompilation = line;

	public int LineAtCompilation;

	public override void DrawGlyph(TextViewDrawContext context, ITextViewLine viewLine, TagSnapshotRange<IIndicatorTag> tagRange, Rect bounds)
	{
		// Insets 2 px per side, then trims the height by half the height-width difference at top
		// and bottom to make a circle; a 16x20 cell becomes 12x16, aspectDeflation is 2, and the
		// result is 12x12.
		bounds.Inflate(-2, -2);
		var aspectDeflation = (bounds.Height - bounds.Width) / 2;
		bounds.Inflate(0, -aspectDeflation);

		var pinkOrange = ThemerX.IsDark ? ThemerX.RedText : Color.FromRgb(230, 130, 90);

		// A filled circle marks an enabled breakpoint and an outlined circle a disabled one.
		if (IsEnabled)
			context.FillEllipse(bounds, pinkOrange);
		else
			context.DrawEllipse(bounds, pinkOrange, LineKind.Solid, 1);
	}
}

public class ViFindTag() : ClassificationTag(Classifications.ViFind);

class NumberedBookmarkIndicatorTag(int number) : BookmarkIndicatorTag
{
	public readonly int Number = number;

	public override void DrawGlyph(TextViewDrawContext context, ITextViewLine viewLine, TagSnapshotRange<IIndicatorTag> tagRange, Rect bounds)
	{
		var isLightTheme = context.View.IsDefaultBackgroundColorLight;

		Pennant(bounds, context, isLightTheme);

		// containBounds keeps the full cell for sizing the font (0.65 of its width, 13 for a 20 px
		// cell), while bounds is inset 29% per side horizontally and 14% vertically to place the
		// digit.
		var containBounds = bounds;
		bounds.Inflate(-bounds.Width * 0.29, -bounds.Height * 0.14);

		var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(context.View.VisualElement);
		context.PlatformRenderer.DrawText(
			new FormattedText(Number.ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Verdana"), FontStyles.Normal, FontWeights.Bold, default), containBounds.Width * 0.65, Brushes.White, dpiScale.PixelsPerDip),
			bounds.Location);
	}

	void Pennant(Rect bounds, TextViewDrawContext context, bool isLightTheme)
	{
	    var pt = GetLocation(bounds);

	    Color darkish;
	    // Both branches also assign darkish, so fill and outline share one translucent color:
	    // black at alpha 96 on a light background, white at alpha 80 on a dark one.
	    Color fill = isLightTheme ?
	        darkish = Color.FromArgb(96, 0, 0, 0) :
	        darkish = Color.FromArgb(80, 255, 255, 255);

	    var geometry = new PathGeometry();
		// Closed outline from x -1 to 9.5 and 14 high whose bottom edge rises to a notch at (5,
		// 12), giving the pennant its forked tail.
		geometry.Figures.Add(new PathFigure(new Point(-1, 0), new PathSegment[]
		{
			new LineSegment(new Point(9.5, 0), true),
			new LineSegment(new Point(9.5, 14), true),
			new LineSegment(new Point(9.5 - 4.5, 14 - 2), true),
			new LineSegment(new Point(-1, 14), true),
		}, true));

        // The same offset goes to the fill and the outline so the two line up.
        int originX = 4;
        int originY = 2;
    	context.FillGeometry(new Point(pt.X + originX, pt.Y + originY), geometry, fill);
    	context.DrawGeometry(new Point(pt.X + originX, pt.Y + originY), geometry, darkish, LineKind.Solid, 1);
	}
}

/// <summary>
/// Instruction-pointer marker: a thread image for worker lines, otherwise an arrow whose shape and
/// color show top of stack, async or lower frame.
/// </summary>
class IPIndicatorTag : IndicatorClassificationTagBase, IClickableIndicator, IIndicatorWithToolTip
{
	static Color MidGreen = Color.FromRgb(100, 210, 100);
	static Color MidPurple = Color.FromRgb(210, 150, 225);
	static Color MidYellow = Color.FromRgb(255, 199, 51);

    public IPIndicatorTag(IndicatorClassificationTaggerBase<IndicatorClassificationTagBase> tagger, int line, bool isTopStack, bool isAsync, bool isLiveExecutionTracking, bool isWorker, string? workerThreadID = null, Action? workerClick = null)
	{
		this.tagger = tagger;
		this.line = line;
		this.isTopStack = isTopStack;
		this.isAsync = isAsync;
		this.isLiveExecutionTracking = isLiveExecutionTracking;
		this.isWorker = isWorker;
		this.workerThreadID = workerThreadID;
		this.workerClick = workerClick;
		// Live-tracking arrows start partly transparent.
		_opacity = isLiveExecutionTracking ? 0.8 : 1.0;
		_autoFading = false;
	}

	/// <summary>
	/// Built on the first call and cached in a static field, so every instance shares one geometry.
	/// </summary>
	static Geometry GetTopStackPointerGeometry()
	{
		if (_topStackPointerGeometry != null) return _topStackPointerGeometry;

		var t = PathGeometry.Parse("F1M7.5,13.5v-3h-6v-6h6v-3l6,6Z");

		var group = new GeometryGroup
		{
			Transform = new ScaleTransform(0.9, 0.8, 14, 8)
		};
		group.Children.Add(t);

		return _topStackPointerGeometry = group;
	}

	static Geometry GetLowerStackPointerGeometry()
	{
		if (_lowerStackPointerGeometry != null) return _lowerStackPointerGeometry;

		var t = PathGeometry.Parse("F1M9.5,13V10.5C8.388,10.5,2.85,9.237,2, 3.151A11.778,11.778,0,0,0,9.5,6.5V4L14,8.5Z");

		var group = new GeometryGroup
		{
			Transform = new ScaleTransform(0.9, 0.9, 12, 8)
		};
		group.Children.Add(t);

		return _lowerStackPointerGeometry = group;
	}

	public override IClassificationType? ClassificationType => null;

	public bool IsTopStack => isTopStack;

	public bool IsAsync => isAsync;

	public bool IsWorker => isWorker;

	public bool IsLiveExecutionTracking => isLiveExecutionTracking;

	public int Line => line;

	/// <summary>
	/// Ignores an unchanged value; otherwise it finds this tag's range in the tagger and raises
	/// TagsChanged over that range translated to the current snapshot so the margin repaints. If
	/// the tagger holds no range for this tag, no event is raised.
	/// </summary>
	double Opacity
	{
		get => _opacity;
		set
		{
			if (_opacity == value) return;
			_opacity = value;
			var range = tagger?[this];
			if (range == null) return;
			tagger!.RaiseTagsChanged(new TagsChangedEventArgs(range.VersionRange.Translate(tagger.Document.CurrentSnapshot)));
		}
	}

	/// <summary>
	/// Top-of-stack arrows offer dragging; failing that, a worker line with a thread ID offers a
	/// thread switch; live-tracking tags get no tooltip.
	/// </summary>
	public string? ToolTip => !isLiveExecutionTracking && isTopStack ? "Drag to move instruction pointer" : !isLiveExecutionTracking && workerThreadID != null ? $"Thread {workerThreadID} is executing code here. {AllCommands.Primary.GetDisplayStringPrefix()}Click to switch to this thread." : null;

	/// <summary>
	/// The flag keeps a second call from starting another loop. Each step waits 30 ms when live
	/// tracking, else 10 ms, and takes 0.1 off the opacity, so a live tag starting at 0.8 fades in
	/// about 8 steps. The loop returns early if the tag has already left the tagger; otherwise the
	/// tag removes itself.
	/// </summary>
	public async void AutoFade()
	{
		if (_autoFading) return;
		_autoFading = true;

		while (Opacity > 0)
		{
			await Task.Delay(isLiveExecutionTracking ? 30 : 10);

			if (!tagger!.Any(t => t.Tag == this)) return;
			Opacity -= 0.1;
		}

		tagger!.Remove(this);
	}

	public override void DrawGlyph(TextViewDrawContext context, ITextViewLine viewLine, TagSnapshotRange<IIndicatorTag> tagRange, Rect bounds)
	{
		if (context == null) throw new ArgumentNullException(nameof(context));

		var pt = GetLocation(bounds);

		if (isWorker)
		{
			pt.X += 1.5;
			pt.Y -= 0.5;
			context.DrawImage(pt, WpfImages.Thread);
		}
		else
		{
			// Maps the 0 to 1 opacity onto an alpha byte; 0.8 gives 204.
			byte opacity = (byte)Math.Round(Opacity * 255.0, 0);

			var stackPointerGeometry = isTopStack ? GetTopStackPointerGeometry() : GetLowerStackPointerGeometry();
			// Async wins over top of stack, which wins over the green lower-frame color.
			var fillColor = isAsync ? MidPurple : isTopStack ? MidYellow : MidGreen;
			context.FillGeometry(pt, stackPointerGeometry, Color.FromArgb(opacity, fillColor.R, fillColor.G, fillColor.B));

			// The outline blends the fill toward white on dark themes or black on light ones, much
			// more strongly (0.9) for live tracking.
			var strokeColor = fillColor.Blend(ThemerX.IsDark ? Colors.White : Colors.Black, isLiveExecutionTracking ? 0.9 : ThemerX.IsDark ? 0.3 : 0.5);
			context.DrawGeometry(pt, stackPointerGeometry, strokeColor.WithTransparency(opacity), LineKind.Solid, 1);
		}
	}

	/// <summary>
	/// Clickable only for the primary button on a non-live tag with a worker thread ID, while the
	/// held modifiers equal the Primary command's modifiers.
	/// </summary>
	public bool CanClick(InputPointerButtonKind buttonKind) => buttonKind == InputPointerButtonKind.Primary && !isLiveExecutionTracking && workerThreadID != null && KeyboardManager.Modifiers == AllCommands.Primary;
	public bool OnClick(InputPointerButtonKind buttonKind)
	{
		if (buttonKind != InputPointerButtonKind.Primary) return false; // left button only

		workerClick?.Invoke();
		return true;
	}

	readonly IndicatorClassificationTaggerBase<IndicatorClassificationTagBase>? tagger;
	readonly int line;
	readonly bool isTopStack;
	readonly bool isAsync;
	readonly bool isLiveExecutionTracking;
	readonly bool isWorker;
	readonly string? workerThreadID;
	readonly Action? workerClick;

	static Geometry? _topStackPointerGeometry;
	static Geometry? _lowerStackPointerGeometry;
	double _opacity;
	bool _autoFading;
}

class RuntimeErrorIndicatorTag(string? message) : BookmarkIndicatorTag, IIndicatorWithToolTip
{
	public string? ToolTip { get; set; } = message;

	public override void DrawGlyph(TextViewDrawContext context, ITextViewLine viewLine, TagSnapshotRange<IIndicatorTag> tagRange, Rect bounds)
	{
		// Moves the exclamation mark 6 px right within the cell.
		bounds.X += 6;

		var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(context.View.VisualElement);
		context.PlatformRenderer.DrawText(
			new FormattedText("!", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Verdana"), FontStyles.Normal, FontWeights.Bold, default), 14, ThemerX.RedTextBrush, dpiScale.PixelsPerDip),
			bounds.Location);
	}
}

interface IDiagnosticContentProvider : ITag
{
	List<string> Messages { get; set; }
	bool HasAIFix { get; set; }

	/// <summary>
	/// Default member: the AI-help hint with its gesture text when QueryControl.ValidateAI(true)
	/// returns true, otherwise an empty string.
	/// </summary>
	string AIMessage => QueryControl.ValidateAI(true) ? $"{AllCommands.AIErrorHelp.GetGestureString()} for AI Help" : "";
}
