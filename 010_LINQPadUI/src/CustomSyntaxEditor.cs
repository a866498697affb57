/*
 * Provides a syntax editor control that adds a virtual zoom level on top of the base editor's own
 * zoom, and installs one static, platform-specific set of key gestures on the shared editor
 * commands. With custom font zoom on, zoom requests go through ZoomLevelVirtual. At normal DPI its
 * change callback, the DPI-change override and UpdateEditorFontSize all set ZoomLevel; at low DPI
 * they keep ZoomLevel at 1 and scale FontSize, rounded, instead. The _dpiChanging flag keeps the
 * callback from overwriting values the DPI handler has just written. Key gestures are built once
 * per process, and the editor commands that copy gestures from application commands are recorded.
 * Keyboard focus arriving on the control is pushed into its active view, with a few short retries.
 */
using QuaneniaSoftware.Windows;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Implementation;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LINQPad.UI
{
	public class CustomSyntaxEditor : SyntaxEditor, IEditorViewTextInputEventSink, IDisposable
	{
		/// <summary>
		/// When false, ZoomLevelVirtual passes straight through to ZoomLevel, OnDpiChanged and
		/// UpdateEditorFontSize do nothing, and no theme or Loaded handlers are attached.
		/// </summary>
		public readonly bool EnableCustomFontZoom;
		/// <summary>
		/// Defaults to 1.0 and routes every change through OnZoomLevelVirtualChanged. The clamp to
		/// the min and max zoom lives in the CLR setter, not in this metadata, so values written
		/// with SetValue reach the callback as given.
		/// </summary>
		public static readonly DependencyProperty ZoomLevelVirtualProperty = DependencyProperty.Register(nameof(ZoomLevelVirtual), typeof(double), typeof(CustomSyntaxEditor), new PropertyMetadata(1.0, OnZoomLevelVirtualChanged));
		/// <summary>
		/// True only while OnDpiChanged runs, so its own writes to ZoomLevelVirtual don't re-enter
		/// the callback and replace the ZoomLevel and FontSize it has just set.
		/// </summary>
		bool _dpiChanging;
		/// <summary>
		/// Starts at 0, so assigning 0 to SelectionMarginWidth before any other value returns early
		/// and adds no style setter.
		/// </summary>
		double _selectionMarginWidth;

		public CustomSyntaxEditor(bool enableCustomFontZoom)
		{
			EnableCustomFontZoom = enableCustomFontZoom;

			FontFamily = ThemerX.FixedFontFamily;
			// A zero duration makes each zoom step take effect at once, which the font-size path
			// needs because it snaps sizes rather than animating them.
			ZoomAnimationDuration = 0;
			AreLineModificationMarksVisible = false;
			FocusVisualStyle = null;
			AreMultipleSelectionRangesEnabled = true;
			// With these bounds, zooming from 1.0 takes 8 steps of 0.05 to reach 0.6 and 40 steps
			// to reach 3.
			ZoomLevelIncrement = 0.05;
			MaxZoomLevel = 3;
			MinZoomLevel = 0.6;
			AreIndentationGuidesVisible = true;

			this.BindToTheme(FontWeightProperty, "EditorFontWeight");

			CanCutCopyDragWithHtml = true;
			CanCutCopyDragWithRtf = true;
			ContextMenu = WpfMenuBuilder.CreateDeferred(
				builder => builder
					.AddRange(AllCommands.Cut, AllCommands.Copy, AllCommands.Paste)
					.AddSeparator()
					.AddRange(AllCommands.Find, AllCommands.Replace)
					.AddSeparator()
					.AddRange(AllCommands.FindNext, AllCommands.FindPrevious)
				);

			// Both paths multiply ThemerX.EditorFontSize, so the font size is recomputed when the
			// theme changes and once the control is loaded and its DPI can be read.
			if (EnableCustomFontZoom)
			{
				ThemerX.ThemeChangedWeak += (s, e) => UpdateEditorFontSize();
				Loaded += (s, e) => UpdateEditorFontSize();
			}
		}

		/// <summary>
		/// Short aliases that keep the binding tables below aligned. Command maps to
		/// ModifierKeys.Windows, and only the Mac table uses it.
		/// </summary>
		static ModifierKeys None => ModifierKeys.None;
		static ModifierKeys Control => ModifierKeys.Control;
		static ModifierKeys Alt => ModifierKeys.Alt;
		static ModifierKeys Shift => ModifierKeys.Shift;
		static ModifierKeys Command => ModifierKeys.Windows;

		/// <summary>
		/// The setter clamps to [MinZoomLevel, MaxZoomLevel] before storing, so 3.4 is stored as 3
		/// and 0.5 as 0.6.
		/// </summary>
		public override double ZoomLevelVirtual // This accounts for scaling below a specific DPI level that we want to support
		{
			get => (double)GetValue(ZoomLevelVirtualProperty);
			set => SetValue(ZoomLevelVirtualProperty, Math.Max(MinZoomLevel, Math.Min(MaxZoomLevel, value)));
		}

		/// <summary>
		/// Decides how a new virtual zoom is shown. Without custom font zoom it becomes ZoomLevel.
		/// At normal DPI it becomes ZoomLevel with the theme's base font size. At low DPI ZoomLevel
		/// stays 1 and the font size is scaled instead.
		/// </summary>
		static void OnZoomLevelVirtualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var editor = (CustomSyntaxEditor)d;
			var myZoomLevelVirtual = (double)e.NewValue;

			// OnDpiChanged sets ZoomLevel and FontSize itself before it writes ZoomLevelVirtual,
			// so this early return stops those values from being recomputed here.
			if (editor._dpiChanging)
				return;

			if (!editor.EnableCustomFontZoom)
			{
				editor.ZoomLevel = myZoomLevelVirtual;
				return;
			}

			// Math.Round with 0 digits rounds midpoints to even. With a base size of 10, a virtual
			// zoom of 1.26 gives 12.6, so 13, while 1.25 gives 12.5, so 12.
			if (!FontZoomManager.IsLowDpi(VisualTreeHelper.GetDpi(editor)))
			{
				// Set the ZoomLevel first
				editor.ZoomLevel = myZoomLevelVirtual;

				// Set the FontSize second
				editor.FontSize = ThemerX.EditorFontSize;
			}
			else
			{
				// Reset the ZoomLevel in low DPI mode
				editor.ZoomLevel = 1;

				// Scale the FontSize up in low DPI mode
				editor.FontSize = Math.Round(ThemerX.EditorFontSize * myZoomLevelVirtual, 0);
			}
		}

		/// <summary>
		/// Acts only when the DPI crosses the low-DPI boundary; a change within the same class
		/// leaves zoom and font size as they are.
		/// </summary>
		protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
		{
			base.OnDpiChanged(oldDpi, newDpi);

			if (!EnableCustomFontZoom)
				return;

			// Each write to ZoomLevelVirtual below still stores its clamped value, but the
			// callback returns at once while this flag is set.
			_dpiChanging = true;

			if (FontZoomManager.IsLowDpi(oldDpi) != FontZoomManager.IsLowDpi(newDpi))
			{
				// Example with a base size of 10 and a virtual zoom of 1.26: FontSize becomes 13,
				// and ZoomLevelVirtual is then rewritten to 1.3 so later zoom steps start from the
				// snapped size.
				if (FontZoomManager.IsLowDpi(newDpi))
				{
					// Reset the ZoomLevel in low DPI mode
					ZoomLevel = 1;

					// Scale the FontSize up in low DPI mode
					FontSize = Math.Round(ThemerX.EditorFontSize * ZoomLevelVirtual, 0);

					// Recalculate the exact ZoomLevelVirtual that corresponds to snapped font size increments
					ZoomLevelVirtual = FontSize / ThemerX.EditorFontSize;
				}
				else
				{
					// Set the ZoomLevel based off the ZoomLevelVirtual and the new DPI settings first
					ZoomLevel = FontZoomManager.CoerceZoomFactor(ZoomLevelVirtual, true, newDpi);

					// Set the FontSize second
					FontSize = ThemerX.EditorFontSize;

					// Just in case snap calcs were different, make sure we're sync'd
					ZoomLevelVirtual = ZoomLevel;
				}
			}

			_dpiChanging = false;
		}

		/// <summary>
		/// Recomputes the font size from the current DPI and the theme size. It also switches
		/// ZoomModesAllowed between two fixed ZoomModes values, depending on whether the DPI is
		/// low.
		/// </summary>
		void UpdateEditorFontSize() // Call this when EnableCustomFontZoom is true (this whole thing is mostly a workaround for Quanenia 22.4.0.1 bug 1381553: Low DPI is not working correctly)
		{
			if (!EnableCustomFontZoom)
				return;

			if (FontZoomManager.IsLowDpi(VisualTreeHelper.GetDpi(this))) // Disable built-in fractional font zooming in low DPI mode
			{
				FontSize = Math.Round(ThemerX.EditorFontSize * ZoomLevelVirtual, 0);
				ZoomModesAllowed = (ZoomModes)3;
			}
			else
			{
				FontSize = ThemerX.EditorFontSize;
				ZoomModesAllowed = (ZoomModes)7;
			}
		}

		/// <summary>
		/// Changing the value adds a MinWidth setter to the EditorSelectionMargin style through
		/// AugmentStyle; assigning the current value does nothing.
		/// </summary>
		public double SelectionMarginWidth
		{
			get => _selectionMarginWidth;
			set
			{
				if (_selectionMarginWidth == value)
					return;

				_selectionMarginWidth = value;

				this.AugmentStyle<EditorSelectionMargin>([new Setter(MinWidthProperty, value)]);
			}
		}

		/// <summary>
		/// Default left padding of the line-number margin. Setting it to 7 returns early, so the
		/// style is changed only when a different value is assigned.
		/// </summary>
		double _lineNumberLeftMarginWidth = 7;
		public double LineNumberLeftMarginWidth
		{
			get => _lineNumberLeftMarginWidth;
			set
			{
				if (_lineNumberLeftMarginWidth == value)
					return;

				_lineNumberLeftMarginWidth = value;

				// The minimum width grows with the left padding, and the right padding stays
				// fixed: a value of 7 gives MinWidth 20 and Padding (7,0,7,0).
				this.AugmentStyle<EditorLineNumberMargin>([
					new Setter(MinWidthProperty, 13.0 + value),
					new Setter(PaddingProperty,  new Thickness(value, 0, 7, 0))]);
			}
		}

		/// <summary>
		/// Alt with the mouse wheel resets zoom through ZoomLevelVirtual, so the low-DPI font path
		/// is reset as well. The event is marked handled before the base handler runs.
		/// </summary>
		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			if (KeyboardManager.Modifiers == ModifierKeys.Alt)
			{
				ZoomLevelVirtual = 1;  // Reset to 100% zoom
				e.Handled = true;
			}

			base.OnPreviewMouseWheel(e);
		}

		/// <summary>
		/// Goes to the one-time static builder, so after the first build a reset on any instance
		/// changes no gestures.
		/// </summary>
		public override void ResetInputBindings()
		{
			CreateGlobalKeyBindings();
		}

		/// <summary>
		/// Editor commands whose gestures were copied from an application command by the
		/// two-command AddBinding overload; it is filled during the one-time build.
		/// </summary>
		static List<RoutedUICommand> _shadowedCommands = [ ];
		static bool _createdKeyBindings;

		/// <summary>
		/// Builds the gestures first if needed, so the list is never read before it is filled.
		/// </summary>
		public static IReadOnlyList<RoutedUICommand> GetShadowedCommands()
		{
			CreateGlobalKeyBindings();
			return _shadowedCommands;
		}

		/// <summary>
		/// Runs its body once per process. Gestures are stored on the static commands, so they
		/// apply to every editor instance.
		/// </summary>
		public static void CreateGlobalKeyBindings()
		{
			if (_createdKeyBindings)
				return;

			// The flag is set before building, so a second call made while bindings are being
			// built returns at once.
			_createdKeyBindings = true;
			_shadowedCommands.Clear();

			// Used by Intellisense window only (gestures needed here to get decent tooltips)
			((RoutedUICommand) EditorCommands.CopyToClipboard   ).InputGestures.Clear();
			((RoutedUICommand) EditorCommands.CutToClipboard    ).InputGestures.Clear();
			((RoutedUICommand) EditorCommands.PasteFromClipboard).InputGestures.Clear();
			((RoutedUICommand) EditorCommands.SelectAll         ).InputGestures.Clear();

			// Each platform method clears every editor command's gestures before adding its own
			// table, so only one platform's table is ever in effect.
			if (GlobalConstants.IsMac)
				CreateMacKeyBindings();
			else
				CreateWindowsKeyBindings();
		}

		/// <summary>
		/// Mac table: arrow keys, Home/End, Emacs-style Control letters, Command for line and
		/// document jumps, and Alt for word moves.
		/// </summary>
		static void CreateMacKeyBindings()
		{
			// Clear completely
			foreach (var cmd in EditorCommands.GetAll())
			{
				// The cast assumes each entry from EditorCommands.GetAll is a RoutedUICommand; any
				// other type throws InvalidCastException.
				var routedUiCmd = (RoutedUICommand) cmd;
				routedUiCmd.InputGestures.Clear();
			}

		// Keyboard Navigation

			// Move left
			AddBinding(EditorCommands.MoveLeft             , EditorCommands.SelectLeft              , Key.Left , None                 );
			AddBinding(EditorCommands.MoveLeft             , EditorCommands.SelectLeft              , Key.B    , Control              );      // Emacs

			// Move right
			AddBinding(EditorCommands.MoveRight            , EditorCommands.SelectRight             , Key.Right, None                 );
			AddBinding(EditorCommands.MoveRight            , EditorCommands.SelectRight             , Key.F    , Control              );      // Emacs

			// Move up
			AddBinding(EditorCommands.MoveUp               , EditorCommands.SelectUp                , Key.Up   , None                 );
			AddBinding(EditorCommands.MoveUp               , EditorCommands.SelectUp                , Key.P    , Control              );      // Emacs

			// Move down
			AddBinding(EditorCommands.MoveDown             , EditorCommands.SelectDown              , Key.Down , None                 );
			AddBinding(EditorCommands.MoveDown             , EditorCommands.SelectDown              , Key.N    , Control              );      // Emacs

			// Move to previous word
			AddBinding(EditorCommands.MoveToPreviousWord   , EditorCommands.SelectToPreviousWord    , Key.Left , Alt                  );      // Mac
			// Through the two-command overload, the select form of this binding becomes
			// Control+Alt+Shift+B.
			AddBinding(EditorCommands.MoveToPreviousWord   , EditorCommands.SelectToPreviousWord    , Key.B    , Control | Alt        );      // Emacs

			// Move to next word
			AddBinding(EditorCommands.MoveToNextWord       , EditorCommands.SelectToNextWord        , Key.Right, Alt                  );      // Mac
			AddBinding(EditorCommands.MoveToNextWord       , EditorCommands.SelectToNextWord        , Key.F    , Control | Alt        );      // Emacs

			// Move to line start
			AddBinding(EditorCommands.MoveToLineStart      , EditorCommands.SelectToLineStart       , Key.Left , Command              );      // Mac
			AddBinding(EditorCommands.MoveToLineStart      , EditorCommands.SelectToLineStart       , Key.Home , None                 );      // Mac
			AddBinding(EditorCommands.MoveToLineStart      , EditorCommands.SelectToLineStart       , Key.A    , Control              );      // Emacs

			// Move to line end
			AddBinding(EditorCommands.MoveToLineEnd        , EditorCommands.SelectToLineEnd         , Key.Right, Command              );
			AddBinding(EditorCommands.MoveToLineEnd        , EditorCommands.SelectToLineEnd         , Key.End  , None                 );      // Mac
			AddBinding(EditorCommands.MoveToLineEnd        , EditorCommands.SelectToLineEnd         , Key.E    , Control              );      // Emacs

			// Move page up
			AddBinding(EditorCommands.MovePageUp           , EditorCommands.SelectPageUp            , Key.Prior, None                 );
			// Move page down
			AddBinding(EditorCommands.MovePageDown         , EditorCommands.SelectPageDown          , Key.Next , None                 );
			AddBinding(EditorCommands.MovePageDown         , EditorCommands.SelectPageDown          , Key.V    , Control              );      // Emacs

			// Move to top of document
			AddBinding(EditorCommands.MoveToDocumentStart  , EditorCommands.SelectToDocumentStart   , Key.Up   , Command              );      // Mac
			AddBinding(EditorCommands.MoveToDocumentStart  , EditorCommands.SelectToDocumentStart   , Key.Home , Control              );      // Windows, Linux
			AddBinding(EditorCommands.MoveToDocumentStart  , EditorCommands.SelectToDocumentStart   , Key.Home , Alt                  );      // Windows (also trained by Visual Studio)

			// Move to bottom of document
			AddBinding(EditorCommands.MoveToDocumentEnd    , EditorCommands.SelectToDocumentEnd     , Key.Down , Command              );      // Mac
			AddBinding(EditorCommands.MoveToDocumentEnd    , EditorCommands.SelectToDocumentEnd     , Key.End  , Control              );      // Windows, Linux
			AddBinding(EditorCommands.MoveToDocumentEnd    , EditorCommands.SelectToDocumentEnd     , Key.End  , Alt                  );      // Windows (also trained by Visual Studio)

		// Scrolling

			AddBinding(EditorCommands.ScrollDown           , Key.Down , Alt                  );
			// Alt+Up and Alt+Down scroll on Mac, while Alt+Left and Alt+Right move by word.
			AddBinding(EditorCommands.ScrollUp             , Key.Up   , Alt                  );

		// Editing

			AddBinding(EditorCommands.CutToClipboard       , AllCommands.Cut                 );
			// These copy whatever gestures the application commands hold when the build runs.
			// CopyToClipboard is in neither table, so after the clear at startup it keeps no
			// gesture of its own.
			AddBinding(EditorCommands.PasteFromClipboard   , AllCommands.Paste               );
			AddBinding(EditorCommands.Redo                 , AllCommands.Redo                );
			AddBinding(EditorCommands.Undo                 , AllCommands.Undo                );

		// Deleting

			// Backspace
			AddBinding(EditorCommands.Backspace            , Key.Back   , None               ); // Mac
			// Shift+Backspace is bound too, so a held Shift still deletes.
			AddBinding(EditorCommands.Backspace            , Key.Back   , Shift              ); // Mac
			AddBinding(EditorCommands.Backspace            , Key.H      , Control            ); // Emacs

			// Backspace to previous word
			AddBinding(EditorCommands.BackspaceToPreviousWord,Key.Back   , Alt                ); // Mac

			// Delete to line start
			AddBinding(EditorCommands.DeleteToLineStart    , Key.Back   , Command            ); // Mac

			// Delete
			AddBinding(EditorCommands.Delete               , Key.Delete , None               ); // Mac
			AddBinding(EditorCommands.Delete               , Key.Delete , Shift              ); // Mac
			AddBinding(EditorCommands.Delete               , Key.D      , Control            ); // Emacs

			// Delete to next word
			AddBinding(EditorCommands.DeleteToNextWord     , Key.Delete , Alt                ); // Mac

			// Delete to line end
			AddBinding(EditorCommands.DeleteToLineEnd      , Key.K      , Control            ); // Emacs

		// Inserting

			// Line break
			AddBinding(EditorCommands.InsertLineBreak      , Key.Return , None               ); // Mac
			AddBinding(EditorCommands.InsertLineBreak      , Key.Return , Shift              ); // Mac

			// Open line above
			AddBinding(EditorCommands.OpenLineAbove        , Key.Return , Shift | Command    );

			// Open line below
			AddBinding(EditorCommands.OpenLineBelow        , Key.O      , Control            ); // Emacs

			// Indent
			AddBinding(EditorCommands.InsertTabStopOrIndent, Key.Tab    , None               );

			// Outdent
			AddBinding(EditorCommands.RemoveTabStopOrOutdent,Key.Tab    , Shift              );

			// Move lines
			AddBinding(EditorCommands.MoveSelectedLinesDown, AllCommands.MoveSelectedLinesDown);
			// Line moving follows the application's MoveSelectedLines gestures rather than fixed
			// keys.
			AddBinding(EditorCommands.MoveSelectedLinesUp  , AllCommands.MoveSelectedLinesUp);

		// Word editing

			// Transpose chars
			AddBinding(EditorCommands.TransposeCharacters  , Key.T      , Control            ); // Emacs

		// Finding

			AddBinding(EditorCommands.Find                 , AllCommands.Find);
			// Finding is delegated in full to the application's find commands; the Mac table binds
			// no Replace gesture.
			AddBinding(EditorCommands.FindNext             , AllCommands.FindNext);
			AddBinding(EditorCommands.FindNextSelected     , AllCommands.FindNextSelection);
			AddBinding(EditorCommands.FindPrevious         , AllCommands.FindPrevious);
			AddBinding(EditorCommands.FindPreviousSelected , AllCommands.FindPreviousSelection);

		// Selection

			AddBinding(EditorCommands.SelectAll            , AllCommands.SelectAll);

		// Misc

			AddBinding(EditorCommands.CollapseSelection    , Key.Escape , None               ); // Mac
		}

		/// <summary>
		/// Windows table: Control is used for word moves, document jumps and scrolling, and
		/// Shift+Alt arrows are used for block selection.
		/// </summary>
		static void CreateWindowsKeyBindings()
		{
			// Clear completely
			foreach (var cmd in EditorCommands.GetAll())
			{
				var routedUiCmd = (RoutedUICommand) cmd;
				routedUiCmd.InputGestures.Clear();
			}

		// Standard navigation

			// Move left
			AddBinding(EditorCommands.MoveLeft             , EditorCommands.SelectLeft              , Key.Left , None                 );
			// Move right
			AddBinding(EditorCommands.MoveRight            , EditorCommands.SelectRight             , Key.Right, None                 );
			// Move up
			AddBinding(EditorCommands.MoveUp               , EditorCommands.SelectUp                , Key.Up   , None                 );
			// Move down
			AddBinding(EditorCommands.MoveDown             , EditorCommands.SelectDown              , Key.Down , None                 );
			// Move to previous word
			AddBinding(EditorCommands.MoveToPreviousWord   , EditorCommands.SelectToPreviousWord    , Key.Left , Control              );
			// Move to next word
			AddBinding(EditorCommands.MoveToNextWord       , EditorCommands.SelectToNextWord        , Key.Right, Control              );
			// Move to line start
			AddBinding(EditorCommands.MoveToLineStart      , EditorCommands.SelectToLineStart       , Key.Home , None                 );
			// Move to line end
			AddBinding(EditorCommands.MoveToLineEnd        , EditorCommands.SelectToLineEnd         , Key.End  , None                 );
			// Move page up
			AddBinding(EditorCommands.MovePageUp           , EditorCommands.SelectPageUp            , Key.Prior, None                 );
			// Move page down
			AddBinding(EditorCommands.MovePageDown         , EditorCommands.SelectPageDown          , Key.Next , None                 );
			// Move to top of document
			AddBinding(EditorCommands.MoveToDocumentStart  , EditorCommands.SelectToDocumentStart   , Key.Home , Control              );
			// Move to bottom of document
			AddBinding(EditorCommands.MoveToDocumentEnd    , EditorCommands.SelectToDocumentEnd     , Key.End  , Control              );

		// Scrolling

			AddBinding(EditorCommands.ScrollDown           , Key.Down , Control              );
			// Control+Up and Control+Down scroll the view, where Mac uses Alt.
			AddBinding(EditorCommands.ScrollUp             , Key.Up   , Control              );

		// Editing

			AddBinding(EditorCommands.CutToClipboard       , AllCommands.Cut                 );
			AddBinding(EditorCommands.PasteFromClipboard   , AllCommands.Paste               );
			AddBinding(EditorCommands.Redo                 , AllCommands.Redo                );
			AddBinding(EditorCommands.Undo                 , AllCommands.Undo                );

		// Deleting

			// Backspace
			AddBinding(EditorCommands.Backspace            , Key.Back   , None               );
			// As on Mac, Shift+Backspace still deletes a character, while Shift+Delete deletes the
			// whole line.
			AddBinding(EditorCommands.Backspace            , Key.Back   , Shift              );
			// Backspace to previous word
			AddBinding(EditorCommands.BackspaceToPreviousWord, Key.Back , Control            );
			// Delete
			AddBinding(EditorCommands.Delete               , Key.Delete , None               );
			// Delete to next word
			AddBinding(EditorCommands.DeleteToNextWord     , Key.Delete , Control            );
			// Delete line
			AddBinding(EditorCommands.DeleteLine           , Key.Delete , Shift              );

		// Inserting

			// Line break
			AddBinding(EditorCommands.InsertLineBreak      , Key.Return , None               );
			AddBinding(EditorCommands.InsertLineBreak      , Key.Return , Shift              );
			// Open line above
			AddBinding(EditorCommands.OpenLineAbove        , Key.Return , Control            );
			// Open line below
			AddBinding(EditorCommands.OpenLineBelow        , Key.Return , Shift | Control    );
			// Indent
			AddBinding(EditorCommands.InsertTabStopOrIndent, Key.Tab    , None               );
			// Outdent
			AddBinding(EditorCommands.RemoveTabStopOrOutdent,Key.Tab    , Shift              );
			// Move lines
			AddBinding(EditorCommands.MoveSelectedLinesDown, AllCommands.MoveSelectedLinesDown);
			AddBinding(EditorCommands.MoveSelectedLinesUp  , AllCommands.MoveSelectedLinesUp);

		// Misc

			// Toggle overwrite mode
			AddBinding(EditorCommands.ToggleOverwriteMode  , Key.Insert , None               );

		// Finding and replacing

			AddBinding(EditorCommands.Find                 , AllCommands.Find);
			AddBinding(EditorCommands.FindNext             , AllCommands.FindNext);
			AddBinding(EditorCommands.FindNextSelected     , AllCommands.FindNextSelection);
			AddBinding(EditorCommands.FindPrevious         , AllCommands.FindPrevious);
			AddBinding(EditorCommands.FindPreviousSelected , AllCommands.FindPreviousSelection);
			// Replace is bound only in this table.
			AddBinding(EditorCommands.Replace              , AllCommands.Replace);

		// Selection

			AddBinding(EditorCommands.SelectAll            , AllCommands.SelectAll);

		// Misc

			AddBinding(EditorCommands.CollapseSelection    , Key.Escape , None               );

		// Block editing

			AddBinding(EditorCommands.SelectBlockUp        , Key.Up    , Shift | Alt         );
			// Block (column) selection is bound only on Windows; Shift+Alt+Up and Shift+Alt+Down
			// are taken here and not used elsewhere in this table.
			AddBinding(EditorCommands.SelectBlockDown      , Key.Down  , Shift | Alt         );
			AddBinding(EditorCommands.SelectBlockLeft      , Key.Left  , Shift | Alt         );
			AddBinding(EditorCommands.SelectBlockRight     , Key.Right , Shift | Alt         );
		}

		/// <summary>
		/// Binds the move command to the key and the select command to the same key with Shift
		/// added: Left with no modifiers gives MoveLeft on Left and SelectLeft on Shift+Left.
		/// </summary>
		static void AddBinding(RoutedUICommand cmd, RoutedUICommand selCmd, Key key, ModifierKeys modifiers) { AddBinding(cmd, key, modifiers); AddBinding(selCmd, key, modifiers | Shift); }
		/// <summary>
		/// Adds one KeyGestureEx gesture to the command.
		/// </summary>
		static void AddBinding(RoutedUICommand cmd, Key key, ModifierKeys modifiers) => cmd.InputGestures.Add(new KeyGestureEx(key, modifiers));
		/// <summary>
		/// Records the command as shadowed and copies only the parent's KeyGesture entries present
		/// at that moment; gestures added to the parent later are not picked up.
		/// </summary>
		static void AddBinding(RoutedUICommand cmd, RoutedUICommand parent) { _shadowedCommands.Add(cmd); foreach (KeyGesture gesture in parent.InputGestures.OfType<KeyGesture>()) cmd.InputGestures.Add(gesture); }

		/// <summary>
		/// Forwards text input from the view to an overridable hook.
		/// </summary>
		void IEditorViewTextInputEventSink.NotifyTextInput(IEditorView view, TextCompositionEventArgs e) => OnViewTextInput(view, e);

		/// <summary>
		/// Empty by default; subclasses override it to react to typed text.
		/// </summary>
		protected virtual void OnViewTextInput(IEditorView view, TextCompositionEventArgs e) { }

		protected override void OnViewSelectionChanged(EditorViewSelectionEventArgs e)
		{
			base.OnViewSelectionChanged(e);
		}

		/// <summary>
		/// Set by Dispose and checked by the focus retry loop so that it stops on a disposed
		/// editor.
		/// </summary>
		public bool IsDisposed { get; private set; }

		public virtual void Dispose()
		{
			IsDisposed = true;
		}

		/// <summary>
		/// True when either the control itself or the visual element of its active view has focus,
		/// because typing normally goes to the view.
		/// </summary>
		public bool IsFocusedForReal => IsFocused || (ActiveView is { VisualElement: {} ve } && ve.IsFocused);

		/// <summary>
		/// An async void handler that makes up to 5 attempts, 20 ms apart (about 100 ms in all). It
		/// stops early once the editor is disposed, focus leaves the control, or DoFocus reports
		/// focus settled.
		/// </summary>
		protected override async void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			Log.TraceExecution();

			for (int i = 0; i < 5; i++)
			{
				if (IsDisposed || !IsKeyboardFocusWithin)
					return;

				if (DoFocus())
					return;

				await Task.Delay(20);
			}
		}

		/// <summary>
		/// Returns false only when the control itself holds keyboard focus and it has just asked
		/// the active view to take it, so the caller checks again. In every other case it returns
		/// true.
		/// </summary>
		bool DoFocus()
		{
			if (IsKeyboardFocused && Keyboard.FocusedElement == this)
			{
				if (ActiveView is { VisualElement: {} ve } && !ve.IsKeyboardFocused)
				{
					ve.Focus();
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Adds the laid-out height of each line, using DefaultLineHeight for lines that have no
		/// view line. For example, one line measured at 18 plus two lines at a default of 16 gives
		/// 50. Returns 0 when there is no active view.
		/// </summary>
		public double GetTotalContentHeight()
		{
			if (ActiveView == null)
				return 0;

			var view = ActiveView;
			var snapshot = view.CurrentSnapshot;
			double totalHeight = 0;

			for (int i = 0; i < snapshot.Lines.Count; i++)
			{
				var line = view.GetViewLine(snapshot.Lines[i].StartOffset);
				if (line != null)
				{
					totalHeight += line.Bounds.Height;
				}
				else
				{
					totalHeight += view.DefaultLineHeight;
				}
			}

			return totalHeight;
		}

		/// <summary>
		/// A collection expression builds a new array on each call, so a caller can change its copy
		/// without affecting others.
		/// </summary>
		public static EditActionBase[] GetUsableCommands() => [
			EditorCommands.AddNextOccurrenceToSelection,
			EditorCommands.ApplyDefaultOutliningExpansion,
			EditorCommands.Backspace,
			EditorCommands.BackspaceToPreviousWord,
			EditorCommands.Capitalize,
			EditorCommands.CopyAndAppendToClipboard,
			EditorCommands.CopyToClipboard,
			EditorCommands.CutAndAppendToClipboard,
			EditorCommands.CutLineToClipboard,
			EditorCommands.CutToClipboard,
			EditorCommands.CutToLineEnd,
			EditorCommands.Delete,
			EditorCommands.DeleteBlankLines,
			EditorCommands.DeleteHorizontalWhitespace,
			EditorCommands.DeleteLine,
			EditorCommands.DeleteToLineEnd,
			EditorCommands.DeleteToLineStart,
			EditorCommands.DeleteToNextWord,
			EditorCommands.MakeLowercase,
			EditorCommands.MakeUppercase,
			EditorCommands.MoveDown,
			EditorCommands.MoveLeft,
			EditorCommands.MovePageDown,
			EditorCommands.MovePageUp,
			EditorCommands.MoveRight,
			EditorCommands.MoveSelectedLinesDown,
			EditorCommands.MoveSelectedLinesUp,
			EditorCommands.MoveToDocumentEnd,
			EditorCommands.MoveToDocumentStart,
			EditorCommands.MoveToLineEnd,
			EditorCommands.MoveToLineStart,
			EditorCommands.MoveToLineStartAfterIndentation,
			EditorCommands.MoveToNextLineStartAfterIndentation,
			EditorCommands.MoveToNextWord,
			EditorCommands.MoveToPreviousLineStartAfterIndentation,
			EditorCommands.MoveToPreviousWord,
			EditorCommands.MoveToVisibleBottom,
			EditorCommands.MoveToVisibleTop,
			EditorCommands.MoveUp,
			EditorCommands.OpenLineAbove,
			EditorCommands.OpenLineBelow,
			EditorCommands.PasteFromClipboard,
			EditorCommands.Redo,
			EditorCommands.RemoveTabStopOrOutdent,
			EditorCommands.ResetZoomLevel,
			EditorCommands.ScrollDown,
			EditorCommands.ScrollLeft,
			EditorCommands.ScrollLineToVisibleBottom,
			EditorCommands.ScrollLineToVisibleMiddle,
			EditorCommands.ScrollLineToVisibleTop,
			EditorCommands.ScrollPageDown,
			EditorCommands.ScrollPageUp,
			EditorCommands.ScrollRight,
			EditorCommands.ScrollToDocumentEnd,
			EditorCommands.ScrollToDocumentStart,
			EditorCommands.ScrollUp,
			EditorCommands.SelectAll,
			EditorCommands.SelectBlockDown,
			EditorCommands.SelectBlockLeft,
			EditorCommands.SelectBlockRight,
			EditorCommands.SelectBlockToNextWord,
			EditorCommands.SelectBlockToPreviousWord,
			EditorCommands.SelectBlockUp,
			EditorCommands.SelectDown,
			EditorCommands.SelectLeft,
			EditorCommands.SelectPageDown,
			EditorCommands.SelectPageUp,
			EditorCommands.SelectRight,
			EditorCommands.SelectToDocumentEnd,
			EditorCommands.SelectToDocumentStart,
			EditorCommands.SelectToLineEnd,
			EditorCommands.SelectToLineStart,
			EditorCommands.SelectToLineStartAfterIndentation,
			EditorCommands.SelectToNextWord,
			EditorCommands.SelectToPreviousWord,
			EditorCommands.SelectToVisibleBottom,
			EditorCommands.SelectToVisibleTop,
			EditorCommands.SelectUp,
			EditorCommands.SelectWord,
			EditorCommands.ToggleCharacterCasing,
			EditorCommands.ToggleOverwriteMode,
			EditorCommands.TransposeCharacters,
			EditorCommands.TransposeLines,
			EditorCommands.TransposeWords,
			EditorCommands.TrimAllTrailingWhitespace,
			EditorCommands.TrimTrailingWhitespace,
			EditorCommands.Undo,
		];
	}
}
