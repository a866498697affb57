/*
 * Maps WPF MessageBoxButton choices onto MessageBoxEx's labelled buttons and turns the chosen
 * button index back into a MessageBoxResult. On macOS the labels are listed in reverse order and
 * the index mapping is reversed with them, so callers get the same result on both platforms.
 */
using System;
using System.Windows;

namespace LINQPad.UI;

class MBox
{
    public static void        ShowInfo (string message)  => Show(message, MessageIcon.Information, MessageBoxButton.OK);
    public static void        ShowError(string message)  => Show(message, MessageIcon.Error, MessageBoxButton.OK);
    public static MessageBoxResult Show(string message, MessageIcon icon = MessageIcon.Information, MessageBoxButton buttons = MessageBoxButton.OK)
    {
        return Show(null, message, icon, buttons);
    }

    /// <summary>
    /// The two numeric arguments point at the same labels in both layouts. For OKCancel, 0 and 1
    /// name OK and Cancel on Windows, and 1 and 0 name them again in the Mac order. For
    /// YesNoCancel, Yes is index 0 on Windows and index 2 on Mac. Any other button set throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string message, MessageIcon icon, MessageBoxButton buttons = MessageBoxButton.OK)
        => buttons switch
        {
            MessageBoxButton.OK             => MessageBoxEx.Show(owner, message, icon, 0, 0, "OK").AndReturn(MessageBoxResult.OK),

            MessageBoxButton.OKCancel       => GlobalConstants.IsMac
                                                 ? MessageBoxEx.Show(owner, message, icon, 1,    0,                "Cancel", "OK")     == 0 ? MessageBoxResult.Cancel : MessageBoxResult.OK
                                                 : MessageBoxEx.Show(owner, message, icon, 0,    1,                "OK" , "Cancel")    == 0 ? MessageBoxResult.OK     : MessageBoxResult.Cancel,
            MessageBoxButton.YesNo          => GlobalConstants.IsMac
                                                 ? MessageBoxEx.Show(owner, message, icon, 1,    0,                "_No" , "_Yes")     == 0 ? MessageBoxResult.No     : MessageBoxResult.Yes
                                                 : MessageBoxEx.Show(owner, message, icon, 0,    1,                "_Yes", "_No")      == 0 ? MessageBoxResult.Yes    : MessageBoxResult.No,

            MessageBoxButton.YesNoCancel    => GlobalConstants.IsMac
                                                 ? MessageBoxEx.Show(owner, message, icon, 2,    0,                "Cancel", "_No", "_Yes") switch { 0 => MessageBoxResult.Cancel, 1 => MessageBoxResult.No, _ => MessageBoxResult.Yes }
                                                 : MessageBoxEx.Show(owner, message, icon, 0,    2,                "_Yes", "_No", "Cancel") switch { 0 => MessageBoxResult.Yes, 1 => MessageBoxResult.No, _ => MessageBoxResult.Cancel },

            _                               => throw new ArgumentOutOfRangeException(nameof(buttons)),
        };
}
