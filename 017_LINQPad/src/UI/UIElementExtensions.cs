/*
 * Extension methods and small types for building WPF interfaces in code, where each setter returns
 * the same element so calls can be chained. Visual-tree searches walk children depth-first or walk
 * parents upward, and the data-grid helpers use those searches to find the grid's scroll viewer.
 * The dispatcher helpers defer work to a lower priority, pump a nested frame while a task
 * finishes, or run UI-thread work only while a guard holds; the guard is checked before queuing
 * and again on the UI thread. The factory helpers assemble DataTemplate visual trees, bindings and
 * multi-bindings, with a converter backed by a lambda.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Collection = System.Collections.ObjectModel.Collection<System.Windows.Data.BindingBase>;

using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Dock = System.Windows.Controls.Dock;
using FontFamily = System.Windows.Media.FontFamily;

namespace LINQPad.UI
{
	static class UIElementExtensions
	{
		/// <summary>
		/// Partly visible counts as visible. For example, a 20-high element at y = 290 inside a
		/// 300-high container gives a rect of 290 to 310, which overlaps 0 to 300, so the result is
		/// true.
		/// </summary>
		public static bool IsInViewport(this UIElement element, FrameworkElement container)
		{
			if (element is null || container is null) return false;

			// The element must be a visual descendant of the container, because
			// TransformToAncestor throws for any other element. The bounds come from RenderSize,
			// so an element that has not been laid out yet maps to a zero-size rect.
			var elementRect = element.TransformToAncestor(container)
			                         .TransformBounds(new Rect(0, 0, element.RenderSize.Width, element.RenderSize.Height));

			var containerRect = new Rect(0, 0, container.ActualWidth, container.ActualHeight);

			return containerRect.IntersectsWith(elementRect);
		}

		/// <summary>Docks the element at the top of its DockPanel.</summary>
		public static T WithDock<T>(this T element) where T: UIElement => element.WithDock(Dock.Top);

		public static T WithDock<T>(this T element, Dock? dock) where T: UIElement
		{
			if (element == null) throw new ArgumentNullException(nameof(element));

			// A null dock clears the local value instead of setting one, so the element goes back
			// to DockPanel's default of Left.
			if (dock is null)
				element.ClearValue(DockPanel.DockProperty);
			else
				element.SetValue(DockPanel.DockProperty, dock.Value);

			return element;
		}

		public static T WithRowColumn<T>(this T element, int row, int column) where T: UIElement
		{
			if (element == null) throw new ArgumentNullException(nameof(element));

			// Row and column are not range-checked here, and Grid itself decides how out-of-range
			// indexes are placed.
			element.SetValue(Grid.RowProperty, row);
			element.SetValue(Grid.ColumnProperty, column);

			return element;
		}

		public static T SetDock<T>(this T element, Dock dock) where T: UIElement => element.WithDock(dock);

		/// <summary>Places the element in the grid cell; a null row or column keeps the current one.</summary>
		public static T SetRowColumn<T>(this T element, int? row = null, int? column = null) where T: UIElement
		{
			if (row != null) element.SetValue(Grid.RowProperty, row.Value);
			if (column != null) element.SetValue(Grid.ColumnProperty, column.Value);
			return element;
		}

		public static T WithRowSpan<T>(this T element, int rowSpan) where T: UIElement
		{
			if (element == null) throw new ArgumentNullException(nameof(element));

			element.SetValue(Grid.RowSpanProperty, rowSpan);

			return element;
		}

		public static T WithColumnSpan<T>(this T element, int columnSpan) where T: UIElement
		{
			if (element == null) throw new ArgumentNullException(nameof(element));

			element.SetValue(Grid.ColumnSpanProperty, columnSpan);

			return element;
		}

		public static T SetVisible<T>(this T uiElement, bool visible = true) where T: UIElement
		{
			// Collapsed rather than Hidden, so a hidden element also gives up its layout space.
			uiElement.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
			return uiElement;
		}

		public static T Disabled<T>(this T uiElement) where T: UIElement
		{
			uiElement.IsEnabled = false;
			return uiElement;
		}

		public static T WithTabNavigation<T>(this T element, KeyboardNavigationMode mode)
			where T: DependencyObject
		{
			KeyboardNavigation.SetTabNavigation(element, mode);
			return element;
		}
	}

	/// <summary>
	/// A read-only TextBox styled to look like plain text, so users can select and copy its
	/// content.
	/// </summary>
	class CopyableLabel : TextBox
	{
		public CopyableLabel()
		{
			IsReadOnly = true;
			// Being out of the tab order keeps keyboard focus from stopping on what is meant to
			// look like a label.
			IsTabStop = false;
			BorderThickness = new Thickness(0);
			Background = Brushes.Transparent;
			Padding = new Thickness(0);

			HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
			VerticalScrollBarVisibility   = ScrollBarVisibility.Hidden;

			this.BindToTheme(ForegroundProperty, "WindowTextBrush", null);
		}

		/// <summary>
		/// A TextBox's scroll handling would otherwise consume wheel input, which stops an
		/// enclosing scroll view from scrolling while the pointer is over the label.
		/// </summary>
		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			base.OnPreviewMouseWheel(e);
			// Input that an earlier handler already consumed is left alone and not forwarded a
			// second time.
			if (e.Handled) return;
			// The original event is marked handled and a fresh MouseWheel event with the same
			// device, timestamp and delta is raised on the logical parent. If the parent is not a
			// UIElement, the wheel input is dropped.
			e.Handled = true;

			(Parent as UIElement)?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = MouseWheelEvent });
		}
	}

	static class CopyableLabelExtensions
	{
		public static CopyableLabel ToCopyableLabel(this string text, bool wrap = false, bool bold = false)
		{
			var label = new CopyableLabel { Text = text, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
			if (bold) label.FontWeight = FontWeights.Bold;
			return label;
		}
	}

	static class DataGridExtensions
	{
		/// <summary>
		/// Returns null when there is no current item, or when the current row or cell has not been
		/// generated (for example, it was virtualized away). Otherwise it walks from the cell
		/// content up to its DataGridCell.
		/// </summary>
		public static DataGridCell GetCurrentCellIfMaterialized(this DataGrid grid)
		{
			object item = grid.CurrentCell.Item;
			return item is null
				? null
				: grid.CurrentCell.Column?.GetCellContent(item)?.Parent as DataGridCell;
		}

		public static bool IsRowVisible(this DataGrid dataGrid, int rowIndex)
		{
			// ContainerFromIndex returns null for rows that have no container, so virtualized rows
			// always report as not visible.
			if (dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) is not DataGridRow row)
				return false;

			// The first ScrollViewer found depth-first in the grid's template serves as the
			// viewport that the row is tested against.
			var viewer = GetScrollViewer(dataGrid);
			if (viewer is null) return false;

			return row.IsInViewport(viewer);
		}

		public static void ScrollToEnd(this DataGrid dataGrid)
		{
			// This relies on the template's first visual child being a Decorator that wraps the
			// ScrollViewer. With any other template shape the call does nothing.
			if (dataGrid.Items.Count > 0)
				((VisualTreeHelper.GetChild(dataGrid, 0) as Decorator)?.Child as ScrollViewer)?.ScrollToEnd();
		}

		public static void ScrollRowToTopAsync(this DataGrid dataGrid, object item)
		{
			// Only rows that already have a container are scrolled; otherwise the method returns
			// without doing anything.
			if (dataGrid.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow row)
				return;

			var viewer = GetScrollViewer(dataGrid);
			if (viewer is null) return;

			// ScrollIntoView moves only as far as it needs to. Jumping to the bottom first makes
			// the row come in from below, so it ends up at the top edge of the viewport.
			viewer.ScrollToBottom();
			viewer.UpdateLayout();
			dataGrid.ScrollIntoView(item);
		}

		public static ScrollViewer GetScrollViewer(this DataGrid dataGrid) =>
			dataGrid.FindVisualChild<ScrollViewer>();

	}

	static class DependencyObjectExtensions
	{
		public static ScrollViewer GetScrollViewer(this DependencyObject depObj) =>
			depObj.FindVisualChild<ScrollViewer>();

		/// <summary>
		/// The search starts at the parent, so the element itself is never returned. It recurses
		/// upward and returns the nearest ancestor of type T, or null after passing the root.
		/// </summary>
		public static T FindParent<T>(this DependencyObject from) where T : class
		{
			if (from is null) return null;

			T target = null;
			var parent = VisualTreeHelper.GetParent(from);

			if (parent is T typedParent)
				target = typedParent;
			else if (parent is not null)
				target = FindParent<T>(parent);

			return target;
		}

		/// <summary>
		/// A pre-order depth-first search that returns the first match in tree order. With a name
		/// given, only FrameworkElements whose Name matches are accepted. A child of the right type
		/// but the wrong name is still searched below.
		/// </summary>
		public static T FindVisualChild<T>(this DependencyObject current, string childName = null) where T : DependencyObject
		{
			if (current == null) return null;
			var count = VisualTreeHelper.GetChildrenCount(current);

			for (var i = 0; i < count; i++)
			{
				var child = VisualTreeHelper.GetChild(current, i);
				if (child is T && (childName == null || child is FrameworkElement fe && fe.Name == childName))
					return (T) child;

				var result = FindVisualChild<T>(child, childName);
				if (result != null)
					return result;
			}

			return null;
		}

		/// <summary>
		/// Sets the Quanenia hint on the element. With noFadeOnFocus, the hint also stays visible
		/// while the element has focus.
		/// </summary>
		public static T WithHint<T>(this T element, object hint, bool noFadeOnFocus = false)
			where T: DependencyObject
		{
			QuaneniaSoftware.Windows.Controls.HintProperties.SetHint(element, hint);

			if (noFadeOnFocus)
				QuaneniaSoftware.Windows.Controls.HintProperties.SetFadeOnFocus(element, false);

			return element;
		}

		/// <summary>
		/// Lazily yields every descendant of type T in pre-order, not including the parent itself.
		/// Nested matches are yielded too.
		/// </summary>
		public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
		{
		    if (parent == null)
		        yield break;

			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); ++i)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (child is T t)
					yield return t;

				foreach (var childOfChild in child.FindVisualChildren<T>())
					yield return childOfChild;
			}
		}
	}

	static class DispatcherExtensions
	{
		/// <summary>
		/// Awaiting this resumes the caller only after work queued at higher priorities, such as
		/// input and rendering, has been processed.
		/// </summary>
		public static DispatcherPriorityAwaitable YieldBackground() => Dispatcher.Yield(DispatcherPriority.Background);
		public static DispatcherPriorityAwaitable YieldLoaded()     => Dispatcher.Yield(DispatcherPriority.Loaded);

		/// <summary>
		/// Returns right away to the caller, and the action runs later on the same dispatcher at
		/// Background priority.
		/// </summary>
		public static async void RunBackground(Action a)
		{
			await YieldBackground();
			a();
		}

		/// <summary>
		/// Blocks the caller without freezing the UI: a nested frame keeps processing messages
		/// until the task's continuation clears frame.Continue, and PushFrame then returns.
		/// </summary>
		public static T WaitOnDispatcherFrame<T>(this Task<T> task)
		{
			if (!task.IsCompleted)
			{
				var frame = new DispatcherFrame();
				// The frame goes in as state so the static lambda captures nothing.
				task.ContinueWith(static (_, s) => ((DispatcherFrame) s!).Continue = false, frame);
				Dispatcher.PushFrame(frame);
			}

			// GetResult returns the value, or rethrows the task's exception directly instead of
			// wrapping it in an AggregateException.
			return task.GetAwaiter().GetResult();
		}

		/// <summary>
		/// Serves as both the awaitable and its own awaiter, so awaiting SwitchToPriority always
		/// posts the rest of the method to the given dispatcher at the given priority.
		/// </summary>
		public class DispatcherTaskAwaitable : INotifyCompletion
		{
			private readonly Dispatcher _dispatcher;
			private readonly DispatcherPriority _priority;

			public DispatcherTaskAwaitable(Dispatcher dispatcher, DispatcherPriority priority)
			{
				_dispatcher = dispatcher;
				_priority = priority;
			}

			public void OnCompleted(Action continuation) =>
				_dispatcher.BeginInvoke(_priority, new Action(continuation));

			/// <summary>
			/// Always false, so every await goes through OnCompleted, even when the caller is
			/// already on the dispatcher thread.
			/// </summary>
			public bool IsCompleted => false;

			public void GetResult()
			{
			}

			public DispatcherTaskAwaitable GetAwaiter()
			{
				return this;
			}
		}

		public static DispatcherTaskAwaitable SwitchToPriority(this Dispatcher dispatcher, DispatcherPriority priority) =>
			new DispatcherTaskAwaitable(dispatcher, priority);

		public static void EnsureDispatcherThread(this DispatcherObject dispatcherObject)
		{
			// Compares the object's dispatcher thread with the current thread. Nothing happens
			// when they match.
			if (dispatcherObject.Dispatcher.Thread != Thread.CurrentThread)
				LogCore.BreakIfDev(null);
		}

		/// <summary>
		/// The guard runs twice: first on the calling thread to avoid a blocking cross-thread call,
		/// then on the UI thread, because the state can change while the call waits in the queue.
		/// </summary>
		public static void InvokeWhen(this Dispatcher dispatcher, Func<bool> when, Action action)
		{
			if (!when()) return;

			dispatcher.Invoke(() =>
			{
				if (!when()) return;
				action();
			});
		}

		/// <summary>
		/// When the guard fails at either check, the result is default(T), which callers cannot
		/// tell apart from a func that returned default.
		/// </summary>
		public static T InvokeWhen<T>(this Dispatcher dispatcher, Func<bool> when, Func<T> func)
		{
			if (!when()) return default;

			return dispatcher.Invoke(() =>
			{
				return !when() ? default : func();
			});
		}

		/// <summary>
		/// Same two-step guard as InvokeWhen, but it queues without blocking. The returned task
		/// completes after the action runs or after the inner check skips it.
		/// </summary>
		public static Task InvokeWhenAsync(this Dispatcher dispatcher, Func<bool> when, Action action)
		{
			if (!when()) return Task.CompletedTask;

			return dispatcher.InvokeAsync(() =>
			{
				if (!when()) return;

				action();
			}).Task;
		}

		public static Task<T> InvokeWhenAsync<T>(this Dispatcher dispatcher, Func<bool> when, Func<T> func)
		{
			if (!when()) return Task.FromResult(default(T));

			return dispatcher.InvokeAsync(() =>
			{
				return !when() ? default : func();
			}).Task;
		}

		/// <summary>
		/// The guard is that the app is not shutting down and the target is not disposed. Targets
		/// that do not implement IIsDisposable always count as not disposed.
		/// </summary>
		public static void InvokeEx(this DispatcherObject target, Action action) => InvokeWhen(target.Dispatcher, () => !Settings.IsShuttingDown && !IsDisposed(target), action);
		public static T InvokeEx<T>(this DispatcherObject target, Func<T> func) => InvokeWhen(target.Dispatcher, () => !Settings.IsShuttingDown && !IsDisposed(target), func);
		public static Task InvokeAsyncEx(this DispatcherObject target, Action action) => InvokeWhenAsync(target.Dispatcher, () => !Settings.IsShuttingDown && !IsDisposed(target), action);
		public static Task<T> InvokeAsyncEx<T>(this DispatcherObject target, Func<T> func) => InvokeWhenAsync(target.Dispatcher, () => !Settings.IsShuttingDown && !IsDisposed(target), func);

		static bool IsDisposed(object disposable)
		{
			return disposable is IIsDisposable id && id.IsDisposed;
		}

		public static void ForceUIUpdate(this Dispatcher dispatcher)
		{
		}
	}

	class FontHelper
	{
		/// <summary>
		/// Lazy: each font is checked only when the enumeration reaches it.
		/// </summary>
		public static IEnumerable<FontFamily> GetValidFonts()
		{
			foreach (var font in Fonts.SystemFontFamilies)
				if (IsFontValid(font))
					yield return font;
		}

		static bool IsFontValid(FontFamily fontFamily)
		{
			try
			{
				// Building the typeface or reading its glyphs can throw for a damaged font, and
				// the catch treats that as an unusable font.
				var typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
				typeface.TryGetGlyphTypeface(out var gtf);

				// A null glyph typeface is still accepted. Only fonts that report zero glyphs, or
				// that throw, are left out.
				return gtf == null || gtf.GlyphCount > 0;
			}
			catch
			{
				return false;
			}
		}
	}

	static class Factory
	{
		/// <summary>
		/// Returns the typed subclass, so generic extension methods keep T through chained calls.
		/// </summary>
		public static FrameworkElementFactory<T> Create<T>(string name = null) => new(name);
	}

	class FrameworkElementFactory<T> : FrameworkElementFactory
	{
		public FrameworkElementFactory(string name = null) : base(typeof(T), name)
		{
		}
	}

	static class FrameworkElementFactoryExtensions
	{
		public static DataTemplate WithVisualTree(this DataTemplate template, FrameworkElementFactory factory)
		{
			template.VisualTree = factory;
			return template;
		}

		/// <summary>
		/// Builds a template whose root is a ContentPresenter with Content bound to the given
		/// binding.
		/// </summary>
		public static DataTemplate WithContentPresenter(this DataTemplate template, Binding binding)
			=> template.WithVisualTree(new FrameworkElementFactory(typeof(ContentPresenter))
					.AddBinding(ContentPresenter.ContentProperty, binding));

		public static FrameworkElementFactory AddChild(this FrameworkElementFactory factory, FrameworkElementFactory child)
		{
			factory.AppendChild(child);
			return factory;
		}

		/// <summary>
		/// Null entries are skipped, so a caller can pass optional children inline.
		/// </summary>
		public static FrameworkElementFactory AddChildren(this FrameworkElementFactory factory, params FrameworkElementFactory[] children)
		{
			foreach (var c in children)
				if (c != null)
					factory.AppendChild(c);
			
			return factory;
		}

		public static T AddSetter<T>(this T element, DependencyProperty prop, object value) where T: FrameworkElementFactory
		{
			element.SetValue(prop, value);
			return element;
		}

		public static T HandleEvent<T>(this T element, RoutedEvent routedEvent, Delegate handler) where T: FrameworkElementFactory
		{
			element.AddHandler(routedEvent, handler);
			return element;
		}

		public static T BindToResource<T>(this T element, DependencyProperty prop, object name) where T: FrameworkElementFactory
		{
			element.SetResourceReference(prop, name);
			return element;
		}

		public static T AddBinding<T>(this T element, DependencyProperty prop, string path, System.Action<Binding> binder) where T: FrameworkElementFactory =>
			element.AddBinding(prop, path, null, binder);

		/// <summary>
		/// The binder runs after Source is set, so it can change the source or any other binding
		/// setting. A null source leaves the binding to use the data context.
		/// </summary>
		public static T AddBinding<T>(this T element, DependencyProperty prop, string path, object source = null, System.Action<Binding> binder = null) where T: FrameworkElementFactory
		{
			var binding = new Binding(path);
			
			if (source != null)
				binding.Source = source;
			
			binder?.Invoke(binding);

			return element.AddBinding(prop, binding);
		}

		public static T AddBinding<T>(this T element, DependencyProperty prop, Binding binding) where T: FrameworkElementFactory
		{
			// A null binding is ignored and the factory is returned unchanged.
			if (binding != null)
				element.SetBinding(prop, binding);

			return element;
		}

		public static T AddBinding<T>(this T element, DependencyProperty prop, PropertyInfo staticProperty) where T: FrameworkElementFactory
		{
			// No Source is set; the PropertyPath built from the PropertyInfo alone identifies the
			// property.
			element.SetBinding(prop, new Binding { Path = new PropertyPath(staticProperty) });
			return element;
		}

		public static T AddMultiBinding<T>(this T element, DependencyProperty prop, Func<object[], object> converter, params BindingBase[] bindings) where T: FrameworkElementFactory
		{
			var mb = new MultiBinding
			{
				 Converter = new FuncMultiValueConverter(converter)
			};

			foreach (var binding in bindings)
				mb.Bindings.Add(binding);

			element.SetBinding(prop, mb);

			return element;
		}

		public static T AddMultiBindingToTheme<T>(this T element, DependencyProperty prop, Func<object[], object> converter, Binding dataBinding, params string[] themePropertyNames) where T: FrameworkElementFactory
		{
			var mb = new MultiBinding
			{
				 Converter = new FuncMultiValueConverter(converter)
			};

			// The data binding is added first, so the converter receives the data value in
			// values[0] and the theme values from values[1] on, in the order the names were given.
			mb.Bindings.Add(dataBinding);

			foreach (var name in themePropertyNames)
				mb.Bindings.Add(new Binding { Path = new PropertyPath(typeof(ThemerX).GetProperty(name))});

			element.SetBinding(prop, mb);

			return element;
		}

		public static T BindToTheme<T>(this T element, DependencyProperty prop, string propertyName) where T: FrameworkElementFactory =>
			element.AddBinding(prop, typeof(ThemerX).GetProperty(propertyName));

		/// <summary>
		/// Wraps a lambda as a multi-value converter. ConvertBack throws, so it only supports
		/// one-way bindings.
		/// </summary>
		class FuncMultiValueConverter : IMultiValueConverter
		{
			readonly Func<object[], object> _converter;

			public FuncMultiValueConverter(Func<object[], object> converter) => _converter = converter;

			public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) => _converter(values);
			public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
		}
	}
}
