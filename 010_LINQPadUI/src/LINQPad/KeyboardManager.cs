using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor;
using QuaneniaSoftware.Windows.Controls.SyntaxEditor.Primitives;
using Avalonia.Interactivity;
using AvaloniaUI.Xpf.WpfAbstractions;
using LINQPad;
using LINQPad.AI;
using LINQPad.UI;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace LINQPad;

class KeyboardManager
{
    public static bool ModifiersGotLostInNativeWebView;
    
    /// <summary>
    /// This is a native macOS call. It is only reached through GetRealtimeModifiers, which returns
    /// early when not on Mac.
    /// </summary>
    [DllImport ("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "CGEventSourceFlagsState")]
    static extern long CGEventSourceFlagsState (CGEventSourceStateID stateID);

    enum CGEventSourceStateID
    {
        /// <summary>
        /// These values are passed unchanged to the native call, so they must keep these numbers.
        /// </summary>
        kCGEventSourceStatePrivate = -1,
        kCGEventSourceStateCombinedSessionState = 0,
        kCGEventSourceStateHIDSystemState = 1,
    }

    public static void AddXpfHandler (Window wpfWindow)
    {
        if (GlobalConstants.IsMac)
        {
            var avaloniaWindow = XpfWpfAbstraction.GetAvaloniaWindowForWindow (wpfWindow);

            // Tunnel routing lets this run before the focused WPF element sees the key, so setting
            // Handled stops it there.
            avaloniaWindow.AddHandler (Avalonia.Input.InputElement.KeyDownEvent, (o, args) =>
            {
                // A paste shortcut is swallowed when the clipboard holds no text. On Mac that
                // shortcut is Command+V, or Option+V or Control+V when those keys are mapped.
                if (args.Key == Avalonia.Input.Key.V &&
                    (Modifiers == ModifierKeys.Windows || 
                     MapOptionKeyToWindowsCommands && Modifiers == ModifierKeys.Alt || 
                     MapControlKeyToWindowsCommands && Modifiers == ModifierKeys.Control) &&
                    !Clipboard.ContainsText ())
                {
                    args.Handled = true;
                }
                else if (args.Key == Avalonia.Input.Key.Back && Keyboard.FocusedElement is TextBox textBox)
                {
                    // Option+Backspace deletes the previous word. Command+Backspace is swallowed
                    // after selecting back to the line start.
                    if (Modifiers == ModifierKeys.Alt)
                    {
                        EditingCommands.DeletePreviousWord.Execute (null, textBox);
                        args.Handled = true;
                    }
                    else if (Modifiers == ModifierKeys.Windows)
                    {
                        args.Handled = true;
                        EditingCommands.SelectToLineStart.Execute (null, textBox);
                    }
                }
            }, RoutingStrategies.Tunnel);
        }
    }

    public static void AddGeneralGlobalHandler ()
    {
        EventManager.RegisterClassHandler (typeof (ContextMenu), UIElement.PreviewKeyDownEvent, new KeyEventHandler (Menus_KeyDown), true);
        EventManager.RegisterClassHandler (typeof (MenuItem), UIElement.PreviewKeyDownEvent, new KeyEventHandler (Menus_KeyDown), true);
        EventManager.RegisterClassHandler (typeof (ComboBox), UIElement.PreviewKeyDownEvent, new KeyEventHandler (Menus_KeyDown), true);

        CommandManager.RegisterClassCommandBinding (typeof (FrameworkElement),
            new CommandBinding (ApplicationCommands.ContextMenu, (s, e) =>
            {
                var syntaxEditor = (FrameworkElement)s;
                if (syntaxEditor is EditorView editorView)
                    syntaxEditor = editorView.SyntaxEditor;

                // A null sender is only possible if the EditorView's inner SyntaxEditor is null;
                // the command is then left unhandled.
                if (syntaxEditor == null)
                    return;

                // For some reason on Mac, the ContextMenu command gets triggered when navigating through
                // the menu with the up arrow, so guard against that.
                if (Keyboard.IsKeyDown (Key.Apps))
                    return;

                var menu = syntaxEditor.ContextMenu ?? (syntaxEditor as TreeViewItemEx)?.GetContextMenu ();

                if (menu == null)
                    return;

                // The menu's own placement is saved here and restored when it closes, so later
                // mouse-opened menus use their normal position.
                var old = (menu.PlacementTarget, menu.Placement, menu.PlacementRectangle);

                if (syntaxEditor is QueryEditor queryEditor)
                {
                    // This is a more accurate way of positioning the context menu than below.
                    queryEditor.QueryControl.SmartTag.PlaceContextMenuInSmartPosition (menu, queryEditor.CaretOffset);
                }
                else
                {
                    menu.PlacementTarget = syntaxEditor is TreeViewItemEx tvi ? tvi.MenuPlacementTarget : syntaxEditor;
                    menu.Placement = syntaxEditor is global::QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor
                        ? PlacementMode.Center
                        : PlacementMode.Bottom;

                    // The placement rectangle is capped at 300 by 150, so Bottom placement opens
                    // near the top of a large target. A 600-high tree item puts the menu 150 below
                    // its top, not 600.
                    var targetHeight = ((FrameworkElement)menu.PlacementTarget ?? syntaxEditor).ActualHeight;
                    var targetWidth = ((FrameworkElement)menu.PlacementTarget ?? syntaxEditor).ActualWidth;
                                                
                    targetHeight = Math.Min (targetHeight, 150);
                    targetWidth = Math.Min (targetWidth, 300);
                   
                    // SyntaxEditor uses Center placement over its whole area, so it gets no
                    // rectangle.
                    if (syntaxEditor is not global::QuaneniaSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor)
                        menu.PlacementRectangle = new (0, 0, targetWidth, targetHeight);
                }
                
                menu.IsOpen = true;

                FocusMenu (menu);
                
                // The handler unsubscribes itself, so it needs a reference to itself. The restore
                // runs once per keyboard-opened menu.
                RoutedEventHandler onClosed = null!;

                onClosed = (a, e) =>
                {
                    menu.Closed -= onClosed;
                    (menu.PlacementTarget, menu.Placement, menu.PlacementRectangle) = old;
                };

                menu.Closed += onClosed;
                e.Handled = true;
            }));
    }
    
    public static void Init (MainForm wpfWindow)
    {
        
    }

    /// <summary>
    /// Indicates whether hotkeys should be modified to make Control, Option and Command behave like they do on Windows
    /// </summary>
    public static bool EnableModifierKeyHack =>
        GlobalConstants.IsMac && (LocalUserOptions.Instance.MacOSModifierKeyHandlingModeActual != MacOSModifierKeyHandlingMode.ActualHardware);
    
    /// <summary>Indicates whether hotkeys should be modified to make Option behave like Control</summary>
    public static bool MapControlKeyToWindowsCommands =>
        GlobalConstants.IsMac && LocalUserOptions.Instance.MapControlKeyToWindowsCommands;
    
    /// <summary>Indicates whether hotkeys should be modified to make Option behave like it does natively on Mac</summary>
    public static bool MapOptionKeyToWindowsCommands => 
        GlobalConstants.IsMac && LocalUserOptions.Instance.MapOptionKeyToWindowsCommands;
    
    /// <summary>
    /// Indicates whether Option-key shortcuts appear in association with menus. We hide these on Mac because each
    /// OS version is so screwed up when using the Option key (setting ToolTip.ShowsToolTipOverKeyboardFocus is the culprit)
    /// </summary>
    public static bool MapOptionKeyToAccelerators => 
        !GlobalConstants.IsMac || LocalUserOptions.Instance.MapOptionKeyToAccelerators;

    /// <summary>
    /// Control+digit shortcuts are allowed only on Mac, and only when neither the Control mapping
    /// nor Option accelerators are on.
    /// </summary>
    public static bool AllowControlDigitShortcuts =>
        GlobalConstants.IsMac && !MapControlKeyToWindowsCommands && !MapOptionKeyToAccelerators;

    /// <summary>
    /// Holds only gestures from the bindings file that were bound to a command. It stays empty
    /// until ReadCustomKeyBindings finds the file.
    /// </summary>
    public static KeyGesture[] CustomKeyGestures { get; private set; } = [];

    /*
     *** Mac Modifier Key Hackery ***
     *
     * The typical user model on Mac is to use Option as an alternative to Control, and Command as an alternative to
     * Alt. Supporting these shortcuts under WPF is awkward, because Command, Option and Control are all mapped to
     * the ModifierKeys.Control flag, making it impossible to distinguish them. To help make this possible, we bind
     * Option to ModifierKeys.Alt, and Command to ModifierKeys.Windows.
     *
     * This impacts not only on shortcuts that we specify ourselves, but are also used to interpret some combinations
     * like Alt+Left, which is our shortcut for Back (because on Mac the typical shortcut uses Command rather than Option).
     *
     * But wait, there's more. This doesn't completely work... because in some scenarios we don't receive the correct
     * modifier keys. This isn't much of a problem, because we can work around it with some awkward special-case code.
     * But it gets really bad when you hold down a command for long enough that the key starts repeating. Repeated key
     * events for a held-down key like Command don't include ModifierKeys.Windows at all; you have to look at
     * args.SystemKey instead.
     * 
     * There are other similar key repeat problems on Mac, like Shift+Right, where we don't even receive the Shift key
     * after the key has repeated for a while.
     *
     * So, to work around this, we're forced to use unmanaged API callbacks rather than rely on WPF key events.
     */

    /// <summary>
    /// Gets the modifier keys - including any weird quirks with Windows/Command on Mac OS and key repeat.
    /// If you forget to update this method, key repeat issues will appear on Mac. You've been warned!
    /// </summary>
    public static ModifierKeys Modifiers =>
        GlobalConstants.IsMac && EnableModifierKeyHack ? GetRealtimeModifiers () : Keyboard.Modifiers;

    /// <summary>
    /// Reads live modifier state from CoreGraphics instead of the key event, because repeated key
    /// events on Mac drop modifiers.
    /// </summary>
    static ModifierKeys GetRealtimeModifiers ()
    {
        if (!GlobalConstants.IsMac)
            return Keyboard.Modifiers;
        var mods = ModifierKeys.None;
        var sourceState = LocalUserOptions.Instance.MacOSModifierKeyHandlingModeActual == MacOSModifierKeyHandlingMode.HIDSystemState ? CGEventSourceStateID.kCGEventSourceStateHIDSystemState : CGEventSourceStateID.kCGEventSourceStateCombinedSessionState;
        var flagState = CGEventSourceFlagsState (sourceState);
        // See https://developer.apple.com/documentation/coregraphics/cgeventflags
        if ((flagState & 0x20000) > 0) mods |= ModifierKeys.Shift;
        if ((flagState & 0x40000) > 0) mods |= ModifierKeys.Control;
        if ((flagState & 0x80000) > 0) mods |= ModifierKeys.Alt;
        if ((flagState & 0x100000) > 0) mods |= ModifierKeys.Windows;
        return mods;
    }
    
    /// <summary>
    /// Returns the first central non-editor command that has a KeyGesture with exactly this key and
    /// these modifiers and can execute on target. It returns null if none matches or the key cannot
    /// be a hotkey.
    /// </summary>
    public static RoutedUICommand FindNonEditorCommand (KeyEventArgs args, IInputElement target, ModifierKeys? modifiersOverride = null)
    {
        var mods = modifiersOverride ?? Modifiers;
        var key = args.RealKey ();

        if (!key.IsPotentialHotKey (mods))
            return null;
        
        return AllCommands.AllCentralNonEditor.FirstOrDefault (c =>
            c.InputGestures.OfType<KeyGesture> ().Any (g => g.Key == key && g.Modifiers == mods) &&
            c.CanExecute (null, target));
    }

    public static string CustomKeyBindingsFilePath =>
        Path.Combine (LocalUserOptions.Instance.GetSettingsFolder (createIfNecessary: true), "LINQPad." + (GlobalConstants.IsMac ? "macOS" : "Windows") + ".KeyBindings.txt");
    
    public static void ReadCustomKeyBindings ()
    {
        // On non-Unix, the AIComplete gestures are rebuilt from the options. Alt+. is added unless
        // turned off. Shift+Space is added only when it is not turned off and AI settings are
        // active.
        if (!GlobalConstants.IsUnix &&
            (!(AIOptions.Instance.Enabled && !AIOptions.Instance.NoAltDotShortcut) || AIOptions.Instance.NoShiftSpaceShortcut))
        {
            AllCommands.AIComplete.InputGestures.Clear();

            if (!AIOptions.Instance.NoAltDotShortcut)
            {
                AllCommands.AIComplete.InputGestures.Add(new KeyGesture(Key.OemPeriod, ModifierKeys.Alt));
            }
            
            if (!AIOptions.Instance.NoShiftSpaceShortcut && AISettings.Instance.IsActive())
                AllCommands.AIComplete.InputGestures.Add(new KeyGesture (Key.Space, ModifierKeys.Shift));
        }
        
        // This is reset before the file check, so deleting the file clears the previous custom
        // gestures on the next read.
        CustomKeyGestures = [];
        
        var customKeyGestures = new List<KeyGesture> ();
        
        if (CustomKeyBindingsFilePath == null || !File.Exists (CustomKeyBindingsFilePath))
            return;

        // Built before any line is applied, so it maps each default (key, modifiers) pair to every
        // command that uses it.
        var cmdMap = AllCommands.All.OfType<RoutedUICommand> ().SelectMany (
            cmd => cmd.InputGestures.OfType <KeyGesture> ().Select (g => (g.Key, g.Modifiers, cmd)))
            .ToLookup (x => (x.Key, x.Modifiers), x => x.cmd);

        int lineNumber = 0;
        
        foreach (var line in File.ReadLines (CustomKeyBindingsFilePath))
        {
            lineNumber++;
            
            var str = line.Trim ();
            // A line reads "modifiers+key: CommandName", with an optional trailing "# comment".
            // Blank lines, comment lines and lines without a colon are skipped without logging.
            if (str.Length == 0 || str[0] == '#' || !str.Contains (':')) continue;

            if (str.Contains ('#')) str = str.Substring (0, str.IndexOf ('#')).Trim ();
            if (!str.Contains (':')) continue;

            // Get key
            var left = str.Substring (0, str.IndexOf (':')).Trim ();
            // Space, plus and minus all separate tokens. The last token is the key and the rest
            // are modifiers, so "Ctrl+Shift+F5" gives modifiers Ctrl, Shift and key F5.
            string[] parts = left.Split ([' ', '+', '-'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            var keyName = parts.Last ();
            var key = keyName.ParseKeyName ();
            if (key == null)
            {
                LogCore.Write ($"Unrecognized key in key mapping file {CustomKeyBindingsFilePath} line {lineNumber}: {keyName}");
                continue;
            }
            
            // Get modifiers
            var mods = parts.Take (parts.Length - 1).ParseModifierNames (error => LogCore.Write ($"Error in key mapping file {CustomKeyBindingsFilePath} line {lineNumber} - {error}"));

            // Get command
            var cmdStr = str.Substring (str.IndexOf (':') + 1).Trim ();
            RoutedUICommand cmd = null;
            // An empty command name is allowed. It unbinds the keystroke from its default commands
            // without binding a new one.
            if (cmdStr != "" && !AllCommands.CommandsByName.TryGetValue (cmdStr, out cmd))
            {
                LogCore.Write ($"Unrecognized command in key mapping file {CustomKeyBindingsFilePath} line {lineNumber}: {cmdStr}");
                continue;
            }

            // The KeyGesture constructor rejects some combinations, such as a plain letter with no
            // modifier. A null result here counts as illegal.
            var gesture = UtilCore.Try (() => new KeyGesture (key.Value, mods));
            if (gesture == null)
            {
                LogCore.Write ($"Illegal key gesture in {CustomKeyBindingsFilePath} line {lineNumber}: {left}");
                continue;
            }
            
            // Freeing the keystroke from every default owner means only the newly assigned command
            // reacts to it.
            foreach (var command in cmdMap[(key.Value, mods)])
            {
                // Unbind existing keys for command
                var existingKeys = command.InputGestures.OfType<KeyGesture> ().Where (g => g.Key == key.Value && g.Modifiers == mods).ToArray ();
                // Chords whose first stroke is this keystroke are removed as well, since they
                // start with the same key press.
                var existingChords = command.InputGestures.OfType<ChordGesture> ().Where (c => c.Gestures[0].Key == key.Value && c.Gestures[0].Modifiers == mods).ToArray ();
                foreach (var g in existingKeys) command.InputGestures.Remove (g);
                foreach (var c in existingChords) command.InputGestures.Remove (c);
            }

            if (cmd != null)
            {
                customKeyGestures.Add (gesture);
                cmd.InputGestures.Add (gesture);
            }
        }

        CustomKeyGestures = customKeyGestures.ToArray ();
    }

    /// <summary>
    /// Retries focus every 20 ms, ten times in all (about 200 ms), and focuses the first MenuItem
    /// each time the menu is still open.
    /// </summary>
    static async void FocusMenu (ContextMenu menu)
    {
        // Apparently setting focus on a pop-up menu isn't always successful. I'm not sure why. This helps make it work.
        for (var i = 0; i < 10; i++)
        {
            await Task.Delay (20);

            if (menu.IsOpen)
                menu.Items.OfType<MenuItem> ().First ().Focus ();
        }
    }

    static async void Menus_KeyDown (object sender, KeyEventArgs e) // Forwards up/down keys to container
    {
        if (e.Handled) return;

        // Only the next and previous list gestures are acted on. Every other key passes through
        // unhandled.
        var scrollNext = AllCommands.NextItemInList.InputGestures.Matches (e);
        var scrollPrevious = AllCommands.PreviousItemInList.InputGestures.Matches (e);
        if (!scrollNext && !scrollPrevious) return;
        e.Handled = true;

        var focused = Keyboard.FocusedElement as FrameworkElement;
        var ic = sender as ItemsControl ?? GetSelfOrParentContextMenu (sender as DependencyObject);

        // With nothing focused, Next focuses the first usable item and Previous the last.
        if (focused == null && ic != null)
        {
            FocusFirstOrLastItem (ic, scrollNext);
            return;
        }

        if (ic is ComboBox { } cb)
        {
            var count = cb.Items.Count;
            var index = cb.SelectedIndex + (scrollNext ? 1 : -1);
            // Selection wraps around: with 5 items, Next from index 4 goes to 0, and Previous from
            // 0 goes to 4.
            if (index < 0) index = count - 1;
            if (index >= count) index = 0;
            cb.SelectedIndex = index;
        }
        else
        {
            var dir = scrollNext ? FocusNavigationDirection.Down : FocusNavigationDirection.Up;
            focused?.MoveFocus (new (dir));
        }
    }

    static ItemsControl GetSelfOrParentContextMenu (DependencyObject d)
    {
        while (d != null)
        {
            if (d is ContextMenu cm)
                return cm;
            // Falls back to the visual parent when an element has no logical parent.
            d = LogicalTreeHelper.GetParent (d) ?? System.Windows.Media.VisualTreeHelper.GetParent (d);
        }
        
        return null;
    }

    static void FocusFirstOrLastItem (ItemsControl control, bool first)
    {
        if (control?.HasItems != true)
            return;

        var count = control.Items.Count;
        
        for (int i = 0; i < count; i++)
        {
            var index = first ? i : (count - 1 - i);
            // Items without a generated container, or whose container is disabled or not
            // focusable, are skipped. If none qualifies, nothing is focused.
            if (control.ItemContainerGenerator.ContainerFromIndex (index) is UIElement { IsEnabled: true, Focusable: true } elt)
            {
                if (control is ComboBox cb)
                    cb.SelectedIndex = index;
                
                elt.Focus ();
                return;
            }
        }
    }
}
