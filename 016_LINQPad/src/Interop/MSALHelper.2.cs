/*
 * Hands out access tokens for authentication requests made on behalf of other processes, one
 * request at a time. Callers queue on an async lock, and the same object also serves as a monitor
 * that guards the shared bookkeeping sets. RegisterDeadProcess can run at any moment: it cancels
 * the running request if its process died, or marks a queued one so that it returns null once it
 * reaches the lock. On runtime major version 3, the legacy ActiveDirectoryHelper path is used
 * instead and skips all of this queueing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LINQPad.Threading;

namespace LINQPad.Interop
{
	class MSALHelper
	{
		/// <summary>
		/// Set from outside this class and not read in the code here.
		/// </summary>
		public static Func<string, MSALBridge.ClientApplicationWrapper, Microsoft.Identity.Client.Extensibility.ICustomWebUi> CustomWebUIFactory;
		
		/// <summary>
		/// Used both with lock for short critical sections over the fields below and with
		/// EnterAsync to run whole token requests one at a time.
		/// </summary>
		static readonly AsyncLock _accessLock = new ();

		/// <summary>
		/// Holds the pid whose request is running, or null when the async lock is free.
		/// </summary>
		static uint? _currentRequestPID;
		/// <summary>
		/// Holds pids that have announced a request but are still waiting for the async lock.
		/// </summary>
		static HashSet<uint> _queuedProcessSponsors = new();
		/// <summary>
		/// Holds pids that died while queued; each is consumed by its own request, which then
		/// returns null.
		/// </summary>
		static HashSet<uint> _pendingZombieRequests = new();
		
		/// <summary>
		/// Its token goes to the running request; it is replaced after each cancel so later
		/// requests start with an uncancelled token.
		/// </summary>
		static CancellationTokenSource _cancelSource = new ();
		
		/// <summary>
		/// A dead pid that is neither running nor queued is ignored.
		/// </summary>
		public static void RegisterDeadProcess (uint pid)
		{
			lock (_accessLock)
			{
				if (_currentRequestPID == pid)
				{
					_cancelSource.Cancel ();
					// A cancelled source cannot be reset, so a fresh one is needed for the next
					// request.
					_cancelSource = new CancellationTokenSource();
					return;
				}
				
				if (_queuedProcessSponsors.Contains (pid))
				{
					_queuedProcessSponsors.Remove(pid);
					_pendingZombieRequests.Add (pid);
				}
			}
		}
		
		public static Task<Util.IAuthenticationToken> GetAccessTokenAsync (MsalRequestParams requestParams) => GetAccessTokenAsync (
			requestParams.Authority, requestParams.Scopes, requestParams.UserID, requestParams.Password,
			requestParams.ClientID, requestParams.Prompt, requestParams.RefreshToken,
			requestParams.PromptTitle, requestParams.RedirectUri,
			requestParams.Pid);
		
		public static async Task<Util.IAuthenticationToken> GetAccessTokenAsync (string authority, string[] scopes, string userID, string password, string clientID,
			Util.MSAL.Prompt prompt, bool refreshToken, string promptTitle,
			string redirectUri, uint pid)
		{
			// On .NET 3.1, MSAL InteractiveAuthenticate causes thread starvation and deadlocks across the importer and runtime domains, just use the Ada lib
			if (Environment.Version.Major == 3)
				return GetLegacyADALAccessToken (authority, scopes, userID, password, clientID, prompt, refreshToken);
			
			// The pid is registered before waiting, so a death during the wait is recorded as a
			// zombie rather than lost.
			lock (_accessLock)
				_queuedProcessSponsors.Add(pid);

			var sw = Stopwatch.StartNew();
			
			// Only one request at a time gets past this point; the rest wait here.
			using (await _accessLock.EnterAsync().WithTimeout(60 * 1000).CAF())
			{
				if (Settings.IsShuttingDown)
					throw new InvalidOperationException("LINQPad is shutting down.");

				CancellationToken cancelToken;
				
				lock (_accessLock)
				{
					// Check if the authenticating process died while waiting
					if (_pendingZombieRequests.Contains (pid))
					{
						_pendingZombieRequests.Remove(pid);
						return null;
					}
					
					_queuedProcessSponsors.Remove(pid);
					_currentRequestPID = pid;
					// The token is captured under the monitor, so a RegisterDeadProcess call for
					// this pid after this point cancels this request.
					cancelToken = _cancelSource.Token;
				}

				try
				{
					var authenticationResult = MSALBridge.GetAccessTokenAsync (authority, scopes,
						userID, password, clientID, prompt, refreshToken,
						promptTitle, redirectUri, cancelToken);

					return await authenticationResult.CAF();
				}
				finally
				{
					// The running pid is cleared even when the bridge call throws or is cancelled.
					lock (_accessLock)
						_currentRequestPID = null;
				}
			}
		}
		
		static Util.IAuthenticationToken GetLegacyADALAccessToken (string authority, string[] _scopes, string userID, string password, string clientID,
			Util.MSAL.Prompt prompt, bool refreshToken)
		{
			#pragma warning disable CS0618 // Type or member is obsolete
			
			// Arm order matters: SelectAccount and ForceLogin map directly, any other prompt with
			// refreshToken set becomes RefreshSession, Auto without refresh maps to Auto, and
			// anything else throws.
			var promptBehaviour = prompt switch
			{
				Util.MSAL.Prompt.SelectAccount => Util.ActiveDirectory.PromptBehavior.SelectAccount,
				Util.MSAL.Prompt.ForceLogin => Util.ActiveDirectory.PromptBehavior.Always,
				_ when refreshToken => Util.ActiveDirectory.PromptBehavior.RefreshSession,
				Util.MSAL.Prompt.Auto => Util.ActiveDirectory.PromptBehavior.Auto,
				_ => throw new NotSupportedException($"Prompt mode {prompt} is unsupported on .NET 3.1.")
			};

			// Only the first scope is used, and an empty array gives "".
			var scope = _scopes.FirstOrDefault () ?? "";
			
			// For example, "X//.default" loses "/.default" and becomes "X/", and the next check
			// then no longer matches.
			if (scope.EndsWithOrdinal ("//.default", ignoreCase: true))
				scope = scope[..^"/.default".Length];

			if (scope.EndsWithOrdinal (".default", ignoreCase: true))
				scope = scope[..^".default".Length];

			var authenticationResult = 
				new ActiveDirectoryHelper().GetAccessToken (authority, scope, userID, password, clientID, promptBehaviour);
			
			if (authenticationResult == null) return null;

			return new Util.MSAL.AuthenticationResult
			{
				AccessToken = authenticationResult.AccessToken,
				ExpiresOn = authenticationResult.ExpiresOn,
				UILatency = authenticationResult.UILatency
			};
		}
	}
}
