/*
 * Installs a main NuGet package and its dependencies into a folder. The constructor builds the
 * package source list from the enabled sources of NuGetAgent.ReadSources, adding credentials only
 * when a user name is set. Download either clears the folder's package content or creates the
 * folder, picks the latest version when none is pinned, and installs with the lowest matching
 * dependencies. Log output goes to caller-supplied callbacks. Repositories are cached in a static
 * dictionary, so every installer instance shares the same SourceRepository per PackageSource. List
 * endpoint lookups are also cached per source string across instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Runtime.Versioning;
using System.Threading;
using System.Xml.Linq;

using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.PackageManagement;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Protocol.Core.v2;
using NuGet.Protocol.Core.v3;
using NuGet.ProjectManagement;
using NuGet.Resolver;
using NuGet.Versioning;
using System.Threading.Tasks;

namespace LINQPad.Interop.NuGet
{
	internal class NuGet3Installer
	{
		IPackageSourceProvider PackageSourceProvider;
		SimpleSourceRepositoryProvider RepositoryProvider;
		ISettings OurSettings = new NullSettings();

		public NuGet3Installer()
		{
			PackageSourceProvider = new PackageSourceProvider(OurSettings, null, NuGetAgent.ReadSources().Where(s => s.Enabled).Select(s => new PackageSource(s.Uri, s.Name) { Credentials = string.IsNullOrEmpty(s.UserName) ? null : new PackageSourceCredential(s.Uri, s.UserName, s.Password ?? "", true) }));
			RepositoryProvider = new SimpleSourceRepositoryProvider(PackageSourceProvider);
		}

		/// <summary>
		/// Holds one lookup task per source string. Reads and writes both happen under its lock.
		/// </summary>
		static Dictionary<string, Task<string>> _listEndPointTasks = new Dictionary<string, Task<string>>();
		static bool _proxySetupDone;

		/// <summary>
		/// A cached task is reused while it is still running or after it succeeds. A faulted or
		/// canceled task is replaced with a fresh lookup, so a failed lookup can be retried on the
		/// next call.
		/// </summary>
		public Task<string> GetListEndpointAsync(string source)
		{
			Task<string> task, res;

			lock (_listEndPointTasks)
				if (_listEndPointTasks.TryGetValue(source, out task) && task.Exception == null && !task.IsCanceled)
					res = task;
				else
					res = _listEndPointTasks[source] = Task.Run(() => GetListEndpointAsyncCore(source));

			return res;
		}

		/// <summary>
		/// Returns a null, empty or whitespace source unchanged. Otherwise it returns the list
		/// resource's source, or null if the repository offers no list resource.
		/// </summary>
		async Task<string> GetListEndpointAsyncCore(string source)
		{
			if (string.IsNullOrWhiteSpace(source)) return source;

			var pkgSource = new PackageSource(source, "", true);

			var repo = RepositoryProvider.CreateRepository(pkgSource);
			// The token cancels the lookup after 32 seconds. WithTimeout(35000) bounds the await a
			// little later in case the token is not honoured.
			using (var cts = new CancellationTokenSource(32000))
			{
				var listCmd = await repo.GetResourceAsync<ListResource>(cts.Token).WithTimeout(35000).CAF();
				return listCmd?.Source;
			}
		}

		public async Task Download(NuGetRepositoryRoot root, CancellationToken cancelToken, Action<string> packageProgress, IList<string> errors, IList<string> warnings)
		{
			var destPath = root.Folder;

			// An existing folder keeps its place but loses its package content. A missing folder
			// is created, and any failure is rethrown with the path in the message.
			if (Directory.Exists(destPath))
				root.DeletePackageContent();
			else
				try
				{
					Directory.CreateDirectory(destPath);
				}
				catch (Exception ex)
				{
					throw new Exception("Unable to create folder '" + destPath + "': " + ex.Message, ex);
				}


			var nugetProject = new FolderNuGetProject(destPath, new LINQPadPackagePathResolver(destPath, true));
			var nugetManager = new NuGetPackageManager(RepositoryProvider, OurSettings, destPath);
			var packageSources = PackageSourceProvider.LoadPackageSources();

			// This query is lazy and runs again each time it is enumerated. Because
			// CreateRepository caches by source, it still yields the same repository objects.
			var sourceRepos = packageSources.Select(RepositoryProvider.CreateRepository);

			// With DependencyBehavior.Lowest, a dependency range such as [1.2, 2.0) resolves to
			// 1.2 rather than the newest match.
			var resolutionContext = new ResolutionContext(DependencyBehavior.Lowest, root.MainPackageRef.AllowPrelease, false, VersionConstraints.None);

			// The pinned version is converted through its normalized string, for example 1.0
			// becomes "1.0.0" before it is parsed as a NuGetVersion.
			var version = root.MainPackageRef.Version == null ? null : new NuGetVersion(root.MainPackageRef.Version.ToNormalizedString());

			var projectContext = new SimpleProjectContext(packageProgress, s => warnings.Add(s), s => errors.Add(s));

			if (version == null)
			{
				var logger = new ProjectContextLogger(projectContext);
				var findResult = await Task.Run(() => NuGetPackageManager.GetLatestVersionAsync(root.MainPackageRef.ID, nugetProject, resolutionContext, sourceRepos, logger, cancelToken)).CAF();

				version = findResult?.LatestVersion;

				if (version == null)
					throw new Exception("Unable to find package '" + root.MainPackageRef.ID + "'.");
			}

			var identity = new PackageIdentity(root.MainPackageRef.ID, version);

			// The package must not already be in the folder, which still holds it when
			// DeletePackageContent leaves it in place.
			if (nugetProject.PackageExists(identity))
				throw new Exception("Package already exists.");

			await Task.Run(() => nugetManager.InstallPackageAsync(nugetProject, identity, resolutionContext, projectContext, sourceRepos, Enumerable.Empty<SourceRepository>(), cancelToken)).CAF();
		}

		class SimpleProjectContext : INuGetProjectContext
		{
			public global::NuGet.ProjectManagement.ExecutionContext ExecutionContext => null;
			public global::NuGet.Packaging.PackageExtractionContext PackageExtractionContext { get; set; }
			public XDocument OriginalPackagesConfig { get; set; }
			public ISourceControlManagerProvider SourceControlManagerProvider => null;
			public NuGetActionType ActionType { get; set; }
			public TelemetryServiceHelper TelemetryService { get { return null; } set { } }

			Action<string> _infoMessageHandler;
			Action<string> _warningMessageHandler;
			Action<string> _errorMessageHandler;

			public SimpleProjectContext(Action<string> infoMessageHandler, Action<string> warningMessageHandler, Action<string> errorMessageHandler)
			{
				_infoMessageHandler = infoMessageHandler;
				_errorMessageHandler = errorMessageHandler;
				_warningMessageHandler = warningMessageHandler;
			}

			/// <summary>
			/// The message is always passed through string.Format, even when args is empty. Debug
			/// is reported as info, and any level other than Info, Debug, Warning or Error is
			/// dropped.
			/// </summary>
			public void Log(MessageLevel level, string message, params object[] args)
			{
				message = string.Format(System.Globalization.CultureInfo.CurrentCulture, message, args);

				switch (level)
				{
					case MessageLevel.Info:
					case MessageLevel.Debug:
						_infoMessageHandler?.Invoke(message); break;
					case MessageLevel.Warning:
						_warningMessageHandler?.Invoke(message);
						break;

					case MessageLevel.Error:
						_errorMessageHandler?.Invoke(message);
						break;
				}
			}

			public void ReportError(string message)
			{
				_errorMessageHandler?.Invoke(message);
			}

			/// <summary>
			/// Conflicting files are never overwritten, and nobody is prompted.
			/// </summary>
			public virtual FileConflictAction ResolveFileConflict(string message)
			{
				return FileConflictAction.IgnoreAll;
			}
		}

		public class SimpleSourceRepositoryProvider : ISourceRepositoryProvider
		{
			/// <summary>
			/// This cache is static and shared by all providers, keyed by PackageSource.
			/// </summary>
			static ConcurrentDictionary<PackageSource, SourceRepository> _sources = new ConcurrentDictionary<PackageSource, SourceRepository>();
			private readonly IPackageSourceProvider _packageSourceProvider;
			private readonly List<SourceRepository> _repositories = new List<SourceRepository>();
			private readonly List<Lazy<INuGetResourceProvider>> _resourceProviders;

			public IPackageSourceProvider PackageSourceProvider
			{
				get { return _packageSourceProvider; }
			}

			public SimpleSourceRepositoryProvider(
				IPackageSourceProvider packageSourceProvider)
			{
				_packageSourceProvider = packageSourceProvider;
				_resourceProviders = new List<Lazy<INuGetResourceProvider>>();
				// Only the core V3 resource providers are registered, and every repository created
				// here uses them.
				_resourceProviders.AddRange(global::NuGet.Protocol.FactoryExtensionsV3.GetCoreV3(Repository.Provider));

				var packageSources = _packageSourceProvider.LoadPackageSources();
				// Disabled sources are skipped here, but CreateRepository accepts any source it is
				// given.
				foreach (var source in packageSources)
				{
					if (!source.IsEnabled) continue;

					var repo = CreateRepository(source);
					_repositories.Add(repo);
				}
			}

			public IEnumerable<SourceRepository> GetRepositories()
			{
				return _repositories;
			}

			public SourceRepository CreateRepository(PackageSource source)
			{
				// A new SourceRepository is built on each call. When the source is already cached,
				// GetOrAdd returns the cached one and the new one is discarded.
				return _sources.GetOrAdd(source, new SourceRepository(source, _resourceProviders));
			}

			/// <summary>
			/// The feed type is ignored, so the result is the same repository as the
			/// single-argument overload.
			/// </summary>
			public SourceRepository CreateRepository(PackageSource source, FeedType type) => CreateRepository(source);
		}

		/// <summary>
		/// This runs once, before the type is first used.
		/// </summary>
		static NuGet3Installer()
		{
			SetupProxy();
		}

		private static void SetupProxy()
		{
			if (_proxySetupDone) return;
			_proxySetupDone = true;
		}

		private static ICredentials GetProxyCredentials()
		{
			// Credentials are returned only when the web proxy has a NetworkCredential with a
			// non-empty user name. Otherwise the result is null.
			if (Util.GetWebProxy()?.Credentials is NetworkCredential cred && !string.IsNullOrEmpty(cred.UserName)) return cred;

			return null;
		}
	}
}
