/*
 * Sets the configured proxy as the process-wide default while the object lives, and restores the
 * previous default when it is disposed.
 */
using System;
using System.Net;

namespace LINQPad
{
	namespace Extensibility.DataContext
	{
		internal class PushDefaultWebProxy : IDisposable
		{
			private IWebProxy _oldProxy;
			private bool _proxyChanged;

			public PushDefaultWebProxy ()
			{
				var wp = Web.ProxyOptions.Instance.Proxy;
				// With no configured proxy, the flag stays false, so Dispose leaves the default
				// unchanged.
				if (wp == null) return;
				_oldProxy = WebRequest.DefaultWebProxy;
				_proxyChanged = true;
				WebRequest.DefaultWebProxy = wp;
			}

			public void Dispose ()
			{
				if (_proxyChanged)
					WebRequest.DefaultWebProxy = _oldProxy;
			}
		}
	}
}
