/*
 * Holds one child built by a stored factory and can swap in a freshly built one on request.
 */
using System;
using System.Windows.Controls;

namespace LINQPad.SyntaxVisualizer
{
	internal class SyntaxTreeRuntimeContainer : Decorator
	{
		private Func<System.Windows.UIElement> _factoryFunc;
		public SyntaxTreeRuntimeContainer(Func<System.Windows.UIElement> factoryFunc)
		{
			_factoryFunc = factoryFunc;
			Child = factoryFunc.Invoke();
		}
		/// <summary>
		/// Invokes the factory again, so the previous child is replaced rather than reused.
		/// </summary>
		public void Recreate() => Child = _factoryFunc.Invoke();
	}
}
