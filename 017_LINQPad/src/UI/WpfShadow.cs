/*
 * Centres content in a grid that layers a themed, rounded, bordered panel with a drop shadow
 * behind it, using 50 and 51 margins to leave room for the blur. Unless noThemeChange is set, the
 * shadow is rebuilt on each theme change so its opacity follows ThemerX.DropShadowOpacity.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace LINQPad.UI;

class WpfShadow : Border
{
  public const double ShadowCornerRadius = 7;

  Border _borderShadow;

  public WpfShadow(UIElement content, bool noThemeChange = false)
  {
    HorizontalAlignment = HorizontalAlignment.Center;
    VerticalAlignment = VerticalAlignment.Center;

    _borderShadow = new Border
    {
      Effect = GetShadow(),
      Margin = new Thickness(50), // Accommodate drop shadow
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(ShadowCornerRadius)
    }
    .BindToTheme(Border.BackgroundProperty, "ContainerLowBrushNoMica")
    .BindToTheme(Border.BorderBrushProperty, "ContainerBorderLowBrush");

    Child = new Grid().AddChildren(
      _borderShadow,
      new Border
      {
        Margin = new Thickness(51), // This is necessary to accommodate border thickness of the shadow border
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Child = content
      });

    // The handler keeps a reference to this control, so each theme change replaces its effect.
    if (!noThemeChange) ThemerX.ThemeChangedWeak += (_, _) => UpdateShadow();
  }

  void UpdateShadow()
  {
    _borderShadow.Effect = GetShadow();
  }

  DropShadowEffect GetShadow()
  {
    var x = new DropShadowEffect { BlurRadius = 32, ShadowDepth = 3, Opacity = ThemerX.DropShadowOpacity };
    // A frozen effect can't be changed, so UpdateShadow assigns a new instance instead of
    // adjusting Opacity.
    x.Freeze();
    return x;
  }
}
