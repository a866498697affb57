/*
 * Asks the user about missing NuGet packages and downloads them behind a progress dialog. Both
 * prompt entry points build a MissingNuGetContext, which skips the prompt when the packages were
 * already agreed to and drops a repeat prompt within three seconds of a decline of a similar set.
 * On approval, InstallPackagesWithUI runs InstallPackagesAndTransitivesAsync on a worker task
 * while a WorkerWindow shows progress. ResolveWithUI then handles errors, license acceptance and
 * warnings for the combined result. One FIFO lock serializes the async prompts and another
 * serializes installations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using LINQPad;
using LINQPad.Threading;

namespace LINQPad.UI;

static class NuGetUIServices
{
	/// <summary>
	/// Snapshot of one request's missing packages. Its lazy properties cache their first answer, so
	/// later changes to the static agreed sets or decline state do not alter an existing context.
	/// </summary>
	sealed class MissingNuGetContext(NuGetInterop.NuGetPromptInfo promptInfo)
	{
		public readonly NuGetInterop.NuGetPromptInfo PromptInfo = promptInfo;

		/// <summary>
		/// False during shutdown, so both entry points bail out early.
		/// </summary>
		public readonly bool HasMissing = !Settings.IsShuttingDown &&  promptInfo.Missing.Any(promptInfo.CheckFrameworkReferenceAssembliesToo);

		public readonly NuGetInterop.MissingNuGets Missing = promptInfo.Missing;

		bool? _noPromptRequired;

		public MissingNuGetContext(NuGetInterop.NuGetPromptInfo promptInfo, bool unused) : this(promptInfo) { }

		/// <summary>
		/// Example: if direct reference A is in _agreedFamilies but transitive T is not in
		/// _agreedPackages, this is false and the user is asked. When framework reference
		/// assemblies are checked and only they are missing, no prompt is needed.
		/// </summary>
		public bool NoPromptRequired => (_noPromptRequired ??= Missing.CanRestoreWithoutAsking() ||

					  ((!PromptInfo.CheckFrameworkReferenceAssembliesToo  ||  Missing.DirectReferences.Any() || Missing.Transitives.Any())

					? Missing.DirectReferences.All(r => _agreedFamilies.Contains(r.MainPackageRef))
					
					&& Missing.Transitives.All(t => _agreedPackages.Contains(t))
					: true)

					);

		bool? _isRepeatRequest;
		/// <summary>
		/// True only when a prompt would be needed and a similar missing set was declined less than
		/// 3000 ms ago, so the caller returns false rather than asking again.
		/// </summary>
		public bool IsRepeatRequest => _isRepeatRequest
				?? (_isRepeatRequest =  ! NoPromptRequired
				    && _lastAsked != null && _lastAsked.ElapsedMilliseconds < 3000
				       && _lastMissing is {} m 
				       && m.IsSimilarTo(Missing)).Value;


		/// <summary>
		/// Lists at most 15 entries when the list is long, via TakeWithEllipses; a direct reference
		/// that is already downloaded is flagged as missing some dependencies.
		/// </summary>
		public string RestorationMessage => PromptInfo.EntityName + " requires the following NuGet packages:"  +  "\r\n\r\n"  +  String.Join("\r\n", TakeWithEllipses(
			
			Missing.DirectReferences.Select(p => p.MainPackageRef + (p.IsDownloaded ? " (some dependencies are missing)" : "")).Concat(Missing.Transitives.Select(t => t.ToString())), 15)) + "\r\n\r\nDownload?";

		public string RestorationHeader => PromptInfo.EntityName + " requires the following NuGet packages:";


		public bool SeekApproval()
		{
			return HandleReply(NuGetPromptWindow.ShowSync(RestorationHeader, Missing));
		}

		/// <summary>
		/// On the UI thread the prompt is shown synchronously; from any other thread the async
		/// window is awaited.
		/// </summary>
		public async Task<bool> SeekApprovalBSync()
		{
			if (UIProgram.UIThread == Thread.CurrentThread)
				return SeekApproval();

			var reply = await NuGetPromptWindow.ShowAsync(RestorationHeader, Missing);
			return HandleReply(reply);
		}

		/// <summary>
		/// A decline records when and what was refused for IsRepeatRequest. An acceptance adds the
		/// packages to the agreed sets, so later contexts with the same packages skip the prompt.
		/// </summary>
		bool HandleReply(bool accepted) 
		{
			if (!accepted)
			{
				_lastAsked = Stopwatch.StartNew();
				_lastMissing = Missing;
				return false;
			}

			_agreedFamilies.AddRange(Missing.DirectReferences.Select(r => r.MainPackageRef));
			_agreedPackages.AddRange(Missing.Transitives);

			return true;
		}
	}

	/// <summary>
	/// Static state shared by every context: written in HandleReply and read by NoPromptRequired
	/// and IsRepeatRequest.
	/// </summary>
	static Stopwatch _lastAsked;
	static NuGetInterop.MissingNuGets _lastMissing;

	static HashSet<NuGetPackageRef> _agreedFamilies = [];
	static HashSet<NuGet.Packaging.Core.PackageIdentity> _agreedPackages = [];
	

	/// <summary>
	/// Shutdown is checked again after waiting for UI initialization. The repeat check runs inside
	/// the request lock, so a request queued behind one the user declined sees that decline and
	/// returns false without prompting.
	/// </summary>
	public static async Task<bool> PromptForMissingNuGetsBSync(NuGetInterop.NuGetPromptInfo promptInfo)
	{
		var context = new MissingNuGetContext(promptInfo);
		
		if (Settings.IsShuttingDown || !context.HasMissing) return false;

		await WpfServices.UiPostInitCompleteTask;
		
		if (Settings.IsShuttingDown) return false;

		using (await _nuGetRequestLock.EnterAsync())
		{
		   if (Settings.IsShuttingDown || context.IsRepeatRequest) return false;

		   bool installationApproved = context.NoPromptRequired;

		   if (!installationApproved)
			   installationApproved = await context.SeekApprovalBSync();

		   if (installationApproved)
			   using (new Web.PushNuGetWebProxy())
				   return InstallPackagesWithUI(NuGetInterop.NuGetClient.Default, promptInfo.RuntimeVersions, null, context.Missing.DirectReferences, context.Missing.Transitives, context.Missing.Frameworks, context.NoPromptRequired);
		}
		
		return false;
	}

	/// <summary>
	/// Returns everything when there are at most count + 3 items. With count 15: 18 items are all
	/// returned, while 20 items give 15 plus "(plus 5 more)".
	/// </summary>
	static IEnumerable<string> TakeWithEllipses(IEnumerable<string> input, int count)
	{
		var arr = input.ToArray();
		if (arr.Length <= count + 3) return arr;

		return arr.Take(count).Append($"(plus {arr.Length - count} more)");
	}

	/// <summary>
	/// Off the UI thread this blocks on the async version. On the UI thread it prompts directly,
	/// without the request lock or the repeat check.
	/// </summary>
	public static bool PromptForMissingNuGets(NuGetInterop.NuGetPromptInfo promptInfo)
	{
		if (Settings.IsShuttingDown) return false;
		if ( ! WpfServices.IsUiPostInitComplete) return false; // Prevent later UI deadlocks

		if (UIProgram.UIThread != Thread.CurrentThread) 
			return PromptForMissingNuGetsBSync(promptInfo).GetResultAssertSafe(); 

		var context = new MissingNuGetContext(promptInfo);

		if (context.NoPromptRequired || context.SeekApproval())
		{
			using (new Web.PushNuGetWebProxy())
				return InstallPackagesWithUI(NuGetInterop.NuGetClient.Default, promptInfo.RuntimeVersions, null, context.Missing.DirectReferences, context.Missing.Transitives, context.Missing.Frameworks, context.NoPromptRequired);
		}
		
		return false;
	}
	
	static readonly AsyncFifoLock _nuGetRequestLock = new ();
	static readonly AsyncFifoLock _nuGetInstallLock = new ();
		
		
		
	/// <summary>
	/// Decides which download exceptions the worker window reports to the user:
	/// DisplayToUserException, NuGet fatal protocol errors, and exceptions from types in the
	/// System.Net namespace.
	/// </summary>
	public static bool ShouldReportErrorToUser(Exception ex) => (ex is DisplayToUserException || ex is NuGet.Protocol.Core.Types.FatalProtocolException)  ||  ex.GetType().Namespace == "System.Net";


	/// <param name="transitiveUserCacheRestores">This is necessary because the build tools in the global nuget cache are ill-advised if complete runtime package is not also present in cache.</param>
	public static bool InstallPackagesWithUI(NuGetInterop.NuGetClient client, string[] netCoreVersions, NuGetPackageRef [] newInstalls = null, NuGetInterop.PackageFamily[] restores = null, NuGet.Packaging.Core.PackageIdentity[] transitiveUserCacheRestores = null, NuGet.Packaging.Core.PackageIdentity[] frameworkReferenceAssemblyRestores = null, bool noAcceptPrompt = false)
	{
		var cancelSource = new CancellationTokenSource();
		var cancelToken = cancelSource.Token;		

		WorkerWindow workerWindow = null;
		void Progress(string msg) { if (workerWindow is not null) workerWindow.ProgressMessage = (msg ?? "").Trim(); }
		
		// The download starts before the dialog exists; Progress drops messages until workerWindow
		// is assigned.
		var downloadTask = Task.Run(() => InstallPackagesAndTransitivesAsync(client, netCoreVersions, newInstalls, restores, transitiveUserCacheRestores, frameworkReferenceAssemblyRestores, cancelToken, Progress));

		// "Restoring packages" only when there are restores and no new installs; otherwise
		// "Downloading NuGet packages".
		var msg = (newInstalls?.Length > 0 || !(restores?.Length > 0)) ? "Downloading NuGet packages" : "Restoring packages";
		workerWindow = WindowExtensions.ShowDialogThreadSafe(() => new WorkerWindow(downloadTask, msg, true, ShouldReportErrorToUser, cancelSource) { Width = 700 });

		// Returns false if the dialog was not confirmed, was cancelled, or produced no results, so
		// ResolveWithUI runs only for completed downloads.
		if (workerWindow.Dispatcher.Invoke(() => workerWindow.ShowDialog(true)) != true || cancelToken.IsCancellationRequested || downloadTask.IsCanceled || downloadTask.Result is null)
			return false;

		if (!downloadTask.Result.Any()) return false; // nothing done

		ResolveWithUI(NuGetInterop.NuGetDownloadResult.Combine(downloadTask.Result), noAcceptPrompt);
		
		return true;
	}

	internal static async Task<NuGetInterop.NuGetDownloadResult[]> InstallPackagesAndTransitivesAsync(NuGetInterop.NuGetClient client, string[] netCoreVersions, NuGetPackageRef[] newInstalls, NuGetInterop.PackageFamily[] restores, NuGet.Packaging.Core.PackageIdentity[] transitiveUserCacheRestores, NuGet.Packaging.Core.PackageIdentity[] frameworkReferenceAssemblyRestores, CancellationToken cancelToken, Action<string> progress)
	{
		// Serializes installations across all callers; the lock is held until the method returns.
		using var x = await _nuGetInstallLock.EnterAsync().CAF();

		var cacheContext = new NuGet.Protocol.Core.Types.SourceCacheContext();

		// An empty array is treated like null, which yields a single null version and so a single
		// framework from GetNuGetFramework.
		if (netCoreVersions is [])
			netCoreVersions = null;

		var frameworks = (netCoreVersions ?? new string[1]).Select(NuGetInterop.NuGetServices.GetNuGetFramework).ToArray();

		var downloadResults = new List<NuGetInterop.NuGetDownloadResult>();
		
		// For each framework, new installs run before restores. A cancel or the first failed
		// result stops everything and returns the partial results, including that failure.
		foreach (var framework in frameworks)
		{
			foreach (var packageRef in newInstalls ?? [])
			{
				var result = await NuGetInterop.PackageFamily.Get(packageRef).InstallAsync(client, framework, false, true, null, cacheContext, cancelToken, progress).CAF();
				if (cancelToken.IsCancellationRequested) return downloadResults.ToArray();
				downloadResults.Add(result);
				if (!result.Successful) return downloadResults.ToArray(); // break on failure
			}
			
			
			foreach (var family in restores ?? [])
			{
				var result = await family.InstallAsync(client, framework, true, true, null, cacheContext, cancelToken, progress).CAF();
				if (cancelToken.IsCancellationRequested) return downloadResults.ToArray();
				downloadResults.Add(result);
				if (!result.Successful) return downloadResults.ToArray(); // break on failure
			}
		}
		
		// Repair the user cache (from previous, possibly interrupted installation). Overhead is negligible even when not necessary. Removing the dependency would be nice, but impossible.
		foreach (var p in transitiveUserCacheRestores ?? [])
		{
			if (cancelToken.IsCancellationRequested) break;
			
			progress("Restoring " + p);
			var result = await client.RestorePackageToUserCache(p, cacheContext, cancelToken).CAF();
			// result could be cancelled...
			downloadResults.Add(result);
			if (result.ErrorMessage is not null) 
				break;
		}
		
		// Runs even if the loop above stopped early, unless cancellation is requested; each loop
		// stops at the first result with an error message.
		foreach (var p in frameworkReferenceAssemblyRestores ?? [])
		{
			if (cancelToken.IsCancellationRequested) break;

			progress("Restoring " + p.Id);
			var result = await client.RestoreFxReferenceAssemblyPackageToUserCacheAsync(p, cacheContext, cancelToken).CAF();
			// result could be cancelled...
			downloadResults.Add(result);
			if (result.ErrorMessage is not null) 
				break;
		}
		
		return downloadResults.ToArray();
	}

	

	/// <summary>
	/// A failure shows its message, if any, and returns false. The license dialog appears only when
	/// there are packages needing acceptance and the caller is on a WPF dispatcher context. Either
	/// rejection invokes RejectLicense.
	/// </summary>
	public static bool ResolveWithUI(NuGetInterop.NuGetDownloadResult result, bool noAcceptPrompt = false)
	{
		if (!result.Successful)
		{
			if (result.ErrorMessage != null)
				MessageBoxEx.Show(result.ErrorMessage, MessageIcon.Error);
			return false;
		}

		if (!noAcceptPrompt)
		{
			if (result.PackagesRequiringAcceptance.Any() && System.Threading.SynchronizationContext.Current is System.Windows.Threading.DispatcherSynchronizationContext)
			{
				var accepted = WindowExtensions.ShowDialogThreadSafe(() => NuGetAcceptWindow.Show(result.PackagesRequiringAcceptance));

				if (!accepted)
				{
					result.RejectLicense?.Invoke();
					return false;
				}
			}

			if (result.IsDriver)
			{
				// The button index returned for "Decline", the first button passed to the message
				// box.
				const int DeclineIndex = 0;

				int Ask()
				{
					return MessageBoxEx.Show(null, "NuGet packages provided by third parties contain arbitrary code and are outside the control of LINQPad.", MessageIcon.Warning, 0, 0, "Decline", "Accept");
				}

				int replyIndex = Ask();

				if (replyIndex == DeclineIndex)
				{
					result.RejectLicense?.Invoke();
					return false;
				}
			}
		}

		result.AcceptLicense?.Invoke();

		if (!string.IsNullOrWhiteSpace(result.WarningMessage))
			MessageBoxEx.Show("Warning: " + result.WarningMessage, MessageIcon.Warning);

		return true;
	}
}
