// Stands in for the suite's QuaneniaSoftware.Windows.Themes.AssetResourceKeys: the resource keys under which
// the theme puts its brushes, thicknesses and corner radii (ThemeManager fills them; styles and code look them
// up or override them). Only the keys that 017 and 010 use.
using System.Linq;
using System.Windows;

namespace QuaneniaSoftware.Windows.Themes
{
	public static class AssetResourceKeys
	{
		static ComponentResourceKey Key (string name) => new ComponentResourceKey (typeof (AssetResourceKeys), name);

		/// <summary>Every key of this class, for ThemeManager to fill.</summary>
		internal static ComponentResourceKey[] All => typeof (AssetResourceKeys).GetFields ()
			.Where (f => f.FieldType == typeof (ComponentResourceKey)).Select (f => (ComponentResourceKey) f.GetValue (null)).ToArray ();

		public static readonly ComponentResourceKey ButtonBackgroundDefaultedBrushKey = Key (nameof (ButtonBackgroundDefaultedBrushKey));
		public static readonly ComponentResourceKey ButtonBackgroundNormalBrushKey = Key (nameof (ButtonBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey ButtonBorderDefaultedBrushKey = Key (nameof (ButtonBorderDefaultedBrushKey));
		public static readonly ComponentResourceKey ButtonBorderNormalBrushKey = Key (nameof (ButtonBorderNormalBrushKey));
		public static readonly ComponentResourceKey ButtonBorderNormalCornerRadiusKey = Key (nameof (ButtonBorderNormalCornerRadiusKey));
		public static readonly ComponentResourceKey ContainerBackgroundHighBrushKey = Key (nameof (ContainerBackgroundHighBrushKey));
		public static readonly ComponentResourceKey ContainerBackgroundLowBrushKey = Key (nameof (ContainerBackgroundLowBrushKey));
		public static readonly ComponentResourceKey ContainerBackgroundLowerBrushKey = Key (nameof (ContainerBackgroundLowerBrushKey));
		public static readonly ComponentResourceKey ContainerBackgroundLowestBrushKey = Key (nameof (ContainerBackgroundLowestBrushKey));
		public static readonly ComponentResourceKey ContainerBackgroundMidBrushKey = Key (nameof (ContainerBackgroundMidBrushKey));
		public static readonly ComponentResourceKey ContainerBackgroundMidHighBrushKey = Key (nameof (ContainerBackgroundMidHighBrushKey));
		public static readonly ComponentResourceKey ContainerBackgroundMidLowBrushKey = Key (nameof (ContainerBackgroundMidLowBrushKey));
		public static readonly ComponentResourceKey ContainerBorderHigherBrushKey = Key (nameof (ContainerBorderHigherBrushKey));
		public static readonly ComponentResourceKey ContainerBorderLowBrushKey = Key (nameof (ContainerBorderLowBrushKey));
		public static readonly ComponentResourceKey ContainerBorderLowerBrushKey = Key (nameof (ContainerBorderLowerBrushKey));
		public static readonly ComponentResourceKey ContainerBorderLowestBrushKey = Key (nameof (ContainerBorderLowestBrushKey));
		public static readonly ComponentResourceKey ContainerBorderMidBrushKey = Key (nameof (ContainerBorderMidBrushKey));
		public static readonly ComponentResourceKey ContainerBorderMidLowBrushKey = Key (nameof (ContainerBorderMidLowBrushKey));
		public static readonly ComponentResourceKey ContainerForegroundLowDisabledBrushKey = Key (nameof (ContainerForegroundLowDisabledBrushKey));
		public static readonly ComponentResourceKey ContainerForegroundLowNormalBrushKey = Key (nameof (ContainerForegroundLowNormalBrushKey));
		public static readonly ComponentResourceKey HyperlinkForegroundHoverBrushKey = Key (nameof (HyperlinkForegroundHoverBrushKey));
		public static readonly ComponentResourceKey HyperlinkForegroundNormalBrushKey = Key (nameof (HyperlinkForegroundNormalBrushKey));
		public static readonly ComponentResourceKey ListHeaderBackgroundDisabledBrushKey = Key (nameof (ListHeaderBackgroundDisabledBrushKey));
		public static readonly ComponentResourceKey ListHeaderBackgroundNormalBrushKey = Key (nameof (ListHeaderBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey ListItemBackgroundHoverBrushKey = Key (nameof (ListItemBackgroundHoverBrushKey));
		public static readonly ComponentResourceKey ListItemBackgroundSelectedFocusedBrushKey = Key (nameof (ListItemBackgroundSelectedFocusedBrushKey));
		public static readonly ComponentResourceKey ListItemBackgroundSelectedHoverBrushKey = Key (nameof (ListItemBackgroundSelectedHoverBrushKey));
		public static readonly ComponentResourceKey ListItemBackgroundSelectedNormalBrushKey = Key (nameof (ListItemBackgroundSelectedNormalBrushKey));
		public static readonly ComponentResourceKey ListItemBorderHoverBrushKey = Key (nameof (ListItemBorderHoverBrushKey));
		public static readonly ComponentResourceKey ListItemBorderNormalThicknessKey = Key (nameof (ListItemBorderNormalThicknessKey));
		public static readonly ComponentResourceKey ListItemBorderSelectedFocusedBrushKey = Key (nameof (ListItemBorderSelectedFocusedBrushKey));
		public static readonly ComponentResourceKey ListItemForegroundSelectedFocusedBrushKey = Key (nameof (ListItemForegroundSelectedFocusedBrushKey));
		public static readonly ComponentResourceKey ListItemForegroundSelectedNormalBrushKey = Key (nameof (ListItemForegroundSelectedNormalBrushKey));
		public static readonly ComponentResourceKey ListRowAlternateBackgroundNormalBrushKey = Key (nameof (ListRowAlternateBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey ListRowBackgroundNormalBrushKey = Key (nameof (ListRowBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey MenuItemForegroundDisabledBrushKey = Key (nameof (MenuItemForegroundDisabledBrushKey));
		public static readonly ComponentResourceKey MenuPopupBackgroundNormalBrushKey = Key (nameof (MenuPopupBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey MenuPopupBorderNormalBrushKey = Key (nameof (MenuPopupBorderNormalBrushKey));
		public static readonly ComponentResourceKey ScrollBarButtonHorizontalBackgroundNormalBrushKey = Key (nameof (ScrollBarButtonHorizontalBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey ScrollBarButtonVerticalBackgroundNormalBrushKey = Key (nameof (ScrollBarButtonVerticalBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey ScrollBarHorizontalBackgroundNormalBrushKey = Key (nameof (ScrollBarHorizontalBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey ScrollBarVerticalBackgroundDisabledBrushKey = Key (nameof (ScrollBarVerticalBackgroundDisabledBrushKey));
		public static readonly ComponentResourceKey ScrollBarVerticalBackgroundNormalBrushKey = Key (nameof (ScrollBarVerticalBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey SliderThumbHorizontalBackgroundNormalBrushKey = Key (nameof (SliderThumbHorizontalBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey SliderThumbHorizontalBorderNormalBrushKey = Key (nameof (SliderThumbHorizontalBorderNormalBrushKey));
		public static readonly ComponentResourceKey TabControlBorderNormalBrushKey = Key (nameof (TabControlBorderNormalBrushKey));
		public static readonly ComponentResourceKey TabControlBorderNormalThicknessKey = Key (nameof (TabControlBorderNormalThicknessKey));
		public static readonly ComponentResourceKey TabControlBottomBackgroundNormalBrushKey = Key (nameof (TabControlBottomBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey TabControlHeaderBottomMarginNormalThicknessKey = Key (nameof (TabControlHeaderBottomMarginNormalThicknessKey));
		public static readonly ComponentResourceKey TabControlHeaderLeftMarginNormalThicknessKey = Key (nameof (TabControlHeaderLeftMarginNormalThicknessKey));
		public static readonly ComponentResourceKey TabControlHeaderRightMarginNormalThicknessKey = Key (nameof (TabControlHeaderRightMarginNormalThicknessKey));
		public static readonly ComponentResourceKey TabControlHeaderTopMarginNormalThicknessKey = Key (nameof (TabControlHeaderTopMarginNormalThicknessKey));
		public static readonly ComponentResourceKey TabControlLeftBackgroundNormalBrushKey = Key (nameof (TabControlLeftBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey TabControlPaddingNormalThicknessKey = Key (nameof (TabControlPaddingNormalThicknessKey));
		public static readonly ComponentResourceKey TabControlRightBackgroundNormalBrushKey = Key (nameof (TabControlRightBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey TabControlTopBackgroundNormalBrushKey = Key (nameof (TabControlTopBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey TabItemBackgroundSelectedNormalBrushKey = Key (nameof (TabItemBackgroundSelectedNormalBrushKey));
		public static readonly ComponentResourceKey TabItemBorderNormalBrushKey = Key (nameof (TabItemBorderNormalBrushKey));
		public static readonly ComponentResourceKey TabItemBorderSelectedNormalBrushKey = Key (nameof (TabItemBorderSelectedNormalBrushKey));
		public static readonly ComponentResourceKey TabItemPaddingNormalThicknessKey = Key (nameof (TabItemPaddingNormalThicknessKey));
		public static readonly ComponentResourceKey ToolBarEditBorderNormalCornerRadiusKey = Key (nameof (ToolBarEditBorderNormalCornerRadiusKey));
		public static readonly ComponentResourceKey ToolTipBackgroundNormalBrushKey = Key (nameof (ToolTipBackgroundNormalBrushKey));
		public static readonly ComponentResourceKey ToolTipBorderNormalBrushKey = Key (nameof (ToolTipBorderNormalBrushKey));
		public static readonly ComponentResourceKey ToolTipBorderNormalCornerRadiusKey = Key (nameof (ToolTipBorderNormalCornerRadiusKey));
		public static readonly ComponentResourceKey ToolTipForegroundNormalBrushKey = Key (nameof (ToolTipForegroundNormalBrushKey));
		public static readonly ComponentResourceKey WindowForegroundNormalBrushKey = Key (nameof (WindowForegroundNormalBrushKey));
	}
}
