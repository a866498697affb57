/*
 * Sets desktop window manager attributes on Windows Forms and WPF windows. Both title-bar entry
 * points get a native handle and pass the theme's dark flag to UseImmersiveDarkMode, which picks
 * the attribute ID by OS build.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LINQPad.UI;

static class DwmApi
{
    const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_BORDER_COLOR = 34;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    public static void ApplyThemeToTitleBar(this Form form) => UseImmersiveDarkMode(form.Handle, ThemerX.IsDark);

    public static void ApplyThemeToTitleBar(this System.Windows.Window window)
    {
        // EnsureHandle creates the native window if needed, so this works before the window is
        // shown.
        if (OperatingSystem.IsWindows())
            UseImmersiveDarkMode(new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle(), ThemerX.IsDark);
    }
    
    public static bool UseImmersiveDarkMode(nint handle, bool enabled)
    {
        if (IsWindows10OrGreater(17763))
        {
            var attribute = DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1;
            // Builds from 17763 up to but not including 18985 keep the older ID 19.
            if (IsWindows10OrGreater(18985))
            {
                attribute = DWMWA_USE_IMMERSIVE_DARK_MODE;
            }

            var useImmersiveDarkMode = enabled ? 1 : 0;
            // True only when the native call returns zero; older systems get false without any
            // call.
            return DwmSetWindowAttribute(handle, attribute, ref useImmersiveDarkMode, sizeof(int)) == 0;
        }

        return false;
    }

    // Note: Only available on Windows 11
    public static void SetBorderColor(nint handle, System.Windows.Media.Color color)
    {
        if (!IsWindows10OrGreater(22000)) return;

        // Red goes in the low byte and alpha is dropped: R=0x12, G=0x34, B=0x56 gives 0x563412.
        var value = color.R | (color.G << 8) | (color.B << 16);
        DwmSetWindowAttribute(handle, DWMWA_BORDER_COLOR, ref value, sizeof(int));
    }

    // https://docs.microsoft.com/en-us/windows/release-health/release-information
    public static bool IsWindows10OrGreater(int build)
    {
        if (Environment.OSVersion.Version.Major >= 11)
            return true;

        if (Environment.OSVersion.Version.Major < 10)
            return false;
        
        // Only major version 10 reaches here, so the build number alone decides.
        return Environment.OSVersion.Version.Build >= build;
    }
}
