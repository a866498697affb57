/*
 * Fluent styling helpers for WPF Border elements. They set padding and apply the container look of
 * corner radius, padding, margin and theme-bound brushes at two nesting levels. They also remove a
 * border's bottom or top edge so two borders can join.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LINQPad.UI;

static class BorderExtensions
{
	public static T WithPadding<T> (this T element, double all) where T: Border =>  WithPadding (element, all, all, all, all);

	public static T WithPadding<T> (this T element, double horizontal, double vertical) where T: Border => WithPadding (element, horizontal, vertical, horizontal, vertical);
		
	/// <summary>
	/// A null side keeps the current value, so WithPadding(top: 5) changes only the top padding.
	/// </summary>
	public static T WithPadding<T> (this T element, double? left = null, double? top = null, double? right = null, double? bottom = null) where T: Border
	{
		if (element == null) throw new ArgumentNullException ("element");
		element.Padding = new Thickness (left ?? element.Padding.Left,
            top ?? element.Padding.Top, right ?? element.Padding.Right, bottom ?? element.Padding.Bottom);
		return element;
	}

	/// <summary>
	/// Any level above 0 uses the mid-low brushes; level 0 or below uses the low brushes.
	/// </summary>
	public static T WithContainerAppearance<T>(this T border, int level = 0, int bottomMargin = 4)
		where T : Border
	{
		border.CornerRadius = new(ThemerX.UseMacStyling ? 6 : 4);
		border.Padding = new(9, 6, 9, 4);
		border.BorderThickness = new(1);
		border.Margin = new(0, 0, 0, bottomMargin);
		border.BindToTheme(Border.BackgroundProperty, level > 0 ? "ContainerMidLowBrush" : "ContainerLowBrush");
		border.BindToTheme(Border.BorderBrushProperty, level > 0 ? "ContainerBorderMidLowBrush" : "ContainerBorderLowBrush");
		return border;
	}

	public static T FirstLevelContainer<T>(this T container)
		where T : Border
	{
		container.BindToTheme(Border.BackgroundProperty, "ContainerLowBrush");
		container.BindToTheme(Border.BorderBrushProperty, "ContainerBorderLowBrush");
		return container;
	}

	public static T SecondLevelContainer<T>(this T container)
		where T : Border
	{
		container.BindToTheme(Border.BackgroundProperty, "ContainerMidLowBrush");
		container.BindToTheme(Border.BorderBrushProperty, "ContainerBorderMidLowBrush");
		return container;
	}

	/// <summary>
	/// Zeroes the bottom corners, bottom border and bottom margin so the border can sit flush
	/// against one below it. TruncateTop does the same for the top edge.
	/// </summary>
	public static T TruncateBottom<T>(this T border) where T : Border
	{
		border.CornerRadius = new(border.CornerRadius.TopLeft, border.CornerRadius.TopRight, 0, 0);
		border.BorderThickness = new(border.BorderThickness.Left, border.BorderThickness.Top,
			border.BorderThickness.Right, 0);
		border.Margin = new(border.Margin.Left, border.Margin.Top, border.Margin.Right, 0);
		return border;
	}

	public static T TruncateTop<T>(this T border) where T : Border
	{
		border.CornerRadius = new(0, 0, border.CornerRadius.BottomRight, border.CornerRadius.BottomLeft);
		border.BorderThickness = new(border.BorderThickness.Left, 0,
			border.BorderThickness.Right, border.BorderThickness.Bottom);
		border.Margin = new(border.Margin.Left, 0, border.Margin.Right, border.Margin.Bottom);
		return border;
	}
}
