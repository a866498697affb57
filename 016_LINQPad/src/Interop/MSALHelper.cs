/*
 * Serialises token requests from several processes through one FIFO async lock, so only one
 * sign-in runs at a time. Requests that use an external browser bypass the queue. Each request
 * records its process id as queued, then as current once it holds the lock. RegisterDeadProcess
 * uses this shared state to cancel the running request of a dead process, or to mark a queued one
 * so it returns null when it gets the lock. All shared state is read and written under a monitor
 * lock on the same lock object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using LINQPad.Threading;
using static LINQPad.Util;

using MSAL = LINQPad.Util.MSAL;

namespace LINQPad.Interop
{
	internal class MSALHelper
	{
		private static readonly AsyncFifoLock _accessLock = new AsyncFifoLock();

		/// <summary>
		/// Process ids still waiting to acquire the async lock.
		/// </summary>
		private static HashSet<uint> _queuedProcessSponsors = new HashSet<uint>();
		/// <summary>
		/// Dead processes whose queued request must return null instead of signing in.
		/// </summary>
		private static HashSet<uint> _pendingZombieRequests = new HashSet<uint>();
		private static uint? _currentRequestPID = null;
		/// <summary>
		/// Replaced after each cancellation, so later requests get a token that is not cancelled.
		/// </summary>
		private static CancellationTokenSource _cancelSource = new CancellationTokenSource();

		public static void RegisterDeadProcess (uint pid)
		{
			lock (_accessLock)
			{
				// If the process that's currently holding the request has just been terminated,
				// we need to fail that request by cancelling it. Otherwise it will be held up
				// while the user deals with the webui/prompt.
				//
				// The next GetAccessTokenAsync will start a new token request.

				if (_currentRequestPID == pid)
				{
					_cancelSource.Cancel();
					_cancelSource = new CancellationTokenSource();
				}
					// Otherwise, if the process is just waiting for the lock,
					// remove it from the queued list (which will drop it from
					// the queue if it gets it), then add it to the pendingZombie
					// list, which the queued task will examine after getting the lock
					// and just return immediately.
				else if (_queuedProcessSponsors.Contains (pid))
				{
					_queuedProcessSponsors.Remove (pid);
					_pendingZombieRequests.Add (pid);
				}
			}
		}

		public static Func<string, MSALBridge.ClientApplicationWrapper, Microsoft.Identity.Client.Extensibility.ICustomWebUi> CustomWebUIFactory;

		public static Task<IAuthenticationToken> GetAccessTokenAsync (MsalRequestParams requestParams)
			=> GetAccessTokenAsync (requestParams.Authority, requestParams.Scopes, requestParams.UserID, requestParams.Password,
									requestParams.ClientID, requestParams.Prompt, requestParams.RefreshToken,
									requestParams.PromptTitle, requestParams.RedirectUri, requestParams.UseExternalBrowser,
									requestParams.Pid);

		public static async Task<IAuthenticationToken> GetAccessTokenAsync (string authority, string[] scopes, string userID, string password, string clientID, MSAL.Prompt prompt, bool refreshToken, string promptTitle, string redirectUri, bool useExternalBrowser, uint pid)
		{
			if (useExternalBrowser)
				return await MSALBridge.GetAccessTokenAsync (authority, scopes, userID, password, clientID, prompt, refreshToken, promptTitle, redirectUri, useExternalBrowser, default).CAF();

			lock (_accessLock)
			{
				// Registered before waiting, so RegisterDeadProcess can see a request that is
				// still queued.
				_queuedProcessSponsors.Add (pid);
			}

			Stopwatch sw = Stopwatch.StartNew();

			// Timeout: after 5 minutes, something is boned. Bail
			using (await _accessLock.EnterAsync().WithTimeout (5 * 60 * 1000).CAF())
			{
				// Checked after acquiring the lock, so requests queued during shutdown fail
				// instead of starting a prompt.
				if (Settings.IsShuttingDown)
					throw new InvalidOperationException ("LINQPad is shutting down.");

				CancellationToken cancelToken;

				lock (_accessLock)
				{
					if (_pendingZombieRequests.Contains (pid))
					{
						_pendingZombieRequests.Remove (pid);
						return null;
					}

					_queuedProcessSponsors.Remove (pid);
					_currentRequestPID = pid;
					// The token is captured under the lock, so a cancellation for this pid from
					// RegisterDeadProcess reaches this request.
					cancelToken = _cancelSource.Token;
				}

				try
				{
					return await MSALBridge.GetAccessTokenAsync (authority, scopes, userID, password, clientID, prompt, refreshToken, promptTitle, redirectUri, useExternalBrowser, cancelToken).CAF();
				}
				finally
				{
					lock (_accessLock)
						_currentRequestPID = null;
				}
			}
		}
	}
}
