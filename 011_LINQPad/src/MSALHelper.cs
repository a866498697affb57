/*
 * Serializes access-token requests coming from several processes through one async lock, then
 * hands each request to MSALBridge, or to an ADAL path when the runtime's major version is 3.
 * Requests are tracked by process ID. If a queued requester's process dies, its PID moves to a
 * zombie set, and its request returns null once it gets the lock. If the dying process owns the
 * running request, the shared cancellation source is cancelled and then replaced for later
 * requests.
 */
using System.Diagnostics;

using LINQPad.Threading;

using Util.ActiveDirectory;
using Util.MSAL;

#nullable enable

namespace LINQPad;

class MSALHelper
{
	static readonly AsyncLock _accessLock = new();
	static uint? _currentRequestPID;
	static HashSet<uint> _queuedProcessSponsors = new();
	static HashSet<uint> _pendingZombieRequests = new();
	static CancellationTokenSource _cancelSource = new();

	public static void RegisterDeadProcess (uint pid)
	{
		// The monitor lock on the same object guards the PID sets and the token source, separately
		// from the async lock's queue.
		lock (_accessLock)
		{
			if (_currentRequestPID == pid)
			{
				_cancelSource.Cancel();
				_cancelSource = new CancellationTokenSource();
			}
			else if (_queuedProcessSponsors.Contains(pid))
			{
				_queuedProcessSponsors.Remove(pid);
				_pendingZombieRequests.Add(pid);
			}
		}
	}

	public async Task<IAuthenticationToken?> GetAccessTokenAsync (string authority, string[] scopes, string userID, string password, string clientID, Prompt prompt, bool refreshToken, uint pid)
	{
		if (Environment.Version.Major == 3)
			return GetAccessTokenUsingADAL();

		lock (_accessLock)
			_queuedProcessSponsors.Add(pid);

		var sw = Stopwatch.StartNew();

		using (await _accessLock.EnterAsync().WithTimeout(60 * 1000).CAF())
		{
			if (Settings.IsShuttingDown) throw new InvalidOperationException("LINQPad is shutting down.");

			CancellationToken cancelToken;

			// A PID added to the zombie set while waiting is detected here, before any login
			// starts.
			lock (_accessLock)
			{
				if (_pendingZombieRequests.Contains(pid))
				{
					_pendingZombieRequests.Remove(pid);
					return null;
				}

				_queuedProcessSponsors.Remove(pid);
				_currentRequestPID = pid;
				cancelToken = _cancelSource.Token;
			}

			try
			{
				var token = await MSALBridge.GetAccessTokenAsync(authority, scopes, userID, password, clientID, prompt, refreshToken, cancelToken).CAF();
				return token;
			}
			finally
			{
				// Clearing the PID stops a later RegisterDeadProcess for this process from
				// cancelling another request's token.
				lock (_accessLock) _currentRequestPID = null;
			}
		}

		IAuthenticationToken? GetAccessTokenUsingADAL()
		{
			// SelectAccount and ForceLogin map directly. Any other prompt becomes RefreshSession
			// when refreshToken is set, or Auto for NoPromptUnlessNecessary. Otherwise it throws,
			// for example for Consent.
			var promptBehavior = prompt switch
			{
				Prompt.SelectAccount => PromptBehavior.SelectAccount,
				Prompt.ForceLogin => PromptBehavior.Always,
				_ => refreshToken ? PromptBehavior.RefreshSession
					: prompt == Prompt.NoPromptUnlessNecessary ? PromptBehavior.Auto
					: throw new NotSupportedException($"Prompt mode {prompt} is unsupported on .NET 3.1.")
			};

			var scope = scopes.FirstOrDefault() ?? "";

			// We support an explicit ".default" suffix for the scopes name
			if (scope.EndsWithOrdinal("//.default", ignoreCase: true))
				scope = scope[..^"/.default".Length];
			if (scope.EndsWithOrdinal(".default", ignoreCase: true))
				scope = scope[..^".default".Length];

			var token = new ActiveDirectoryHelper().GetAccessToken(authority, scope, userID, password, clientID, promptBehavior);
			return token == null ? null : new Util.MSAL.AuthenticationResult
			{
				AccessToken = token.AccessToken,
				ExpiresOn = token.ExpiresOn,
				UILatency = token.UILatency,
			};
		}
	}
}
