/*
 * Contract exposing a settable ForceLightTheme flag and read-only light-theme highlighting styles.
 */
using System.Windows;
using QuaneniaSoftware.SyntaxEditor;

namespace LINQPad.UI.Lexers
{
    internal interface ILightThemeStyleProvider
    {
        bool ForceLightTheme { get; set; }
        HighlightingStyleCollection LightThemeStyles { get; }
    }
}
