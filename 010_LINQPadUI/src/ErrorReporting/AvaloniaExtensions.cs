using Avalonia.Controls;
using System.Linq;
// The project's global usings bring WPF's types of the same names: these files mean Avalonia's.
using Control = Avalonia.Controls.Control;
using Panel = Avalonia.Controls.Panel;
using ItemsControl = Avalonia.Controls.ItemsControl;
using Dock = Avalonia.Controls.Dock;
using DockPanel = Avalonia.Controls.DockPanel;
using Visual = Avalonia.Visual;

namespace ErrorReporting
{
	/// <summary>
	/// Each helper returns the same control, so calls can be nested inside object initializers.
	/// </summary>
	public static class AvaloniaExtensions
	{
		/// <summary>
		///		Add children to a control uniformly.
		/// </summary>
		public static T AddChildren<T>(this T uiElement, params Control[] children) where T : Panel
		{
			foreach (var child in children) uiElement.Children.Add(child);
			return uiElement;
		}

		public static T InsertChildren<T>(this T uiElement, int position, params Control[] children) where T : Panel
		{
			// Inserting in reverse at one index keeps the given order: inserting [a, b] at 2
			// leaves a at 2 and b at 3.
			foreach (var child in children.AsEnumerable().Reverse()) uiElement.Children.Insert(position, child);
			return uiElement;
		}

		public static T AddItems<T>(this T uiElement, params Control[] items) where T : ItemsControl
		{
			foreach (var item in items) uiElement.Items.Add(item);
			return uiElement;
		}

		/// <summary>
		///		Add classes to an avalonia control.
		/// </summary>
		public static T AddClasses<T>(this T c, params string[] classes) where T : Control
		{
			c.Classes.AddRange(classes);
			return c;
		}

		public static T SetDock<T>(this T element, Dock dock) where T : Visual
		{
			// Only SetDock checks for null.
			if(element is null) throw new System.ArgumentNullException(nameof(element));

			element.SetValue(DockPanel.DockProperty, dock);

			return element;
		}
	}
}
