using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace LINQPad.UI
{
	/// <summary>
	/// The UI's icons as vector images (frozen, so any thread may use them), 16 × 16 units each; the icons that have
	/// no drawing yet are blank placeholders. ToImage makes an Image control of one (also callable as WpfImages.ToImage).
	/// </summary>
	static class WpfImages
	{
		static readonly Brush _red = Color.FromRgb (0xD8, 0x3B, 0x01).ToBrush ();
		static readonly Brush _amber = Color.FromRgb (0xF2, 0xB1, 0x00).ToBrush ();
		static readonly Brush _blue = Color.FromRgb (0x00, 0x78, 0xD4).ToBrush ();
		static readonly Brush _gray = Color.FromRgb (0x70, 0x70, 0x70).ToBrush ();
		static readonly Brush _paper = Colors.White.ToBrush ();

		public static readonly ImageSource StatusError = Image (
			new GeometryDrawing (_red, null, new EllipseGeometry (new Point (8, 8), 7.5, 7.5)),
			new GeometryDrawing (null, new Pen (Brushes.White, 1.8), Geometry.Parse ("M5,5 L11,11 M11,5 L5,11")));

		public static readonly ImageSource Warning = Image (
			new GeometryDrawing (_amber, null, Geometry.Parse ("M8,0.5 L15.5,15 L0.5,15 Z")),
			new GeometryDrawing (null, new Pen (Brushes.Black, 1.8), Geometry.Parse ("M8,5 L8,10.5")),
			new GeometryDrawing (Brushes.Black, null, new EllipseGeometry (new Point (8, 12.8), 1, 1)));

		public static readonly ImageSource StatusInformation = Image (
			new GeometryDrawing (_blue, null, new EllipseGeometry (new Point (8, 8), 7.5, 7.5)),
			new GeometryDrawing (Brushes.White, null, new EllipseGeometry (new Point (8, 4.5), 1.1, 1.1)),
			new GeometryDrawing (null, new Pen (Brushes.White, 1.8), Geometry.Parse ("M8,7 L8,12.5")));

		public static readonly ImageSource Cut = Image (
			new GeometryDrawing (null, new Pen (_gray, 1.2), Geometry.Parse ("M5,1 L10.5,11 M11,1 L5.5,11")),
			new GeometryDrawing (null, new Pen (_gray, 1.2), new EllipseGeometry (new Point (4.5, 13), 2.2, 2.2)),
			new GeometryDrawing (null, new Pen (_gray, 1.2), new EllipseGeometry (new Point (11.5, 13), 2.2, 2.2)));

		public static readonly ImageSource Copy = Image (
			new GeometryDrawing (_paper, new Pen (_gray, 1), new RectangleGeometry (new Rect (1.5, 1.5, 8.5, 10.5))),
			new GeometryDrawing (_paper, new Pen (_gray, 1), new RectangleGeometry (new Rect (6, 4, 8.5, 10.5))));

		public static readonly ImageSource Paste = Image (
			new GeometryDrawing (_amber, new Pen (_gray, 1), new RectangleGeometry (new Rect (1.5, 2.5, 10, 12.5))),
			new GeometryDrawing (_gray, null, new RectangleGeometry (new Rect (4, 1, 5, 3))),
			new GeometryDrawing (_paper, new Pen (_gray, 1), new RectangleGeometry (new Rect (6.5, 6, 8, 9))));

		/// <summary>A magnifying glass (search boxes).</summary>
		public static readonly ImageSource Search = Image (
			new GeometryDrawing (null, new Pen (_gray, 1.6), new EllipseGeometry (new Point (6.5, 6.5), 4.8, 4.8)),
			new GeometryDrawing (null, new Pen (_gray, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Geometry.Parse ("M10,10 L14.5,14.5")));

		/// <summary>A large cross (clear / close buttons).</summary>
		public static readonly ImageSource CrossLarge = Image (
			new GeometryDrawing (null, new Pen (_gray, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Geometry.Parse ("M2.5,2.5 L13.5,13.5 M13.5,2.5 L2.5,13.5")));
		static Pen Line (Brush brush, double thickness) => new Pen (brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };

		/// <summary>A chevron pointing up (select the parent).</summary>
		public static readonly ImageSource UpChevron = Image (
			new GeometryDrawing (null, Line (_gray, 1.8), Geometry.Parse ("M3,10.5 L8,5.5 L13,10.5")));

		/// <summary>Two chevrons pointing up (collapse to a level).</summary>
		public static readonly ImageSource CollapseUp = Image (
			new GeometryDrawing (null, Line (_gray, 1.5), Geometry.Parse ("M4,8 L8,4 L12,8 M4,12.5 L8,8.5 L12,12.5")));

		/// <summary>A box with a minus sign (collapse the group).</summary>
		public static readonly ImageSource CollapseLeftGroup = Image (
			new GeometryDrawing (_paper, new Pen (_gray, 1), new RectangleGeometry (new Rect (2.5, 2.5, 11, 11))),
			new GeometryDrawing (null, Line (_blue, 1.6), Geometry.Parse ("M5,8 L11,8")));

		/// <summary>A box with a plus sign (expand the group fully).</summary>
		public static readonly ImageSource ExpandRightGroup = Image (
			new GeometryDrawing (_paper, new Pen (_gray, 1), new RectangleGeometry (new Rect (2.5, 2.5, 11, 11))),
			new GeometryDrawing (null, Line (_blue, 1.6), Geometry.Parse ("M5,8 L11,8 M8,5 L8,11")));

		/// <summary>A circular arrow (refresh).</summary>
		public static readonly ImageSource Refresh = Image (
			new GeometryDrawing (null, Line (_blue, 1.6), Geometry.Parse ("M13,8 A5,5 0 1 1 11.5,4.5")),
			new GeometryDrawing (_blue, null, Geometry.Parse ("M13.5,1.5 L13.5,6.5 L8.5,6.5 Z")));

		/// <summary>A cube (build with factory methods).</summary>
		public static readonly ImageSource CubeBuilderView = Image (
			new GeometryDrawing (Color.FromRgb (0xCC, 0xE4, 0xF7).ToBrush (), Line (_blue, 1.1), Geometry.Parse ("M8,1.5 L14,4.5 L14,11.5 L8,14.5 L2,11.5 L2,4.5 Z")),
			new GeometryDrawing (null, Line (_blue, 1.1), Geometry.Parse ("M2,4.5 L8,7.5 L14,4.5 M8,7.5 L8,14.5")));

		static readonly ImageSource _blank = Image ();

		public static readonly ImageSource AppearanceGrid = _blank, Assign = _blank, CallReturnAsyncInstructionPointer = _blank, Cancel = _blank,
			CheckAdd = _blank, ClassPublic = _blank, CleanData = _blank, Close = _blank, Collapse = _blank, CompleteWord = _blank,
			ConnectionGroup = _blank, Delete = _blank, DownChevron = _blank, DropArrow = _blank, Edit = _blank, EnumerationPublic = _blank,
			ExtensionMethod = _blank, FlipVertical = _blank, FolderClosed = _blank, FolderOpened = _blank, ForEachLoop = _blank,
			FullScreen = _blank, GenerateMethod = _blank, HTMLEndTag = _blank, HideEditor = _blank, ImplementInterface = _blank,
			IntellisenseLightBulbError = _blank, IntellisenseLightBulbWarning = _blank, LINQPadLarge = _blank, LeftChevron = _blank,
			LightBulb = _blank, LocalVariable = _blank, MagicWand = _blank, Merge = _blank, MoveField = _blank, Namespace = _blank,
			Open = _blank, Parameter = _blank, Play = _blank, Plus = _blank, PropertyPublic = _blank, RecordPublic = _blank, Rename = _blank,
			Return = _blank, Reverse = _blank, Revert = _blank, RightChevron = _blank, SSMS = _blank, Save = _blank, Screwdriver = _blank,
			SplitScreenHorizontally = _blank, SplitScreenVertically = _blank, Stop = _blank, StringQuote = _blank,
			StructurePublic = _blank, Thread = _blank, Tick = _blank, Word = _blank, WordUnwrap = _blank, WordWrap = _blank,
			ZoomIn = _blank, ZoomOut = _blank;

		/// <summary>A new Image control of the spreadsheet icon (each menu item needs its own).</summary>
		public static Image SpreadsheetImage => _blank.ToImage (16);

		/// <summary>The icon of that name, or null when there is none.</summary>
		public static ImageSource GetImage (string name) => typeof (WpfImages).GetField (name)?.GetValue (null) as ImageSource;

		/// <summary>
		/// An Image control showing the source, size × size when a size is given, else at its own size. snapToPixels
		/// aligns it to whole device pixels (sharper small icons); name is its automation name.
		/// </summary>
		public static Image ToImage (this ImageSource source, double? size = null, bool snapToPixels = false, string name = null)
		{
			var image = size is { } s ? new Image { Width = s, Height = s, Stretch = Stretch.Uniform } : new Image { Stretch = Stretch.None };
			image.Source = source;
			image.SnapsToDevicePixels = image.UseLayoutRounding = snapToPixels;
			if (name != null) AutomationProperties.SetName (image, name);
			return image;
		}

		public static Image ToImage (this ImageSource source, bool snapToPixels, string name = null) => source.ToImage (null, snapToPixels, name);
		public static Image ToImage (this ImageSource source, string name) => source.ToImage (null, true, name);

		/// <summary>The drawings on a 16 × 16 canvas.</summary>
		static ImageSource Image (params System.Windows.Media.Drawing[] drawings)
		{
			var group = new DrawingGroup ();
			group.Children.Add (new GeometryDrawing (Brushes.Transparent, null, new RectangleGeometry (new Rect (0, 0, 16, 16))));
			foreach (var d in drawings) group.Children.Add (d);
			return new DrawingImage (group).Frozen ();
		}
	}
}
