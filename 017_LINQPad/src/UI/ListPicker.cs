/*
 * Holds optional factories for previous-item and next-item gestures, plus a generic factory method
 * that passes every argument straight to the ListPicker<T> constructor, so callers get T inferred
 * from the items array.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace LINQPad.UI;

static class ListPicker
{
	public static Func<InputGestureCollection> PreviousItemGesture = null, NextItemGesture = null;

	public static ListPicker<T> Create<T>(T[] items, string title, bool allowMulti = false, string[] displayMemberPaths = null, string[] columnHeaders = null, MRU searchMRU = null, Func<T, string> searchTarget = null, UIElement extraTopControl = null, UIElement extraBottomControl = null)
	{
		return new ListPicker<T> (items, title, allowMulti, displayMemberPaths, columnHeaders, searchMRU, searchTarget, extraTopControl, extraBottomControl);
	}
}
