/*
 * Forces WPF menus to open with standard alignment by writing false into a private
 * SystemParameters cache, and repeats this whenever the system reports that the setting changed.
 */
using System.Reflection;
using System.Windows;

namespace LINQPad.UI;

static class MenuDropAlignmentFix
{
    /// <summary>Flips a hidden _menuDropAlignment cache to false so menus drop with
    /// standard alignment. No-op on macOS or if the private field can't be found.</summary>
    public static void Install()
    {
        if (GlobalConstants.IsMac || _installed) return;
        // The flag is set before the lookup, so a failed lookup is not retried on later calls.
        _installed = true;

        _cacheField = UtilCore.Try(() => typeof(SystemParameters).GetField("_menuDropAlignment",
            BindingFlags.NonPublic | BindingFlags.Static), null, 1);
        if (_cacheField?.FieldType != typeof(bool)) return;

        Apply();
        // An empty property name means all parameters changed, so it also triggers Apply.
        SystemParameters.StaticPropertyChanged += (_, e) =>
            { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(SystemParameters.MenuDropAlignment)) Apply(); };
    }

    static FieldInfo _cacheField;
    static bool      _installed;

    static void Apply() => UtilCore.Try(() =>
    {
        if (!SystemParameters.MenuDropAlignment) return;
        UtilCore.Try(() => _cacheField.SetValue(null, false));
    });
}
