/*
 * Downloads one NuGet package with its dependencies into its own folder under the agent's local
 * repository root, and reloads that result from an XML metadata file when constructed again.
 * Download installs through NuGet's PackageManager, using the agent's repository plus every other
 * enabled feed. It then walks dependency chains for .NET 4.0 and 4.5 and tags each package with
 * the frameworks it applies to. Some outcomes need user interaction, such as an error message or a
 * license dialog, and these are handed back through uiContinuation. The metadata file is written
 * only once no license acceptance is pending, or after acceptance. PackageInfo saves and reloads
 * per-package entries and chooses, for each assembly file name, the build that best suits the
 * running framework.
 */
using NuGet;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Xml.Linq;
using LINQPad.ExecutionModel;


namespace LINQPad
{
	internal class NuGetRepositoryRoot
	{
		public readonly NuGetPackageRef MainPackageRef;
		public readonly string Folder;
		public readonly bool IsValid;
		public readonly NuGetAgent Agent;
		
		public SemanticVersion MainPackageVersion { get; private set; }
		public string MainPackageTitle { get; private set; }
		public string MainPackageSummary { get; private set; }
		public Uri MainPackageIconUrl { get; private set; }
		
		public PackageInfo[] Packages { get; private set; }
		
		/// <summary>
		/// Packages must already be set by ReadMetadata or Download.
		/// </summary>
		public IEnumerable<PackageInfo> ApplicablePackages => Packages.Where(p => p.IsApplicable());
		
		public NuGetRepositoryRoot(NuGetAgent agent, NuGetPackageRef mainPackageID)
		{
			Agent = agent;
			MainPackageRef = mainPackageID;
			// One folder per package reference, named by the reference's ToString().
			Folder = Path.Combine(agent.LocalRepositoryRoot, mainPackageID.ToString());
			
			// True only when the metadata file exists and parses, and every package entry's chosen
			// assembly files exist on disk.
			IsValid = ReadMetadata();
		}

		public IPackage GetMainNuGetPackage() => new LocalPackageRepository(Folder).FindPackage(MainPackageRef.ID);

		public bool Download(CancelToken cancelToken, Action<Uri> packageProgress, out Func<bool> uiContinuation)
		{
			// Cleared first so that every early return leaves no stale continuation.
			uiContinuation = null;
			if(cancelToken.IsCancellationRequested)
				return false;

			var nuGetRepos = Agent.PackageRepository;
			var dspRepos = new List<DataServicePackageRepository>();
			// Only DataServicePackageRepository instances are collected, because their
			// SendingRequest event drives packageProgress.
			if(nuGetRepos is DataServicePackageRepository)
				dspRepos.Add((DataServicePackageRepository)nuGetRepos);
			
			// The other enabled feeds are aggregated behind the agent's own repository, so
			// dependencies can resolve from any of them.
			var otherFeeds = NuGetAgent.ReadSources().Where(s => s.Enabled && s.Uri != Agent.BaseAddress).ToArray();
			if(otherFeeds.Length > 0)
			{
				var sourceRepository = otherFeeds.Select(s => PackageRepositoryFactory.Default.CreateRepository(s.Uri)).ToArray();

				nuGetRepos = new AggregateRepository(new[] { nuGetRepos }.Concat(sourceRepository));
				dspRepos.AddRange(sourceRepository.OfType<DataServicePackageRepository>());
			}

			// Only the subdirectories of an existing folder are removed; files at the folder root,
			// including the metadata file, stay until WriteMetadata overwrites them.
			if(Directory.Exists(Folder))
			{
				DeletePackageContent();
			}
			else
				Directory.CreateDirectory(Folder);

			// The logger doubles as a cancellation hook: any log call after cancellation throws
			// OperationCanceledException, which the outer catch turns into Delete and false.
			var log = new NuGetLogger((param0, param1, param2) =>
			{
				if(cancelToken.IsCancellationRequested)
					throw new OperationCanceledException();
			});

			var packageManager = new PackageManager(nuGetRepos, Folder);
			packageManager.Logger = log;
			packageManager.PackageInstalling += (sender, args) =>
			{
				if(cancelToken.IsCancellationRequested)
					args.Cancel = true;
			};

			IPackage[] dp40, dp45;
			try
			{
				EventHandler<WebRequestEventArgs> webEvent = null;
				if(dspRepos.Count > 0 && packageProgress != null)
				{
					webEvent = (sender, args) =>
					{
						// Ignore queries, which use the same URI as the thing they're querying
						if(cancelToken.IsCancellationRequested || args.Request == null || args.Request.RequestUri == null || args.Request.RequestUri.AbsolutePath.EndsWith("()"))
							return;

						packageProgress(args.Request.RequestUri);
					};
					foreach(var repository in dspRepos)
						repository.SendingRequest += webEvent;
				}
				try
				{
					packageManager.InstallPackage(MainPackageRef.ID, version: null, ignoreDependencies: false, allowPrereleaseVersions: MainPackageRef.AllowPrelease);
				}
				catch(Exception ex)
				{
					// Network and invalid-operation failures become a deferred error message and a
					// false result; other exceptions propagate, and the finally below still
					// unhooks the progress handlers.
					if(ex is InvalidOperationException || ex is WebException)
						uiContinuation = () =>
						{
							MessageBox.Show("Error downloading '" + MainPackageRef + "' - " + ex.Message, "LINQPad", MessageBoxButtons.OK, MessageBoxIcon.Error);
							return false;
						};
					else throw;
					return false;
				}
				finally
				{
					// The progress handler is detached after the install so that these
					// repositories stop calling packageProgress.
					if(webEvent != null)
						foreach(var repository in dspRepos)
							repository.SendingRequest -= webEvent;
				}

				if(cancelToken.IsCancellationRequested)
					return false;

				var package = packageManager.LocalRepository.FindPackage(MainPackageRef.ID, version: null, allowPrereleaseVersions: MainPackageRef.AllowPrelease, allowUnlisted: false);

				MainPackageVersion = package.Version;
				// Title falls back to the package Id, and summary falls back to the description.
				MainPackageTitle = string.IsNullOrEmpty(package.Title) ? package.Id : package.Title;
				MainPackageSummary = string.IsNullOrEmpty(package.Summary) ? package.Description : package.Summary;
				MainPackageIconUrl = package.IconUrl;
				
				
				
				dp40 = GetDependencyChain(packageManager.LocalRepository, package, new FrameworkName(".NETFramework,Version=v4.0"));
				dp45 = GetDependencyChain(packageManager.LocalRepository, package, new FrameworkName(".NETFramework,Version=v4.5"));
				
				// Example: if A is in both chains and B only in the 4.0 chain, B is tagged net40
				// and A gets null, which IsApplicable treats as applying everywhere.
				var packages =
						dp40.Except(dp45).Select(p => new PackageInfo(Folder, p, new[] { "net40" }))
						.Concat(dp45.Except(dp40).Select(p => new PackageInfo(Folder, p, new[] { "net45" })))
						.Concat(dp40.Intersect(dp45).Select(p => new PackageInfo(Folder, p, null))); // applies to either version
				
				Packages = packages.ToArray();
			}
			catch(OperationCanceledException)
			{
				Delete();
				return false;
			}
			
			if(cancelToken.IsCancellationRequested)
			{
				Delete();
				return false;
			}
			
			// Also true when no package is applicable, because All on an empty sequence is true;
			// in either case the whole folder is deleted.
			if(ApplicablePackages.All(p => p.GetApplicableAssemblyReferences().Length == 0))
			{
				Delete();
				uiContinuation = () =>
				{
					MessageBox.Show("There are no usable .NET assemblies in package '" + MainPackageRef + "'.", "LINQPad", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				};
				return false;
			}
			
			// Returns true with metadata unwritten; DisplayLicenseForm, through this shared field,
			// writes it only after the user accepts.
			packagesRequiringAcceptance = dp40.Union(dp45).Where(p => p.RequireLicenseAcceptance && p.LicenseUrl != null).ToArray();
			if(packagesRequiringAcceptance.Any())
			{
				uiContinuation = DisplayLicenseForm;
				return true;
			}
			
			if(cancelToken.IsCancellationRequested)
			{
				Delete();
				return false;
			}

			WriteMetadata();
			return true;
		}
		
		/// <summary>
		/// Set by Download and read by DisplayLicenseForm, so it is valid only after a Download
		/// call that returned this continuation.
		/// </summary>
		IPackage[] packagesRequiringAcceptance;

		/// <summary>
		/// Declining deletes the whole folder; accepting writes the metadata, so the next
		/// construction sees a valid cache.
		/// </summary>
		bool DisplayLicenseForm()
		{
			using(var frmLicense = new LINQPad.UI.NuGetLicenseForm(packagesRequiringAcceptance) { TopMost = true, ShowInTaskbar = true })
			{
				if(frmLicense.ShowDialog() != DialogResult.OK)
				{
					Delete();
					return false;
				}
				WriteMetadata();
			}
			return true;
		}
		
		/// <summary>
		/// If a subdirectory cannot be removed, the .nupkg inside it is deleted instead, and
		/// failures of that delete are swallowed.
		/// </summary>
		public void DeletePackageContent()
		{
			if(!Directory.Exists(Folder)) return;
			foreach(var d in new DirectoryInfo(Folder).GetDirectories())
			{
				try
				{
					d.Delete(true);
				}
				catch
				{
					var nupkg = d.GetFiles("*.nupkg").FirstOrDefault();
					if(nupkg != null)
						try { nupkg.Delete(); }
						catch {}
				}
			}
		}

		/// <summary>
		/// If the recursive delete fails, the metadata file is still removed where possible, so
		/// ReadMetadata will report the cache invalid.
		/// </summary>
		public void Delete()
		{
			try
			{
				Directory.Delete(Folder, true);
			}
			catch
			{
				try
				{
					if(File.Exists(LINQPadPackageInfoFile))
						File.Delete(LINQPadPackageInfoFile);
				}
				catch {}
			}
		}
		
		string LINQPadPackageInfoFile => Path.Combine(Folder, "LINQPadPackageInfo.xml");
		
		/// <summary>
		/// Any exception, such as malformed XML or a missing Packages element, yields false instead
		/// of propagating.
		/// </summary>
		bool ReadMetadata()
		{
			try
			{
				if(!File.Exists(LINQPadPackageInfoFile))
					return false;
				
				var root = XElement.Load(LINQPadPackageInfoFile);
				
				MainPackageTitle = (string)root.Element("MainPackageTitle");
				MainPackageSummary = (string)root.Element("MainPackageSummary");
				MainPackageVersion = new SemanticVersion((string)root.Element("MainPackageVersion"));
				if(MainPackageVersion == null)
					return false;

				if(root.Element("MainPackageIconUrl") != null)
					MainPackageIconUrl = new Uri((string)root.Element("MainPackageIconUrl"));
				
				Packages = root.Element("Packages").Elements("Package").Select(r => new PackageInfo(Folder, r)).ToArray();
				
				// A single entry whose chosen assembly files are missing marks the whole cache
				// invalid.
				return Packages.All(p => p.IsValid());
			}
			catch
			{
				return false;
			}
		}
		
		/// <summary>
		/// A null icon URL produces null content, which XElement drops, so the element is omitted.
		/// </summary>
		void WriteMetadata()
		{
			var root = new XElement("LINQPadPackageInfo",
				new XElement("MainPackageVersion", MainPackageVersion.ToString()),
				new XElement("MainPackageTitle", MainPackageTitle),
				new XElement("MainPackageSummary", MainPackageSummary),
				MainPackageIconUrl == null ? null : new XElement("MainPackageIconUrl", MainPackageIconUrl.ToString()),
				new XElement("Packages", Packages.Select(p => p.ToXmlElement())));
			
			root.Save(LINQPadPackageInfoFile);
		}
		
		/// <summary>
		/// Keeps the highest version per Id and sorts by Id; e.g. if Foo 1.0 and Foo 2.0 are both
		/// reached, only Foo 2.0 is returned.
		/// </summary>
		IPackage[] GetDependencyChain(IPackageRepository repository, IPackage package, FrameworkName targetFW)
		{
			var visitedPackages = new HashSet<IPackage>(new[] { package });
			VisitDependencyChain(repository, package, targetFW, visitedPackages);
			return visitedPackages.GroupBy(p => p.Id).OrderBy(p => p.Key).Select(g => g.OrderByDescending(p => p.Version).First()).ToArray();
		}

		/// <summary>
		/// Depth-first walk in which the visited set stops cycles and repeats; dependencies that
		/// fail to resolve are skipped without error.
		/// </summary>
		void VisitDependencyChain(IPackageRepository repository, IPackage package, FrameworkName targetFW, HashSet<IPackage> visitedPackages)
		{
			foreach(var dep in package.GetCompatiblePackageDependencies(targetFW))
			{
				var resolvedPackage = repository.ResolveDependency(dep, allowPrereleaseVersions: true, preferListedPackages: false);
				if(resolvedPackage != null && !visitedPackages.Contains(resolvedPackage))
				{
					visitedPackages.Add(resolvedPackage);
					VisitDependencyChain(repository, resolvedPackage, targetFW, visitedPackages);
				}
			}
		}

		/// <summary>
		/// Adapts NuGet's ILogger to a delegate so Download can inject its cancellation check.
		/// </summary>
		class NuGetLogger : ILogger
		{
			Action<MessageLevel, string, object[]> _logAction;

			public NuGetLogger(Action<MessageLevel, string, object[]> logAction)
			{
				_logAction = logAction;
			}
			public void Log(MessageLevel level, string message, params object[] args)
			{
				_logAction.Invoke(level, message, args);
			}
		}
		
		/// <summary>
		/// One package's saved entry, built either from a freshly installed IPackage or from a
		/// reloaded XML element.
		/// </summary>
		public class PackageInfo
		{
			public readonly string ID;
			public readonly SemanticVersion Version;
			/// <summary>
			/// Null or empty means the package applies to any framework.
			/// </summary>
			public readonly string[] FrameworkVersions;

			string _folder;
			/// <summary>
			/// Paths relative to _folder, e.g. lib/net40/Foo.dll.
			/// </summary>
			string[] _relativeAssemblyReferencePaths;
			string[] _frameworkAssemblies;

			/// <summary>
			/// Names are resolved through AutoRefManager, and those whose file does not exist are
			/// dropped.
			/// </summary>
			public string[] GetFrameworkAssemblies() =>
				_frameworkAssemblies.Select(f => AutoRefManager.FindFullPath(f)).Where(f => File.Exists(f)).ToArray();

			public string[] GetApplicableAssemblyReferences()
			{
				// The framework comes from each path's parent directory name, and paths whose
				// framework does not fit the runtime are dropped. The rest are grouped by
				// lower-cased file name.
				var assemblyPaths = _relativeAssemblyReferencePaths.Select(path => new
				{
					path,
					fwName = VersionUtility.ParseFrameworkName(new DirectoryInfo(Path.GetDirectoryName(path)).Name)
				}).Where(a => IsFrameworkValid(a.fwName)).ToLookup(a => Path.GetFileName(a.path).ToLowerInvariant(), a => new { a.path, a.fwName });

				// Example: with lib/net40/Foo.dll and lib/net45/Foo.dll on a 4.5 runtime, the
				// net45 copy wins; on 4.0 the net45 path was already filtered out.
				return assemblyPaths.Select(g => Path.Combine(_folder, g.OrderByDescending(r => r.fwName, new FrameworkComparer()).First().path)).ToArray();
			}
			
			class FrameworkComparer : IComparer<FrameworkName>
			{
				public int Compare(FrameworkName f1, FrameworkName f2)
				{
					if(f1.Version != f2.Version)
						return f1.Version.CompareTo(f2.Version);

					// On a version tie an empty profile counts as "Full", which sorts after
					// "Client" ordinally, so the full profile wins the descending sort.
					return ((f1.Profile ?? "") == "" ? "Full" : f1.Profile).CompareTo((f2.Profile ?? "") == "" ? "Full" : f2.Profile);
				}
			}

			public PackageInfo(string folder, XElement e)
			{
				ID = (string)e.Attribute("ID");
				Version = new SemanticVersion((string)e.Attribute("Version"));
				// A missing attribute gives an empty list, meaning the package applies everywhere.
				var fv = ((string)e.Attribute("FrameworkVersions") ?? "").Split(',');
				FrameworkVersions = fv.Select(fw => fw.Trim().ToLowerInvariant()).Where(fw => fw.Length > 0).ToArray();
				_folder = Path.Combine(folder, ID + "." + Version);
				// A missing AssemblyReferences element throws here, which ReadMetadata turns into
				// false; a missing FrameworkReferences element just yields an empty list.
				_relativeAssemblyReferencePaths = e.Element("AssemblyReferences").Elements("Reference").Select(r => (string)r).ToArray();
				_frameworkAssemblies = e.Elements("FrameworkReferences").Elements("Reference").Select(r => (string)r).ToArray();
			}

			public PackageInfo(string folder, IPackage p, string[] frameworkVersions)
			{
				// Here the folder is the repository root, so the package's own ID.Version subfolder
				// is appended as for reloaded entries.
				_folder = Path.Combine(folder, p.Id + "." + p.Version);
				ID = p.Id;
				Version = p.Version;
				FrameworkVersions = frameworkVersions;
				_relativeAssemblyReferencePaths = p.AssemblyReferences.Select(r => r.Path).ToArray();
				// Keeps framework assemblies that either name no framework (other than mscorlib)
				// or list .NET 4.0, then removes, ignoring case, names already among the query
				// compiler's default references.
				_frameworkAssemblies = p.FrameworkAssemblies.Where(f => (f.AssemblyName.ToLowerInvariant() != "mscorlib" && !f.SupportedFrameworks.Any()) || f.SupportedFrameworks.Any(sf => sf.FullName == ".NETFramework,Version=v4.0")).Select(f => f.AssemblyName).Except(QueryCompiler.DefaultReferences.Select(r => Path.GetFileNameWithoutExtension(r)), StringComparer.OrdinalIgnoreCase).ToArray();
			}
			
			public bool IsValid()
			{
				return !string.IsNullOrEmpty(ID) && Version != null && GetApplicableAssemblyReferences().All(r => File.Exists(r));
			}

			public bool IsApplicable()
			{
				// A runtime of 4.5 or later matches net45; anything older matches net40.
				var name = NuGetAgent.GetFWVersion() >= new Version(4, 5) ? "net45" : "net40";
				return FrameworkVersions == null || FrameworkVersions.Length == 0 || FrameworkVersions.Any(n => n == name);
			}
			
			public XElement ToXmlElement()
			{
				return new XElement("Package",
					new XAttribute("ID", ID),
					new XAttribute("Version", Version.ToString()),
					FrameworkVersions == null || FrameworkVersions.Length == 0 || FrameworkVersions.Length == 2 ? null : new XAttribute("FrameworkVersions", string.Join(",", FrameworkVersions)),
					new XElement("AssemblyReferences",
						_relativeAssemblyReferencePaths.Select(r => new XElement("Reference", r))
					), new XElement("FrameworkReferences",
						_frameworkAssemblies.Select(r => new XElement("Reference", r))
					)
				);
			}

			bool IsFrameworkValid(FrameworkName f)
			{
				// A directory name that yields no framework is accepted.
				if(f == null) return true;

				// Only an empty, .NETFramework or Unsupported identifier is allowed.
				if(!string.IsNullOrEmpty(f.Identifier) && !string.Equals(f.Identifier, ".NETFramework", StringComparison.OrdinalIgnoreCase) && !string.Equals(f.Identifier, "Unsupported", StringComparison.OrdinalIgnoreCase))
					return false;

				if(!string.IsNullOrEmpty(f.Profile) && f.Profile != "Full" && f.Profile != "Client")
					return false;

				// Builds targeting a framework newer than the running one are rejected.
				if(f.Version != null && f.Version > NuGetAgent.GetFWVersion()) return false;
				
				return true;
			}
		}		
	}
}
