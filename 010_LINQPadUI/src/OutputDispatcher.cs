/*
 * Gives output code a way to run work on a UI thread without depending on WPF directly.
 * WpfOutputDispatcher forwards each call to a WPF Dispatcher, never reports itself disposed, and
 * always answers false for the scroll-bar region check.
 */
using System;
using System.Windows;
using System.Windows.Threading;


namespace LINQPad.UI
{
	abstract class OutputDispatcher
	{
		public abstract bool IsDisposed { get; }
		public abstract bool InvokeRequired { get; }
		public abstract void Invoke(Action action);
		public abstract T Invoke<T>(Func<T> func);
		public abstract void BeginInvoke(Action action);
		public abstract bool IsMouseInScrollBarRegionCore();
	}


	class WpfOutputDispatcher(Dispatcher dispatcher, UIElement element) : OutputDispatcher
	{
		Dispatcher _dispatcher = dispatcher;
		UIElement _element = element;

		public override bool IsDisposed => false;
		/// <summary>
		/// True when the caller is not on the dispatcher's thread.
		/// </summary>
		public override bool InvokeRequired => !_dispatcher.CheckAccess();

		public override void BeginInvoke(Action action)
		{
			_dispatcher.BeginInvoke(action);
		}

		public override void Invoke(Action action)
		{
			_dispatcher.Invoke(action);
		}

		public override T Invoke<T>(Func<T> func)
		{
			return _dispatcher.Invoke(func);
		}

		public override bool IsMouseInScrollBarRegionCore() => false;
	}
}
