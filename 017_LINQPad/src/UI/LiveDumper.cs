/*
 * Live views of observables: the part of the missing query runtime that dumps an IObservable<T> as a control
 * that fills while the observable pushes values. With toGrid the values go into an ObservableDataGrid (one
 * row each, columns from T), else each value's text goes on a line of its own. An error or the completion of
 * the sequence is written under the values. Values may arrive on any thread: they are added on the control's
 * dispatcher. With runOnRxScheduler the subscription is made on a thread-pool thread instead of this one.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LINQPad.UI
{
	static class LiveDumper
	{
		public static FrameworkElement GetObservablePresenter<T> (IObservable<T> obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump)
		{
			var values = toGrid ? null : new StackPanel ();
			var grid = toGrid ? new ObservableDataGrid () : null;
			grid?.InitializeColumns (typeof (T));
			var status = new TextBlock { Margin = new Thickness (2), FontStyle = FontStyles.Italic };
			var presenter = new StackPanel ();
			if (!string.IsNullOrEmpty (heading))
				presenter.Children.Add (new TextBlock { Text = heading, FontWeight = FontWeights.Bold, Margin = new Thickness (2) });
			presenter.Children.Add ((UIElement) grid ?? values);
			presenter.Children.Add (status);

			var dispatcher = presenter.Dispatcher;
			void onUI (Action a) => dispatcher.InvokeAsync (a, DispatcherPriority.Background);

			var observer = new Observer<T> (
				value => onUI (() =>
				{
					if (grid != null) grid.AddItem (value);
					else values.Children.Add (new TextBlock { Text = value?.ToString () ?? "null", Margin = new Thickness (2, 0, 2, 0) });
				}),
				ex => onUI (() => status.Text = "Error: " + ex.GetBaseException ().Message),
				() => onUI (() => status.Text = "Completed."));

			IDisposable subscription = null;
			if (runOnRxScheduler)
				Task.Run (() => subscription = obs.Subscribe (observer));
			else
				subscription = obs.Subscribe (observer);
			dispatcher.ShutdownStarted += (s, e) => subscription?.Dispose ();

			if (dump)
				WpfServices.DumpWpfElement (presenter, heading ?? "Observable");

			return presenter;
		}

		/// <summary>The presenter of an object that implements IObservable&lt;T&gt; (of the first such T); null for any other object.</summary>
		public static FrameworkElement GetObservablePresenterUntyped (object obs, string heading, bool toGrid, bool runOnRxScheduler, bool dump)
		{
			if (obs == null) return null;
			var observableType = obs.GetType ().IsGenericType && obs.GetType ().GetGenericTypeDefinition () == typeof (IObservable<>)
				? obs.GetType ()
				: obs.GetType ().GetInterfaces ().FirstOrDefault (i => i.IsGenericType && i.GetGenericTypeDefinition () == typeof (IObservable<>));
			if (observableType == null) return null;

			var method = typeof (LiveDumper).GetMethod (nameof (GetObservablePresenter)).MakeGenericMethod (observableType.GetGenericArguments ()[0]);
			try
			{
				return (FrameworkElement) method.Invoke (null, new[] { obs, heading, toGrid, runOnRxScheduler, dump });
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null)
			{
				throw ex.InnerException;
			}
		}

		class Observer<T> (Action<T> onNext, Action<Exception> onError, Action onCompleted) : IObserver<T>
		{
			public void OnNext (T value) => onNext (value);
			public void OnError (Exception error) => onError (error);
			public void OnCompleted () => onCompleted ();
		}
	}
}
